/*
 * Every test runs in the shared "host" collection, so the plug-in is already loaded in the host
 * window on its own UI thread before any test starts. Tests read command history, panel visibility
 * and menus, and click native WinForms controls. Calls that touch the UI go through Ui so they
 * execute on the window's thread. WaitUntil polls because panel opening, menu install and label
 * updates land after load or after a settings change. Command history and ConfigManager settings
 * persist across tests, so assertions use counts taken beforehand or set their own state first.
 */
using System;
using System.IO;
using System.Linq;
using DorveRia.Config;
using DorveRia.UI;
using Rhino;
using Rhino.UI;
using Xunit;
using WF = System.Windows.Forms;
using static DorveRia.Tests.HostFixture;

namespace DorveRia.Tests
{
    /// <summary>The plug-in inside the stand-in Rhino: load, panel, menus, commands.</summary>
    [Collection("host")]
    public class PlugInTests
    {
        /// <summary>
        /// xUnit injects the one fixture instance that is shared by every class in the "host"
        /// collection.
        /// </summary>
        private readonly HostFixture _host;

        public PlugInTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Keeps the captions in menu order, so index positions in the result match positions in
        /// the menu bar.
        /// </summary>
        private static string[] MenuTexts(System.Collections.Generic.IEnumerable<Eto.Forms.MenuItem> items)
        {
            return items.Select(i => i.Text).ToArray();
        }

        /// <summary>
        /// Searches the native window depth-first for the tab titled "DrariFen" and returns its
        /// first child. If that tab does not exist yet, FindNative returns null and this call
        /// throws.
        /// </summary>
        private static WF.Control DockedPanel()
        {
            return FindNative<WF.TabPage>(RhinoEtoApp.MainWindow.ControlObject, p => p.Text == "DrariFen").Controls[0];
        }

        [Fact]
        public void Load_WritesBanner_OpensPanelOnIdle_InstallsMenu()
        {
            // Checked without polling, on the expectation that loading has already written the
            // banner.
            Assert.Contains("  DrariFen loaded.", RhinoApp.CommandHistoryWindowText);
            Assert.True(WaitUntil(() => Ui(() => Panels.IsPanelVisible(DrariFenPanel.PanelId))));
            Assert.True(WaitUntil(() => Ui(() => MenuTexts(RhinoEtoApp.MainWindow.Menu.Items).Contains("&DrariFen"))));
        }

        [Fact]
        public void Load_AgainstNewerBackend_WritesUpdateMessage_AndRefreshesCredits()
        {
            // The message comes from comparing against the backend's version 9.9.9 and may arrive
            // after load, so the check polls for it.
            Assert.True(WaitUntil(() => RhinoApp.CommandHistoryWindowText.Contains(
                "DrariFen: a newer version (9.9.9) is available.")));
            // The fixture read this value once load finished. Using it keeps later credit changes
            // made by other tests out of the check.
            Assert.Equal(7, _host.CreditsAfterLoad);
        }

        [Fact]
        public void DrariFenCommand_OpensHiddenPanel()
        {
            WaitUntil(() => Ui(() => Panels.IsPanelVisible(DrariFenPanel.PanelId)));
            // Hiding the docked native control makes the panel count as not visible, which puts it
            // in the state the command must undo.
            Ui(() => DockedPanel().Visible = false);
            Assert.False(Ui(() => Panels.IsPanelVisible(DrariFenPanel.PanelId)));

            Assert.True(Ui(() => RhinoApp.RunScript("_DrariFen", false)));
            Assert.True(Ui(() => Panels.IsPanelVisible(DrariFenPanel.PanelId)));
        }

