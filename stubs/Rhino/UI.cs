// Stand-in for Rhino's main window and RhinoCommon's Rhino.UI (Rhino is not rebuilt here):
// an Eto form with a menu bar, command history, command prompt, the document's views
// and a docking area for panels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Commands;
using Rhino.PlugIns;
using WF = System.Windows.Forms;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        public static Eto.Forms.Form MainWindow => UI.MainWindow.Current?.Form;
    }

    public static class Panels
    {
        private static readonly Dictionary<Guid, (Type type, string caption, Icon icon)> Registered =
            new Dictionary<Guid, (Type, string, Icon)>();
        private static readonly Dictionary<Guid, Eto.Forms.Control> Opened = new Dictionary<Guid, Eto.Forms.Control>();

        /// <summary>
        /// The plugIn argument is ignored: panels are keyed only by the type's GUID, so registering
        /// a second type with the same GUID replaces the first.
        /// </summary>
        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Icon icon)
        {
            Registered[panelType.GUID] = (panelType, caption, icon);
        }

        /// <summary>Creates the panel on first open (with the active document's serial number) and docks it.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out var panel)) return;
            if (!Opened.TryGetValue(panelId, out var control))
            {
                // The panel type must have a constructor taking the uint serial number; a type
                // with only a parameterless constructor throws MissingMethodException here,
                // whereas Rhino also creates those.
                control = (Eto.Forms.Control)Activator.CreateInstance(panel.type, RhinoDoc.ActiveDoc.RuntimeSerialNumber);
                Opened[panelId] = control;
            }
            control.Visible = true;
            MainWindow.Current.Dock(panel.caption, panel.icon, control.ControlObject);
        }

        public static bool IsPanelVisible(Guid panelId)
        {
            return Opened.TryGetValue(panelId, out var control) && control.Visible;
        }
    }

    /// <summary>The stand-in Rhino's main window.</summary>
    public class MainWindow
    {
        internal static MainWindow Current;

        private readonly WF.TextBox _history = new WF.TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = WF.ScrollBars.Vertical, Dock = WF.DockStyle.Top, Height = 120,
        };
        private readonly WF.TabControl _dock = new WF.TabControl
        {
            Dock = WF.DockStyle.Right, Width = 320, ImageList = new WF.ImageList(),
        };

        private MainWindow(RhinoDoc doc)
        {
            Form = new Eto.Forms.Form();
            Native.Text = "Rhino (stand-in)";
            Native.Size = new Size(1200, 800);
            var views = new WF.Label
            {
                Dock = WF.DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(0xA0, 0xA0, 0xA0),
                Text = string.Join("   ", doc.Views.GetViewList(true, false).Select(v =>
                    v.ActiveViewport.Name + (v == doc.Views.ActiveView ? " (active)" : ""))),
            };
            var prompt = new WF.TextBox { Dock = WF.DockStyle.Top };
            prompt.KeyDown += (s, e) =>
            {
                if (e.KeyCode != WF.Keys.Enter) return;
                e.SuppressKeyPress = true;
                var line = prompt.Text;
                prompt.Clear();
                RhinoApp.RunScript(line, true);
            };
            Native.Controls.AddRange(new WF.Control[] { views, _dock, prompt, _history });

            var exit = new Eto.Forms.ButtonMenuItem { Text = "E&xit" };
            exit.Click += (s, e) => RhinoApp.RunScript("_Exit", true);
            var file = new Eto.Forms.ButtonMenuItem { Text = "&File" };
            file.Items.Add(exit);
            var menu = new Eto.Forms.MenuBar();
            menu.Items.Add(file);
            menu.Items.Add(new Eto.Forms.ButtonMenuItem { Text = "&Tools" });
            menu.Items.Add(new Eto.Forms.ButtonMenuItem { Text = "&Help" });
            Form.Menu = menu;
            _history.Text = RhinoApp.CommandHistoryWindowText;
        }

        public Eto.Forms.Form Form { get; }

        public WF.Form Native => (WF.Form)Form.ControlObject;

        /// <summary>
        /// The host's start, on the calling (UI) thread: opens the document (the scene file,
        /// or the standard views when null), shows the main window and raises Idle while idle.
        /// The caller then runs the window's message loop.
        /// </summary>
        public static MainWindow Open(string scenePath)
        {
            new Eto.Forms.Application();
            var doc = RhinoDoc.Open(scenePath);
            RhinoDoc.ActiveDoc = doc;
            Command.Registered["Exit"] = new ExitCommand();
            Current = new MainWindow(doc);
            Current.Native.Show();
            var idle = new WF.Timer { Interval = 100 };
            idle.Tick += (s, e) => RhinoApp.RaiseIdle();
            idle.Start();
            return Current;
        }

        internal void AppendHistory(string line)
        {
            if (Native.InvokeRequired) Native.BeginInvoke(new Action(() => AppendHistory(line)));
            else _history.AppendText(line + Environment.NewLine);
        }

        internal void Dock(string caption, Icon icon, WF.Control control)
        {
            var page = control.Parent as WF.TabPage;
            if (page == null)
            {
                if (icon != null) _dock.ImageList.Images.Add(caption, icon);
                page = new WF.TabPage(caption) { ImageKey = caption };
                control.Dock = WF.DockStyle.Fill;
                page.Controls.Add(control);
                _dock.TabPages.Add(page);
            }
            _dock.SelectedTab = page;
        }

        private class ExitCommand : Command
        {
            public override string EnglishName => "Exit";

            protected override Result RunCommand(RhinoDoc doc, RunMode mode)
            {
                Current.Native.Close();
                return Result.Success;
            }
        }
    }
}
