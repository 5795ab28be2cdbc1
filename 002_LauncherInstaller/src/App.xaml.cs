/*
 * Starts the installer and picks one of three paths. When the running executable sits in the
 * service install folder, it copies itself into the installer temp folder as the uninstaller, runs
 * that copy with the same re-quoted arguments and exits with the copy's code. Otherwise a quiet or
 * uninstall argument runs the matching process without a window and ends with an exit code, and
 * any other start opens the main window after checking whether the app is already installed. The
 * install context is detected and stored in BaseProcess before arguments are parsed, because the
 * silent-install plan and the uninstall route both read it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Markup;
using System.Diagnostics;
using System.Threading.Tasks;
using LauncherInstaller.Resources;
using InstallersCommonClasses;
using System.Security.Principal;
using System.ServiceProcess;

namespace LauncherInstaller
{
	public partial class App : Application
	{
		public enum Flavor
		{
			VANILLA,
		};

		/// <summary>
		/// Exit code used both when the silent-install plan aborts for the current context and when
		/// an uninstall is refused in kiosk mode.
		/// </summary>
		private const int ExitCodeUnsupportedContext = 2;

		public static bool AppInstalled { get; private set; }

		public static string APP_NAME = "Gartanex Launcher";

		public static readonly InstallProcess InstallProcess = new InstallProcess();
		public static readonly UninstallProcess UninstallProcess = new UninstallProcess();

		public static readonly string SHELL_KEY = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
		public static readonly string SHELL_VALUE_NAME = "Shell";
		private static readonly SystemRegistry _systemRegistry = new SystemRegistry();

		internal static Parameters StartupParameters { get; private set; }

		/// <summary>
		/// Cache for KioskMode; null means not yet read, so assigning null through the setter
		/// forces a fresh registry read on the next access.
		/// </summary>
		private static bool? kioskMode = null;
		public static bool? KioskMode
		{
			get
			{
				try
				{
					if (!kioskMode.HasValue)
					{
						object value = GetValue(SHELL_KEY, SHELL_VALUE_NAME);

						// Kiosk mode is on only when the Winlogon Shell value, read from the
						// original user's registry view, equals the kiosk starter's full path; a
						// missing key or value gives false.
						kioskMode = value != null && value.Equals(LauncherInstaller.InstallProcess.KIOSKSTARTER_FULL_PATH);
					}

					return Convert.ToBoolean(kioskMode);
				}
				catch (Exception ex)
				{
					// A failed read returns false without caching anything, so the next access
					// tries the registry again.
					BaseProcess.WriteLog("KioskMode exception:" + ex.Message, true);

					return false;
				}
			}

			set
			{
				kioskMode = value;
			}
		}

		private static string _packageVersion;
		public static string PackageVersion
		{
			get
			{
				try
				{
					// The first line of the embedded version.txt is read once and cached; a null
					// or empty result is not cached, so later reads retry.
					if (string.IsNullOrEmpty(_packageVersion))
					{
						using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherInstaller.Files.version.txt"))
						using (var reader = new StreamReader(stream))
						{
							_packageVersion = reader.ReadLine();
						}
					}
				}
				catch (Exception ex)
				{
					// A missing resource gives a null stream, the StreamReader constructor throws,
					// and the getter returns null after logging.
					BaseProcess.WriteLog("Getting PackageVersion exception: " + ex.Message, true);
				}
				return _packageVersion;
			}
		}

		private static object GetValue(string key, string name)
		{
			var subKey = _systemRegistry.OpenOriginalUserSubKey(key, false);

			// A null subkey yields null rather than an exception, which KioskMode reads as not in
			// kiosk mode.
			return subKey?.GetValue(name);
		}

		public static Flavor GetFlavor()
		{
			return Flavor.VANILLA;
		}

		public static string GetFlavorString()
		{
			return "vanilla";
		}

		/// <summary>
		/// Runs as async void, so exceptions after the first await are not returned to any caller.
		/// </summary>
		protected override async void OnStartup(StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			base.OnStartup(e);

			// Must come before any install decision, since RunWithoutUI and UninstallProcess read
			// BaseProcess.CurrentInstallContext.
			ResolveAndLogInstallContext();

			var parameters = new Parameters(e);
			StartupParameters = parameters;

			// Quiet and uninstall runs need an exit code, so they either wait for the handed-over
			// copy or run here without UI.
			var waitForExit = parameters.HasQuietArg || parameters.HasUninstallArg;

			if (IsRunningFromProgramFiles())
			{
				// A copy failure is only logged; the next step then finds no file and returns exit
				// code 1, unless an earlier copy is still present.
				CopyInstallerToTemp();

				var exitCode = ExecuteInstallerFileInTempFolder(e.Args, waitForExit);

				ShutdownWithExitCode(exitCode);
			}
			else
			{
				if (waitForExit)
				{
					await RunWithoutUI(parameters);

					Current.Shutdown();
				}
				else
				{
					await GoToUIInstaller();
				}
			}
		}

		private static void ResolveAndLogInstallContext()
		{
			// Interactive stays the context if Detect throws; if only the identity lookup fails,
			// the detected kind is kept and just the diagnostics text changes.
			var kind = InstallContextKind.Interactive;
			var diagnostics = "diagnostics unavailable";
			try
			{
				kind = InstallContext.Detect().Kind;

				using (var identity = WindowsIdentity.GetCurrent())
				{
					diagnostics = "account=" + identity.Name + ", sid=" + identity.User?.Value + ", " +
						string.Format("sessionId={0}", Process.GetCurrentProcess().SessionId);
				}
			}
			catch (Exception ex)
			{
				diagnostics = "diagnostics unavailable: " + ex.Message;
			}

			BaseProcess.SetInstallContext(kind);

			try
			{
				BaseProcess.WriteLog(string.Format("Install context: {0} ({1})", kind, diagnostics), false);
			}
			catch (Exception)
			{
				// Best effort: the log is the diagnostic destination, not a
				// dependency; a failed write must not abort the install.
			}
		}

		private bool IsRunningFromProgramFiles()
		{
			var programFilesInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// Exact, case-sensitive string comparison of the executable's folder with the service
			// install path; a different letter case makes it false and the handover is skipped.
			return programFilesInstallPath.Equals(BaseProcess.SERVICE_INSTALL_PATH);
		}

		private async Task RunWithoutUI(Parameters parameters)
		{
			// Loaded before either branch so the step lines written by the install and uninstall
			// processes have their text.
			LoadStringResources();

			// Uninstall requested
			if (parameters.HasUninstallArg)
			{
				// Uninstall wins when both uninstall and quiet arguments are given.
				await QuietUninstall();

				return;
			}

			if (parameters.HasQuietArg)
			{
				// The plan decides from the detected context and the all-users flag whether a
				// silent install may run here at all; an abort exits with code 2 before any step.
				var plan = SilentInstallDecision.Plan(BaseProcess.CurrentInstallContext, parameters.HasQuietArg, parameters.HasAllUsersArg);

				if (plan.Abort)
				{
					AbortUnsupportedContext(plan);

					return;
				}

				await QuietInstall(parameters);
			}
		}

		private static void LoadStringResources()
		{
			try
			{
				ResourcesUtils.InitializeDictionary();
			}
			catch (Exception ex)
			{
				BaseProcess.WriteLog("Could not load string resources; step lines below will be blank: " + ex.Message, true);
			}
		}

		private void AbortUnsupportedContext(InstallStepPlan plan)
		{
			BaseProcess.WriteLog(plan.AbortReason, true);
			BaseProcess.WriteLog("INSTALL SUMMARY: outcome=UnsupportedContext, context=" + BaseProcess.CurrentInstallContext + ", " +
				string.Format("exitCode={0}, no steps run", ExitCodeUnsupportedContext), true);
			ShutdownWithExitCode(ExitCodeUnsupportedContext);
		}

		private async Task QuietUninstall()
		{
			// Convert.ToBoolean maps a null KioskMode to false.
			if (Convert.ToBoolean(KioskMode))
			{
				BaseProcess.WriteLog("Uninstall process aborted. Error message: Uninstall not allowed in Kiosk Mode", true);
				ShutdownWithExitCode(ExitCodeUnsupportedContext);
				return;
			}

			var success = await UninstallProcess.Uninstall(true);
			// The bool result is turned into an exit code by SilentInstallDecision.
			ShutdownWithExitCode(SilentInstallDecision.ExitCodeFor(success ? SilentOutcome.Success : SilentOutcome.Failure));
		}

		private async Task QuietInstall(Parameters parameters)
		{
			// The install process returns the exit code itself, and it is passed through
			// unchanged.
			var exitCode = await InstallProcess.Install(
				true,
				parameters.GetSettingsFilePath(),
				parameters.HasNoOnboardingArg,
				true,
				parameters.HasAllUsersArg);

			ShutdownWithExitCode(exitCode);
		}

		private void ShutdownWithExitCode(int exitCode)
		{
			// Environment.ExitCode is set as well as the WPF shutdown code; OnExit only overwrites
			// it with a nonzero application code.
			Environment.ExitCode = exitCode;
			Current.Shutdown(exitCode);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			// Only a nonzero code is copied, so a zero ApplicationExitCode never clears a code
			// already stored in Environment.ExitCode.
			if (e.ApplicationExitCode != 0)
			{
				Environment.ExitCode = e.ApplicationExitCode;
			}

			base.OnExit(e);
		}

		private async Task GoToUIInstaller()
		{
			// The culture is set before any window exists, and AppInstalled is set before
			// MainWindow is constructed.
			EnsureCurrentCulture();

			AppInstalled = await VersionDetector.IsAppInstalled();

			MainWindow = new MainWindow();
			MainWindow.Show();
		}

		private void EnsureCurrentCulture()
		{
			try
			{
				var language = XmlLanguage.GetLanguage(ResourcesUtils.CultureInfoTwoLetter);

				// Overriding the default Language metadata on FrameworkElement makes every element
				// use the resource culture instead of WPF's en-US default; OverrideMetadata throws
				// if called twice for the same type, which lands in the catch.
				FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(language));
			}
			catch (Exception ex)
			{
				BaseProcess.WriteLog("Setting current culture exception:" + ex.Message, true);
			}
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			BaseProcess.WriteLog("CurrentDomain EnhandledException: " + e.ExceptionObject.ToString(), true);
		}

		private void CopyInstallerToTemp()
		{
			try
			{
				// The copy is named with the uninstaller file name, which
				// ExecuteInstallerFileInTempFolder then looks for and launches.
				FileUtils.CopyInstaller(Path.Combine(InstallerPaths.GetInstallerTempPath(), BaseProcess.UNINSTALLER_FILE_NAME));
			}
			catch (Exception ex)
			{
				BaseProcess.WriteLog("Cannot copy installer to temp folder: " + ex.Message, true);
			}
		}

		private int ExecuteInstallerFileInTempFolder(string[] args, bool waitForExit)
		{
			try
			{
				var uninstallerPath = Path.Combine(InstallerPaths.GetInstallerTempPath(), BaseProcess.UNINSTALLER_FILE_NAME);

				if (!File.Exists(uninstallerPath))
				{
					BaseProcess.WriteLog("Cannot hand over: " + uninstallerPath + " does not exist.", true);

					// Returning 1 here means a failed copy still ends in a failing exit code.
					return 1;
				}

				var process = Process.Start(new ProcessStartInfo
				{
					FileName = uninstallerPath,
					Arguments = args == null ? string.Empty : string.Join(" ", args.Select(QuoteArgument)),
					WindowStyle = ProcessWindowStyle.Hidden,
					UseShellExecute = false
				});

				// Without waiting, this process reports 0 as soon as the copy has started,
				// whatever the copy later returns.
				if (!waitForExit)
				{
					return 0;
				}

				process.WaitForExit();

				BaseProcess.WriteLog(string.Format("Handed over to {0} in the temp folder; it exited with {1}.", BaseProcess.UNINSTALLER_FILE_NAME, process.ExitCode), false);
				
				return process.ExitCode;
			}
			catch (Exception ex)
			{
				BaseProcess.WriteLog("Error executing installer in temp folder: " + ex.Message, true);

				return 1;
			}
		}

		/// <summary>
		/// Quotes one argument by the Windows command-line convention: backslashes before a quote
		/// are doubled and the quote escaped, and trailing backslashes are doubled because a
		/// closing quote follows. For example a "b" becomes "a \"b\"", and C:\my dir\ becomes
		/// "C:\my dir\\".
		/// </summary>
		private static string QuoteArgument(string arg)
		{
			if (string.IsNullOrEmpty(arg))
			{
				// An empty or null argument becomes an explicit pair of quotes so it is not
				// dropped.
				return "\"\"";
			}

			// Arguments without a space, tab or quote pass unchanged, even when they contain
			// backslashes.
			if (arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
			{
				return arg;
			}

			var escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
			escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");

			return "\"" + escaped + "\"";
		}
	}
}
