/*
 * Exposes a window's position, size, WPF WindowState, Show and Close behind an interface, so the
 * window can be replaced.
 */
using System.Windows;

namespace KioskStarter;

public interface IMainWindow
{
    double Top { get; set; }
    double Left { get; set; }
    double Width { get; set; }
    double Height { get; set; }
    WindowState WindowState { get; set; }
    void Close();
    void Show();
}
