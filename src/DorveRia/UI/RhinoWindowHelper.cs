using System.Windows;
using System.Windows.Interop;
using Rhino;

namespace DorveRia.UI
{
    /// <summary>
    /// Keeps DrariFen's WPF dialogs from showing up as separate app-level
    /// windows. Assigning the Rhino main window as the HWND owner parents
    /// them to Rhino and keeps them above it.
    /// </summary>
    internal static class RhinoWindowHelper
    {
        public static void OwnByRhino(Window window)
        {
            // A null window is ignored.
            if (window == null) return;
            try
            {
                var helper = new WindowInteropHelper(window);
                // If Rhino's handle cannot be obtained, the window stays unowned and still opens.
                helper.Owner = RhinoApp.MainWindowHandle();
            }
            catch { /* headless/batch host without a main window */ }
        }
    }
}
