/*
 * Drives kiosk startup. If the Launcher is installed, it removes the shell, patches taskbar
 * auto-hide, starts userinit, checks for explorer, RuntimeBroker and the Launcher service, puts
 * the shell back and starts the Launcher. Otherwise it turns kiosk mode off through the background
 * service. After launch it watches for the Launcher process to exit. An exit without the restart
 * marker file shows an error dialog, and the user's choice there either disables kiosk mode or
 * restarts the Launcher with the splash screen. RestoreState runs once Launch returns.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;

using Microsoft.Win32;

using Spot.Common.Win32;

namespace KioskStarter;

public class Starter : IStarter
{
    private readonly IRegistry _registry;
    private readonly IProcesses _processes;
    private readonly IServiceMessages _serviceMessages;
    private readonly ISpotServiceController _spotServiceController;
    private readonly LauncherErrorFactory _launcherErrorFactory;
    private readonly ILauncherSettings _launcherSettings;
    private readonly IKioskStarterApp _app;
    private readonly ISplashScreen _splashScreen;
    private readonly ISystemFile _systemFile;
    /// <summary>
    /// Combined with the common application data folder, these two names form the restart marker
    /// path; if that file exists, a Launcher exit counts as expected.
    /// </summary>
    private const string GartaNexFolder = "GartaNexTechnologies";
    private const string RestartExpectedFile = "restart_expected";
    /// <summary>
    /// With the defaults, StartLauncherWithRetries makes at most 60 tries with 59 waits of 2000 ms
    /// between them, about 118 s in all.
    /// </summary>
    public int NumberOfRetries { get; set; } = 60;
    public int DelayOnRetry { get; set; } = 2000;
    /// <summary>
    /// The provision gate uses the same scheme: 60 checks, with 2000 ms between checks.
    /// </summary>
    public int ProvisionReadinessRetries { get; set; } = 60;
    public int ProvisionReadinessDelay { get; set; } = 2000;
    private readonly Serilog.ILogger _log = Serilog.Log.ForContext<Starter>();
    /// <summary>
    /// The default wiring casts Application.Current to App, so it needs a running WPF App.
    /// </summary>
    public Starter(ISplashScreen splashScreen) : this(new Registry(), new Processes(), new ServiceMessages(),
        new SpotServiceController(), new LauncherErrorFactory(), new LauncherSettings(), (App)System.Windows.Application.Current, splashScreen,
        new SystemFile())
    {
    }

    public Starter(IRegistry registry, IProcesses processes, IServiceMessages serviceMessages, ISpotServiceController spotServiceController, LauncherErrorFactory launcherErrorFactory, ILauncherSettings launcherSettings, IKioskStarterApp app, ISplashScreen splashScreen, ISystemFile systemFile)
    {
        _registry = registry;
        _processes = processes;
        _serviceMessages = serviceMessages;
        _spotServiceController = spotServiceController;
        _launcherErrorFactory = launcherErrorFactory;
        _launcherSettings = launcherSettings;
        _app = app;
        _splashScreen = splashScreen;
        _systemFile = systemFile;
    }

    public async Task Start()
    {
        if (_processes.IsLauncherInstalled())
        {
            await Launch();
            // Runs even when Launch failed, because Launch logs and swallows its exceptions.
            RestoreState();
        }
        else
        {
            await DisableKiosk();
        }
    }

    private async Task Launch()
    {
        try
        {
            // The shell is removed before userinit starts and put back only after the explorer and
            // service checks. An exception at any step skips the steps after it, including the
            // Launcher start.
            PrepareSystemState();
            await LaunchExplorerAndWait();
            await _processes.CheckLauncherServiceAsync();

            _registry.RestoreShell();

            await StartLauncher();
        }
        catch (Exception e)
        {
            _log.Error(e, e.Message);
        }
    }

    private void PrepareSystemState()
    {
        _registry.RemoveShell();
        _registry.EnableAutoHideTaskBar();
    }

    private async Task LaunchExplorerAndWait()
    {
        _processes.StartUserInit();
        await _processes.CheckExplorerExeAsync();
        await _processes.CheckRuntimeBrokerExeAsync();
    }

    public async Task StartLauncher()
    {
        await WaitForProvisionReadyAsync();

        _launcherSettings.BackupSettingsFile();
        // This call never throws; if every try fails it only logs, and the process lookup below
        // still runs.
        await StartLauncherWithRetries();

        var launcherProcess = _processes.GetLauncherProcess();
        if (launcherProcess != null)
        {
            // Exited fires only when EnableRaisingEvents is set. Removing the handler before
            // adding it keeps a single subscription when StartLauncher runs again on the same
            // process.
            launcherProcess.EnableRaisingEvents = true;
            launcherProcess.Exited -= LauncherClosed;
            launcherProcess.Exited += LauncherClosed;
        }
        else
        {
            _log.Error("Cannot find Launcher process! Reboot security mechanism is not going to work.");
        }
    }

    /// <summary>
    /// Before starting the Launcher, waits for this user's registered LauncherApp on an
    /// InstallForAllUsers machine to reach the provisioned version. Retries up to
    /// <see cref="ProvisionReadinessRetries"/> and then falls through and launches anyway,
    /// so a broken provision target can never prevent the Launcher from starting.
    /// </summary>
    private async Task WaitForProvisionReadyAsync()
    {
        // Any value other than 1 skips the gate, including a missing value or a read error, since
        // both give 0.
        if (ReadInstallForAllUsers() != 1)
        {
            return;
        }

        Version provisioned = ReadProvisionedVersion();
        if (provisioned == null)
        {
            _log.Information("Provision-readiness gate skipped: no parseable ProvisionedVersion target.");
            return;
        }

        for (int i = 0; i < ProvisionReadinessRetries; i++)
        {
            Version registered = _processes.GetRegisteredLauncherVersion();
            if (registered != null && registered.CompareTo(provisioned) >= 0)
            {
                return;
            }

            // Skips the delay after the final check, so a timeout does not wait one extra
            // interval.
            if (i < ProvisionReadinessRetries - 1)
            {
                await Task.Delay(ProvisionReadinessDelay);
            }
        }

        // Timeout: fall through and launch the Launcher anyway (fail-open).
        Version registeredLast = _processes.GetRegisteredLauncherVersion();
        _log.Warning("Provision-readiness gate timed out; launching anyway. Provisioned={Provisioned}, registered={Registered}.",
            provisioned, registeredLast != null ? registeredLast.ToString() : "unknown");
    }

    private int ReadInstallForAllUsers()
    {
        try
        {
            var value = _registry.GetLocalMachineValue(Registry.LAUNCHER_KEY, Registry.INSTALL_FOR_ALL_USERS_VALUE_NAME);
            return value != null ? Convert.ToInt32(value) : 0;
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.Message);
            return 0;
        }
    }

    private Version ReadProvisionedVersion()
    {
        try
        {
            var value = _registry.GetLocalMachineValue(Registry.LAUNCHER_KEY, Registry.PROVISIONED_VERSION_VALUE_NAME);
            if (value != null && Version.TryParse(value.ToString(), out Version version))
            {
                return version;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.Message);
        }

        return null;
    }

    private async Task StartLauncherWithRetries()
    {
        bool launcherStarted = false;
        for (int i = 0; i < NumberOfRetries && !launcherStarted; i++)
        {
            try
            {
                _processes.StartLauncher();
                launcherStarted = true;
                break;
            }
            catch (Exception ex)
            {
                // Only the final failure is logged; earlier failures wait DelayOnRetry and try
                // again.
                if (i == NumberOfRetries - 1)
                {
                    _log.Error(ex.Message);
                }
                else
                {
                    await Task.Delay(DelayOnRetry);
                }
            }
        }
    }

    /// <summary>
    /// This is an async void event handler, so it catches every exception itself; nothing could
    /// reach a caller.
    /// </summary>
    private async void LauncherClosed(object sender, EventArgs e)
    {
        try
        {
            // When the marker file exists, the handler returns without showing the dialog or
            // closing the splash, and finally still unsubscribes.
            if (await CloseExpected())
            {
                return;
            }

            _log.Warning("Launcher have been unexpectely closed...");

            // The lambda becomes a ThreadStart, so the Task that ShowErrorPopup returns is
            // discarded rather than awaited.
            _app.DispatcherInvoke(() => ShowErrorPopup());

            _splashScreen?.CloseSplashScreens();
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.Message);
        }
        finally
        {
            if (sender is Process process)
            {
                // Detaches from the exited process in every case; StartLauncher subscribes to
                // whichever process it finds next.
                process.Exited -= LauncherClosed;
            }
        }
    }

    private async Task<bool> CloseExpected()
    {
        bool expected = false;
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GartaNexFolder, RestartExpectedFile);

            if (_systemFile.FileExists(path))
            {
                expected = true;
                _log.Information("Launcher have been closed due to an expected restart");
                // Deleting the marker means only the next exit after it was written counts as
                // expected.
                await TryDeleteFile(path);
            }
        }
        catch (Exception e)
        {
            _log.Error(e, e.Message);
        }

        return expected;
    }

    private async Task TryDeleteFile(string path)
    {
        bool deleted = false;
        var maxRetries = 5;
        for (var i = 0; i < maxRetries && !deleted; i++)
        {
            try
            {
                // deleted is set before Delete so that a successful call ends the loop; the catch
                // sets it back to false.
                deleted = true;
                _systemFile.Delete(path);
            }
            catch (Exception ex)
            {
                deleted = false;
                if (i == maxRetries - 1)
                {
                    _log.Error(ex, ex.Message);
                }
                else
                {
                    await Task.Delay(200);
                }
            }
        }
    }

    private async Task ShowErrorPopup()
    {
        try
        {
            var dialog = _launcherErrorFactory.CreateDialog();
            // The watcher starts before ShowError, which returns only once the dialog ends, and
            // closes the dialog if the Launcher comes back.
            _ = CloseErrorDialogIfLauncherIsRunningAgain(dialog);
            var result = dialog.ShowError();
            switch (result)
            {
                case LauncherErrorAction.DisableKiosk:
                    _log.Warning("Disabling kiosk mode");
                    _ = DisableKiosk();
                    break;
                case LauncherErrorAction.RunLauncher:
                    _log.Warning("Starting Launcher again");
                    // Shows a fresh splash and then repeats the whole StartLauncher sequence,
                    // including the provision gate and the retries.
                    _splashScreen?.StartSplashScreen();
                    await StartLauncher();
                    break;
                case LauncherErrorAction.NoAction: //NoAction is only triggered by closing the dialog because the user has opened Launcher manually
                    _log.Information("Error dialog closed because Launcher is running again");
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.Message);
        }
    }

    private async Task CloseErrorDialogIfLauncherIsRunningAgain(ILauncherError dialog)
    {
        // Passing launcherProcess is not enough since the user can restart the device after the Launcher has crashed.
        // This way we need to track If Launcher has started "manually"

        try
        {
            bool launcherIsRunning;
            do
            {
                // Polls every 500 ms. The loop ends when a Launcher process is found, after
                // closing the dialog, or when the dialog already has a result.
                await Task.Delay(500);
                launcherIsRunning = _processes.GetLauncherProcess() != null;
                if (launcherIsRunning)
                {
                    dialog.Close();
                }
            }
            while (dialog.DialogResult == null && !launcherIsRunning);
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.Message);
        }
    }

    private void RestoreState()
    {
        try
        {
            _registry.RestoreShell();
            _registry.RestoreAutoHideTaskBar();
        }
        catch (Exception e)
        {
            _log.Error(e, e.Message);
        }
    }

    private async Task DisableKiosk()
    {
        try
        {
            _registry.RemoveShell();
            _launcherSettings.SetKioskValue(false);
            // Exits the process if no connection can be set up, so SendDisableKiosk runs only
            // after InitServiceConnection.
            await InitializeServiceMessages();
            _serviceMessages.SendDisableKiosk();
        }
        catch (Exception e)
        {
            _log.Error(e, e.Message);
        }
    }

    private async Task InitializeServiceMessages()
    {
        try
        {
            var attempts = 0;
            // Up to 30 polls 500 ms apart, about 15 s. A running service with no ListenPort value
            // keeps the loop polling.
            while (attempts++ < 30)
            {
                if (_spotServiceController.IsRunning())
                {
                    var portObject = _registry.GetLocalMachineValue(Registry.LAUNCHER_KEY, Registry.SERVICE_PORT_VALUE_NAME);
                    if (portObject != null)
                    {
                        // Converts through the string form, so DWORD and string values both work;
                        // for example, "5000" becomes 5000.
                        var port = Convert.ToInt32(portObject.ToString());
                        _serviceMessages.InitServiceConnection(port);
                        return;
                    }
                }
                await Task.Delay(500);
            }
        }
        catch (Exception e)
        {
            _log.Error(e, e.Message);
        }

        _log.Error("SpotService is not running");
        // Reached after all 30 polls fail or after any exception, and ends the process with exit
        // code 0.
        Environment.Exit(0);
    }
}
