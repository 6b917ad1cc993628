/*
 * Wraps the backend's account endpoints. Each method sends a small JSON request over one shared
 * HttpClient and parses the reply as JSON. On a non-success status it throws an exception carrying
 * the server's "error" text or a fixed fallback message. Email sign-up runs Register, then Verify
 * with the emailed code when the server asks for verification, and ResendVerification sends the
 * code again. Login raises RequiresVerificationException for accounts that are not yet verified,
 * and Google sign-in finishes by calling PollGoogleAuth until it stops reporting pending.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorveRia.Services
{
    /// <summary>
    /// Handles auth via the backend (email + password).
    /// </summary>
    public static class AuthService
    {
        /// <summary>
        /// One client is shared by every call in this class; a request that runs past 30 seconds is
        /// cancelled by HttpClient and surfaces as a TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>Returns (requiresVerification, token, credits).</summary>
        public static async Task<(bool requiresVerification, string token, int credits)> Register(string email, string password)
        {
            var body    = new JObject { ["email"] = email, ["password"] = password };
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(Config.ConfigManager.BackendUrl + "/auth/register", content);
            // The body is parsed before the status check so that error replies can supply their
            // "error" message; a non-JSON body makes JObject.Parse throw instead.
            var json     = JObject.Parse(await response.Content.ReadAsStringAsync());

            if (!response.IsSuccessStatusCode)
                throw new Exception(json["error"]?.ToString() ?? "Registration failed");

            // When requiresVerification is true the next step is Verify with the emailed code;
            // token is null whenever the reply has no "token" field, and credits falls back to 0.
            bool requiresVerification = json["requiresVerification"]?.Value<bool>() ?? false;
            string token   = json["token"]?.ToString();
            int credits    = json["credits"]?.Value<int>() ?? 0;

            return (requiresVerification, token, credits);
        }

        /// <summary>Sends the email code to complete registration. Returns (token, credits).</summary>
        public static async Task<(string jwt, int credits)> Verify(string email, string code)
        {
            var body    = new JObject { ["email"] = email, ["code"] = code };
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(Config.ConfigManager.BackendUrl + "/auth/verify", content);
            var json     = JObject.Parse(await response.Content.ReadAsStringAsync());

            if (!response.IsSuccessStatusCode)
                throw new Exception(json["error"]?.ToString() ?? "Verification failed");

            string token = json["token"]?.ToString();
            int credits  = json["credits"]?.Value<int>() ?? 0;
            return (token, credits);
        }

        /// <summary>Resends the email verification code.</summary>
        public static async Task ResendVerification(string email)
        {
            var body    = new JObject { ["email"] = email };
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(Config.ConfigManager.BackendUrl + "/auth/resend-verification", content);

            if (!response.IsSuccessStatusCode)
            {
                // The body is read only on failure, since a successful resend returns nothing to
                // the caller.
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                throw new Exception(json["error"]?.ToString() ?? "Failed to resend");
            }
        }

        public static async Task<(string jwt, int credits)> Login(string email, string password)
        {
            var body    = new JObject { ["email"] = email, ["password"] = password };
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

            var response = await _client.PostAsync(Config.ConfigManager.BackendUrl + "/auth/login", content);
            var json     = JObject.Parse(await response.Content.ReadAsStringAsync());

            if (!response.IsSuccessStatusCode)
            {
                // A failed login whose body flags requiresVerification becomes
                // RequiresVerificationException, so callers can send the user to Verify instead of
                // showing a plain error.
                if (json["requiresVerification"]?.Value<bool>() ?? false)
                    throw new RequiresVerificationException();
                throw new Exception(json["error"]?.ToString() ?? "Login failed");
            }

            string token = json["token"]?.ToString();
            int credits  = json["credits"]?.Value<int>() ?? 0;

            return (token, credits);
        }

        /// <summary>Poll the server for a Google auth result using the session ID.</summary>
        public static async Task<GoogleAuthResult> PollGoogleAuth(string sessionId)
        {
            var response = await _client.GetAsync($"{Config.ConfigManager.BackendUrl}/auth/google/poll?session={sessionId}");
            var json     = JObject.Parse(await response.Content.ReadAsStringAsync());

            // Pending is checked before the status code, so a pending reply is returned as pending
            // even with a non-success status; callers keep polling until pending is false.
            bool pending = json["pending"]?.Value<bool>() ?? false;
            if (pending)
                return new GoogleAuthResult { pending = true };

            if (!response.IsSuccessStatusCode)
                throw new Exception(json["error"]?.ToString() ?? "Google auth failed");

            return new GoogleAuthResult
            {
                pending = false,
                token   = json["token"]?.ToString(),
                credits = json["credits"]?.Value<int>() ?? 0,
                email   = json["email"]?.ToString()
            };
        }
    }
}
