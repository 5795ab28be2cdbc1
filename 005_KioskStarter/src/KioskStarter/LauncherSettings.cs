/*
 * Reads the launcher's settings file to obtain its PIN, backs that file up, and writes the kiosk
 * flag into the launcher's app values file. Every path is built under the launcher's package
 * folder in the user's local packages directory, found by a name pattern. The PIN is taken from
 * the file's raw text after a fixed marker, cleaned, base64-decoded and decrypted with the
 * injected ITEA. It is accepted only if it has four characters and is cached once non-empty. A
 * failed read of the settings file falls back to the backup copy that BackupSettingsFile produces.
 */
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Spot.Common;
using Spot.Common.Win32;

namespace KioskStarter
{
    public class LauncherSettings : ILauncherSettings
    {
        private const string AppData = "AppData";
        private const string Local = "Local";
        private const string Packages = "Packages";
        private const string Settings = "Settings";
        private const string SettingsFile = "settings.dat";
        private const string LocalState = "LocalState";
        private const string AppValuesFile = "appValues";
        private const string InstallerCodeText = "Please enter here your installer code";
        /**
         *  Sample of a settings file content
         *
            app.kiosk.remote                                        true
            Microsoft.IoT.Lightup.BigTextPlus                       392934
            Microsoft.IoT.Lightup.BigTextPlus.FontSizePercentH      0
            Microsoft.IoT.Lightup.BigTextPlus.FontSizePercentW      0
            Microsoft.IoT.Lightup.DrawingSurface                    392935
            \u0005\u0001\0\0\0app.pin                                �a�Zt�N��$�h� !*�Գ��
            Microsoft.IoT.Lightup.DigitalClock                      392934
            app.kiosk.processName                                   chrome.exe
            Microsoft.IoT.Lightup.DigitalClock.FontSizePercentH     10
            Microsoft.IoT.Lightup.BigTextPlus.FontSizePercentWH     10
            app.kiosk.longpressinseconds                            3
            app.onBoot.enabled                                      false
            app.onBoot.serviceName                                  starter
            app.sleep.enabled                                       false
            app.sleep.seconds                                       600
            Microsoft.IoT.Lightup.Webview.Status                    ../views/webview/browser.html
            app.sleep.background.brightness                         -100
         */
        private const string AppPinSection = "\u0005\u0001\0\0\0app.pin";
        private const string EndSectionDelimiter = "\0\0\0";
        private const string NUL = "\0";
        private const string ReplacementCharacter = "�";
        private readonly IProcesses _processes;
        private readonly ITEA _tea;
        private readonly ISystemDirectory _directories;
        private readonly ISystemFile _files;
        /// <summary>
        /// Cache for GetPin; an empty value is never kept, so each call retries the file until a
        /// PIN is found.
        /// </summary>
        private string _pin;

        private static ILogger Log
        {
            get { return Serilog.Log.ForContext<LauncherSettings>(); }
        }
        
        public LauncherSettings() : this(
            new Processes(),
            new TEA(InstallerCodeText),
            new SystemDirectory(),
            new SystemFile())
        {
        }

        public LauncherSettings(IProcesses processes, ITEA tea, ISystemDirectory directory, ISystemFile files)
        {
            _processes = processes;
            _tea = tea;
            _directories = directory;
            _files = files;
        }

        public string GetPin()
        {
            if (string.IsNullOrEmpty(_pin))
            {
                _pin = LoadFromSettings();
            }

            return _pin;
        }
        
        private string LoadFromSettings()
        {
            try
            {
                var file = ReadSettingsFile();
                if (!file.Contains(AppPinSection))
                {
                    return string.Empty;
                }

                // init is the first index past the marker, and end is the next three-NUL delimiter
                // after it. Example: a marker ending at index 120 with the delimiter at 150 yields
                // the 30 characters between them. If no delimiter follows, end is -1, Substring
                // throws, and the catch returns empty.
                int init = file.IndexOf(AppPinSection) + AppPinSection.Length;
                int end = file.IndexOf(EndSectionDelimiter, init);
                // Base64 decoding rejects these characters, so they are stripped from the
                // extracted text first.
                var encryptedPin = file.Substring(init, end - init).Replace(NUL, string.Empty).Replace(ReplacementCharacter, string.Empty);
                var bytes = _tea.Decrypt(Convert.FromBase64String(encryptedPin));
                var decryptedPin = Encoding.UTF8.GetString(bytes);
                // Anything other than exactly four characters counts as no PIN, which lets the
                // error dialog skip its PIN prompt.
                if (string.IsNullOrEmpty(decryptedPin) || decryptedPin.Length != 4)
                {
                    return string.Empty;
                }
                return decryptedPin;
            }
            catch (Exception e)
            {
                // Any failure, including a missing package folder or an unreadable backup, yields
                // empty, meaning no PIN.
                Log.Error(e, e.Message);
                return string.Empty;
            }
        }

        private string ReadSettingsFile()
        {
            try
            {
                return _files.ReadAllText(GetSettingsFilePath());
            }
            catch (Exception e)
            {
                // If the backup read also throws, the exception reaches LoadFromSettings' catch.
                Log.Warning($"Reading backup file because something went wrong reading settings.dat: {e.Message}");
                return _files.ReadAllText(GetBackupSettingsFilePath());
            }
        }

        public void BackupSettingsFile()
        {
            try
            {
                // Overwrites any earlier backup; failures are only logged.
                _files.Copy(GetSettingsFilePath(), GetBackupSettingsFilePath(), true);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        private string GetSettingsFilePath()
        {
            return Path.Combine(GetLauncherFolder(), Settings, SettingsFile);
        }

        private string GetBackupSettingsFilePath()
        {
            return Path.Combine(GetLauncherFolder(), Settings, $"{SettingsFile}.backup");
        }

        /// <summary>
        /// If no package folder matches, First throws InvalidOperationException; every caller in
        /// this class catches it.
        /// </summary>
        private string GetLauncherFolder()
        {
            //Method to get the root launcher folder
            string localAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AppData, Local, Packages);
            // Matches package folders named like "GartaNex.Launcher_<suffix>" directly under
            // Packages.
            var directories = _directories.GetDirectories(localAppDataFolder, "GartaNex." + _processes.GetLauncherAppName() + "_*", SearchOption.TopDirectoryOnly);
            // We force the method to get the first one, as it is supposed there will not be more than one.
            return directories.First();
        }

        public void SetKioskValue(bool kioskValue)
        {
            try
            {
                string appValuesFilePath = GetAppValuesFilePath();
                if (_files.FileExists(appValuesFilePath))
                {
                    // Written only when the file already exists. Bool formatting gives, for
                    // example, "kiosk?True" or "kiosk?False".
                    _files.WriteToStream(appValuesFilePath, $"kiosk?{kioskValue}");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        private string GetAppValuesFilePath()
        {
            return Path.Combine(GetLauncherFolder(), LocalState, AppValuesFile);
        }
    }
}
