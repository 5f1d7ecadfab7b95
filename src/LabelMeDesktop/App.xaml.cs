/*
 * Reads the homepage connection string from appsettings.json beside the executable, then builds
 * the session and Store services. It restores any saved login before opening the main window, and
 * shuts down if a needed login dialog closes without success.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace LabelMeDesktop;

public partial class App : Application
{
    private async void App_Startup(object sender, StartupEventArgs e)
    {
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var connectionString = settings.RootElement.GetProperty("ConnectionStrings").GetProperty("Homepage").GetString()!;
        var sessionFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UpdaterLab",
            "LabelCraft",
            "session.txt");

        var service = new DatabaseSessionService(connectionString, sessionFilePath);
        var storeService = new MicrosoftStoreService();
        var result = await service.RefreshLicenseAsync();
        // The dialog appears when there is no valid session, no active licence, or no server. It
        // receives whether the session itself was still valid.
        if ((!result.Authenticated || !result.LicenseActive)
            && new LoginWindow(service, storeService, result.Authenticated).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        MainWindow = new MainWindow(service, storeService);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
