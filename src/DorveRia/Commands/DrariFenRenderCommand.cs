/*
 * Renders the active view. On the calling thread it checks login, collects the prompt, provider
 * and open option from a dialog, captures the view to an image, and tries to extract a text
 * context for it. The backend request, the saving and the reporting run on a background task, so
 * RunCommand returns Success once that task starts. A timer advances the progress bar while the
 * request is pending, and both the progress window's Cancelled event and its cancellation token
 * stop the work. Log and GetUniqueFileName are internal static, so they can be called from
 * elsewhere in the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using DorveRia.Config;
using DorveRia.Services;
using DorveRia.UI;

namespace DorveRia.Commands
{
    /// <summary>
    /// Keeps no instance fields. All state for one run lives in locals captured by its background
    /// task.
    /// </summary>
    public class DrariFenRenderCommand : Command
    {
        public override string EnglishName => "DrariFenRender";

        // ── File logger ───────────────────────────────────────────────────────
        internal static void Log(string msg)
        {
            // Writes to the same ConfigManager.LogPath as the dual render's logger but without a
            // tag, so lines from both commands interleave in one file.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.LogPath));
                File.AppendAllText(ConfigManager.LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { /* never let logging crash the plugin */ }
        }

        // ── Command entry point ───────────────────────────────────────────────
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                Log("=== DrariFenRender started ===");

                // With no active view the command ends with Failure before any login or dialog is
                // shown.
                RhinoView activeView = doc.Views.ActiveView;
                if (activeView == null)
                {
                    RhinoApp.WriteLine("DrariFen: no active view.");
                    return Result.Failure;
                }

                // ── Auth check ──────────────────────────────────────────────────
                if (!ConfigManager.IsLoggedIn())
                {
                    // Not logged in — show login dialog
                    var loginDialog = new LoginDialog();
                    if (loginDialog.ShowDialog() != true)
                        return Result.Cancel;
                }

                // The token is read after the optional login, so a sign-in made just above is
                // reflected in jwt.
                var jwt = ConfigManager.GetJwtToken();
                // isDual=false: single-view, no env-lock guidance
                var renderDialog = new RenderDialog(isRework: false);
                if (renderDialog.ShowDialog() != true)
                    return Result.Cancel;
                var userPrompt = renderDialog.Prompt;
                var openWhenDone = renderDialog.OpenWhenDone;
                // The selected provider is passed on to RenderImage below, along with the prompt
                // and context.
                var provider = renderDialog.SelectedProvider;

                Log($"Prompt: {userPrompt}, Provider: {provider}");

                // ── Show progress ────────────────────────────────────────────────
                var progress = new ProgressWindow();
                progress.Show();
                progress.UpdateProgress(5, "Capturing view...");

                // ── Step 1: Capture view ─────────────────────────────────────────
                string exportedImagePath;
                // If the capture fails, the progress window closes and the command ends with
                // Failure; nothing is sent.
                try
                {
                    exportedImagePath = ViewCaptureService.CaptureView(activeView, ViewCaptureService.DefaultPixelSize);
                    Log("View captured: " + exportedImagePath);
                    progress.UpdateProgress(15, "View captured.");
                }
                catch (Exception ex)
                {
                    progress.CloseWindow();
                    Log($"View capture failed: {ex}");
                    RhinoApp.WriteLine("DrariFen: failed to capture view — " + ex.Message);
                    return Result.Failure;
                }

                // ── Step 1.5: Extract view context ───────────────────────────────
                string viewName = activeView.ActiveViewport?.Name ?? "view";
                string viewContext = null;
                // Context is optional. An extraction error is logged, viewContext stays null, and
                // null is what gets sent.
                try
                {
                    progress.UpdateProgress(20, "Extracting scene data...");
                    viewContext = ViewDataExtractorService.ExtractViewContext(doc, activeView);
                    progress.UpdateProgress(30, "Scene data extracted.");
                }
                catch (Exception ex)
                {
                    Log("Context extraction failed (continuing without): " + ex.Message);
                }

                // ── Step 2: Call backend ─────────────────────────────────────────
                progress.UpdateProgress(35, "Sending to server...");

                // The task is started and discarded. Every outcome is reported from inside it,
                // through the log and InvokeOnUiThread.
                _ = Task.Run(async () =>
                {
                    // The timer is declared outside the try so the finally block can dispose it on
                    // every exit path. The null-conditional there covers an exception thrown
                    // before it is assigned.
                    System.Threading.Timer progressTimer = null;
                    try
                    {
                        Log("Starting backend render...");
                        progress.UpdateProgress(40, "Waiting for response...");

                        // Every 2 seconds the callback reads the bar's value through its
                        // dispatcher and raises it by one while it is below 85. With the bar at
                        // 40, that takes 45 ticks, about 90 seconds, after which the bar waits at
                        // 85 until the response arrives.
                        progressTimer = new System.Threading.Timer(_ =>
                        {
                            if (progress.IsCancelled) return;  // Skip updates once cancelled
                            try
                            {
                                int currentProgress = (int)progress.Dispatcher.Invoke(() =>
                                    progress.ProgressBar.Value);
                                // Gradually increase progress while waiting, but never jump to complete
                                if (currentProgress < 85)
                                {
                                    progress.UpdateProgress(currentProgress + 1, "Generating render...");
                                }
                            }
                            catch { }
                        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

                        // ── Cancellation handler ─────────────────────────────────
                        progress.Cancelled += (s, e) =>
                        {
                            try { progressTimer?.Dispose(); } catch { }
                        };

                        byte[] imageBytes = File.ReadAllBytes(exportedImagePath);

                        byte[] pngBytes = await BackendRenderService.RenderImage(
                            jwt, imageBytes, userPrompt, viewContext, provider, progress.CancellationToken);

                        progressTimer.Dispose();

                        // Check if user cancelled
                        progress.CancellationToken.ThrowIfCancellationRequested();

                        Log($"Server returned {pngBytes.Length} bytes");
                        progress.UpdateProgress(90, "Saving image...");

                        // ── Step 3: Save render (with unique name + date folder) ──────────
                        var rendersBase = ConfigManager.RendersFolder;
                        var dateFolder = Path.Combine(rendersBase, DateTime.Now.ToString("yyyy-MM-dd"));
                        Directory.CreateDirectory(dateFolder);

                        // GetUniqueFileName returns only the file name, so it is joined to the
                        // date folder here before the write.
                        string baseName = GetUniqueFileName(dateFolder, viewName);
                        string savedPath = Path.Combine(dateFolder, baseName);
                        File.WriteAllBytes(savedPath, pngBytes);

                        Log("Saved to: " + savedPath);
                        progress.UpdateProgress(95, "Saved: " + savedPath);
                        progress.Complete();

                        await Task.Delay(800); // brief pause to show 100%

                        progress.CloseWindow();

                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            RhinoApp.WriteLine($"DrariFen: render saved to {savedPath}");
                            if (openWhenDone)
                            {
                                try
                                {
                                    System.Diagnostics.Process.Start(
                                        new System.Diagnostics.ProcessStartInfo(savedPath) { UseShellExecute = true });
                                }
                                catch (Exception openEx)
                                {
                                    RhinoApp.WriteLine("DrariFen: could not open image — " + openEx.Message);
                                }
                            }
                        }));
                    }
                    catch (OperationCanceledException) when (progress.IsCancelled)
                    {
                        Log("Render cancelled by user");
                        progress.CloseWindow();
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            RhinoApp.WriteLine("DrariFen: render cancelled.");
                        }));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        progress.CloseWindow();
                        // Clearing auth makes the next run show the login dialog again.
                        ConfigManager.ClearAuth();
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine("DrariFen: session expired. Please run DrariFenRender again to sign in.")));
                    }
                    catch (InsufficientCreditsException ice)
                    {
                        progress.CloseWindow();
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine($"DrariFen: no credits remaining ({ice.CurrentCredits}). Buy more at https://drarifen.example")));
                    }
                    catch (Exception ex)
                    {
                        Log($"ERROR: {ex}");
                        progress.CloseWindow();
                        string errorMsg = ex.Message;
                        // Errors are mapped by message text first. A message containing 503 or
                        // UNAVAILABLE gets the overload text even when the error is a
                        // TaskCanceledException. Otherwise a TaskCanceledException gets the
                        // timeout text, and any other error shows its own message.
                        if (errorMsg.Contains("503") || errorMsg.Contains("UNAVAILABLE"))
                        {
                            errorMsg = "Server is currently overloaded. Please try again in a moment.";
                        }
                        else if (ex is System.Threading.Tasks.TaskCanceledException)
                        {
                            errorMsg = "Request timed out. Please try again.";
                        }
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine("DrariFen: " + errorMsg)));
                    }
                    finally
                    {
                        try { progressTimer?.Dispose(); } catch { }
                    }
                });

                return Result.Success;
            }
            catch (Exception ex)
            {
                // Only errors raised before the background task starts arrive here, and the
                // command then returns Failure.
                Log($"FATAL: {ex}");
                RhinoApp.WriteLine("DrariFen: " + ex.Message);
                return Result.Failure;
            }
        }

        /// <summary>
        /// Generates a unique filename by checking for existing files and appending
        /// a number if needed. Example: "Perspective_001.png", then "Perspective_002.png", etc.
        /// </summary>
        internal static string GetUniqueFileName(string folder, string viewName)
        {
            // Splitting on invalid file-name characters and rejoining with underscores turns
            // Top/Left into Top_Left.
            string baseName = string.Join("_", viewName.Split(Path.GetInvalidFileNameChars()));
            string fileName = $"{baseName}_001.png";
            int number = 1;

            // Keep checking for existing files and incrementing
            while (File.Exists(Path.Combine(folder, fileName)))
            {
                number++;
                fileName = $"{baseName}_{number:D3}.png";
            }

            return fileName;
        }
    }
}
