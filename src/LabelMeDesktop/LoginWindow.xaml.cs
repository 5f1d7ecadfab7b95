/*
 * Gates the app behind a website account and an active license by switching one window between a
 * login panel and a purchase panel. The caller says whether a saved session exists, and on load
 * that flag plus the DatabaseSessionService state choose the panel. Login, registration, store
 * purchase and the refresh button all end in a license check. An active license closes the window
 * with DialogResult true, and a lost session returns to the login panel. An authenticated account
 * without a license stays on the purchase panel.
 */
using System.Diagnostics;
using System.Windows;
using FenviTro.Licensing;

namespace LabelMeDesktop;

public partial class LoginWindow
{
    private readonly DatabaseSessionService _service;
    private readonly MicrosoftStoreService _storeService;
    /// <summary>
    /// Set once this window believes a session exists and cleared by ShowLoginMode; it is read only
    /// in LoginWindow_Loaded.
    /// </summary>
    private bool _authenticated;

    public LoginWindow(DatabaseSessionService service, MicrosoftStoreService storeService, bool authenticated)
    {
        _service = service;
        _storeService = storeService;
        _authenticated = authenticated;
        InitializeComponent();
        FitToWorkArea();
        Loaded += LoginWindow_Loaded;
    }

    /// <summary>
    /// Same work-area fit as the license window but with a 430-pixel width floor; a 1920-wide work
    /// area caps the width at 1896.
    /// </summary>
    private void FitToWorkArea()
    {
        Rect area = SystemParameters.WorkArea;
        double availableHeight = Math.Max(420d, area.Height - 24d);
        double availableWidth = Math.Max(430d, area.Width - 24d);
        MinHeight = Math.Min(MinHeight, availableHeight);
        MinWidth = Math.Min(MinWidth, availableWidth);
        MaxHeight = area.Height;
        MaxWidth = area.Width;
        Height = Math.Min(Height, availableHeight);
        Width = Math.Min(Width, availableWidth);
    }

    private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Purchase mode needs the caller's flag, a service session and a non-blank UserId. If the
        // flag was set but the service disagrees, the login panel reports an expired session;
        // otherwise it shows no message.
        if (_authenticated && _service.IsAuthenticated && !string.IsNullOrWhiteSpace(_service.UserId))
        {
            ShowPurchaseMode("저장된 로그인 정보를 확인했습니다.");
            return;
        }

        ShowLoginMode(_authenticated ? "로그인 세션이 만료되었습니다. 다시 로그인해 주세요." : "");
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
        => await LoginAsync();

