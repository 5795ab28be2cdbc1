/*
 * A WPF converter that negates a bound bool, usable both as a binding converter and as a XAML
 * markup extension.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace LauncherInstaller.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BoolToInverseBoolConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// This is created lazily on first access and then shared, because ProvideValue hands out
        /// the same instance to every XAML use.
        /// </summary>
        private static IValueConverter _instance;
        public static IValueConverter Instance
        {
            get
            {
                return _instance ?? (_instance = new BoolToInverseBoolConverter());
            }
        }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any non-bool value, null included, yields UnsetValue so the binding falls back to
            // its default instead of failing.
            if (!(value is bool bValue))
            {
                return DependencyProperty.UnsetValue;
            }
            else
            {
                return !bValue;
            }
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Negation is its own inverse, so converting back reuses Convert unchanged.
            return Convert(value, targetType, parameter, culture);
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Instance;
        }
    }
}
