/*
 * A dialog that collects a user ID, password, name and email and checks them locally in a fixed
 * order. Only when every check passes does it hand the trimmed values to the shared session
 * service, which registers the account and signs in. While that call is pending, every input is
 * disabled. Afterwards both password boxes are cleared. Success closes the window with
 * DialogResult true. Failure shows the service's message in red and re-enables the inputs for
 * another try.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;

namespace LabelMeDesktop;

public partial class RegistrationWindow : Window
{
    /// <summary>
    /// Anchored at both ends, so the whole trimmed ID must be 4 to 30 ASCII letters, digits or
    /// underscores: "ab_1" passes, while "ab-12" fails on the hyphen.
    /// </summary>
    private static readonly Regex UserIdPattern = new("^[A-Za-z0-9_]{4,30}$", RegexOptions.CultureInvariant);

    private readonly DatabaseSessionService _service;

    public RegistrationWindow(DatabaseSessionService service)
    {
        _service = service;
        InitializeComponent();
        // Runs after InitializeComponent so that it clamps the sizes set in XAML rather than being
        // overwritten by them.
        FitToWorkArea();
        Loaded += (_, _) => UserIdBox.Focus();
    }

    private void FitToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        // Usable space is the work area less a 24-unit margin, with a floor: a 700-high work area
        // gives 676, but a 400-high one still gives 420.
        var availableHeight = Math.Max(420, workArea.Height - 24);
        var availableWidth = Math.Max(440, workArea.Width - 24);
        MinHeight = Math.Min(MinHeight, availableHeight);
        MinWidth = Math.Min(MinWidth, availableWidth);
        // Caps resizing at the full work area so the window can't be dragged larger than the
        // screen's usable space.
        MaxHeight = workArea.Height;
        MaxWidth = workArea.Width;
        Height = Math.Min(Height, availableHeight);
        Width = Math.Min(Width, availableWidth);
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        var validationError = ValidateInput();
        if (validationError is not null)
        {
            MessageText.Text = validationError;
            return;
        }

        // Disabled before the await so a second click can't start another registration while the
        // first is still pending.
        SetEnabled(false);
        MessageText.Foreground = System.Windows.Media.Brushes.DimGray;
        MessageText.Text = "홈페이지 회원가입과 이 PC의 로그인을 등록하고 있습니다...";
        // ID, name and email are trimmed, as they were during validation, but the password is sent
        // exactly as typed.
        var outcome = await _service.RegisterAndLoginAsync(
            UserIdBox.Text.Trim(),
            PasswordBox.Password,
            NameBox.Text.Trim(),
            EmailBox.Text.Trim());
        // Cleared on every outcome, so a retry after a failure means entering both the password
        // and its confirmation again.
        PasswordBox.Clear();
        PasswordConfirmBox.Clear();
        if (outcome.Succeeded)
        {
            DialogResult = true;
            Close();
            return;
        }
        MessageText.Foreground = System.Windows.Media.Brushes.Firebrick;
        MessageText.Text = outcome.Message;
        SetEnabled(true);
    }

    /// <summary>
    /// Returns the message for the first rule that fails, or null when every rule passes.
    /// </summary>
    private string? ValidateInput()
    {
        if (!UserIdPattern.IsMatch(UserIdBox.Text.Trim()))
            return "아이디는 영문, 숫자, 밑줄 4~30자로 입력하세요.";
        if (PasswordBox.Password.Length < 10)
            return "비밀번호는 10자 이상이어야 합니다.";
        if (PasswordBox.Password != PasswordConfirmBox.Password)
            return "비밀번호 확인이 일치하지 않습니다.";
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            return "이름을 입력하세요.";
        // The MailAddress constructor throws on text it can't parse; any exception becomes the
        // email error, and the parsed object is thrown away.
        try { _ = new System.Net.Mail.MailAddress(EmailBox.Text.Trim()); }
        catch { return "올바른 이메일 주소를 입력하세요."; }
        // IsChecked is a nullable bool, so comparing it to true treats an indeterminate (null)
        // state as no consent.
        if (PrivacyConsentBox.IsChecked != true)
            return "개인정보 수집·이용에 동의해 주세요.";
        return null;
    }

    private void SetEnabled(bool enabled)
    {
        UserIdBox.IsEnabled = enabled;
        PasswordBox.IsEnabled = enabled;
        PasswordConfirmBox.IsEnabled = enabled;
        NameBox.IsEnabled = enabled;
        EmailBox.IsEnabled = enabled;
        PrivacyConsentBox.IsEnabled = enabled;
        RegisterButton.IsEnabled = enabled;
    }

    private void PrivacyButton_Click(object sender, RoutedEventArgs e)
    {
        Open("https://vendor-homepage.example/privacy.php");
    }

    private void HomepageButton_Click(object sender, RoutedEventArgs e)
    {
        Open("https://vendor-homepage.example/");
    }

    /// <summary>
    /// UseShellExecute lets the shell open the URL in the default browser instead of trying to run
    /// it as an executable.
    /// </summary>
    private static void Open(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
