/*
 * Wraps a Windows Forms form behind setter-style calls for border, position, topmost, state,
 * colour and background image, plus Show, Close, Dispose and UI-thread marshalling through
 * InvokeRequired and Invoke.
 */
using System.Windows.Forms;

namespace KioskStarter;

public interface IFormWrapper
{
    void FormBorderStyle(FormBorderStyle style);
    void SetPosition(int x, int y);
    void TopMost(bool val);
    void WindowState(FormWindowState state);
    void BackColor(System.Drawing.Color col);
    void BackgroundImageLayout(ImageLayout layout);
    void BackgroundImage(string path);
    void Show();
    void Close();
    void Dispose();

    bool InvokeRequired();
    void Invoke(Delegate del);
}
