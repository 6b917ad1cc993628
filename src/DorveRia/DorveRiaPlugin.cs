using System;
using System.IO;
using System.Resources;
using System.Drawing;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using System.Threading.Tasks;
using DorveRia.Config;
using DorveRia.Services;
using DorveRia.UI;

namespace DorveRia
{
    /// <summary>
    /// DrariFen Rhino plugin — renders Rhino viewports into photorealistic images
    /// via the DrariFen cloud backend.
    /// </summary>
    public class DorveRiaPlugin : PlugIn
    {
        public DorveRiaPlugin()
        {
            // Assigned in the constructor so Instance is already set before OnLoad and the idle
            // handler run.
            Instance = this;
        }

        /// <summary>
        /// The single plugin instance for the current Rhino session.
        /// </summary>
        public static DorveRiaPlugin Instance { get; private set; }

        /// <summary>
        /// Diagnostic log file in the temp folder so we can see what actually
        /// happened during plugin load (for example, why the panel didn't open).
        /// </summary>
        private static readonly string LoadLogPath = Path.Combine(
            Path.GetTempPath(), "DrariFen-load.log");

        /// <summary>
        /// Writes to the command line and appends to the load log. Any exception is swallowed, so a
        /// locked or missing temp file can never fail the load.
        /// </summary>
        private static void Log(string line)
        {
            try
            {
                RhinoApp.WriteLine("DrariFen: " + line);
                File.AppendAllText(LoadLogPath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
            }
            catch { /* never break the plugin over logging */ }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                try
                {
                    // Overwrites the log at the start of each load so it only holds the current
                    // session. If this write fails, later appends still try to recreate the file.
                    File.WriteAllText(LoadLogPath,
                        $"DrariFen load @ {DateTime.Now}{Environment.NewLine}");
                }
                catch { }

                Log($"OnLoad start. Rhino {RhinoApp.ExeVersion}.{RhinoApp.ExeServiceRelease}, " +
                    $"asm={typeof(DorveRiaPlugin).Assembly.Location}");

                // Runs outside the inner try blocks, so if preloading throws, the outer catch
                // fails the whole load with a dialog.
                ConfigManager.PreloadConfig();
                Log("Config preloaded.");

                // Register the Panel class with Rhino so it appears under
                // the Panels docking region and the File → Panels menu.
                try
                {
                    // A null icon is still passed on. If registration throws, the failure is only
                    // logged and loading carries on, so the commands stay usable without the
                    // panel.
                    var icon = LoadEmbeddedIcon("DorveRia.Resources.DrariFen.ico");
                    Panels.RegisterPanel(this, typeof(UI.DrariFenPanel), "DrariFen", icon);
                    Log("Panel registered (icon=" + (icon != null ? "ok" : "null") + ").");
                }
                catch (Exception panelEx)
                {
                    Log("Panel registration FAILED: " + panelEx.GetType().Name + ": " + panelEx.Message);
                    if (panelEx.InnerException != null)
                        Log("  inner: " + panelEx.InnerException.GetType().Name + ": " + panelEx.InnerException.Message);
                }

                // Keep menu install + auto-open panel on idle timer. Some Rhino
                // builds (especially with Yak) don't render panel tabs until a
                // UI event (viewport activation, mouse enter, etc.). We poll on
                // idle, re-open each time until the panel is actually visible,
                // and stop once it is. This way we don't give up if the first
                // poll fires before Rhino's UI is fully materialized.
                _autoShowAttempts = 0;
                // The handler removes itself once the menu is installed and the panel is visible,
                // or after MaxAutoShowAttempts idle events.
                Rhino.RhinoApp.Idle += OnIdleAutoShow;

                // Async update check — non-blocking, fires once on load
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // This runs on a thread-pool thread, so command-line output is marshalled
                        // back through InvokeOnUiThread.
                        var (latestVersion, updateUrl) = await Services.BackendRenderService.CheckVersion();
                        var currentVersion = typeof(DorveRiaPlugin).Assembly.GetName().Version.ToString(3);
                        if (!string.IsNullOrEmpty(latestVersion) && latestVersion != currentVersion)
                        {
                            Rhino.RhinoApp.InvokeOnUiThread(() =>
                                Rhino.RhinoApp.WriteLine($"DrariFen: a newer version ({latestVersion}) is available. Visit https://render-service.example to update."));
                        }
                    }
                    catch { /* network failure — ignore silently */ }

                    // Fetch credits on load if logged in
                    try
                    {
                        // The credits result is not used here, and failures are ignored.
                        var token = ConfigManager.GetJwtToken();
                        if (!string.IsNullOrEmpty(token))
                            await Services.BackendRenderService.GetCredits(token);
                    }
                    catch { }
                });

                Log("OnLoad end. Commands: DrariFen, DrariFenRender, DrariFenRework, DrariFenDualRender, DrariFenBatchRender, DrariFenDiag.");

