// The stand-in Rhino program (Rhino is not rebuilt here): opens a document, shows the main
// window, loads one plug-in assembly the way Rhino loads an .rhp, and runs the commands
// typed at its prompt or read from standard input.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono RhinoCommon.exe PLUGIN.dll [scene.json]");
                return 2;
            }
            var window = MainWindow.Open(args.Length > 1 ? args[1] : null);
            PlugIn.Load(Assembly.LoadFrom(Path.GetFullPath(args[0])));
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var script = line;
                    RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.RunScript(script, true)));
                }
            }) { IsBackground = true }.Start();
            System.Windows.Forms.Application.Run(window.Native);
            return 0;
        }
    }
}
