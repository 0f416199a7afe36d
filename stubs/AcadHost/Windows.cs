// Stand-in of the CAD host's window API (see README): a palette set is a plain tool window.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public sealed class PaletteSet : IDisposable
    {
        private readonly Form _window;

        public PaletteSet(string name, string command, Guid id)
        {
            _window = new Form
            {
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(40, 40),
                Text = name
            };
            // Closing the tool window hides it, as a palette does; the plug-in shows it again.
            _window.FormClosing += (sender, args) =>
            {
                if (args.CloseReason != CloseReason.UserClosing) return;
                args.Cancel = true;
                _window.Hide();
            };
        }

        public string Name { get { return _window.Text; } set { _window.Text = value; } }
        public Size MinimumSize { get { return _window.MinimumSize; } set { _window.MinimumSize = value; } }
        public Size Size { get { return _window.Size; } set { _window.Size = value; } }
        public bool Visible { get { return _window.Visible; } set { _window.Visible = value; } }

        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            _window.Controls.Add(control);
        }

        public void Dispose()
        {
            _window.Dispose();
        }
    }

    /// <summary>
    /// The host's main window, set by the host program.
    /// </summary>
    public sealed class Window
    {
        internal Form Form { get; set; }

        public void Focus()
        {
            Form?.Activate();
        }
    }
}