    private async void PasswordInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        // Marked handled so the Enter press goes no further once it starts a login.
        e.Handled = true;
        await LoginAsync();
    }

    private async Task LoginAsync()
    {
        // The user name must contain non-space text and is trimmed before sending, while the
        // password only has to be non-empty and is sent as typed.
        if (string.IsNullOrWhiteSpace(UserNameTextBox.Text) || string.IsNullOrEmpty(PasswordInput.Password))
        {
            LoginStatusText.Text = "아이디와 패스워드를 입력해 주세요.";
            return;
        }

        SetLoginEnabled(false);
        LoginStatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        LoginStatusText.Text = "홈페이지 계정과 이 PC를 확인하고 있습니다...";
        AccountLicenseResult result = await _service.AuthenticateAccountAsync(UserNameTextBox.Text.Trim(), PasswordInput.Password);
        // The password box is emptied after every attempt, whether it succeeded or failed.
        PasswordInput.Clear();
        if (!result.Authenticated)
        {
            LoginStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
            LoginStatusText.Text = result.Message;
            // Inputs are re-enabled here only on failure; on success the window closes or switches
            // panels, and ShowLoginMode re-enables them on any later fallback.
            SetLoginEnabled(true);
            return;
        }

        _authenticated = true;
        if (result.LicenseActive)
        {
            DialogResult = true;
            Close();
            return;
        }

        ShowPurchaseMode(result.Message);
    }

    private async void RegistrationButton_Click(object sender, RoutedEventArgs e)
    {
        RegistrationWindow window = new(_service) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        _authenticated = true;
        // A true registration result is followed by a license re-check; an unauthenticated answer
        // falls back to login with the service's message or a default.
        AccountLicenseResult result = await _service.RefreshLicenseAsync();
        if (!result.Authenticated)
        {
            ShowLoginMode(result.Message.Length > 0 ? result.Message : "로그인이 필요합니다.");
            return;
        }

        if (result.LicenseActive)
        {
            DialogResult = true;
            Close();
            return;
        }

        ShowPurchaseMode("회원가입과 로그인이 완료되었습니다. 라이선스를 구매해 주세요.");
    }

    private void HomepagePurchaseButton_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://license-portal.example/purchase.php");

    private void HomepageButton_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://license-portal.example/");

    private async void StorePurchaseButton_Click(object sender, RoutedEventArgs e)
    {
        StorePurchaseWindow window = new(_storeService, _service) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        await FinishWhenLicensedAsync("Microsoft Store 결제 정보를 확인하고 있습니다...");
    }

    private async void RefreshLicenseButton_Click(object sender, RoutedEventArgs e)
        => await FinishWhenLicensedAsync("홈페이지 결제 정보를 확인하고 있습니다...");

    private void BackToLoginButton_Click(object sender, RoutedEventArgs e)
    {
        // Signing the service out first means ShowPurchaseMode's guard would now reject the
        // previous account.
        _service.SignOut();
        ShowLoginMode("다른 홈페이지 계정으로 로그인해 주세요.");
    }

    /// <summary>
    /// Re-reads the license and takes one of three outcomes. No session returns to login, and an
    /// active license closes the window with true. Anything else stays on the purchase panel with a
    /// red message, or a default when the message is empty.
    /// </summary>
    private async Task FinishWhenLicensedAsync(string progress)
    {
        PurchaseStatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        PurchaseStatusText.Text = progress;
        RefreshLicenseButton.IsEnabled = false;
        AccountLicenseResult result = await _service.RefreshLicenseAsync();
        RefreshLicenseButton.IsEnabled = true;
        if (!result.Authenticated)
        {
            ShowLoginMode(result.Message.Length > 0 ? result.Message : "로그인이 필요합니다.");
            return;
        }

        if (result.Authenticated && result.LicenseActive)
        {
            DialogResult = true;
            Close();
            return;
        }

        PurchaseStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
        PurchaseStatusText.Text = result.Message.Length > 0 ? result.Message : "활성 라이선스를 찾지 못했습니다.";
    }

    private void ShowPurchaseMode(string message)
    {
        // This guard keeps the purchase panel from showing without a signed-in account, falling
        // back to the login panel instead.
        if (!_service.IsAuthenticated || string.IsNullOrWhiteSpace(_service.UserId))
        {
            ShowLoginMode("로그인이 필요합니다.");
            return;
        }

        LoginPanel.Visibility = Visibility.Collapsed;
        PurchasePanel.Visibility = Visibility.Visible;
        SignedInUserText.Text = $"로그인 계정: {_service.UserId}";
        PurchaseStatusText.Text = message;
    }

    private void ShowLoginMode(string message)
    {
        _authenticated = false;
        PurchasePanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        SignedInUserText.Text = string.Empty;
        PurchaseStatusText.Text = string.Empty;
        LoginStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
        LoginStatusText.Text = message;
        SetLoginEnabled(true);
        UserNameTextBox.Focus();
    }

    private void SetLoginEnabled(bool enabled)
    {
        UserNameTextBox.IsEnabled = enabled;
        PasswordInput.IsEnabled = enabled;
        LoginButton.IsEnabled = enabled;
    }

    private static void OpenUrl(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
