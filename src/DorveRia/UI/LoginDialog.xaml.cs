/*
 * A WPF sign-in window owned by Rhino's main window that offers three ways to get a token: email
 * and password, a browser sign-in page, and Google sign-in in the browser. If the backend reports
 * that the account needs verification, the window switches into a mode where the same two buttons
 * mean verify and resend code, and the password field takes the emailed code. Both browser flows
 * open a page tagged with a fresh session GUID, then poll AuthService once a second, up to 120
 * times, until that session returns a result. Every successful path stores the token, email and
 * credits through ConfigManager and then closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Rhino;
using Rhino.UI;
using DorveRia.Config;
using DorveRia.Services;
using System.Diagnostics;

namespace DorveRia.UI
{
    /// <summary>
    /// DrariFen login / signup dialog, owned by Rhino's main window.
    /// </summary>
    public partial class LoginDialog : Window
    {
        /// <summary>
        /// Set by DoAuth when login needs verification; DoVerify and ResendVerification both send
        /// this address rather than the text box value.
        /// </summary>
        private string _pendingVerificationEmail;
        /// <summary>
        /// Once set to true, nothing in this class sets it back, so for the rest of the dialog's
        /// life the two auth buttons mean verify and resend.
        /// </summary>
        private bool _isVerificationMode = false;
        /// <summary>
        /// Tells which of the two password controls holds the live text, so GetPassword and the
        /// toggle read the right one.
        /// </summary>
        private bool _passwordVisible = false;

        public string JwtToken { get; private set; }
        public int Credits { get; private set; }

        public LoginDialog()
        {
            InitializeComponent();
            // Ownership by Rhino's window keeps the dialog in front of Rhino while it is open.
            RhinoWindowHelper.OwnByRhino(this);

            // A previously saved email is filled in so a returning user only has to type the
            // password.
            var savedEmail = ConfigManager.GetUserEmail();
            if (!string.IsNullOrEmpty(savedEmail))
            {
                EmailTextBox.Text = savedEmail;
            }
            EmailTextBox.Focus();
        }

        /// <summary>
        /// An async void event handler; DoAuth and DoVerify catch their own exceptions and report
        /// them through SetStatus.
        /// </summary>
        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isVerificationMode)
            {
                await DoVerify();
                return;
            }
            await DoAuth();
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isVerificationMode)
            {
                await ResendVerification();
                return;
            }

            // "Create account" opens the website sign-in in the browser, then
            // polls for the session to be handed back to us.
            SetStatus("Opening render-service.example sign-in in your browser...", false);
            try
            {
                // The random session id ties the browser sign-in to this dialog's polling, so each
                // click starts an independent session.
                var sessionId = Guid.NewGuid().ToString();
                Process.Start(new ProcessStartInfo($"https://render-service.example/login?session={sessionId}&source=rhino") { UseShellExecute = true });

                SetStatus("Waiting for sign-in... Complete it in your browser.", false);

                // 120 iterations with a 1000 ms delay give roughly two minutes, plus the time each
                // poll request takes, before timing out.
                for (int i = 0; i < 120; i++)
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    try
                    {
                        // Exceptions from a single poll are swallowed so that a transient network
                        // error skips one iteration instead of ending the wait.
                        var result = await AuthService.PollGoogleAuth(sessionId);
                        if (result.pending) continue;

                        JwtToken = result.token;
                        Credits = result.credits;
                        // Credentials are saved before Close so that anything reading
                        // ConfigManager, such as the panel, sees the new session as soon as the
                        // dialog ends.
                        ConfigManager.SaveJwtToken(result.token);
                        ConfigManager.SaveUserEmail(result.email);
                        ConfigManager.SaveCachedCredits(result.credits);
                        DialogResult = true;
                        Close();
                        return;
                    }
                    catch { /* keep polling */ }
                }

                SetStatus("Timed out waiting for sign-in. Try again or use email/password below.", true);
            }
            catch (Exception ex)
            {
                SetStatus("Could not open browser: " + ex.Message, true);
            }
        }

        private async System.Threading.Tasks.Task DoAuth()
        {
            // Only the email is trimmed; the password is sent exactly as typed.
            var email = EmailTextBox.Text?.Trim();
            var password = GetPassword();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                SetStatus("Please enter email and password.", true);
                return;
            }

            SetStatus("Signing in...", false);
            try
            {
                var result = await AuthService.Login(email, password);
                JwtToken = result.jwt;
                Credits = result.credits;
                ConfigManager.SaveJwtToken(result.jwt);
                ConfigManager.SaveUserEmail(email);
                ConfigManager.SaveCachedCredits(result.credits);
                DialogResult = true;
                Close();
            }
            catch (RequiresVerificationException)
            {
                _pendingVerificationEmail = email;
                SwitchToVerificationMode();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private async System.Threading.Tasks.Task DoVerify()
        {
            // In verification mode the password field is relabelled to hold the emailed code, so
            // the code is read through GetPassword and trimmed.
            var code = GetPassword()?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                SetStatus("Please enter the verification code.", true);
                return;
            }

            SetStatus("Verifying...", false);
            try
            {
                var result = await AuthService.Verify(_pendingVerificationEmail, code);
                JwtToken = result.jwt;
                Credits = result.credits;
                ConfigManager.SaveJwtToken(result.jwt);
                // The pending email is saved because the email box was locked to that value when
                // verification mode began.
                ConfigManager.SaveUserEmail(_pendingVerificationEmail);
                ConfigManager.SaveCachedCredits(result.credits);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private async System.Threading.Tasks.Task ResendVerification()
        {
            SetStatus("Resending verification email...", false);
            try
            {
                await AuthService.ResendVerification(_pendingVerificationEmail);
                SetStatus("Verification email sent! Check your inbox and spam folder.", false);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private void SwitchToVerificationMode()
        {
            _isVerificationMode = true;
            HeaderSubtitle.Text = "// enter verification code";
            EmailTextBox.Text = _pendingVerificationEmail;
            EmailTextBox.IsEnabled = false;
            PasswordLabel.Text = "// verification code (check your email)";
            // Both password controls are cleared so the typed password is not sent as the
            // verification code.
            PasswordBox.Password = "";
            PasswordTextBox.Text = "";
            PasswordBox.Focus();
            SetStatus("We sent a 6-digit code to your email. Check spam folder. Expires in 30 min.", false);

            // Buttons are matched by their exact current caption, so only buttons whose caption is
            // exactly 'CREATE ACCOUNT' or 'SIGN IN' are relabelled.
            foreach (var child in AuthButtons.Children)
            {
                if (child is Button btn)
                {
                    if (btn.Content?.ToString() == "CREATE ACCOUNT") btn.Content = "RESEND CODE";
                    if (btn.Content?.ToString() == "SIGN IN") btn.Content = "VERIFY";
                }
            }
        }

        /// <summary>
        /// Google sign-in: opens the Google sign-in flow in the browser and
        /// polls until the session is handed back to us.
        /// </summary>
        private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("Opening Google Sign-In...", false);
            // Disabling the button prevents a second, overlapping poll loop; the finally block
            // re-enables it on every exit path.
            GoogleSignInButton.IsEnabled = false;
            try
            {
                var sessionId = Guid.NewGuid().ToString();
                // Send the user straight through Google's consent screen.
                Process.Start(new ProcessStartInfo($"https://auth-service.example/auth/google?session={sessionId}") { UseShellExecute = true });

                SetStatus("Waiting for Google sign-in... Complete it in your browser.", false);

                for (int i = 0; i < 120; i++)
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    try
                    {
                        var result = await AuthService.PollGoogleAuth(sessionId);
                        if (result.pending) continue;

                        JwtToken = result.token;
                        Credits = result.credits;
                        ConfigManager.SaveJwtToken(result.token);
                        ConfigManager.SaveUserEmail(result.email);
                        ConfigManager.SaveCachedCredits(result.credits);
                        DialogResult = true;
                        Close();
                        return;
                    }
                    catch { /* keep polling */ }
                }

                SetStatus("Google sign-in timed out. Please try again.", true);
            }
            catch (Exception ex)
            {
                SetStatus($"Google sign-in failed: {ex.Message}", true);
            }
            finally
            {
                GoogleSignInButton.IsEnabled = true;
            }
        }

        private void TogglePassword_Click(object sender, RoutedEventArgs e)
        {
            _passwordVisible = !_passwordVisible;
            if (_passwordVisible)
            {
                // The text is copied between the masked and plain controls on each toggle, so
                // whatever was typed carries over to the control that becomes visible.
                PasswordTextBox.Text = PasswordBox.Password;
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "hide";
                PasswordTextBox.Focus();
                // Moving the caret to the end lets typing continue where it left off after the
                // switch.
                PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
            }
            else
            {
                PasswordBox.Password = PasswordTextBox.Text;
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "show";
                PasswordBox.Focus();
            }
        }

        private string GetPassword()
        {
            // The masked and plain controls are not kept in sync while typing, so the value must
            // come from whichever one is visible.
            return _passwordVisible ? PasswordTextBox.Text : PasswordBox.Password;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetStatus(string text, bool isError)
        {
            // Errors are drawn in dark red and progress messages in grey; the same status line is
            // reused for both.
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                isError
                    ? System.Windows.Media.Color.FromRgb(0x8B, 0x00, 0x00)
                    : System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
            StatusText.Text = text;
        }
    }
}
