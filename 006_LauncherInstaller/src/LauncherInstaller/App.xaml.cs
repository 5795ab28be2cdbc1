/*
 * Starts the installer and sends it down one of three paths. If the running executable sits in the
 * service install folder, it copies itself to the installer temp folder as the uninstaller,
 * relaunches that copy with the same switches and exits. Otherwise the command line becomes
 * Parameters. Uninstall or quiet switches run the matching process with no window and then shut
 * down. Any other start sets the culture, detects an existing install and opens the main window.
 * The kiosk flag and package version are read lazily, cached, and exposed as statics together with
 * the shared install and uninstall processes.
 */
using InstallersCommonClasses;
using LauncherInstaller.Resources;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using static LauncherInstaller.Resources.ResourcesUtils;

namespace LauncherInstaller
{
    public partial class App : Application
    {
        public static string APP_NAME = "Gartanex Launcher";

        /// <summary>
        /// KioskMode reads this registry value through GetValue, and kiosk mode counts as on only
        /// when the value equals the kiosk starter's full path.
        /// </summary>
        public static readonly string SHELL_KEY = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
        public static readonly string SHELL_VALUE_NAME = "Shell";

        /// <summary>
        /// There is one shared instance of each process, and other classes reach them through App;
        /// VersionDetector, for example, calls InstallProcess.ComparePackageVersion.
        /// </summary>
        public static readonly InstallProcess InstallProcess = new InstallProcess();
        public static readonly UninstallProcess UninstallProcess = new UninstallProcess();

        private static readonly SystemRegistry _systemRegistry = new SystemRegistry();

        /// <summary>
        /// Null means not read yet; the getter fills it from the registry on first use.
        /// </summary>
        private static bool? kioskMode;

        private static string _packageVersion;

        public static bool AppInstalled { get; private set; }

        /// <summary>
        /// Set in OnStartup only when the app is not relaunching itself from the service folder.
        /// </summary>
        internal static Parameters StartupParameters { get; private set; }

        /// <summary>
        /// Indicates if Kiosk mode is enabled, because of Compatibility reasons
        /// it needs to remains as is, it's deprecated.
        /// </summary>
        public static bool? KioskMode
        {
            get
            {
                try
                {
                    // A cached value skips the registry, and assigning null through the setter
                    // forces a fresh read on the next access.
                    if (!kioskMode.HasValue)
                    {
                        var value = GetValue(SHELL_KEY, SHELL_VALUE_NAME);
                        // A missing key or value gives null and so false; any other value must
                        // equal the path exactly to count.
                        kioskMode = value != null && value.Equals(InstallProcess.KIOSKSTARTER_FULL_PATH);
                    }

                    return Convert.ToBoolean(kioskMode);
                }
                catch (Exception ex)
                {
                    BaseProcess.WriteLog("KioskMode exception:" + ex.Message, true);
                    // Nothing is cached on error, so the next access tries the registry again.
                    return false;
                }
            }
            set => kioskMode = value;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Hooked first so that failures anywhere later in startup still reach the log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            base.OnStartup(e);

            // When launched from the service install folder, a temp copy is started with the same
            // switches and this instance exits without parsing arguments.
            if (IsRunningFromProgramFiles())
            {
                CopyInstallerToTemp();
                ExecuteInstallerFileInTempFolder(e.Args);
                App.Current.Shutdown();
                return;
            }

            Parameters parameters = new Parameters(e);
            StartupParameters = parameters;

            // RunWithoutUI checks uninstall before quiet, so "/q /u" uninstalls.
            if (parameters.HasQuietArg || parameters.HasUninstallArg)
            {
                // No window is opened on this path, so the explicit Shutdown is what ends the app.
                await RunWithoutUI(parameters);
                App.Current.Shutdown();
            }
            else
            {
                await GoToUIInstaller();
            }
        }

        private bool IsRunningFromProgramFiles()
        {
            // Compares the running assembly's folder with the service install path as an exact,
            // case-sensitive string.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).Equals(BaseProcess.SERVICE_INSTALL_PATH);
        }

        private async Task RunWithoutUI(Parameters parameters)
        {
            if (parameters.HasUninstallArg)
            {
                await QuietUninstall();
                return;
            }

            if (parameters.HasQuietArg)
            {
                await QuietInstall(parameters);
            }
        }

