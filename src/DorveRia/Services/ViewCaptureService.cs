using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Display;

namespace DorveRia.Services
{
    /// <summary>
    /// Captures a Rhino viewport straight to a PNG file.
    /// </summary>
    public static class ViewCaptureService
    {
        /// <summary>Longest edge of the captured image in pixels.</summary>
        public const int DefaultPixelSize = 1024;

        /// <summary>
        /// Captures one viewport to a PNG, saves it and returns the file path.
        /// </summary>
        public static string CaptureView(RhinoView view, int pixelSize = DefaultPixelSize)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));

            // Eight hex characters of a new GUID give each call its own folder, so repeated
            // captures of a viewport with the same name never overwrite each other.
            string sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
            string baseDir   = Path.Combine(Path.GetTempPath(), "DrariFen", $"cap_{sessionId}");
            Directory.CreateDirectory(baseDir);

            // Output matches the viewport's own aspect ratio (longest edge = pixelSize) so the
            // render doesn't distort a 16:9 widescreen view into a square. Falls back to a
            // square capture if the client rect isn't available.
            System.Drawing.Size client;
            try { client = view.ClientRectangle.Size; } catch { client = System.Drawing.Size.Empty; }

            int w, h;
            if (client.Width > 0 && client.Height > 0)
            {
                double aspect = (double)client.Width / client.Height;
                // A 1920×1080 client gives aspect 1.777…, so w = 1024 and h = round(1024 / 1.777…)
                // = 576. A 1080×1920 client gives h = 1024 and w = 576.
                if (aspect >= 1.0) { w = pixelSize; h = (int)Math.Round(pixelSize / aspect); }
                else               { h = pixelSize; w = (int)Math.Round(pixelSize * aspect); }
            }
            else { w = h = pixelSize; }

            var capture = new ViewCapture
            {
                Width                  = w,
                Height                 = h,
                ScaleScreenItems       = false,
                DrawAxes               = false,
                DrawGrid               = false,
                DrawGridAxes           = false,
                TransparentBackground  = false
            };
            // The bitmap is disposed once it is saved; only the path is returned.
            using (Bitmap bmp = capture.CaptureToBitmap(view))
            {
                if (bmp == null)
                    throw new Exception("Rhino ViewCapture returned no bitmap.");

                string safeName = SafeName(view.ActiveViewport.Name ?? "view");
                string filename  = $"capture - {safeName}.png";
                string capturePath = Path.Combine(baseDir, filename);

                bmp.Save(capturePath, ImageFormat.Png);
                return capturePath;
            }
        }

        /// <summary>Convenience: capture the document's active view.</summary>
        public static string CaptureActiveView(RhinoDoc doc, int pixelSize = DefaultPixelSize)
        {
            var view = doc.Views.ActiveView
                       ?? throw new InvalidOperationException("No active view in this Rhino document.");
            return CaptureView(view, pixelSize);
        }

        private static string SafeName(string name)
        {
            // Null or empty names fall back to "view", giving "capture - view.png".
            if (string.IsNullOrEmpty(name)) return "view";
            // The invalid characters include the path separators, so a viewport name cannot place
            // the file outside baseDir.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
