/*
 * Turns a settings path into display text: null, empty or whitespace gives an empty string, and
 * anything else is returned unchanged.
 */
namespace LauncherInstaller
{
    internal static class SettingsFileDisplay
    {
        public static string GetDisplayText(string settingsFilePath)
        {
            if (string.IsNullOrWhiteSpace(settingsFilePath))
            {
                return string.Empty;
            }

            return settingsFilePath;
        }
    }
}
