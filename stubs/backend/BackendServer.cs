// Stand-in for the DrariFen cloud backend, which can't be had here: real sign-in (mail, Google),
// billing and AI image generation are not rebuilt. It is a plain HttpListener server on 127.0.0.1
// that keeps accounts, tokens and credits in memory, writes verification codes to an outbox file
// instead of mailing them, and "renders" by echoing the uploaded image back. Credits are only ever
// given by SetCredits (a test's own call); checkout never takes payment nor adds credits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DrariFen.Backend
{
    public class BackendServer : IDisposable
    {
        private sealed class Account { public string Password, Code; public bool Verified; public int Credits; }

        private sealed class Reply
        {
            public int Status;
            public string Body, Type = "application/json";
            public Reply(int status, JObject body) { Status = status; Body = body.ToString(Newtonsoft.Json.Formatting.None); }
            public Reply(int status, string html) { Status = status; Body = html; Type = "text/html; charset=utf-8"; }
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> googleSessions = new Dictionary<string, string>();
        private readonly string version, outboxPath;
        private HttpListener listener;
        private string baseUrl;

        public BackendServer(string version, string outboxPath)
        {
            this.version = version;
            this.outboxPath = outboxPath;
        }

        public string Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            baseUrl = "http://127.0.0.1:" + port;
            listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "DrariFenBackend" }.Start();
            return baseUrl;
        }

        public void SetCredits(string email, int credits)
        {
            lock (gate)
            {
                if (!accounts.TryGetValue(email, out var account)) throw new InvalidOperationException("No account for " + email + ".");
                account.Credits = credits;
            }
        }

        public void Dispose()
        {
            try { listener?.Close(); } catch (ObjectDisposedException) { }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: DrariFenBackend.exe PORT [VERSION] [OUTBOX]");
                Environment.Exit(2);
                return;
            }
            string outbox = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "drarifen-outbox.txt");
            var server = new BackendServer(args.Length > 1 ? args[1] : "1.0.0", outbox);
            Console.WriteLine($"DrariFen backend stand-in listening on {server.Start(port)}; codes go to {outbox}");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try { reply = Handle(context.Request); }
            catch (Exception e) { reply = new Reply(500, new JObject { ["error"] = e.Message }); }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.Type;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { } // the client went away
        }

        private static Reply Json(int status, params (string key, JToken value)[] fields)
        {
            var o = new JObject();
            foreach (var (key, value) in fields) o[key] = value;
            return new Reply(status, o);
        }

        private static Reply Error(int status, string message) => Json(status, ("error", message));

        private Reply Handle(HttpListenerRequest req)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            switch (req.HttpMethod + " " + path)
            {
                case "POST /auth/register": return Register(ReadJson(req));
                case "POST /auth/login": return Login(ReadJson(req));
                case "POST /auth/verify": return Verify(ReadJson(req));
                case "POST /auth/resend-verification": return Resend(ReadJson(req));
                case "GET /auth/google": return Google(req.QueryString["session"], req.QueryString["email"]);
                case "GET /auth/google/poll": return Poll(req.QueryString["session"]);
                case "GET /version": return Json(200, ("version", version), ("downloadUrl", baseUrl + "/download"));
                case "GET /checkout": return new Reply(200, "<html><body><p>Stand-in checkout: no payment is taken and no credits are added.</p></body></html>");
                case "GET /credits":
                    lock (gate)
                    {
                        var account = Authorize(req);
                        return account == null ? Error(401, "Unauthorized") : Json(200, ("credits", account.Credits));
                    }
                case "POST /stripe/checkout-session":
                    lock (gate)
                        if (Authorize(req) == null) return Error(401, "Unauthorized");
                    return Json(200, ("url", baseUrl + "/checkout?pack=" + Uri.EscapeDataString((string)ReadJson(req)["pack"] ?? "")));
                case "POST /render": return Render(req, new[] { "image" }, 1);
                case "POST /render/dual": return Render(req, new[] { "imageA", "imageB" }, 2);
                default: return Error(404, "Not found");
            }
        }

        private static JObject ReadJson(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
        }

        private Account Authorize(HttpListenerRequest req)
        {
            string header = req.Headers["Authorization"];
            if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return tokens.TryGetValue(header.Substring(7).Trim(), out var email) && accounts.TryGetValue(email, out var a) ? a : null;
        }

        private string NewToken(string email) { string token = Guid.NewGuid().ToString("N"); tokens[token] = email; return token; }

        private void SendCode(string email, Account account)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            account.Code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
            File.AppendAllText(outboxPath, email + " " + account.Code + "\n");
        }

        private Reply Register(JObject body)
        {
            string email = (string)body["email"], password = (string)body["password"];
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) return Error(400, "Email and password are required.");
            lock (gate)
            {
                if (accounts.ContainsKey(email)) return Error(409, "An account with this email already exists.");
                var account = accounts[email] = new Account { Password = password };
                SendCode(email, account);
            }
            return Json(200, ("requiresVerification", true));
        }

        private Reply Login(JObject body)
        {
            string email = (string)body["email"] ?? "", password = (string)body["password"];
            lock (gate)
            {
                if (!accounts.TryGetValue(email, out var a) || a.Password == null || a.Password != password) return Error(401, "Invalid email or password.");
                if (!a.Verified) return Json(403, ("requiresVerification", true), ("error", "Email not verified."));
                return Json(200, ("token", NewToken(email)), ("credits", a.Credits));
            }
        }

        private Reply Verify(JObject body)
        {
            string email = (string)body["email"] ?? "", code = (string)body["code"];
            lock (gate)
            {
                if (!accounts.TryGetValue(email, out var a) || a.Code == null || a.Code != code?.Trim()) return Error(400, "Invalid verification code.");
                a.Verified = true;
                a.Code = null;
                return Json(200, ("token", NewToken(email)), ("credits", a.Credits));
            }
        }

        private Reply Resend(JObject body)
        {
            string email = (string)body["email"] ?? "";
            lock (gate)
            {
                if (!accounts.TryGetValue(email, out var a)) return Error(404, "No account with this email.");
                SendCode(email, a);
            }
            return Json(200, ("sent", true));
        }

        private Reply Google(string session, string email)
        {
            if (string.IsNullOrEmpty(session) || string.IsNullOrEmpty(email)) return new Reply(400, "<html><body><p>Missing session or email.</p></body></html>");
            lock (gate)
            {
                if (!accounts.ContainsKey(email)) accounts[email] = new Account { Verified = true };
                googleSessions[session] = email;
            }
            return new Reply(200, "<html><body><p>Signed in as " + WebUtility.HtmlEncode(email) + ". You can return to Rhino.</p></body></html>");
        }

        private Reply Poll(string session)
        {
            lock (gate)
            {
                if (session == null || !googleSessions.TryGetValue(session, out var email)) return Json(200, ("pending", true));
                googleSessions.Remove(session);
                return Json(200, ("pending", false), ("token", NewToken(email)), ("credits", accounts[email].Credits), ("email", email));
            }
        }

        private Reply Render(HttpListenerRequest req, string[] imageFields, int cost)
        {
            lock (gate)
                if (Authorize(req) == null) return Error(401, "Unauthorized");
            var fields = ReadMultipart(req);
            if (!fields.TryGetValue("prompt", out var prompt) || prompt.Length == 0) return Error(400, "A prompt is required.");
            if (imageFields.Any(f => !fields.ContainsKey(f) || fields[f].Length == 0)) return Error(400, "An image is required.");
            lock (gate)
            {
                var account = Authorize(req);
                if (account == null) return Error(401, "Unauthorized");
                if (account.Credits < cost) return Json(402, ("credits", account.Credits));
                account.Credits -= cost;
                var o = new JObject();
                foreach (var f in imageFields) o[f] = Convert.ToBase64String(fields[f]);
                o["credits"] = account.Credits;
                return new Reply(200, o);
            }
        }

        // Parses a multipart/form-data body with Microsoft.AspNet.WebApi.Client: field name -> raw bytes.
        private static Dictionary<string, byte[]> ReadMultipart(HttpListenerRequest req)
        {
            var fields = new Dictionary<string, byte[]>();
            if (req.ContentType == null || !req.ContentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) return fields;
            var content = new StreamContent(req.InputStream);
            content.Headers.TryAddWithoutValidation("Content-Type", req.ContentType);
            var provider = content.ReadAsMultipartAsync().GetAwaiter().GetResult();
            foreach (var part in provider.Contents)
            {
                string name = part.Headers.ContentDisposition?.Name?.Trim('"');
                if (name != null) fields[name] = part.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
            return fields;
        }
    }
}