        [Fact]
        public void Menus_SitBeforeHelpAndUnderTools_AndRunTheirCommands()
        {
            Assert.True(WaitUntil(() => Ui(() => MenuTexts(RhinoEtoApp.MainWindow.Menu.Items).Contains("&DrariFen"))));
            var top = Ui(() => MenuTexts(RhinoEtoApp.MainWindow.Menu.Items));
            // DrariFen must sit directly before Help: if Help is at index 6, DrariFen must be at
            // 5.
            Assert.Equal(Array.IndexOf(top, "&Help") - 1, Array.IndexOf(top, "&DrariFen"));
            var tools = Ui(() => RhinoEtoApp.MainWindow.Menu.Items.OfType<Eto.Forms.ButtonMenuItem>().First(i => i.Text == "&Tools"));
            Assert.Contains("&DrariFen", MenuTexts(tools.Items));

            // History accumulates across tests, and Diag_WritesItsLog also writes this header, so
            // the check counts how many headers were already present.
            int before = RhinoApp.CommandHistoryWindowText.Split('\n').Count(l => l.StartsWith("===== DrariFen Diagnostic"));
            Ui(() =>
            {
                // Clicks the native menu item rather than the Eto model, so the click goes through
                // the menu the window actually shows. The lambda returns 0 only because Ui needs a
                // result.
                var strip = ((WF.Form)RhinoEtoApp.MainWindow.ControlObject).MainMenuStrip;
                var drarifen = strip.Items.OfType<WF.ToolStripMenuItem>().First(i => i.Text == "&DrariFen");
                drarifen.DropDownItems.OfType<WF.ToolStripMenuItem>().First(i => i.Text == "Run &Diagnostic").PerformClick();
                return 0;
            });
            Assert.Equal(before + 1, RhinoApp.CommandHistoryWindowText.Split('\n').Count(l => l.StartsWith("===== DrariFen Diagnostic")));
        }

        [Fact]
        public void Diag_WritesItsLog()
        {
            // The log is deleted first, so reading it afterwards proves that this command run
            // wrote it.
            var log = Path.Combine(Path.GetTempPath(), "DrariFen-diag.log");
            File.Delete(log);

            Assert.True(Ui(() => RhinoApp.RunScript("DrariFenDiag", true)));

            var text = File.ReadAllText(log);
            Assert.Contains("===== DrariFen Diagnostic =====", text);
            Assert.Contains("Panels.IsPanelVisible(DrariFen) AFTER open: True", text);
            Assert.Contains("TryInstall returned: True", text);
        }

        [Fact]
        public void Panel_ShowsSavedAccount_AndSignOutClearsIt()
        {
            // State is written straight into ConfigManager, and the panel is expected to pick up
            // the change without being told.
            ConfigManager.SaveJwtToken("token-for-panel");
            ConfigManager.SaveUserEmail("panel@example.com");
            ConfigManager.SaveCachedCredits(42);
            // Each call reads the credits label and the account label afresh from the panel, in
            // that order.
            Func<string[]> labels = () => Ui(() => Enumerable.Concat(
                new[] { FindNative<WF.Label>(DockedPanel(), l => l.Text.StartsWith("// credits")).Text },
                new[] { FindNative<WF.Label>(DockedPanel(), l => l.Text.Contains("@") || l.Text.Contains("signed in")).Text }).ToArray());
            Assert.True(WaitUntil(() => labels().SequenceEqual(new[] { "// credits: 42", "// panel@example.com" })));

            Ui(() =>
            {
                FindNative<WF.Button>(DockedPanel(), b => b.Text == "SIGN OUT").PerformClick();
                return 0;
            });

            // Sign-out clears the login synchronously, although the labels may update later.
            Assert.False(ConfigManager.IsLoggedIn());
            Assert.True(WaitUntil(() => labels().SequenceEqual(new[] { "// credits: --", "// not signed in" })));
            Assert.True(Ui(() => FindNative<WF.Button>(DockedPanel(), b => b.Text == "SIGN IN").Visible));

            // Signing in or out at the same credit count still switches the credits label.
            ConfigManager.SaveJwtToken("token-without-credits");
            // With a token present, 0 credits shows as "0", not "--". ClearAuth then resets
            // credits to 0 again, yet the label must still switch back to "--".
            ConfigManager.SaveCachedCredits(0);
            Assert.True(WaitUntil(() => labels()[0] == "// credits: 0"));
            ConfigManager.ClearAuth();
            Assert.True(WaitUntil(() => labels()[0] == "// credits: --"));
        }
    }
}
