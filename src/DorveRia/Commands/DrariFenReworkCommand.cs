/*
 * Runs the DrariFenRework command. It makes sure the user is signed in, asks for a saved PNG and a
 * new prompt, then sends the file's bytes to BackendRenderService.RenderImage on a thread-pool
 * task while a progress window shows the status. The returned image is written into a folder named
 * for the current date (yyyy-MM-dd) under RendersFolder, and the outcome is reported in the
 * command history on the UI thread. RunCommand returns Success as soon as the task has started, so
 * every failure after that point is reported through messages and never through the Result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using DorveRia.Config;
using DorveRia.Services;
using DorveRia.UI;

namespace DorveRia.Commands
{
    /// <summary>
    /// DrariFenRework — re-prompts a previously saved render: the chosen PNG goes back to the
    /// backend with a new prompt, and the result is saved in today's renders folder.
    /// </summary>
    public class DrariFenReworkCommand : Command
    {
        public override string EnglishName => "DrariFenRework";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                DrariFenRenderCommand.Log("=== DrariFenRework started ===");

                // The login dialog appears only when no session is stored, and cancelling it ends
                // the command with Cancel before any file is asked for.
                if (!ConfigManager.IsLoggedIn())
                {
                    var loginDialog = new LoginDialog();
                    if (loginDialog.ShowDialog() != true)
                        return Result.Cancel;
                }

                // The token is read once here and captured by the background task, so a token that
                // expires during the request is handled by the UnauthorizedAccessException branch
                // below.
                var jwt = ConfigManager.GetJwtToken();

                // ── Pick the saved render ──────────────────────────────────────
                var fileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "DrariFen — choose a render to rework",
                    Filter = "PNG images (*.png)|*.png",
                    InitialDirectory = ConfigManager.RendersFolder,
                };
                if (fileDialog.ShowDialog() != true)
                    return Result.Cancel;
                string sourcePath = fileDialog.FileName;

                var renderDialog = new RenderDialog(isRework: true);
                if (renderDialog.ShowDialog() != true)
                    return Result.Cancel;
                // The dialog's values are copied into locals so that the background task uses them
                // without touching the dialog.
                var userPrompt = renderDialog.Prompt;
                var openWhenDone = renderDialog.OpenWhenDone;
                var provider = renderDialog.SelectedProvider;

                DrariFenRenderCommand.Log($"Rework of {sourcePath}, Prompt: {userPrompt}, Provider: {provider}");

                var progress = new ProgressWindow();
                progress.Show();
                progress.UpdateProgress(10, "Sending render to server...");

                // The task is discarded and never awaited, so each exception must be caught inside
                // it; anything it failed to catch would never reach RunCommand.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        byte[] imageBytes = File.ReadAllBytes(sourcePath);
                        // The fourth argument is null here; in the tests, a render fills that
                        // argument with a viewport description.
                        byte[] pngBytes = await BackendRenderService.RenderImage(
                            jwt, imageBytes, userPrompt, null, provider, progress.CancellationToken);
                        // Checking again after the await means a cancel that arrives after the
                        // server has answered still skips saving the file.
                        progress.CancellationToken.ThrowIfCancellationRequested();
                        progress.UpdateProgress(90, "Saving image...");

                        // ── Save (unique name in today's date folder) ──────────────
                        var dateFolder = Path.Combine(ConfigManager.RendersFolder, DateTime.Now.ToString("yyyy-MM-dd"));
                        Directory.CreateDirectory(dateFolder);
                        // For example, a source named house.png gives the base name house_rework,
                        // and GetUniqueFileName then picks the final file name inside the date
                        // folder.
                        string baseName = Path.GetFileNameWithoutExtension(sourcePath) + "_rework";
                        string savedPath = Path.Combine(dateFolder, DrariFenRenderCommand.GetUniqueFileName(dateFolder, baseName));
                        File.WriteAllBytes(savedPath, pngBytes);

                        DrariFenRenderCommand.Log("Rework saved to: " + savedPath);
                        progress.Complete();
                        // The pause keeps the completed progress window on screen for 800 ms
                        // before it closes.
                        await Task.Delay(800);
                        progress.CloseWindow();

                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            RhinoApp.WriteLine($"DrariFen: rework saved to {savedPath}");
                            if (openWhenDone)
                            {
                                // Opening the image has its own try, so a failed shell launch only
                                // writes a message and the saved file is kept.
                                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(savedPath) { UseShellExecute = true }); }
                                catch (Exception openEx) { RhinoApp.WriteLine("DrariFen: could not open image — " + openEx.Message); }
                            }
                        }));
                    }
                    catch (OperationCanceledException) when (progress.IsCancelled)
                    {
                        // Only cancellations that the progress window reports as IsCancelled land
                        // here; any other OperationCanceledException, such as a
                        // TaskCanceledException from a timeout, passes to the general handler
                        // below.
                        progress.CloseWindow();
                        RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine("DrariFen: render cancelled.")));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        progress.CloseWindow();
                        // Clearing the stored auth makes the next run see no session, so it shows
                        // the login dialog again.
                        ConfigManager.ClearAuth();
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine("DrariFen: session expired. Please run DrariFenRework again to sign in.")));
                    }
                    catch (InsufficientCreditsException ice)
                    {
                        progress.CloseWindow();
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                            RhinoApp.WriteLine($"DrariFen: no credits remaining ({ice.CurrentCredits}). Buy more at https://drarifen.example")));
                    }
                    catch (Exception ex)
                    {
                        DrariFenRenderCommand.Log($"ERROR: {ex}");
                        progress.CloseWindow();
                        string errorMsg = ex.Message;
                        // The 503/UNAVAILABLE text check comes first; a TaskCanceledException is
                        // only mapped to the timeout message when that check fails, and any other
                        // error shows its own message.
                        if (errorMsg.Contains("503") || errorMsg.Contains("UNAVAILABLE"))
                            errorMsg = "Server is currently overloaded. Please try again in a moment.";
                        else if (ex is TaskCanceledException)
                            errorMsg = "Request timed out. Please try again.";
                        RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine("DrariFen: " + errorMsg)));
                    }
                });

                return Result.Success;
            }
            catch (Exception ex)
            {
                // This outer handler covers only the synchronous steps (dialogs and the progress
                // window); errors inside the background task never reach it.
                DrariFenRenderCommand.Log($"FATAL: {ex}");
                RhinoApp.WriteLine("DrariFen: " + ex.Message);
                return Result.Failure;
            }
        }
    }
}
