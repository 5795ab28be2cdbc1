/*
 * Exposes a single WinForms Form, created in the constructor, through IFormWrapper, so that its
 * appearance, lifetime and thread marshalling are driven through an interface. Every member
 * null-checks the form before forwarding to it.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace KioskStarter
{
    public class FormWrapper : IFormWrapper
    {
        private readonly Form _form;

        public FormWrapper()
        {
            _form = new Form();
        }

        public void FormBorderStyle(FormBorderStyle style)
        {
            if (_form != null)
            {
                _form.FormBorderStyle = style;
            }
        }

        public void SetPosition(int x, int y)
        {
            if (_form != null)
            {
                // StartPosition must be Manual; otherwise WinForms ignores Location when the form
                // is first shown.
                _form.StartPosition = FormStartPosition.Manual;
                _form.Location = new Point(x, y);
            }
        }

        public void TopMost(bool val)
        {
            if (_form != null)
            {
                _form.TopMost = val;
            }
        }

        public void WindowState(FormWindowState state)
        {
            if (_form != null)
            {
                _form.WindowState = state;
            }
        }

        public void BackColor(Color col)
        {
            if (_form != null)
            {
                _form.BackColor = col;
            }
        }

        public void BackgroundImageLayout(ImageLayout layout)
        {
            if (_form != null)
            {
                _form.BackgroundImageLayout = layout;
            }
        }

        public void BackgroundImage(string path)
        {
            // An empty path or a file that does not exist leaves the current image in place; a
            // file that exists but is not a readable image lets Image.FromFile throw to the
            // caller.
            if ((_form != null) && (path != ""))
            {
                var image = File.Exists(path) ? (Bitmap)Image.FromFile(path) : null;
                if (image != null)
                {
                    // The replaced image is released, so its file is unlocked.
                    _form.BackgroundImage?.Dispose();
                    _form.BackgroundImage = image;
                }
            }
        }

        public void Show()
        {
            _form?.Show();
        }

        public void Close()
        {
            _form?.Close();
        }

        public void Dispose()
        {
            // The form does not dispose its background image itself.
            _form?.BackgroundImage?.Dispose();
            _form?.Dispose();
        }

        public bool InvokeRequired()
        {
            // With no form this reports false instead of throwing.
            return _form != null && _form.InvokeRequired;
        }

        public void Invoke(System.Delegate del)
        {
            // Control.Invoke runs the delegate synchronously on the form's thread and blocks until
            // it returns.
            _form?.Invoke(del);
        }
    }
}
