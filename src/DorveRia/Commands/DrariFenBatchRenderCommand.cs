/*
 * Sends every open standard model view of the active Rhino document to a rendering backend in one
 * batch. RunCommand checks for open views, a login and enough cached credits (one per view), then
 * reads prompt, provider and open-folder choice from a dialog. It captures each view to an image
 * file together with a text description of layers and materials from ViewDataExtractorService. A
 * background task then renders the jobs one at a time and saves results into a date-named folder
 * while updating a progress window. When the loop ends it prints a summary on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;
using DorveRia.Config;
using DorveRia.UI;
using DorveRia.Services;

namespace DorveRia.Commands
{
    public class DrariFenBatchRenderCommand : Command
    {
        public override string EnglishName => "DrariFenBatchRender";

        /// <summary>
        /// Appends a timestamped line tagged [Batch] to the shared log file, creating its folder
        /// first; any I/O error is swallowed so logging can never abort the command.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.LogPath));
                File.AppendAllText(ConfigManager.LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [Batch] {msg}\n");
            }
            catch { }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                Log("=== Batch Render started ===");

                // The two flags keep standard views and drop page (layout) views; each remaining
                // view becomes one job.
                var views = doc.Views.GetViewList(true, false).Where(v => v != null).ToList();

                if (views.Count == 0)
                {
                    RhinoApp.WriteLine("DrariFen: no viewports open.");
                    return Result.Failure;
                }

                // The JWT read below exists only after a login, so a closed or failed login dialog
                // cancels the whole command.
                if (!ConfigManager.IsLoggedIn())
                {
                    var loginDialog = new LoginDialog();
                    if (loginDialog.ShowDialog() != true)
                        return Result.Cancel;
                }

                var jwt = ConfigManager.GetJwtToken();
                int cachedCredits = ConfigManager.GetCachedCredits();

                // The check uses the locally cached credit count and no server query: with 4 views
                // and 3 cached credits the command stops before any capture. A view that later
                // fails to capture still counted here.
                if (cachedCredits < views.Count)
                {
                    RhinoApp.WriteLine($"DrariFen: batch render of {views.Count} views requires {views.Count} credits. You have {cachedCredits}.");
                    return Result.Failure;
                }

                // Prompt, provider and the open-folder choice are read once here and captured by
                // the background task, so later dialog changes do not affect a running batch.
                var dialog = new RenderDialog(isRework: false);
                if (dialog.ShowDialog() != true)
                    return Result.Cancel;

                string userPrompt = dialog.Prompt;
                bool openWhenDone = dialog.OpenWhenDone;
                string provider = dialog.SelectedProvider;

                var viewJobs = new List<BatchJob>();
                foreach (var view in views)
                {
                    try
                    {
                        // Captures run on the command's thread before the background task starts.
                        // A capture exception drops only that view and is logged, while a failed
                        // context extraction just leaves ViewContext null.
                        string imagePath = ViewCaptureService.CaptureView(view, ViewCaptureService.DefaultPixelSize);
                        string viewContext = null;
                        try { viewContext = ViewDataExtractorService.ExtractViewContext(doc, view); } catch { }

                        viewJobs.Add(new BatchJob
                        {
                            ViewName = view.ActiveViewport?.Name ?? "view",
                            ImagePath = imagePath,
                            ViewContext = viewContext,
                        });
                    }
                    catch (Exception ex)
                    {
                        Log($"Failed to capture {view.ActiveViewport?.Name}: {ex.Message}");
                    }
                }

                if (viewJobs.Count == 0)
                {
                    RhinoApp.WriteLine("DrariFen: failed to capture any views.");
                    return Result.Failure;
                }

                // The window starts at 5%, and each job then moves it within the 10–95 band
                // computed in the loop.
                var progress = new ProgressWindow();
                progress.Show();

                int total = viewJobs.Count;
                progress.UpdateProgress(5, $"Batch render: 0/{total} complete");

                // The task is not awaited, so RunCommand returns Success once it is started; the
                // batch outcome is reported only by the summary line printed later.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    int completed = 0;
                    int failed = 0;
                    var savedFiles = new List<string>();

                    // Results go into a subfolder named yyyy-MM-dd by the local clock.
                    string dateFolder = System.IO.Path.Combine(ConfigManager.RendersFolder, DateTime.Now.ToString("yyyy-MM-dd"));
                    Directory.CreateDirectory(dateFolder);

                    foreach (var job in viewJobs)
                    {
                        try
                        {
                            // Maps handled jobs onto 10–95: with total 4 and completed 2, (2/4)×85
                            // = 42.5, truncated to 42, plus 10 gives 52.
                            int pct = (int)(((double)completed / total) * 85) + 10;
                            progress.UpdateProgress(pct, $"Rendering {completed + 1}/{total}: {job.ViewName}...");

                            var imgBytes = File.ReadAllBytes(job.ImagePath);
                            // The progress window's cancellation token is passed on; a
                            // cancellation exception lands in the general catch below and counts
                            // as one failed job.
                            byte[] resultBytes = await BackendRenderService.RenderImage(jwt, imgBytes, userPrompt, job.ViewContext, provider, progress.CancellationToken);

                            // Characters not allowed in file names are split out and replaced by
                            // underscores, e.g. "Front/A" becomes "Front_A".
                            string safeName = string.Join("_", job.ViewName.Split(Path.GetInvalidFileNameChars()));
                            string outPath = System.IO.Path.Combine(dateFolder, DrariFenRenderCommand.GetUniqueFileName(dateFolder, safeName));
                            File.WriteAllBytes(outPath, resultBytes);
                            savedFiles.Add(outPath);

                            completed++;
                            progress.UpdateProgress(
                                (int)(((double)completed / total) * 85) + 10,
                                $"Batch render: {completed}/{total} complete");

                            // One-second pause after each successful render; failed jobs go
                            // straight to the next.
                            await System.Threading.Tasks.Task.Delay(1000);
                        }
                        catch (InsufficientCreditsException)
                        {
                            // completed counts jobs already handled, failed or not, so total −
                            // completed covers the current job and all remaining ones: with total
                            // 5 and completed 2, failed grows by 3 and the loop stops.
                            Log($"Insufficient credits at view {completed + 1}");
                            failed += total - completed;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log($"ERROR rendering {job.ViewName}: {ex.Message}");
                            failed++;
                            // Advancing completed keeps the progress figures and the credit
                            // arithmetic above in step.
                            completed++;
                        }
                    }

                    progress.Complete();
                    // Short pause so the finished state is visible before the window closes.
                    await System.Threading.Tasks.Task.Delay(500);
                    progress.CloseWindow();

                    // The count comes from files actually written, so failed jobs lower it.
                    string summaryMsg = $"DrariFen batch complete: {savedFiles.Count}/{total} rendered. Saved to {dateFolder}";
                    if (failed > 0)
                        summaryMsg += $" ({failed} failed)";

                    // Console output and opening the folder are marshalled to Rhino's UI thread
                    // because this code runs on a thread-pool thread.
                    Rhino.RhinoApp.InvokeOnUiThread(() =>
                    {
                        RhinoApp.WriteLine(summaryMsg);

                        if (openWhenDone && savedFiles.Count > 0)
                        {
                            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dateFolder) { UseShellExecute = true }); } catch { }
                        }
                    });
                });

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Failures before the task starts log the full exception with stack trace and show
                // only its message in the command line.
                Log($"FATAL: {ex}");
                RhinoApp.WriteLine($"DrariFen: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// Per-view data gathered on the command thread and handed to the background loop.
        /// </summary>
        private class BatchJob
        {
            public string ViewName { get; set; }
            public string ImagePath { get; set; }
            public string ViewContext { get; set; }
        }
    }
}
