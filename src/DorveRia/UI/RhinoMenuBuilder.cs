using System;
using System.IO;
using System.Linq;
using Rhino;

namespace DorveRia.UI
{
    /// <summary>
    /// Adds a "DrariFen" top-level menu to the Rhino main menu bar, plus a
    /// Tools → DrariFen submenu.
    ///
    /// The installer:
    ///   1. Reads RhinoEtoApp.MainWindow and its "Menu" property via reflection.
    ///   2. Returns false (so the installer retries later) while there is no main
    ///      window yet, and returns true when no Eto menu bar is available on this
    ///      host so we stop retrying.
    ///   3. Reassigns the Menu property at the end so the Eto host rebuilds its
    ///      menu control.
    ///   4. Logs everything to %TEMP%\DrariFen-load.log.
    /// </summary>
    internal static class RhinoMenuBuilder
    {
        private const string TopLevelLabel = "&DrariFen";
        /// <summary>
        /// Both labels match already-present menus with '&amp;' removed and case ignored, so
        /// "DrariFen" also counts.
        /// </summary>
        private const string ToolsSubLabel = "&DrariFen";
        /// <summary>
        /// Ensures the missing-menu message is logged once per session.
        /// </summary>
        private static bool _loggedMenuNull;

        /// <returns>true if installed OR permanently unavailable; false to retry</returns>
        public static bool TryInstall()
        {
            object mainWindow = null;
            try { mainWindow = Rhino.UI.RhinoEtoApp.MainWindow; }
            catch
            {
                // An exception here is treated as permanent, so the caller stops retrying.
                Log("RhinoEtoApp.MainWindow threw — no Eto host, giving up retrying.");
                return true;
            }

            // No main window yet; false asks the caller to try again later.
            if (mainWindow == null) return false;

            Eto.Forms.MenuBar menu = null;
            System.Reflection.PropertyInfo menuProp = null;
            try
            {
                menuProp = mainWindow.GetType().GetProperty(
                    "Menu", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // The "as" cast gives null when Menu is missing or is not a MenuBar.
                menu = menuProp?.GetValue(mainWindow) as Eto.Forms.MenuBar;
            }
            catch { menu = null; }

            if (menu == null)
            {
                if (!_loggedMenuNull)
                {
                    _loggedMenuNull = true;
                    Log("No Eto menu bar (main window type=" + mainWindow.GetType().FullName + "). " +
                        "Skipping menu install — use the DrariFen panel, toolbar, or type 'DrariFen' in the command line.");
                }
                return true; // menu bar is gone; retrying won't help
            }

            Log($"MainWindow type={mainWindow.GetType().FullName}, menu items={menu.Items.Count}");

            bool changed = false;
            // ---- Top-level DrariFen menu (inserted just before the Help menu) ----
            if (FindSubMenu(menu.Items, TopLevelLabel) == null)
            {
                var drarifenTop = BuildDrariFenMenu(TopLevelLabel);
                int helpIdx = -1;
                for (int i = 0; i < menu.Items.Count; i++)
                {
                    var mi = menu.Items[i] as Eto.Forms.ButtonMenuItem;
                    // "&Help" matches, since ampersands are stripped and case is ignored.
                    if (mi != null && StripAmp(mi.Text).Equals("Help", StringComparison.OrdinalIgnoreCase))
                    { helpIdx = i; break; }
                }
                // Inserting at Help's index places DrariFen just before Help.
                if (helpIdx >= 0) menu.Items.Insert(helpIdx, drarifenTop);
                else menu.Items.Add(drarifenTop);
                changed = true;
                Log("Top-level DrariFen menu inserted at index " + (helpIdx >= 0 ? helpIdx.ToString() : "end") + ".");
            }

            // ---- Tools → DrariFen submenu ----
            var tools = FindSubMenu(menu.Items, "&Tools") ?? FindSubMenu(menu.Items, "Tools");
            if (tools != null && FindSubMenu(tools.Items, ToolsSubLabel) == null)
            {
                // The separator is added only together with the submenu, so repeats add neither.
                tools.Items.Add(new Eto.Forms.SeparatorMenuItem());
                tools.Items.Add(BuildDrariFenMenu(ToolsSubLabel));
                changed = true;
                Log("Tools → DrariFen submenu added.");
            }
            else if (tools == null)
            {
                Log("Tools menu not found — skipping Tools → DrariFen submenu.");
            }

            // Force the Eto host window to rebuild its native menu by
            // assigning the Menu property again.
            if (changed && menuProp != null && menuProp.CanWrite)
            {
                try
                {
                    menuProp.SetValue(mainWindow, menu);
                    Log("Menu property reassigned to trigger rebuild.");
                }
                catch (Exception ex) { Log("Menu reassignment failed (non-fatal): " + ex.Message); }
            }

            return true; // installed (or already present)
        }

        // ---- helpers ----

        private static Eto.Forms.ButtonMenuItem BuildDrariFenMenu(string label)
        {
            var top = new Eto.Forms.ButtonMenuItem { Text = label };
            top.Items.Add(MakeItem("Open &Panel", "_DrariFen"));
            top.Items.Add(new Eto.Forms.SeparatorMenuItem());
            top.Items.Add(MakeItem("&Render Viewport", "_DrariFenRender"));
            top.Items.Add(MakeItem("Re&work Render", "_DrariFenRework"));
            top.Items.Add(MakeItem("&Dual Render", "_DrariFenDualRender"));
            top.Items.Add(MakeItem("&Batch Render", "_DrariFenBatchRender"));
            top.Items.Add(new Eto.Forms.SeparatorMenuItem());
            top.Items.Add(MakeItem("Run &Diagnostic", "_DrariFenDiag"));
            return top;
        }

        private static Eto.Forms.ButtonMenuItem MakeItem(string text, string script)
        {
            var mi = new Eto.Forms.ButtonMenuItem { Text = text };
            mi.Click += (s, e) =>
            {
                try { Rhino.RhinoApp.RunScript(script, false); }
                catch (Exception ex) { Rhino.RhinoApp.WriteLine("DrariFen: " + ex.Message); }
            };
            return mi;
        }

        private static Eto.Forms.ButtonMenuItem FindSubMenu(System.Collections.Generic.IEnumerable<Eto.Forms.MenuItem> items, string label)
        {
            string target = StripAmp(label);
            return items.OfType<Eto.Forms.ButtonMenuItem>()
                        .FirstOrDefault(i => StripAmp(i.Text).Equals(target, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null Text becomes "", so items without text never throw. For example, "Re&amp;work
        /// Render" becomes "Rework Render".
        /// </summary>
        private static string StripAmp(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("&", "");

        private static void Log(string line)
        {
            try
            {
                // Write failures are swallowed. Entries carry only the time of day, with no date.
                File.AppendAllText(System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "DrariFen-load.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] menu: {line}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
