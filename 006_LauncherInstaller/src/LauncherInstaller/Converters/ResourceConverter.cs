/*
 * A one-way WPF converter that ignores the bound value and turns the converter parameter into a
 * localized string. The parameter is looked up as a resource key through ResourcesUtils.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using LauncherInstaller.Resources;

namespace LauncherInstaller.Converters
{
    public class ResourceConverter : MarkupExtension, IValueConverter
    {
        private static IValueConverter _instance;
        public static IValueConverter Instance
        {
            get
            {
                return _instance ?? (_instance = new ResourceConverter());
            }
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value plays no part, so the displayed text changes only with the
            // parameter.
            if (parameter is string parameterString)
            {
                return ResourcesUtils.GetStringResource(parameterString);
            }
            else
            {
                // A non-string parameter, including null, is passed through as it is.
                return parameter;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The conversion is display-only, so a TwoWay binding that writes back will throw
            // here.
            throw new NotSupportedException();
        }

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return Instance;
        }
    }
}
