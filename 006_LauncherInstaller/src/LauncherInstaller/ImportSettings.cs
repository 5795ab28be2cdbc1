using System.IO;
using System.Linq;
using System.Reflection;

namespace LauncherInstaller
{
    /// <summary>
    /// Finds a launcher settings file (.lsf) shipped beside the installer.
    /// </summary>
    internal class ImportSettings
    {
        private const string SettingsFilePattern = "*.lsf";

        private readonly string _folder;

        public ImportSettings() : this(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
        {
        }

        public ImportSettings(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// The first settings file by name, or null when there is none.
        /// </summary>
        public string GetSettingsFileInCurrentFolder()
        {
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
            {
                return null;
            }

            return Directory.GetFiles(_folder, SettingsFilePattern).OrderBy(file => file).FirstOrDefault();
        }
    }
}
