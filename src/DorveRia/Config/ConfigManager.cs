/*
 * Holds the plugin's per-user settings: login token, email, cached credit count and two prompts.
 * They are kept as a flat string-to-string JSON file in the roaming application data folder, with
 * an in-memory copy. Getters go through LoadConfig, which reads disk only when the cache is empty.
 * Setters change that same dictionary and write it back whole through SaveConfig. PreloadConfig
 * starts a file watcher that clears the cache when the file changes from outside and raises
 * AuthChanged, which the auth-related setters also raise directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DorveRia.Config
{
    public static class ConfigManager
    {
        public const string DefaultPrompt = "convert this view into a photorealistic interior render on a solid clean white background, 3ds max corona style, identify and respect each indicative material, but turn into ultra realistic furniture and finish. High end, refined, never add external environment in the background";
        public const string DefaultReworkPrompt = "Rework this rendered image. Keep the same composition and architecture, but improve the following:";

        private static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrariFen");
        private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");
        private static readonly object _configLock = new object();
        /// <summary>
        /// The environment variable, read once at type initialization, overrides the built-in
        /// backend address.
        /// </summary>
        public static readonly string BackendUrl = Environment.GetEnvironmentVariable("DRARIFEN_BACKEND_URL") ?? "https://render-api.example";

        /// <summary>
        /// Null means "reload from disk on next read"; the watcher sets it to null, and all access
        /// goes through _configLock.
        /// </summary>
        private static Dictionary<string, string> _cachedConfig;
        /// <summary>
        /// These timestamps let the watcher ignore events caused by this process's own writes and
        /// debounce bursts of external events.
        /// </summary>
        private static DateTime _lastExternalWriteUtc = DateTime.MinValue;
        private static DateTime _lastSelfWriteUtc = DateTime.MinValue;
        private static FileSystemWatcher _configWatcher;

        public static event EventHandler AuthChanged;

        /// <summary>
        /// Subscriber exceptions are swallowed so a failing listener cannot break a save or the
        /// watcher callback.
        /// </summary>
        private static void RaiseAuthChanged()
        {
            try { AuthChanged?.Invoke(null, EventArgs.Empty); } catch { }
        }

        /// <summary>
        /// Creates the watcher once; if creation throws, the field stays null and a later call
        /// tries again.
        /// </summary>
        private static void EnsureWatcher()
        {
            if (_configWatcher != null) return;
            try
            {
                Directory.CreateDirectory(ConfigDir);
                _configWatcher = new FileSystemWatcher(ConfigDir, "config.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                };
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                // Renamed passes null arguments, which is harmless because the handler never reads
                // e.
                _configWatcher.Renamed += (s, e) => OnConfigFileChanged(s, null);
            }
            catch
            {
                _configWatcher = null;
            }
        }

        /// <summary>
        /// A save at t=0 makes every event until t=1.5 s be ignored, since one write can raise
        /// several Changed events. Later events each clear the cache, but AuthChanged fires at most
        /// once per 250 ms.
        /// </summary>
        private static void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastSelfWriteUtc).TotalMilliseconds < 1500) return;

            lock (_configLock) { _cachedConfig = null; }
            if ((now - _lastExternalWriteUtc).TotalMilliseconds < 250) return;
            _lastExternalWriteUtc = now;
            RaiseAuthChanged();
        }

        /// <summary>
        /// Lies under the user's Personal (Documents) folder, not the config folder.
        /// </summary>
        public static string RendersFolder
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "DrariFen Renders");
            }
        }

        public static string LogPath => Path.Combine(ConfigDir, "log-rhino.txt");

        public static void PreloadConfig()
        {
            lock (_configLock) { _cachedConfig = LoadFromDisk(); }
            EnsureWatcher();
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or one holding JSON null, gives an empty
        /// dictionary. The plugin then reads as logged out with default prompts instead of failing.
        /// </summary>
        private static Dictionary<string, string> LoadFromDisk()
        {
            if (!File.Exists(ConfigPath))
                return new Dictionary<string, string>();

            try
            {
                var json = File.ReadAllText(ConfigPath);
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                    ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns the cached dictionary itself, not a copy; setters change it in place and then
        /// pass it to SaveConfig.
        /// </summary>
        private static Dictionary<string, string> LoadConfig()
        {
            lock (_configLock)
            {
                if (_cachedConfig != null)
                    return _cachedConfig;

                _cachedConfig = LoadFromDisk();
                return _cachedConfig;
            }
        }

        private static void SaveConfig(Dictionary<string, string> config)
        {
            lock (_configLock)
            {
                _cachedConfig = config;
            }

            Directory.CreateDirectory(ConfigDir);
            // Stamped before writing so the watcher events this write triggers fall inside the 1.5
            // s ignore window; the write itself runs outside the lock.
            _lastSelfWriteUtc = DateTime.UtcNow;
            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(ConfigPath, json);
        }

        public static string GetJwtToken()
        {
            var config = LoadConfig();
            return config.ContainsKey("jwt_token") ? config["jwt_token"] : null;
        }

        public static void SaveJwtToken(string token)
        {
            var config = LoadConfig();
            config["jwt_token"] = token;
            SaveConfig(config);
            RaiseAuthChanged();
        }

        public static string GetUserEmail()
        {
            var config = LoadConfig();
            return config.ContainsKey("user_email") ? config["user_email"] : null;
        }

        public static void SaveUserEmail(string email)
        {
            var config = LoadConfig();
            config["user_email"] = email;
            SaveConfig(config);
            RaiseAuthChanged();
        }

        public static int GetCachedCredits()
        {
            var config = LoadConfig();
            // A missing or non-numeric value yields 0, which makes the batch credit check fail for
            // any view count.
            return config.ContainsKey("cached_credits") && int.TryParse(config["cached_credits"], out var c) ? c : 0;
        }

        public static void SaveCachedCredits(int credits)
        {
            var config = LoadConfig();
            config["cached_credits"] = credits.ToString();
            SaveConfig(config);
            RaiseAuthChanged();
        }

        public static bool IsLoggedIn()
        {
            // An empty stored token counts as logged out, the same as a missing one.
            return !string.IsNullOrEmpty(GetJwtToken());
        }

        public static void ClearAuth()
        {
            // Removes only the three auth keys; saved prompts survive a logout.
            var config = LoadConfig();
            config.Remove("jwt_token");
            config.Remove("user_email");
            config.Remove("cached_credits");
            SaveConfig(config);
            RaiseAuthChanged();
        }

        public static string GetPrompt()
        {
            var config = LoadConfig();
            // The default is returned but not written, so the file keeps no prompt key until
            // SavePrompt runs.
            return config.ContainsKey("prompt") ? config["prompt"] : DefaultPrompt;
        }

        public static void SavePrompt(string prompt)
        {
            var config = LoadConfig();
            config["prompt"] = prompt;
            SaveConfig(config);
        }

        public static string GetReworkPrompt()
        {
            var config = LoadConfig();
            return config.ContainsKey("rework_prompt") ? config["rework_prompt"] : DefaultReworkPrompt;
        }

        public static void SaveReworkPrompt(string prompt)
        {
            var config = LoadConfig();
            config["rework_prompt"] = prompt;
            SaveConfig(config);
        }
    }
}
