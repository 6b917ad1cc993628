/*
 * Runs a fixed sequence of probes for the plugin and sends each result both to the Rhino command
 * history and to a text buffer, then saves the buffer to a log in the temp folder. The probes read
 * the plugin assembly and Rhino version, check the panel's visibility before and after opening it,
 * inspect the main window's Eto menu bar, and then call the menu installer. Each probe sits in its
 * own try block, so a failure becomes one logged line and the later probes still run. Opening the
 * panel and installing the menu are real actions, so running the command changes the UI state it
 * reports on.
 */
using System;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using DorveRia.UI;

namespace DorveRia.Commands
{
    /// <summary>
    /// DrariFenDiag — diagnostic command that dumps everything we need to know
    /// about why the panel isn't appearing: assembly path, Rhino version,
    /// menu install state, panel registration, and finally opens the panel.
    /// Writes to %TEMP%\DrariFen-diag.log AND echoes to the Rhino command history.
    /// </summary>
    public class DrariFenDiagCommand : Command
    {
        public override string EnglishName => "DrariFenDiag";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var sb = new System.Text.StringBuilder();
            // Local helper that echoes a line and also buffers it. Any line meant for the log file
            // must go through W rather than RhinoApp.WriteLine directly.
            void W(string line)
            {
                RhinoApp.WriteLine(line);
                sb.AppendLine(line);
            }

            W("===== DrariFen Diagnostic =====");
            W($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            // Assembly
            try
            {
                Assembly asm = typeof(DorveRiaPlugin).Assembly;
                W($"Plugin assembly: {asm.Location}");
                W($"Plugin version: {asm.GetName().Version}");
            }
            catch (Exception ex) { W($"Assembly info failed: {ex.Message}"); }

            // Rhino version
            try
            {
                // Major version and service release are joined with a dot, so for example major 8
                // with service release 3 prints as 8.3.
                W($"Rhino exe version: {RhinoApp.ExeVersion}.{RhinoApp.ExeServiceRelease}");
                W($"Rhino build date: {RhinoApp.BuildDate}");
            }
            catch (Exception ex) { W($"Rhino version failed: {ex.Message}"); }

            // Panel introspection
            try
            {
                Guid id = DrariFenPanel.PanelId;
                W($"DrariFenPanel GUID: {id}");
                // Visibility is read both before and after OpenPanel, so the pair of values in the
                // log shows whether the open call changed anything.
                bool vis = Panels.IsPanelVisible(id);
                W($"Panels.IsPanelVisible(DrariFen): {vis}");

                W("Attempting Panels.OpenPanel(GUID)...");
                Panels.OpenPanel(id);
                W("OpenPanel returned without exception.");

                vis = Panels.IsPanelVisible(id);
                W($"Panels.IsPanelVisible(DrariFen) AFTER open: {vis}");
            }
            catch (Exception ex)
            {
                W($"Panel open FAILED: {ex.GetType().Name}: {ex.Message}");
                // Only one level of inner exception is printed; deeper causes are not followed.
                if (ex.InnerException != null)
                    W($"  inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }

            // Menu introspection — MainWindow for RhinoCommon is Object, not Window.
            try
            {
                object mainWin = null;
                // The getter is read in its own try so that its exception is reported on a
                // separate line. mainWin then stays null, and control falls into the null branch
                // below.
                try { mainWin = RhinoEtoApp.MainWindow; }
                catch (Exception ex) { W($"RhinoEtoApp.MainWindow threw: {ex.Message}"); }

                if (mainWin == null)
                {
                    W("RhinoEtoApp.MainWindow is NULL — Rhino's Eto host isn't available. Menu cannot be added.");
                }
                else
                {
                    var mwType = mainWin.GetType();
                    W($"RhinoEtoApp.MainWindow type: {mwType.FullName}");

                    // Only a main window that is an Eto Form exposes a Menu here. Any other host
                    // type is reported by its name, and the menu checks are skipped.
                    if (!(mainWin is Eto.Forms.Form form))
                    {
                        W("MainWindow is not an Eto.Forms.Form — cannot mutate menu via Eto.");
                    }
                    else
                    {
                        var menu = form.Menu;
                        W($"Form.Menu is null? {menu == null}");
                        if (menu != null)
                        {
                            W($"MenuBar top-level items count: {menu.Items.Count}");
                            // Top-level ButtonMenuItem entries are listed by their text. Any other
                            // item kind is listed by its type name.
                            foreach (var item in menu.Items)
                            {
                                if (item is Eto.Forms.ButtonMenuItem bmi)
                                    W($"  - {bmi.Text}");
                                else
                                    W($"  - {item.GetType().Name}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { W($"Main window introspection failed: {ex.GetType().Name}: {ex.Message}"); }

            // Try now
            try
            {
                W("Attempting RhinoMenuBuilder.TryInstall()...");
                // TryInstall runs for real after the listing above, so that listing shows the menu
                // bar as it was before this install attempt.
                bool ok = DorveRia.UI.RhinoMenuBuilder.TryInstall();
                W($"TryInstall returned: {ok}");
            }
            catch (Exception ex)
            {
                W($"Menu install FAILED: {ex.GetType().Name}: {ex.Message}");
                if (ex.InnerException != null)
                    W($"  inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }

            // Write log
            try
            {
                // WriteAllText replaces any earlier log at this fixed temp path, so the file holds
                // only the latest run. The confirmation line uses RhinoApp.WriteLine rather than
                // W, so it appears in the history but not in the file.
                string logPath = Path.Combine(Path.GetTempPath(), "DrariFen-diag.log");
                File.WriteAllText(logPath, sb.ToString());
                RhinoApp.WriteLine($"Diagnostic log written to: {logPath}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Log write failed: {ex.Message}");
            }

            W("===== end diagnostic =====");
            return Result.Success;
        }
    }
}
