/*
 * Shared base for the install and uninstall processes: a lazily created file logger, the fixed
 * install paths and helper file names, the detected install context, and helpers that extract the
 * embedded helper executables and launch them. The context is set once at startup and decides
 * whether a user-integrity launch is refused. Progress goes out through ProcessProgress, and log
 * lines through LogMessage, which forwards subscriptions to the logger's own event.
 */
using InstallersCommonClasses;
using LauncherInstaller.Resources;
using System;
using System.IO;
using System.Diagnostics;

namespace LauncherInstaller
{
	public partial class BaseProcess
	{

		public static IFileLogger Logger { get { return _logger.Value; } }

		/// <summary>
		/// Created on first use, so no logger exists until something logs.
		/// </summary>
		private static readonly Lazy<IFileLogger> _logger = new Lazy<IFileLogger>(() => { return new FileLogger(AppNameLog); });
		protected static readonly string APP_NAME = "Launcher";
		protected static readonly string AppNameLog = "GartanexLauncherInstaller";
		public static readonly string SERVICE_INSTALL_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\GartaNexTechnologies\Launcher";
		public static readonly string SERVICE_FULL_PATH = SERVICE_INSTALL_PATH + @"\SpotWin32Service.exe";
		public static readonly string UNINSTALLER_FILE_NAME = "Uninstaller.exe";
		public static readonly string PACKAGE_INSTALLER_FILE_NAME = "PackageInstaller.exe";
		public static readonly string SERVICE_INSTALLER_FILE_NAME = "ServiceInstaller.exe";
		public static InstallContextKind CurrentInstallContext { get; private set; } = InstallContextKind.Interactive;
		public event EventHandler<int> ProcessProgress;
		/// <summary>
		/// Embedded resources under the LauncherInstaller.Files prefix; initializing this field
		/// creates the logger if it does not exist yet.
		/// </summary>
		readonly EmbeddedFiles _embeddedFiles = new EmbeddedFiles("LauncherInstaller.Files", new Logs(Logger));

		/// <summary>
		/// Subscriptions go straight to the FileLogger, the only type the lazy factory creates.
		/// </summary>
		public event EventHandler<string> LogMessage
		{
			add
			{
				((FileLogger)Logger).LogMessageEvHandler += value;
			}
			remove
			{
				((FileLogger)Logger).LogMessageEvHandler -= value;
			}
		}

		public static bool IsMachineContext => CurrentInstallContext == InstallContextKind.Machine;

		public static void SetInstallContext(InstallContextKind context)
		{
			CurrentInstallContext = context;
		}

		protected BaseProcess()
		{ }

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
				// Old copies are removed first so each run extracts fresh helpers; any failure is
				// logged and rethrown to the caller.
				RemoveEmbeddedFiles();
				CopyEmbeddedPackageInstaller();
				CopyEmbeddedServiceInstaller();
			}
			catch (Exception ex)
			{
				WriteLog(AppNameLog + " CopyEmbeddedFiles failed, error message: " + ex.Message, true);
				WriteLog("Full Stacktrace: " + ex.StackTrace, true);

				throw ex;
			}
		}

		private void CopyEmbeddedPackageInstaller()
		{
			// A service-only decoupled build neither extracts nor removes the package installer;
			// an app-only build skips the service installer the same way.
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
				var subprocess = Path.Combine(InstallerPaths.GetInstallerTempPath(), subprocessFileName);

				// Checked before the unelevated branch below; decoupled builds skip both checks
				// and always start the helper directly.
				if (unelevated && !DecoupledInstaller.IsDecoupledInstaller && IsMachineContext)
				{
					// In machine context no interactive session is available to
					// start a process at user integrity, so fail fast.
					WriteLog($"[machine context] Refusing to start '{subprocessFileName}' at user integrity: no interactive session is available to this installer. Command: {parameters}", true);
					return 1;
				}

				if (unelevated && !DecoupledInstaller.IsDecoupledInstaller)
				{
					return (int)StartUnelevatedProcess(subprocess, parameters);
				}

				// Waits for the helper and returns its exit code; any exception, including a
				// missing file, gives 1.
				using var process = Process.Start(new ProcessStartInfo
				{
					FileName = subprocess,
					Arguments = parameters,
					WindowStyle = ProcessWindowStyle.Hidden,
				});

				process.WaitForExit();

				return process.ExitCode;
			}
			catch (Exception e)
			{
				WriteLog(AppNameLog + " LaunchSubprocess failed, error message: " + e.Message, true);
				WriteLog("Full Stacktrace: " + e.StackTrace, true);

				return 1;
			}
		}
	}
}
