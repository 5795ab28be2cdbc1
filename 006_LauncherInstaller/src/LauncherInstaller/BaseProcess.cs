/*
 * Shared base for the install and uninstall processes. It holds a lazily created file logger,
 * fixed install paths and helper file names, and a progress event. It also extracts helper
 * executables from embedded resources and runs them. Subclasses call CopyEmbeddedFiles before
 * launching helpers with LaunchSubprocess, and RemoveEmbeddedFiles afterwards. Which helpers are
 * handled depends on the decoupled mode: service-only mode skips the package installer and
 * app-only mode skips the service installer.
 */
using InstallersCommonClasses;
using System;
using System.Diagnostics;
using System.IO;
using static LauncherInstaller.Resources.ResourcesUtils;

namespace LauncherInstaller
{
    public partial class BaseProcess
    {
        /// <summary>
        /// Created on first use and shared by every instance and by static callers such as App.
        /// </summary>
        private static readonly Lazy<IFileLogger> _logger = new Lazy<IFileLogger>(() => new FileLogger(AppNameLog));
        public static IFileLogger Logger => _logger.Value;

        protected static readonly string APP_NAME = "Launcher";

        protected static readonly string AppNameLog = "GartanexLauncherInstaller";

        /// <summary>
        /// Built on the 32-bit Program Files folder; App compares its own folder against this exact
        /// string.
        /// </summary>
        public static readonly string SERVICE_INSTALL_PATH = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}\DisplayNoteTechnologies\Launcher";
        public static readonly string SERVICE_FULL_PATH = $@"{SERVICE_INSTALL_PATH}\SpotWin32Service.exe";
        
        public static readonly string UNINSTALLER_FILE_NAME = "Uninstaller.exe";
        public static readonly string PACKAGE_INSTALLER_FILE_NAME = "PackageInstaller.exe";
        public static readonly string SERVICE_INSTALLER_FILE_NAME = "ServiceInstaller.exe";

        public event EventHandler<int> ProcessProgress;
        /// <summary>
        /// Forwards subscriptions to the logger's handler; the cast holds because _logger only ever
        /// creates a FileLogger.
        /// </summary>
        public event EventHandler<string> LogMessage
        {
            add => ((FileLogger)Logger).LogMessageEvHandler += value;
            remove => ((FileLogger)Logger).LogMessageEvHandler -= value;
        }

        private readonly EmbeddedFiles _embeddedFiles = new EmbeddedFiles("LauncherInstaller.Files", new Logs(Logger));

        protected BaseProcess()
        {
        }

        /// <summary>
        /// A newline is appended to each message so that log entries stay on separate lines.
        /// </summary>
        public static void WriteLog(string message, bool error)
        {
            Logger.WriteLog(message + Environment.NewLine, error);
        }

        protected virtual void OnProgressChanged(int e)
        {
            ProcessProgress?.Invoke(this, e);
        }

        protected void CopyEmbeddedFiles()
        {
            try
            {
                // Old copies are removed first so that each run starts from freshly extracted
                // helpers.
                RemoveEmbeddedFiles();

                CopyEmbeddedPackageInstaller();
                CopyEmbeddedServiceInstaller();
            }
            catch (Exception ex)
            {
                WriteLog(AppNameLog + " CopyEmbeddedFiles failed, error message: " + ex.Message, true);
                WriteLog("Full Stacktrace: " + ex.StackTrace, true);

                // Rethrown after logging so that callers such as Uninstall abort and report
                // failure.
                throw ex;
            }
        }

        private void CopyEmbeddedPackageInstaller()
        {
            // The package installer is left out when only the service part is handled.
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }

            _embeddedFiles.CopyEmbeddedFile(PACKAGE_INSTALLER_FILE_NAME);
        }

        private void CopyEmbeddedServiceInstaller()
        {
            if (DecoupledInstaller.IsDecoupledInstallerApp)
            {
                return;
            }

            _embeddedFiles.CopyEmbeddedFile(SERVICE_INSTALLER_FILE_NAME);
        }

        protected void RemoveEmbeddedFiles()
        {
            RemoveEmbeddedPackageInstaller();

            RemoveEmbeddedServiceInstaller();
        }

        private void RemoveEmbeddedPackageInstaller()
        {
            if (DecoupledInstaller.IsDecoupledInstallerService)
            {
                return;
            }

            _embeddedFiles.RemoveEmbeddedFile(PACKAGE_INSTALLER_FILE_NAME);
        }

        private void RemoveEmbeddedServiceInstaller()
        {
            if (DecoupledInstaller.IsDecoupledInstallerApp)
            {
                return;
            }

            _embeddedFiles.RemoveEmbeddedFile(SERVICE_INSTALLER_FILE_NAME);
        }

        protected int LaunchSubprocess(string subprocessFileName, string parameters, bool unelevated)
        {
            try
            {
                string subprocessExecutable = Path.Combine(InstallerPaths.GetInstallerTempPath(), subprocessFileName);

                // The unelevated route is used only outside decoupled mode; otherwise the helper
                // is started directly with a hidden window.
                if (unelevated && !DecoupledInstaller.IsDecoupledInstaller)
                {
                    return (int) StartUnelevatedProcess(subprocessExecutable, parameters);
                }

                using Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = subprocessExecutable,
                    Arguments = parameters,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                // Blocks until the helper exits, which is why callers wrap this in Task.Run to
                // keep the UI thread free.
                process.WaitForExit();

                return process.ExitCode;
            }
            catch (Exception ex)
            {
                WriteLog(AppNameLog + " LaunchSubprocess failed, error message: " + ex.Message, true);
                WriteLog("Full Stacktrace: " + ex.StackTrace, true);

                // Any launch failure maps to exit code 1, which callers treat like a failed
                // helper.
                return 1;
            }
        }
    }
}
