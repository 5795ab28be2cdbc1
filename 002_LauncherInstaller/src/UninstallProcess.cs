/*
 * Removes the launcher in a fixed order and reports success as a bool. The route comes from the
 * detected context and the all-users registry gate: the elevated all-users route deprovisions the
 * package, in process for a service-only build or through the package installer helper otherwise,
 * and the per-user route uninstalls it at user integrity. The service is uninstalled next, with
 * progress events at 0, 33 and 100. Helper executables are extracted first and removed afterwards,
 * and a summary line names the route and any failed step.
 */
using System;
using System.Threading.Tasks;
using LauncherInstaller.Resources;
using InstallersCommonClasses;

namespace LauncherInstaller
{
	public class UninstallProcess : BaseProcess
	{
		public UninstallProcess()
		{
		}

		public async Task<bool> Uninstall(bool silent = false)
		{
			var route = UninstallRoute.PerUser;
			// Holds the step in progress and is set just before each step runs, so after an
			// exception the summary names where it stopped.
			var failedStep = string.Empty;

			var success = false;
			try
			{
				failedStep = "reading the all-users gate";
				var installedForAllUsers = IsInstalledForAllUsers();
				route = SilentInstallDecision.RouteUninstall(CurrentInstallContext, installedForAllUsers);
				WriteLog("Uninstall route: " + route + " (context: " + CurrentInstallContext + ", " +
					"InstallForAllUsers=" + (installedForAllUsers ? "1" : "0/absent") + ")", false);

				OnProgressChanged(0);

				failedStep = "copying embedded files";
				// An extraction failure is rethrown by CopyEmbeddedFiles and reported here as a
				// failure in the copying step.
				CopyEmbeddedFiles();

				if (route == UninstallRoute.ElevatedAllUsers)
				{
					if (DecoupledInstaller.IsDecoupledInstallerService)
					{
						failedStep = "deprovision (in-process)";
						await DeprovisionInProcess();
					}
					else
					{
						failedStep = "deprovision";
						await DeprovisionPackage();
					}
				}
				else
				{
					failedStep = "per-user package uninstall";
					await UninstallPackage();
				}

				OnProgressChanged(33);

				failedStep = "service uninstall";
				await UninstallService();

				OnProgressChanged(100);

				WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Caption"), false);

				success = true;
			}
			catch (Exception ex)
			{
				WriteLog("Uninstall failed during " + failedStep + ", error message: " + ex.Message, true);
				WriteLog("Full Stacktrace: " + ex.StackTrace, true);

				success = false;
			}
			finally
			{
				// Removes the extracted helpers on success and failure alike.
				RemoveEmbeddedFiles();
			}

			WriteSummary(success, route, failedStep);

			return success;
		}

		private static void WriteSummary(bool succeeded, UninstallRoute route, string failedStep)
		{
			if (succeeded)
			{
				WriteLog("UNINSTALL SUMMARY: outcome=Success, context=" + CurrentInstallContext +
					", route=" + route, false);
			}
			else
			{
				WriteLog("UNINSTALL SUMMARY: outcome=Failure, context=" + CurrentInstallContext +
					", route=" + route + ", " +
					"failedStep=" + (string.IsNullOrEmpty(failedStep) ? "unknown" : failedStep), true);
			}
		}

		private async Task UninstallPackage()
		{
			// A service-only build has no package to remove here and returns without error.
			if (DecoupledInstaller.IsDecoupledInstallerService)
			{
				return;
			}

			WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Ok_UninstallingPackage"), false);

			var result = await Task.Run(() =>
			{
				const bool unelevated = true;

				// Asks for user integrity; in machine context LaunchSubprocess refuses this and
				// returns 1, which fails the uninstall.
				return LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, "uninstall", unelevated);
			});

			if (result != 0)
			{
				WriteLog("Error uninstalling package", true);

				// The exception carries no detail of its own; the summary's failed step identifies
				// it.
				throw new Exception();
			}

			WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Succesful"), false);
		}

		private static bool IsInstalledForAllUsers()
		{
			// An app-only build reads the gate as absent without touching the registry.
			if (DecoupledInstaller.IsDecoupledInstallerApp)
			{
				return false;
			}

			var registry = new AllUsersInstallRegistry(new SystemRegistry());
			return registry.IsInstalledForAllUsers();
		}

		private async Task DeprovisionInProcess()
		{
			WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Ok_UninstallingPackage"), false);

			// The cleanup runs on a pool thread with the registry, the logger, the shared settings
			// path and a PowerShell runner; any nonzero result fails the uninstall.
			var exitCode = await Task.Run(() => AllUsersDeprovision.RunAllUsersUninstall(
				new SystemRegistry(),
				Logger.WriteLog,
				InstallerPaths.GetSharedSettingsPath(false),
				script => AllUsersDeprovision.RunEncodedPowerShell(script, Logger.WriteLog)));

			if (exitCode != 0)
			{
				WriteLog("All-users deprovision/cleanup reported a failure; gate left set so the next attempt retries.", true);

				throw new Exception("All-users deprovision/cleanup reported a failure; gate left set so the next attempt retries.");
			}

			WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Succesful"), false);
		}

		private async Task DeprovisionPackage()
		{
			if (DecoupledInstaller.IsDecoupledInstallerService)
			{
				return;
			}

			WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Ok_UninstallingPackage"), false);

			var result = await Task.Run(() =>
			{
				const bool unelevated = false;

				return LaunchSubprocess(PACKAGE_INSTALLER_FILE_NAME, "deprovision", unelevated);
			});

			if (result != 0)
			{
				// Unlike the other steps, the helper's exit code goes into the exception message.
				var message = string.Format("Error de-provisioning package (exit code {0})", result);
				WriteLog(message, true);

				throw new Exception(message);
			}

			WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Succesful"), false);
		}

		private async Task UninstallService()
		{
			// An app-only build has no service to uninstall.
			if (DecoupledInstaller.IsDecoupledInstallerApp)
			{
				return;
			}

			WriteLog(ResourcesUtils.GetStringResource("InstallationProgress_StopService"), false);

			var result = await Task.Run(() =>
			{
				// The value passed is false, so the service helper runs with the installer's own
				// rights.
				const bool unelevated = false;

				return LaunchSubprocess(SERVICE_INSTALLER_FILE_NAME, "uninstall", unelevated);
			});

			if (result != 0)
			{
				WriteLog("Error uninstalling service", true);

				throw new Exception();
			}

			WriteLog(ResourcesUtils.GetStringResource("UninstallProgress_Service_Successful"), false);
		}
	}
}
