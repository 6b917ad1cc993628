/*
 * Builds a dockable Eto panel that shows the signed-in email and cached credit count, with buttons
 * for the render commands and for signing in and out. Status is read only from local ConfigManager
 * state, never from the network. It reaches the labels through RefreshStatus, which runs at
 * construction, when the panel is shown, on each AuthChanged event and on every one-second timer
 * tick. RefreshStatus remembers the values it last displayed and only touches controls whose value
 * changed. The UnLoad handler detaches the AuthChanged handler and stops the timer that the
 * constructor started.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using DorveRia.Config;
using DorveRia.Services;

namespace DorveRia.UI
{
    /// <summary>
    /// DrariFen native Eto panel: shows the signed-in account and credits,
    /// and offers buttons that run the DrariFen render commands, sign in and
    /// sign out.
    /// </summary>
    [Guid("E5F1A2B3-1234-4567-89AB-CDEF01234567")]
    public class DrariFenPanel : Panel
    {
        /// <summary>
        /// Read from the Guid attribute on the class; the plugin's idle handler opens the panel and
        /// checks its visibility by this value, so the attribute must keep a fixed GUID.
        /// </summary>
        public static Guid PanelId => typeof(DrariFenPanel).GUID;

        /// <summary>
        /// These four controls are the only ones RefreshStatus changes after construction.
        /// </summary>
        private readonly Label _creditsLabel;
        private readonly Label _emailLabel;
        private readonly Button _signInButton;
        private readonly Button _signOutButton;

        public DrariFenPanel(uint documentSerialNumber)
        {
            BackgroundColor = Color.FromArgb(0x0A, 0x0A, 0x0A);

            // Compact native panel: just the actions you run too fast to go
            // through the browser.
            var title = new Label
            {
                Text = "F O R M A I",
                Font = new Font(FontFamilies.Monospace, 16f, FontStyle.Bold),
                TextColor = Color.FromArgb(0xE0, 0xE0, 0xE0),
                TextAlignment = TextAlignment.Left,
            };

            var subtitle = new Label
            {
                Text = "// ai render (rhino)",
                Font = new Font(FontFamilies.Monospace, 9f, FontStyle.None),
                TextColor = Color.FromArgb(0x46, 0x46, 0x46),
            };

            _creditsLabel = new Label
            {
                Text = "// credits: --",
                Font = new Font(FontFamilies.Monospace, 10f, FontStyle.None),
                TextColor = Color.FromArgb(0x55, 0x55, 0x55),
            };

            _emailLabel = new Label
            {
                Text = "// not signed in",
                Font = new Font(FontFamilies.Monospace, 9f, FontStyle.None),
                TextColor = Color.FromArgb(0x46, 0x46, 0x46),
            };

            // Each action button only runs a Rhino command script; the rendering work happens in
            // those commands, not in this panel.
            var renderButton = MakeButton("RENDER", "_DrariFenRender", "Render the active viewport");
            var reworkButton = MakeButton("REWORK", "_DrariFenRework", "Re-prompt a previously saved render");
            var dualButton = MakeButton("DUAL RENDER", "_DrariFenDualRender", "Render two open viewports together");
            var batchButton = MakeButton("BATCH", "_DrariFenBatchRender", "Render every open viewport");

            _signInButton = new Button
            {
                Text = "SIGN IN",
                Font = new Font(FontFamilies.Monospace, 11f, FontStyle.Bold),
                Height = 34,
                ToolTip = "Sign in to your DrariFen account",
            };
            // The dialog saves the new token through ConfigManager itself, so the panel picks up
            // the change through AuthChanged or the next poll rather than from the dialog's
            // result.
            _signInButton.Click += (s, e) => OpenSignInDialog();

            _signOutButton = new Button
            {
                Text = "SIGN OUT",
                Font = new Font(FontFamilies.Monospace, 10f, FontStyle.None),
                Height = 28,
                ToolTip = "Sign out of your DrariFen account",
            };
            _signOutButton.Click += (s, e) =>
            {
                try
                {
                    // Only local auth state is cleared here; the labels and button visibility
                    // follow through AuthChanged or the next one-second poll, not from this
                    // handler.
                    ConfigManager.ClearAuth();
                    RhinoApp.WriteLine("DrariFen: signed out.");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("DrariFen: sign-out failed — " + ex.Message);
                }
            };

            var buyCreditsButton = new LinkButton
            {
                Text = "buy credits",
                Font = new Font(FontFamilies.Monospace, 9f, FontStyle.None),
                TextColor = Color.FromArgb(0x8B, 0x00, 0x00),
            };
            buyCreditsButton.Click += (s, e) =>
            {
                try
                {
                    // UseShellExecute makes the address open in the default browser instead of
                    // being started as a program; a failed launch is silently ignored.
                    Process.Start(new ProcessStartInfo("https://render-service.example/#pricing") { UseShellExecute = true });
                }
                catch { }
            };

            // Layout
            Content = new StackLayout
            {
                Padding = new Eto.Drawing.Padding(16, 14),
                Spacing = 6,
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
                Items =
                {
                    title,
                    subtitle,
                    new Panel { Height = 8 },
                    _emailLabel,
                    _creditsLabel,
                    buyCreditsButton,
                    new Panel { Height = 10 },
                    _signInButton,                      // shown only when logged out
                    renderButton,
                    reworkButton,
                    dualButton,
                    batchButton,
                    new Panel { Height = 6 },
                    _signOutButton,
                }
            };

            // Live-update status when auth changes (sign in or sign out from
            // anywhere), rather than each click handler having to remember to
            // refresh. Unsubscribed on Unload so a closed-then-reopened panel
            // doesn't leak handlers.
            DorveRia.Config.ConfigManager.AuthChanged += OnAuthChanged;
            Shown += (s, e) => RefreshStatus();

            // Poll the local signed-in cache only, so Rhino's UI thread never
            // waits on a network request.
            _pollTimer = new UITimer { Interval = 1.0 };
            // Eto's UITimer interval is in seconds, so this polls once per second; each tick is
            // cheap because RefreshStatus reads only local state and skips unchanged controls.
            _pollTimer.Elapsed += (s, e) => RefreshStatus();
            _pollTimer.Start();
            // Each removal has its own try so that a failure in one still lets the other run.
            UnLoad += (s, e) =>
            {
                try { DorveRia.Config.ConfigManager.AuthChanged -= OnAuthChanged; } catch { }
                try { _pollTimer.Stop(); } catch { }
            };

            // The first call fills the labels immediately instead of waiting for the first tick.
            RefreshStatus();
        }

        private readonly UITimer _pollTimer;
        private string _lastEmail;
        /// <summary>
        /// The starting values -1 and null cannot match any real reading, so the first
        /// RefreshStatus always writes the credits text and sets both sign-in button visibilities.
        /// </summary>
        private int _lastCredits = -1;
        private bool? _lastLoggedIn;

        private void OnAuthChanged(object sender, EventArgs e)
        {
            // AsyncInvoke queues RefreshStatus on the Eto UI thread, so AuthChanged can be raised
            // from any thread without controls being touched off that thread.
            try { Application.Instance.AsyncInvoke(() => RefreshStatus()); } catch { }
        }

        private static Button MakeButton(string text, string commandScript, string tooltip)
        {
            var b = new Button
            {
                Text = text,
                Font = new Font(FontFamilies.Monospace, 11f, FontStyle.Bold),
                Height = 34,
                ToolTip = tooltip,
            };
            b.Click += (s, e) =>
            {
                // echo: false keeps the script out of the command history, and the leading
                // underscore in each script is Rhino's prefix for the English command name.
                // Failures are printed to the command line instead of escaping into Eto.
                try { RhinoApp.RunScript(commandScript, echo: false); }
                catch (Exception ex) { RhinoApp.WriteLine("DrariFen: " + ex.Message); }
            };
            return b;
        }

        /// <summary>
        /// Refresh credits label + email label from local state.
        /// </summary>
        public void RefreshStatus()
        {
            try
            {
                // Synchronous local-only status — safe to call on the UI thread
                // every poll.
                bool loggedIn = DorveRia.Config.ConfigManager.IsLoggedIn();
                // When signed out, email is null and credits is 0, so cached values from a
                // previous session are never shown.
                string email = loggedIn ? DorveRia.Config.ConfigManager.GetUserEmail() : null;
                int credits = loggedIn ? DorveRia.Config.ConfigManager.GetCachedCredits() : 0;

                if (email != _lastEmail)
                {
                    _lastEmail = email;
                    _emailLabel.Text = string.IsNullOrEmpty(email) ? "// not signed in" : "// " + email;
                }
                // Login state is part of this test because the credit count can be equal across a
                // change. Signed out gives 0, so signing in to an account with 0 credits would
                // otherwise leave '// credits: --' on screen.
                if (credits != _lastCredits || _lastLoggedIn != loggedIn)
                {
                    _lastCredits = credits;
                    _creditsLabel.Text = loggedIn ? $"// credits: {credits}" : "// credits: --";
                }
                // Only flip visibility on actual state change, so the layout
                // is not rebuilt on every poll.
                if (_lastLoggedIn != loggedIn)
                {
                    _lastLoggedIn = loggedIn;
                    _signInButton.Visible = !loggedIn;
                    _signOutButton.Visible = loggedIn;
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the sign-in dialog.
        /// </summary>
        private void OpenSignInDialog()
        {
            try
            {
                var dlg = new LoginDialog();
                // ShowDialog blocks until the dialog closes. Its result is not needed because the
                // dialog writes the token, email and credits to ConfigManager itself.
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("DrariFen: sign-in dialog failed — " + ex.Message);
            }
        }
    }
}
