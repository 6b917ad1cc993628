using System;
using System.IO;
using System.Linq;
using System.Threading;
using DorveRia;
using DorveRia.Config;
using DorveRia.Services;
using DrariFen.Backend;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;
using WF = System.Windows.Forms;

namespace DorveRia.Tests
{
    /// <summary>
    /// Every class in the "host" collection shares one HostFixture, so one host and one backend
    /// serve the whole run, and those classes don't run in parallel.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>
    /// One stand-in Rhino per test run, as the program starts it: settings in a temporary
    /// folder, the stand-in backend (newer version 9.9.9) and a signed-in account with
    /// 7 credits saved before DrariFen is loaded through the host's plug-in loading.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// A fresh folder per run, so the config and outbox of an earlier run are never read.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "DrariFenTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _outbox = Path.Combine(Root, "outbox.txt");
        private int _accounts;

        public HostFixture()
        {
            // Before ConfigManager is first touched: never the user's own settings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            // Must exist before the backend starts, because the outbox file is appended inside
            // this folder.
            Directory.CreateDirectory(Root);
            Backend = new BackendServer("9.9.9", _outbox);
            // Port 0 lets the backend pick a free loopback port. The URL is published before any
            // AuthService call below uses it.
            Environment.SetEnvironmentVariable("DRARIFEN_BACKEND_URL", Backend.Start(0));

            // Saved before the plug-in loads, so the load's credit refresh finds this signed-in
            // account with 7 credits.
            var (email, token) = SignUp(7);
            ConfigManager.SaveJwtToken(token);
            ConfigManager.SaveUserEmail(email);

            var started = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                var window = MainWindow.Open(null);
                PlugIn.Load(typeof(DorveRiaPlugin).Assembly);
                started.Set();
                WF.Application.Run(window.Native);
            }) { IsBackground = true };
            // Windows Forms needs an STA thread for its message loop.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Tests must not start before the plug-in has loaded.
            started.Wait();
            // The wait result is ignored; whatever count is cached after up to 10 s is recorded
            // for the load test to check.
            WaitUntil(() => ConfigManager.GetCachedCredits() == 7);
            CreditsAfterLoad = ConfigManager.GetCachedCredits();
        }

        public BackendServer Backend { get; }

        /// <summary>Cached credits once the load's background refresh had its chance.</summary>
        public int CreditsAfterLoad { get; }

        /// <summary>Registers and verifies a new account through AuthService; returns its email and token.</summary>
        public (string email, string token) SignUp(int credits)
        {
            // Numbered emails keep each account distinct; registering the same email twice gets a
            // 409.
            var email = $"user{Interlocked.Increment(ref _accounts)}@example.com";
            AuthService.Register(email, "secret").GetAwaiter().GetResult();
            var token = AuthService.Verify(email, LastCode(email)).GetAwaiter().GetResult().jwt;
            // Set after verification, because SetCredits throws for an email that has no account.
            Backend.SetCredits(email, credits);
            return (email, token);
        }

        /// <summary>The last verification code the stand-in backend wrote to its outbox for this email.</summary>
        public string LastCode(string email)
        {
            // Takes the last line because resending appends a new code. The trailing space keeps
            // "user1@…" from matching "user10@…".
            return File.ReadAllLines(_outbox).Last(l => l.StartsWith(email + " ")).Split(' ')[1];
        }

        /// <summary>Runs on the stand-in Rhino's UI thread and waits for the result.</summary>
        public static T Ui<T>(Func<T> work)
        {
            // Invoke marshals the work onto the UI thread and blocks until it returns.
            return (T)RhinoEtoApp.MainWindow.ControlObject.Invoke(work);
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Depth-first search; returns the first match, or null if none matches.
        /// </summary>
        public static T FindNative<T>(WF.Control parent, Func<T, bool> match) where T : WF.Control
        {
            foreach (WF.Control child in parent.Controls)
            {
                if (child is T found && match(found)) return found;
                var inner = FindNative(child, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public void Dispose()
        {
            Backend.Dispose();
            // Files still held open leave the folder behind instead of failing disposal.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
