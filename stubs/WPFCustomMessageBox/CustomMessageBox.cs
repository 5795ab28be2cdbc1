// Stand-in for the WPFCustomMessageBox NuGet package, which is not served here (see README).
using System.Windows;

namespace WPFCustomMessageBox
{
    /// <summary>
    /// Stand-in for the WPFCustomMessageBox package: a message box with one button, shown as a
    /// plain WPF MessageBox, whose button keeps its standard text.
    /// </summary>
    public static class CustomMessageBox
    {
        public static MessageBoxResult ShowOK(string messageBoxText, string caption, string okButtonText)
        {
            return MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK);
        }

        public static MessageBoxResult ShowOK(string messageBoxText, string caption, string okButtonText, MessageBoxImage icon)
        {
            return MessageBox.Show(messageBoxText, caption, MessageBoxButton.OK, icon);
        }
    }
}
