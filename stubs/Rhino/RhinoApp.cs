// Stand-in for RhinoCommon's application, command and plug-in classes (Rhino is not
// rebuilt here): only the members DorveRia and the stand-in Rhino program call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino.Commands;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly StringBuilder History = new StringBuilder();

        public static int ExeVersion => typeof(RhinoApp).Assembly.GetName().Version.Major;
        public static int ExeServiceRelease => typeof(RhinoApp).Assembly.GetName().Version.Minor;
        public static DateTime BuildDate => System.IO.File.GetLastWriteTime(typeof(RhinoApp).Assembly.Location).Date;

        /// <summary>Everything written to the command history so far.</summary>
        public static string CommandHistoryWindowText
        {
            get { lock (History) return History.ToString(); }
        }

        /// <summary>Raised by the host while its UI thread is idle.</summary>
        public static event EventHandler Idle;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Writes a line to the command history and standard output.</summary>
        public static void WriteLine(string message)
        {
            lock (History) History.AppendLine(message);
            Console.WriteLine(message);
            MainWindow.Current?.AppendHistory(message);
        }

        /// <summary>Runs the method on the UI thread, after the current work there.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() => method.DynamicInvoke(args));
        }

        /// <summary>
        /// Runs a registered command by its English name ("_Name" and "-Name" too).
        /// A command that throws is reported in the command history.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = script.Trim().TrimStart('_', '-');
            if (name.Length == 0) return false;
            if (echo) WriteLine("Command: " + name);
            if (!Command.Registered.TryGetValue(name, out var command))
            {
                WriteLine($"Unknown command: {name}");
                return false;
            }
            try
            {
                command.Run(RhinoDoc.ActiveDoc);
                return true;
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                WriteLine($"Command {name} failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        public static IntPtr MainWindowHandle()
        {
            return MainWindow.Current?.Native.Handle ?? IntPtr.Zero;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Failure,
    }

    public enum RunMode
    {
        Interactive,
    }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registered =
            new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// Loads a plug-in assembly the way Rhino loads an .rhp: creates its PlugIn subclass,
        /// calls OnLoad and registers every Command subclass. On failure, OnLoad's message goes
        /// to the command history and null is returned.
        /// </summary>
        public static PlugIn Load(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            var concrete = types.Where(t => t.IsClass && !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(concrete.First(Is<PlugIn>));
            string errorMessage = null;
            if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name}: {errorMessage}");
                return null;
            }
            foreach (var type in concrete.Where(Is<Command>))
            {
                var command = (Command)Activator.CreateInstance(type);
                Command.Registered[command.EnglishName] = command;
            }
            return plugIn;
        }

        // Under Mono, a type that refers to WPF (a closure of a WPF window) throws when asked.
        private static bool Is<T>(Type type)
        {
            try { return typeof(T).IsAssignableFrom(type); }
            catch (TypeLoadException) { return false; }
        }
    }
}