                // Guaranteed in-app discoverability signal. Some Rhino windows
                // (e.g. modal Print dialogs) freeze the UI thread, which can
                // prevent Panels.OpenPanel() from rendering. Printing a clear
                // command prompt message means the user always has somewhere
                // visual to look after Rhino loads.
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("====================================================");
                RhinoApp.WriteLine("  DrariFen loaded.");
                RhinoApp.WriteLine("  If the DrariFen panel is not visible, type:  DrariFen");
                RhinoApp.WriteLine("  (then press Enter) in this command line.");
                RhinoApp.WriteLine("====================================================");
                RhinoApp.WriteLine("");

                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                Log("OnLoad FAILED: " + ex.GetType().Name + ": " + ex.Message);
                if (ex.InnerException != null)
                    Log("  inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                // With ErrorShowDialog, Rhino shows this message, so it points the user to the log
                // file.
                errorMessage = "DrariFen failed to load: " + ex.Message +
                               ". See " + LoadLogPath;
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        private int _autoShowAttempts;
        /// <summary>
        /// Counts idle events, not seconds, so the real time covered depends on how often Rhino
        /// goes idle.
        /// </summary>
        private const int MaxAutoShowAttempts = 300;
        private bool _panelOpened;
        private bool _menusInstalled;

        private void OnIdleAutoShow(object sender, EventArgs e)
        {
            // Incremented on every idle event, whether or not anything succeeds, so the cap always
            // ends polling.
            _autoShowAttempts++;

            // Install menus first, before we potentially modify the main window
            // appearance. If Panels.OpenPanel succeeds but hides the menu bar
            // (observed with some Rhino builds), the menu install must happen
            // before that side effect.
            if (!_menusInstalled)
            {
                try
                {
                    // A false result leaves _menusInstalled unset, so the install is retried on
                    // the next idle event.
                    if (DorveRia.UI.RhinoMenuBuilder.TryInstall())
                    {
                        _menusInstalled = true;
                        Log($"Menu installed on idle attempt #{_autoShowAttempts}.");
                    }
                }
                catch (Exception menuEx)
                {
                    Log("Menu install FAILED: " + menuEx.GetType().Name + ": " + menuEx.Message);
                    if (menuEx.InnerException != null)
                        Log("  inner: " + menuEx.InnerException.GetType().Name + ": " + menuEx.InnerException.Message);
                    // Mark as installed so we don't endlessly retry a broken path.
                    _menusInstalled = true;
                }
            }

            if (!_panelOpened)
            {
                try
                {
                    var panelId = DrariFenPanel.PanelId;

                    // Try the forced-show overload first: Panels.OpenPanel(Guid, bool)
                    // where `true` force=true re-shows panels hidden by prior
                    // popup-hide behavior. Falls back to the single-arg version.
                    if (!TryOpenPanelForced(panelId))
                        Panels.OpenPanel(panelId);

                    // Consider the attempt successful as soon as the panel
                    // reports visible.
                    bool visible = false;
                    // If this throws, visible stays false, so the panel is reopened on every idle
                    // event until the attempt cap is reached.
                    try { visible = Panels.IsPanelVisible(panelId); }
                    catch { /* not all Rhino versions expose this */ }

                    if (visible)
                    {
                        _panelOpened = true;
                        Log($"Panel opened + visible on idle attempt #{_autoShowAttempts}.");
                    }
                }
                catch (Exception panelEx)
                {
                    // Only the first failure is logged, so up to 300 idle attempts don't flood the
                    // log.
                    if (_autoShowAttempts == 1)
                        Log("Panel open threw on first attempt: " + panelEx.GetType().Name + ": " + panelEx.Message);
                }
            }

            if ((_menusInstalled && _panelOpened) ||
                _autoShowAttempts >= MaxAutoShowAttempts)
            {
                // Unsubscribing from inside the handler stops any further calls, whichever
                // condition ended polling.
                Rhino.RhinoApp.Idle -= OnIdleAutoShow;
                Log($"Idle polling stopped. menu={_menusInstalled} panel={_panelOpened} attempts={_autoShowAttempts}");
            }
        }

        /// <summary>
        /// Returns true only if the two-argument overload exists and returns normally. Any
        /// exception, including one thrown inside OpenPanel, makes the caller fall back to the
        /// one-argument call.
        /// </summary>
        private static bool TryOpenPanelForced(Guid panelId)
        {
            try
            {
                // Look up the OpenPanel(Guid, bool) overload via reflection —
                // not every Rhino version exposes the bool overload publicly.
                var method = typeof(Panels).GetMethod(
                    "OpenPanel", new[] { typeof(Guid), typeof(bool) });
                if (method == null) return false;

                // A null target is used because Panels.OpenPanel is static.
                method.Invoke(null, new object[] { panelId, true });
                return true;
            }
            catch { return false; }
        }

        private static Icon LoadEmbeddedIcon(string resourceName)
        {
            try
            {
                var asm = typeof(DorveRiaPlugin).Assembly;
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        // Lists every embedded resource name so a misspelled or wrongly namespaced
                        // name can be spotted in the log.
                        Log($"Icon resource '{resourceName}' not found. Available: {string.Join(", ", asm.GetManifestResourceNames())}");
                        return null;
                    }
                    return new Icon(stream);
                }
            }
            catch (Exception ex)
            {
                Log("LoadEmbeddedIcon failed: " + ex.Message);
                return null;
            }
        }
    }
}
