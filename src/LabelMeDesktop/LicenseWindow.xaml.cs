/*
 * Shows whether the signed-in account holds an active license and offers ways to buy one.
 * RefreshStatusAsync asks the shared DatabaseSessionService to re-check the license and recolors
 * the status text. It runs on load, on the refresh button and after a completed store purchase.
 * Store purchases open a modal StorePurchaseWindow that is given the same two services.
 */
using System.Diagnostics;
using System.Windows;

namespace LabelMeDesktop;

public partial class LicenseWindow
{
    private readonly DatabaseSessionService _accountService;
    private readonly MicrosoftStoreService _storeService;

    public LicenseWindow(DatabaseSessionService accountService, MicrosoftStoreService storeService)
    {
        _accountService = accountService;
        _storeService = storeService;
        InitializeComponent();
        FitToWorkArea();
        // The status check is hooked to Loaded, so it starts once the window is shown rather than
        // inside the constructor.
        Loaded += async (_, _) => await RefreshStatusAsync();
        AccountText.Text = $"홈페이지 계정: {_accountService.UserId}";
    }

    /// <summary>
    /// Shrinks the window to the work area less a 24-pixel margin, with floors of 420 high and 440
    /// wide; for a 1040-high work area a designed height of 1100 becomes 1016, while 600 is kept.
    /// </summary>
    private void FitToWorkArea()
    {
        Rect area = SystemParameters.WorkArea;
        double availableHeight = Math.Max(420d, area.Height - 24d);
        double availableWidth = Math.Max(440d, area.Width - 24d);
        MinHeight = Math.Min(MinHeight, availableHeight);
        MinWidth = Math.Min(MinWidth, availableWidth);
        MaxHeight = area.Height;
        MaxWidth = area.Width;
        Height = Math.Min(Height, availableHeight);
        Width = Math.Min(Width, availableWidth);
    }

    private void HomepagePurchaseButton_Click(object sender, RoutedEventArgs e)
        => Open("https://license-portal.example/purchase.php");

    private void HomepageButton_Click(object sender, RoutedEventArgs e)
        => Open("https://license-portal.example/");

    private void StorePurchaseButton_Click(object sender, RoutedEventArgs e)
    {
        // Only an active license raises the duplicate-payment question; any answer but Yes returns
        // before the store window opens.
        if (_accountService.HasActiveLicense)
        {
            MessageBoxResult result = MessageBox.Show(
                "현재 사용 중인 라이선스가 있습니다. Microsoft Store 구독을 추가로 구매하면 두 결제 권한이 별도로 유지됩니다. 계속할까요?",
                "중복 결제 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        StorePurchaseWindow window = new(_storeService, _accountService) { Owner = this };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
        // skips the refresh.
        if (window.ShowDialog() == true)
        {
            _ = RefreshStatusAsync();
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await RefreshStatusAsync();

    private async Task RefreshStatusAsync()
    {
        RefreshButton.IsEnabled = false;
        LicenseStatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        LicenseStatusText.Text = "홈페이지 라이선스를 확인하고 있습니다...";
        FenviTro.Licensing.AccountLicenseResult result = await _accountService.RefreshLicenseAsync();
        RefreshButton.IsEnabled = true;
        LicenseStatusText.Foreground = result.LicenseActive ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.Firebrick;
        // An inactive result shows the service's message; an active one appends the expiry as
        // yyyy-MM-dd only when the session carries an ExpiresAt.
        LicenseStatusText.Text = !result.LicenseActive
            ? result.Message
            : "활성 라이선스가 확인되었습니다." + (result.Session?.ExpiresAt is null ? "" : $" 만료일: {result.Session.ExpiresAt:yyyy-MM-dd}");
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler instead of starting it as an
    /// executable.
    /// </summary>
    private static void Open(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
