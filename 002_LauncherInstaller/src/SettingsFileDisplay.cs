/*
 * Returns the path unchanged, or an empty string when it is null or whitespace.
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
