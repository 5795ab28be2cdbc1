/*
 * A WPF converter that maps a bool to Visibility with the sense inverted, shared as one instance
 * through its markup extension.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace LauncherInstaller.Converters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToInverseVisibilityConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// This is lazily created and shared by every XAML use through ProvideValue.
        /// </summary>
        private static IValueConverter _instance;
        public static IValueConverter Instance
        {
            get
            {
                return _instance ?? (_instance = new BoolToInverseVisibilityConverter());
            }
        }

        public virtual object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is bool bValue))
            {
                return DependencyProperty.UnsetValue;
            }
            else
            {
                // For example, false gives Visible, true with parameter "hidden" gives Hidden
                // because the match ignores case, and true with a null or other parameter gives
                // Collapsed.
                return bValue == false ? Visibility.Visible : ((parameter as string) ?? string.Empty).Equals("Hidden", System.StringComparison.OrdinalIgnoreCase) ? Visibility.Hidden : Visibility.Collapsed;
            }
        }

        public virtual object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Visibility vValue))
            {
                return DependencyProperty.UnsetValue;
            }
            else
            {
                // Both Hidden and Collapsed map back to true, so a round trip through Hidden
                // returns the original value.
                return vValue != Visibility.Visible;
            }
        }

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return Instance;
        }
    }
}