        private async Task QuietUninstall()
        {
            // Kiosk mode blocks a quiet uninstall: the refusal is logged as an error and the app
            // shuts down without removing anything.
            if (Convert.ToBoolean(KioskMode))
            {
                BaseProcess.WriteLog("Uninstall process aborted. Error message: Uninstall not allowed in Kiosk Mode", true);
                App.Current.Shutdown();
                return;
            }

            await UninstallProcess.Uninstall(true);
        }

        private async Task QuietInstall(Parameters parameters)
        {
            // The settings path is the first non-switch argument, or else the settings file in the
            // current folder; "/no-onboarding" and "/all-users" map directly to their flags.
            await InstallProcess.Install(
                true,
                parameters.GetSettingsFilePath(),
                parameters.HasNoOnboardingArg,
                silent: true,
                installForAllUsers: parameters.HasAllUsersArg);
        }

        private async Task GoToUIInstaller()
        {
            // The language is set before any window exists, so the main window picks up the
            // resource culture.
            EnsureCurrentCulture();

            // Detection finishes before MainWindow is constructed, so the window can read
            // AppInstalled as soon as it is created.
            AppInstalled = await VersionDetector.IsAppInstalled();

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private void EnsureCurrentCulture()
        {
            try
            {
                // A failure, such as a second override for the same type, is logged and startup
                // carries on with the default language.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(ResourcesUtils.CultureInfoTwoLetter)));
            }
            catch (Exception ex)
            {
                BaseProcess.WriteLog("Setting current culture exception:" + ex.Message, true);
            }
        }

        public static string PackageVersion
        {
            get
            {
                try
                {
                    // Read once and cached; a null or empty result is retried on the next access.
                    if (string.IsNullOrEmpty(_packageVersion))
                    {
                        // If the resource is missing, the stream is null and the reader
                        // constructor throws; this is logged and the result stays null.
                        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherInstaller.Files.version.txt"))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                // Only the first line of the file is kept as the version string.
                                _packageVersion = reader.ReadLine();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    BaseProcess.WriteLog("Getting PackageVersion exception: " + ex.Message, true);
                }

                return _packageVersion;
            }
        }

        private static object GetValue(string key, string name)
        {
            // When SystemRegistry returns no key, the value is treated as absent and null is
            // returned.
            var registryKey = _systemRegistry.OpenOriginalUserSubKey(key, false);

            if (registryKey != null)
            {
                return registryKey.GetValue(name);
            }

            return null;
        }

        public enum Flavor { VANILLA }
        /// <summary>
        /// Only one flavor exists, so both accessors return constants.
        /// </summary>
        public static Flavor GetFlavor()
        {
            return Flavor.VANILLA;
        }

        public static string GetFlavorString()
        {
            return "vanilla";
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; the process still terminates as it would for any unhandled exception.
            BaseProcess.WriteLog("CurrentDomain EnhandledException: " + e.ExceptionObject.ToString(), true);
        }

        private void CopyInstallerToTemp()
        {
            try
            {
                // A copy failure is logged but not rethrown, and the launch step then runs only if
                // a file already exists at that path.
                FileUtils.CopyInstaller(Path.Combine(InstallerPaths.GetInstallerTempPath(), BaseProcess.UNINSTALLER_FILE_NAME));
            }
            catch (Exception ex)
            {
                BaseProcess.WriteLog("Cannot copy installer to temp folder: " + ex.Message, true);
            }
        }

        private void ExecuteInstallerFileInTempFolder(string[] args)
        {
            try
            {
                var uninstallerPath = Path.Combine(InstallerPaths.GetInstallerTempPath(), BaseProcess.UNINSTALLER_FILE_NAME);

                // If there is no copy in temp, nothing is launched, yet OnStartup still shuts this
                // instance down.
                if (File.Exists(uninstallerPath))
                {
                    Process cmd = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = "cmd.exe";
                    // The quotes keep paths containing spaces together, and the original switches
                    // go along so a quiet or uninstall run stays one; cmd /C drops the outer pair
                    // of quotes and exits once the child starts.
                    startInfo.Arguments = $@"/C """"{uninstallerPath}"" {string.Join(" ", args.Select(arg => "\"" + arg + "\""))}""";

                    // For args ["/q"] the arguments become: /C ""<temp>\Uninstaller.exe" "/q"".
                    cmd.StartInfo = startInfo;

                    // The child is started and not awaited; this instance exits right after.
                    cmd.Start();
                }
            }
            catch (Exception ex)
            {
                BaseProcess.WriteLog("Error executing installer in temp folder: " + ex.Message, true);
            }
        }
    }
}
