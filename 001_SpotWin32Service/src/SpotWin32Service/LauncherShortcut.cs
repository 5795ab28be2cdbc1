/*
 * Deletes a per-user Startup-folder shortcut named after the app whenever it exists. The path is
 * built from the system drive root, the user's name and the app name with spaces removed.
 * kioskMode is only logged and does not change the outcome. Missing arguments are logged and
 * nothing is touched.
 */
using System.IO;
using Serilog;
using System;

namespace SpotWin32Service
{
    public class LauncherShortcut : ILauncherShortcut
    {
        /// <summary>
        /// The logger context is SpotService, not this class, so these entries appear under that
        /// source.
        /// </summary>
        private static readonly ILogger _log = Log.ForContext<SpotService>();

        public void CheckShortcut(string appName, string userName, bool kioskMode)
        {
            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(userName))
            {
                _log.Error($"CheckShortcut('{appName}','{userName}','{kioskMode}') AppName and UserName are needed!");
                return;
            }

            var path = GetShortcutPath(appName, userName);
            var exists = File.Exists(path);
            _log.Debug($"Kiosk:{kioskMode}, Exists:{exists} Path:{path}");

            if (exists)
            {
                _log.Information("Deleting deprecated kiosk shortcut");
                File.Delete(path);
            }
        }

        static private string GetShortcutPath(string appName, string userName)
        {
            // For example, with system drive "C:\", user "LHost_3f2a9c1e-7" and app "My App", the
            // path is "C:\Users\LHost_3f2a9c1e-7\AppData\Roaming\...\Startup\MyApp.lnk". The user
            // name must match the profile folder name for the file to be found.
            return $"{GetSystemDrive()}" +
                $"Users\\{userName}\\AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\Startup\\{appName.Replace(" ", string.Empty)}.lnk";
        }

        static private string GetSystemDrive()
        {
            // GetPathRoot returns the root with its trailing backslash, such as "C:\", so "Users"
            // can be appended directly.
            return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
        }
    }
}
