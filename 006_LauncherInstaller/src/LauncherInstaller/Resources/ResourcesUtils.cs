using System;
using System.Globalization;
using System.Windows;

namespace LauncherInstaller.Resources
{
    /// <summary>
    /// The installer's strings, from the string table of the user's language when there is one,
    /// else the English one (StringResources.xaml).
    /// </summary>
    public static class ResourcesUtils
    {
        private const string StringTablePath = "/LauncherInstaller;component/Resources/StringResources{0}.xaml";

        private static ResourceDictionary _dictionary;

        public static string CultureInfoTwoLetter => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        public static void InitializeDictionary()
        {
            try
            {
                _dictionary = LoadStringTable("." + CultureInfoTwoLetter);
            }
            catch (Exception)
            {
                _dictionary = LoadStringTable(string.Empty);
            }
        }

        /// <summary>
        /// Empty for a key the table does not hold.
        /// </summary>
        public static string GetStringResource(string key)
        {
            if (_dictionary == null)
            {
                InitializeDictionary();
            }

            return _dictionary[key] as string ?? string.Empty;
        }

        private static ResourceDictionary LoadStringTable(string suffix)
        {
            return new ResourceDictionary { Source = new Uri(string.Format(StringTablePath, suffix), UriKind.Relative) };
        }
    }
}
