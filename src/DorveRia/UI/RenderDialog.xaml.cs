/*
 * Collects a prompt and model choice before a render or rework, and shows the signed-in email and
 * credit balance. The constructor loads the saved normal or rework prompt and the cached credits.
 * Once the window has loaded, it refreshes the balance from the backend off the UI thread. Render
 * checks and trims the prompt, saves it under the matching key, exposes Prompt, OpenWhenDone and
 * SelectedProvider, and closes with DialogResult true. Cancel and a confirmed logout both close
 * with false.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DorveRia.Config;
using DorveRia.Services;

namespace DorveRia.UI
{
    /// <summary>
    /// Render dialog — prompt, model, credits
    /// </summary>
    public partial class RenderDialog : Window
    {
        /// <summary>
        /// Decides which saved prompt is loaded and which one Render saves back, so rework prompts
        /// and normal prompts are stored apart.
        /// </summary>
        private readonly bool _isRework;
        public string Prompt { get; private set; }
        public bool OpenWhenDone { get; private set; }
        public string SelectedProvider { get; private set; }

        public RenderDialog(bool isRework = false)
        {
            InitializeComponent();
            RhinoWindowHelper.OwnByRhino(this);
            _isRework = isRework;

            CreditsText.Text = $"// credits: {ConfigManager.GetCachedCredits()}";

            string email = ConfigManager.GetUserEmail();
            if (!string.IsNullOrEmpty(email))
            {
                UserEmailText.Text = email;
            }
            else
            {
                // Without an email, the whole account line is hidden: the address, its separator
                // and the logout link.
                UserEmailText.Visibility = Visibility.Collapsed;
                AccountSeparator.Visibility = Visibility.Collapsed;
                LogoutLink.Visibility = Visibility.Collapsed;
            }

            if (isRework)
            {
                Title = "DrariFen // rework";
                SubtitleText.Text = "// rework";
                PromptTextBox.Text = ConfigManager.GetReworkPrompt();
                InfoText.Text = "The existing rendered image will be sent back to the AI with your new prompt.";
            }
            else
            {
                PromptTextBox.Text = ConfigManager.GetPrompt();
            }

            // The prompt is focused and fully selected, so typing replaces the remembered prompt.
            PromptTextBox.Focus();
            PromptTextBox.SelectAll();

            Loaded += RenderDialog_Loaded;
        }

        private async void RenderDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Refresh credits from the backend.
            try
            {
                string jwt = ConfigManager.GetJwtToken();
                if (!string.IsNullOrEmpty(jwt))
                {
                    // GetCredits runs on a pool thread so the UI stays responsive, and the await
                    // resumes on the UI thread, where CreditsText can be set. Any failure is
                    // swallowed and the cached value stays on screen.
                    int credits = await System.Threading.Tasks.Task.Run(() => BackendRenderService.GetCredits(jwt));
                    CreditsText.Text = $"// credits: {credits}";
                }
            }
            catch { }
        }

        private void RenderButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PromptTextBox.Text))
            {
                MessageBox.Show("Please enter a prompt.", "DrariFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The check above rejects whitespace-only text, so the trimmed prompt stored here is
            // never empty.
            Prompt = PromptTextBox.Text.Trim();
            OpenWhenDone = OpenWhenDoneCheckBox.IsChecked ?? false;
            // Index 0 maps to "openai"; any other index, including -1 when nothing is selected,
            // maps to "nanobanana".
            SelectedProvider = ModelComboBox.SelectedIndex == 0 ? "openai" : "nanobanana";

            if (_isRework) ConfigManager.SaveReworkPrompt(Prompt);
            else ConfigManager.SavePrompt(Prompt);

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void BuyCredits_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                string jwt = ConfigManager.GetJwtToken();
                // Without a stored token, nothing happens; an empty URL is also ignored, and a
                // valid one is opened with shell execute.
                if (string.IsNullOrEmpty(jwt)) return;
                string url = await BackendRenderService.GetCheckoutUrl(jwt, "10");
                if (!string.IsNullOrEmpty(url))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open checkout: " + ex.Message, "DrariFen");
            }
        }

        private void Logout_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var r = MessageBox.Show("Are you sure you want to log out?", "DrariFen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r == MessageBoxResult.Yes)
            {
                // Clears the stored login, then closes with false just like Cancel, so the result
                // alone does not tell a logout from a cancel.
                ConfigManager.ClearAuth();
                DialogResult = false;
                Close();
            }
        }
    }
}
