/*
 * Sends viewport images to the backend's render endpoints and tracks the account's credit balance.
 * Render calls build a multipart form with the prompt, optional context strings and PNG parts, and
 * attach the JWT as a Bearer header. They map 401 to UnauthorizedAccessException, 402 to
 * InsufficientCreditsException carrying the balance, and other failures to an Exception with the
 * server's "error" text. On success they decode the base64 images and store the returned balance
 * through ConfigManager.SaveCachedCredits, as GetCredits also does. CheckVersion and
 * GetCheckoutUrl each read reply fields, and a private helper turns near-white pixels of a PNG
 * transparent.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorveRia.Services
{
    /// <summary>
    /// Sends renders through the backend — auth-protected, credit-gated.
    /// </summary>
    public static class BackendRenderService
    {
        /// <summary>
        /// This client is separate from the auth client and shared by all methods here; the
        /// six-minute limit covers long render requests and also applies to the short credit,
        /// version and checkout calls.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(6)
        };

        /// <summary>
        /// Single render: PNG bytes in, PNG bytes out.
        /// jwt = access token from AuthService.
        /// provider = "nanobanana" by default.
        /// </summary>
        public static async Task<byte[]> RenderImage(string jwt, byte[] imageBytes, string prompt, string viewContext = null, string provider = "nanobanana", CancellationToken cancellationToken = default)
        {
            // Disposing the form at the end of the block also disposes the string and byte parts
            // added to it.
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent(prompt), "prompt");
                form.Add(new StringContent(provider), "provider");
                // viewContext is sent only when non-empty, so the server sees no field at all
                // rather than a blank one.
                if (!string.IsNullOrEmpty(viewContext))
                    form.Add(new StringContent(viewContext), "viewContext");

                // The part is labelled image/png whatever the bytes hold, so callers must pass PNG
                // data.
                var imgContent = new ByteArrayContent(imageBytes);
                imgContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                form.Add(imgContent, "image", "source.png");

                var request = new HttpRequestMessage(HttpMethod.Post, Config.ConfigManager.BackendUrl + "/render");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                request.Content = form;

                var response = await _client.SendAsync(request, cancellationToken);
                // The token reaches only SendAsync; these checks stop the method if cancellation
                // is requested between the awaits, before the body is parsed or credits are
                // cached.
                cancellationToken.ThrowIfCancellationRequested();
                string responseText = await response.Content.ReadAsStringAsync();
                cancellationToken.ThrowIfCancellationRequested();

                // 401 is tested before the body is inspected, so an expired session maps to
                // UnauthorizedAccessException even when the reply is an HTML page.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Session expired. Please sign in again.");

                // A crashed or timed-out server returns an HTML error page, not JSON.
                // Surface that as a clean error instead of "Unexpected character".
                if (string.IsNullOrEmpty(responseText) || responseText.TrimStart().StartsWith("<"))
                    throw new Exception($"Server returned an error page ({response.StatusCode}). The render may have timed out — try a shorter prompt or try again.");

                if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                {
                    // The 402 body carries the current balance; a missing "credits" field is
                    // reported as 0.
                    var nb      = JObject.Parse(responseText);
                    int credits = nb["credits"]?.Value<int>() ?? 0;
                    throw new InsufficientCreditsException(credits);
                }

                if (!response.IsSuccessStatusCode)
                {
                    var err = JObject.Parse(responseText);
                    throw new Exception(err["error"]?.ToString() ?? $"Server error ({response.StatusCode})");
                }

                // On the success path "image" must hold base64 PNG data: an empty or absent field
                // throws here, and malformed base64 makes Convert.FromBase64String throw a
                // FormatException.
                var rb         = JObject.Parse(responseText);
                string b64     = rb["image"]?.ToString();
                if (string.IsNullOrEmpty(b64))
                    throw new Exception("No image in server response.");

                // The balance is cached before the image is decoded, so a decode failure still
                // leaves the new balance stored; an absent field caches 0.
                int newCredits = rb["credits"]?.Value<int>() ?? 0;
                DorveRia.Config.ConfigManager.SaveCachedCredits(newCredits);

                return Convert.FromBase64String(b64);
            }
        }

        /// <summary>
        /// Dual render: send two images, get two renders back.
        /// </summary>
        public static async Task<(byte[] imageA, byte[] imageB)> RenderDual(
            string jwt,
            byte[] imageA, byte[] imageB,
            string prompt,
            string contextA = null, string contextB = null,
            Action<string> onStatus = null, CancellationToken cancellationToken = default)
        {
            // Mirrors RenderImage for two views but sends no provider field, posts to /render/dual
            // and reports progress through onStatus once, just before sending.
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent(prompt), "prompt");
                if (!string.IsNullOrEmpty(contextA)) form.Add(new StringContent(contextA), "contextA");
                if (!string.IsNullOrEmpty(contextB)) form.Add(new StringContent(contextB), "contextB");

                var imgA = new ByteArrayContent(imageA);
                imgA.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                form.Add(imgA, "imageA", "viewA.png");

                var imgB = new ByteArrayContent(imageB);
                imgB.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                form.Add(imgB, "imageB", "viewB.png");

                var request = new HttpRequestMessage(HttpMethod.Post, Config.ConfigManager.BackendUrl + "/render/dual");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                request.Content = form;

                onStatus?.Invoke("Sending to server...");

                var response = await _client.SendAsync(request, cancellationToken);
                // Cancellation applies only to SendAsync here; once the response arrives, the body
                // is read and handled to completion.
                string responseText = await response.Content.ReadAsStringAsync();

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Session expired. Please sign in again.");

                if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                {
                    var nb         = JObject.Parse(responseText);
                    int credits    = nb["credits"]?.Value<int>() ?? 0;
                    throw new InsufficientCreditsException(credits);
                }

                if (!response.IsSuccessStatusCode)
                {
                    var err = JObject.Parse(responseText);
                    throw new Exception(err["error"]?.ToString() ?? $"Server error ({response.StatusCode})");
                }

                var rb         = JObject.Parse(responseText);
                // As in RenderImage, credits are cached before either image is decoded.
                int newCredits = rb["credits"]?.Value<int>() ?? 0;
                DorveRia.Config.ConfigManager.SaveCachedCredits(newCredits);

                // Each output is decoded from its matching reply field, imageA first and then
                // imageB.
                byte[] outA = Convert.FromBase64String(rb["imageA"]?.ToString() ?? "");
                byte[] outB = Convert.FromBase64String(rb["imageB"]?.ToString() ?? "");

                return (outA, outB);
            }
        }

        // Converts near-white pixels to transparency.
        // Only removes pixels where R, G, B are all above threshold — won't touch grey geometry.
        private static byte[] MakeWhiteTransparent(byte[] pngBytes, CancellationToken cancellationToken = default)
        {
            // Drawing the source onto a fresh 32bpp ARGB bitmap gives every input, whatever its
            // pixel format, an alpha channel and four bytes per pixel, which the index arithmetic
            // below relies on.
            using (var inputStream = new System.IO.MemoryStream(pngBytes))
            using (var original = new System.Drawing.Bitmap(inputStream))
            using (var result = new System.Drawing.Bitmap(original.Width, original.Height,
                                      System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                // Draw original onto transparent bitmap
                using (var g = System.Drawing.Graphics.FromImage(result))
                    g.DrawImage(original, 0, 0, original.Width, original.Height);

                // Now scan and kill near-white pixels
                var rect = new System.Drawing.Rectangle(0, 0, result.Width, result.Height);
                // The lock exposes the raw pixel buffer; the finally block makes sure UnlockBits
                // runs even if cancellation throws mid-scan.
                var bmpData = result.LockBits(rect,
                    System.Drawing.Imaging.ImageLockMode.ReadWrite,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                try
                {
                    int stride = bmpData.Stride;
                    int height = bmpData.Height;
                    int width  = bmpData.Width;
                    // stride * height bytes covers every row, including any padding at row ends,
                    // so one Marshal.Copy reads the whole image.
                    var pixels = new byte[stride * height];
                    System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);

                    const int WHITE_THRESHOLD = 240; // near-white = 240+ in R, G, B

                    for (int y = 0; y < height; y++)
                    {
                        // Poll for cancellation once per 32 rows.
                        if ((y & 31) == 0) cancellationToken.ThrowIfCancellationRequested();
                        int rowStart = y * stride;
                        for (int x = 0; x < width; x++)
                        {
                            // Format32bppArgb stores each pixel as B, G, R, A bytes; for x = 3 the
                            // pixel starts at rowStart + 12 and its alpha sits at rowStart + 15.
                            int i = rowStart + (x * 4);
                            byte b = pixels[i];
                            byte g = pixels[i + 1];
                            byte r = pixels[i + 2];

                            // All three channels must reach 240: (245, 250, 241) becomes fully
                            // transparent, while (245, 250, 239) or a mid grey such as (200, 200,
                            // 200) keeps its alpha.
                            if (r >= WHITE_THRESHOLD && g >= WHITE_THRESHOLD && b >= WHITE_THRESHOLD)
                                pixels[i + 3] = 0; // set alpha to 0 = transparent
                        }
                    }

                    // Edits live in the managed copy until this write-back, which must happen
                    // before UnlockBits.
                    System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmpData.Scan0, pixels.Length);
                }
                finally
                {
                    result.UnlockBits(bmpData);
                }

                // Save as PNG
                using (var outStream = new System.IO.MemoryStream())
                {
                    // PNG output keeps the alpha channel set above.
                    result.Save(outStream, System.Drawing.Imaging.ImageFormat.Png);
                    return outStream.ToArray();
                }
            }
        }

        /// <summary>
        /// 401 is checked before the body is read; on success the balance is cached the same way
        /// the render calls do, so GetCredits refreshes the stored value.
        /// </summary>
        public static async Task<int> GetCredits(string jwt)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Config.ConfigManager.BackendUrl + "/credits");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            var response = await _client.SendAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Session expired.");

            string responseText = await response.Content.ReadAsStringAsync();
            var json = JObject.Parse(responseText);
            if (!response.IsSuccessStatusCode)
                throw new Exception(json["error"]?.ToString() ?? $"Server error ({response.StatusCode})");
            int credits = json["credits"]?.Value<int>() ?? 0;
            Config.ConfigManager.SaveCachedCredits(credits);
            return credits;
        }

        /// <summary>
        /// An unauthenticated GET; either tuple element is null when its field is absent from the
        /// reply.
        /// </summary>
        public static async Task<(string version, string downloadUrl)> CheckVersion()
        {
            var response = await _client.GetAsync(Config.ConfigManager.BackendUrl + "/version");
            var json     = JObject.Parse(await response.Content.ReadAsStringAsync());
            return (json["version"]?.ToString(), json["downloadUrl"]?.ToString());
        }

        /// <summary>
        /// Posts the chosen pack name with the Bearer token and returns the reply's "url" field, or
        /// null when it is absent.
        /// </summary>
        public static async Task<string> GetCheckoutUrl(string jwt, string pack)
        {
            var body    = new JObject { ["pack"] = pack };
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, Config.ConfigManager.BackendUrl + "/stripe/checkout-session");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            request.Content = content;

            var response = await _client.SendAsync(request);
            var json     = JObject.Parse(await response.Content.ReadAsStringAsync());
            return json["url"]?.ToString();
        }
    }

    /// <summary>
    /// Raised for HTTP 402 from the render calls; CurrentCredits holds the balance parsed from that
    /// reply, 0 when the field is missing.
    /// </summary>
    public class InsufficientCreditsException : Exception
    {
        public int CurrentCredits { get; }
        public InsufficientCreditsException(int credits) : base("Insufficient credits")
            => CurrentCredits = credits;
    }
}
