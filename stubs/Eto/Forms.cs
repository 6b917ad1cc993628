// Replacement of Eto.Forms (not served by NuGet): only the members DorveRia and the
// stand-in Rhino call, each handing on to Mono's System.Windows.Forms so the
// controls and menus are real windows.
using System;
using System.Collections.ObjectModel;
using Eto.Drawing;
using WF = System.Windows.Forms;

namespace Eto.Forms
{
    public enum HorizontalAlignment
    {
        Left,
        Stretch,
    }

    public enum TextAlignment
    {
        Left,
    }

    public class Control
    {
        private static readonly WF.ToolTip ToolTips = new WF.ToolTip();

        public Control(WF.Control native)
        {
            ControlObject = native;
        }

        public WF.Control ControlObject { get; }

        public int Height
        {
            get => ControlObject.Height;
            set => ControlObject.Height = value;
        }

        public bool Visible
        {
            get => ControlObject.Visible;
            set => ControlObject.Visible = value;
        }

        public string ToolTip
        {
            get => ToolTips.GetToolTip(ControlObject);
            set => ToolTips.SetToolTip(ControlObject, value);
        }
    }

    public class TextControl : Control
    {
        public TextControl(WF.Control native) : base(native)
        {
        }

        public string Text
        {
            get => ControlObject.Text;
            set => ControlObject.Text = value;
        }

        public Font Font
        {
            set => ControlObject.Font = value.ControlObject;
        }

        public Color TextColor
        {
            set
            {
                ControlObject.ForeColor = value.ControlObject;
                if (ControlObject is WF.LinkLabel link) link.LinkColor = value.ControlObject;
            }
        }
    }

    public class Label : TextControl
    {
        public Label() : base(new WF.Label { AutoSize = true })
        {
        }

        public TextAlignment TextAlignment
        {
            // Only a setter exists, and any value gives middle-left text; Eto's TextAlignment can
            // also be read back and offers Center and Right.
            set => ((WF.Label)ControlObject).TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        }
    }

    public class Button : TextControl
    {
        public Button() : this(new WF.Button { BackColor = System.Drawing.SystemColors.Control })
        {
        }

        protected Button(WF.Control native) : base(native)
        {
            native.Click += (s, e) => Click?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Click;
    }

    public class LinkButton : Button
    {
        public LinkButton() : base(new WF.LinkLabel { AutoSize = true })
        {
        }
    }

    public class Panel : Control
    {
        private Control _content;

        public Panel() : base(new WF.Panel())
        {
            ControlObject.VisibleChanged += (s, e) =>
            {
                if (ControlObject.Visible) Shown?.Invoke(this, EventArgs.Empty);
            };
            ControlObject.HandleDestroyed += (s, e) => UnLoad?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Shown;
        public event EventHandler<EventArgs> UnLoad;

        public Color BackgroundColor
        {
            set => ControlObject.BackColor = value.ControlObject;
        }

        public Control Content
        {
            get => _content;
            // A null Content throws here at value.ControlObject, while Eto accepts null to empty
            // the panel.
            set
            {
                _content = value;
                ControlObject.Controls.Clear();
                value.ControlObject.Dock = WF.DockStyle.Fill;
                ControlObject.Controls.Add(value.ControlObject);
            }
        }
    }

    public class StackLayout : Control
    {
        public StackLayout() : base(new WF.TableLayoutPanel { ColumnCount = 1, AutoScroll = true })
        {
            Items = new StackLayoutItems(this);
        }

        public Collection<Control> Items { get; }
        /// <summary>
        /// Spacing and HorizontalContentAlignment are read only when an item is inserted, so
        /// changing them later leaves existing items as they are, unlike Eto, which lays its items
        /// out again.
        /// </summary>
        public int Spacing { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }

        public Padding Padding
        {
            set => ControlObject.Padding = value.ControlObject;
        }

        /// <summary>
        /// Only insertion reaches the native panel: removing or clearing Items leaves the controls
        /// on screen, whereas Eto's StackLayout takes them out.
        /// </summary>
        private class StackLayoutItems : Collection<Control>
        {
            private readonly StackLayout _owner;

            public StackLayoutItems(StackLayout owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, Control item)
            {
                base.InsertItem(index, item);
                var native = item.ControlObject;
                native.Margin = new WF.Padding(0, 0, 0, _owner.Spacing);
                native.Anchor = _owner.HorizontalContentAlignment == HorizontalAlignment.Stretch
                    ? WF.AnchorStyles.Left | WF.AnchorStyles.Right | WF.AnchorStyles.Top
                    : WF.AnchorStyles.Left | WF.AnchorStyles.Top;
                _owner.ControlObject.Controls.Add(native);
                _owner.ControlObject.Controls.SetChildIndex(native, index);
            }
        }
    }

    public class UITimer
    {
        private readonly WF.Timer _timer = new WF.Timer();

        public UITimer()
        {
            _timer.Tick += (s, e) => Elapsed?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> Elapsed;

        /// <summary>Seconds between two Elapsed events.</summary>
        public double Interval
        {
            get => _timer.Interval / 1000.0;
            set => _timer.Interval = Math.Max(1, (int)(value * 1000));
        }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();
    }

    /// <summary>The UI application: created by the host on its UI thread.</summary>
    public class Application
    {
        private readonly WF.Control _invoker = new WF.Control();

        public Application()
        {
            var handle = _invoker.Handle;
            Instance = this;
        }

        public static Application Instance { get; private set; }

        public void AsyncInvoke(Action action) => _invoker.BeginInvoke(action);
    }

    public class Form : Control
    {
        private MenuBar _menu;

        public Form() : base(new WF.Form())
        {
        }

        /// <summary>Assigning the menu (again) rebuilds the native menu strip.</summary>
        public MenuBar Menu
        {
            get => _menu;
            // The strip is built from the items as they are now: items added later show only after
            // Menu is assigned again, and a null menu throws, unlike Eto.
            set
            {
                _menu = value;
                var form = (WF.Form)ControlObject;
                form.MainMenuStrip?.Dispose();
                var strip = new WF.MenuStrip { Dock = WF.DockStyle.Top };
                foreach (var item in value.Items) strip.Items.Add(item.ToNative());
                form.Controls.Add(strip);
                form.MainMenuStrip = strip;
            }
        }
    }

    public class MenuBar
    {
        public Collection<MenuItem> Items { get; } = new Collection<MenuItem>();
    }

    public class MenuItem
    {
        public string Text { get; set; }

        public event EventHandler<EventArgs> Click;

        internal virtual WF.ToolStripItem ToNative()
        {
            var native = new WF.ToolStripMenuItem(Text);
            native.Click += (s, e) => Click?.Invoke(this, EventArgs.Empty);
            return native;
        }
    }

    public class ButtonMenuItem : MenuItem
    {
        public Collection<MenuItem> Items { get; } = new Collection<MenuItem>();

        internal override WF.ToolStripItem ToNative()
        {
            var native = (WF.ToolStripMenuItem)base.ToNative();
            foreach (var item in Items) native.DropDownItems.Add(item.ToNative());
            return native;
        }
    }

    public class SeparatorMenuItem : MenuItem
    {
        internal override WF.ToolStripItem ToNative() => new WF.ToolStripSeparator();
    }
}
