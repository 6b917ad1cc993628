/*
 * Renders two views in one backend request. It picks the active view plus one other standard view,
 * captures both to image files, tries to extract a text context for each, and collects the prompt
 * and options from a dialog, all on the calling thread. The backend call, the saving and the
 * opening of results run on a background task, so RunCommand returns Success once that task
 * starts, not when the render finishes. The task sends its messages to the command history through
 * RhinoApp.InvokeOnUiThread, and a timer moves the progress window forward while the request is
 * pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;
using DorveRia.Config;
using DorveRia.Services;
using DorveRia.UI;

namespace DorveRia.Commands
{
    /// <summary>
    /// DrariFenDualRender — captures two viewports, extracts view context from each, sends both
    /// images + both view contexts + the user's prompt to the backend, and saves the two output
    /// images. A dual render costs 2 credits.
    /// </summary>
    public class DrariFenDualRenderCommand : Command
    {
        public override string EnglishName => "DrariFenDualRender";

        /// <summary>
        /// Appends one timestamped line tagged [Dual] to the shared plugin log at
        /// ConfigManager.LogPath, creating its folder first. Any IO failure is swallowed, so
        /// logging never aborts a render.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.LogPath));
                File.AppendAllText(ConfigManager.LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [Dual] {msg}\n");
            }
            catch { }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                Log("=== Dual Render started ===");

                // GetViewList(true, false) asks for standard model views and leaves out page
                // views. Null entries are dropped before the count check.
                List<RhinoView> viewports = doc.Views.GetViewList(true, false)
                                               .Where(v => v != null)
                                               .ToList();

                if (viewports.Count < 2)
                {
                    RhinoApp.WriteLine("DrariFen: dual render requires at least two open viewports. Open another view and try again.");
                    return Result.Failure;
                }

                // viewA falls back to the first listed view when there is no active view. viewB is
                // the first listed view that is not viewA: with Top, Front and Perspective listed
                // and Perspective active, A is Perspective and B is Top.
                RhinoView viewA = doc.Views.ActiveView ?? viewports[0];
                RhinoView viewB = viewports.FirstOrDefault(v => v != viewA) ?? viewports[1];

                // Login comes before the token is read, so jwt reflects a sign-in made here.
                // Cancelling the login dialog ends the command with Cancel.
                if (!ConfigManager.IsLoggedIn())
                {
                    var loginDialog = new LoginDialog();
                    if (loginDialog.ShowDialog() != true) return Result.Cancel;
                }

                string jwt = ConfigManager.GetJwtToken();

                // isDual=false: user types a plain prompt; no A+B template guidance.
                var renderDialog = new RenderDialog(isRework: false);
                if (renderDialog.ShowDialog() != true) return Result.Cancel;
                string userPrompt = renderDialog.Prompt;
                bool openWhenDone = renderDialog.OpenWhenDone;

                Log($"View A: {viewA.ActiveViewport?.Name}, View B: {viewB.ActiveViewport?.Name}");

                var progress = new ProgressWindow();
                progress.Show();
                progress.UpdateProgress(5, "Capturing views...");

                string imagePathA;
                string imagePathB;
                // Both captures share one try, so a failure on either view closes the progress
                // window and ends the command before anything is sent.
                try
                {
                    imagePathA = ViewCaptureService.CaptureView(viewA, ViewCaptureService.DefaultPixelSize);
                    progress.UpdateProgress(10, "Captured " + viewA.ActiveViewport?.Name);
                    imagePathB = ViewCaptureService.CaptureView(viewB, ViewCaptureService.DefaultPixelSize);
                    progress.UpdateProgress(15, "Captured " + viewB.ActiveViewport?.Name);
                }
                catch (Exception ex)
                {
                    progress.CloseWindow();
                    RhinoApp.WriteLine("DrariFen: failed to capture views — " + ex.Message);
                    return Result.Failure;
                }

                string contextA = null;
                string contextB = null;
                // Context is optional. If view A's extraction succeeds and view B's throws,
                // contextA keeps its value, contextB stays null, and the render still goes ahead.
                try
                {
                    progress.UpdateProgress(18, "Extracting scene data...");
                    contextA = ViewDataExtractorService.ExtractViewContext(doc, viewA);
                    contextB = ViewDataExtractorService.ExtractViewContext(doc, viewB);
                    progress.UpdateProgress(22, "Scene data extracted.");
                }
                catch { /* extractor failed; proceed without context — same behavior as single render */ }

                // View names are read here, before the task starts, and are later used as file
                // names. They fall back to viewA and viewB when a viewport has no name.
                string viewNameA = viewA.ActiveViewport?.Name ?? "viewA";
                string viewNameB = viewB.ActiveViewport?.Name ?? "viewB";

                progress.UpdateProgress(25, "Sending both views to server...");
                // The task is started and discarded. Because nothing observes its result, every
                // exception path is handled inside it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // currentProgress is shared by the timer callback and the status callback
                        // below. The timer adds 1 every 3 seconds and stops at 85, so starting
                        // from 25 it needs 60 ticks, about three minutes, to reach that cap.
                        int currentProgress = 25;
                        System.Threading.Timer progressTimer = new System.Threading.Timer(_ =>
                        {
                            try
                            {
                                if (currentProgress < 85)
                                {
                                    currentProgress++;
                                    progress.UpdateProgress(currentProgress, "Generating dual render...");
                                }
                            }
                            catch { }
                        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));

                        byte[] imageBytesA = File.ReadAllBytes(imagePathA);
                        byte[] imageBytesB = File.ReadAllBytes(imagePathB);

                        // Backend status messages change only the text. They pass the timer's
                        // current value, so they never move the bar themselves. The progress
                        // window's token lets a cancel reach the request.
                        var (bytesA, bytesB) = await BackendRenderService.RenderDual(
                            jwt, imageBytesA, imageBytesB, userPrompt, contextA, contextB,
                            status => progress.UpdateProgress(currentProgress, status), progress.CancellationToken);

                        progressTimer.Dispose();
                        progress.UpdateProgress(88, "Saving images...");

                        // Results go into a folder named by the local date in yyyy-MM-dd form
                        // under the renders folder, created if it is missing.
                        string dateFolder = Path.Combine(ConfigManager.RendersFolder,
                                                         DateTime.Now.ToString("yyyy-MM-dd"));
                        Directory.CreateDirectory(dateFolder);

                        // The two files are saved in order. If both views share a name, the second
                        // call sees the first file and takes the next number.
                        string renderPathA = SaveUnique(dateFolder, viewNameA, bytesA);
                        string renderPathB = SaveUnique(dateFolder, viewNameB, bytesB);

                        progress.UpdateProgress(95, "Done.");
                        progress.Complete();
                        // The short delay leaves the completed state visible before the window
                        // closes.
                        await Task.Delay(800);
                        progress.CloseWindow();

                        // Each file is opened in its own try, so if one fails to open the other is
                        // still tried.
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            RhinoApp.WriteLine($"DrariFen: dual render saved to {dateFolder}");
                            if (openWhenDone)
                            {
                                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(renderPathA) { UseShellExecute = true }); } catch { }
                                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(renderPathB) { UseShellExecute = true }); } catch { }
                            }
                        }));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // An unauthorized error clears stored auth, so the next run goes through
                        // the login dialog again.
                        progress.CloseWindow();
                        ConfigManager.ClearAuth();
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine("DrariFen: session expired. Please sign in again.")));
                    }
                    catch (InsufficientCreditsException ice)
                    {
                        progress.CloseWindow();
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine($"DrariFen: insufficient credits ({ice.CurrentCredits}). Dual render requires 2 credits.")));
                    }
                    catch (Exception ex)
                    {
                        Log($"ERROR: {ex}");
                        progress.CloseWindow();
                        RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine("DrariFen: " + ex.Message)));
                    }
                });

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Only failures raised before the background task starts reach this handler.
                // Errors inside the task are handled there.
                Log($"FATAL: {ex}");
                RhinoApp.WriteLine("DrariFen: " + ex.Message);
                return Result.Failure;
            }
        }

        /// <summary>
        /// Splits the view name on invalid file-name characters and rejoins the pieces with
        /// underscores. It then appends _dual_ and a counter that starts at 001 and rises until the
        /// name is free. For example, Top/Left becomes Top_Left_dual_001.png, or _002 if that file
        /// exists. D3 sets only a minimum width, so the thousandth file ends in _dual_1000.
        /// </summary>
        private static string SaveUnique(string folder, string viewName, byte[] data)
        {
            string baseName = string.Join("_", viewName.Split(Path.GetInvalidFileNameChars()));
            string fileName = baseName + "_dual_001.png";
            int number = 1;
            while (File.Exists(Path.Combine(folder, fileName)))
            {
                number++;
                fileName = $"{baseName}_dual_{number:D3}.png";
            }
            string fullPath = Path.Combine(folder, fileName);
            File.WriteAllBytes(fullPath, data);
            return fullPath;
        }
    }
}
