/*
 * Dispatches the command-line arguments to one of four start modes. With no arguments it shows a
 * splash screen and the full-screen windows that run the starter, "run_launcher" shows windows
 * that only reopen the launcher, and "only_splash" shows a splash and shuts the app down once it
 * closes. "restart_launcher" reboots when the option asks for it and the machine is in kiosk mode.
 * Otherwise it polls until the launcher process exits, starts it again (through the starter with a
 * splash in kiosk mode, through a shell protocol otherwise), and then shuts down. Kiosk mode means
 * the registry shell value equals this app's full path.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Spot.Common.Win32;
using ISystemProcesses = Spot.Common.Win32.ISystemProcesses;

namespace KioskStarter
{
    public class Arguments
    {
        /// <summary>
        /// Milliseconds slept after each launcher check; with MaxAttempts at 10 the wait lasts at
        /// most about 10 seconds. Being public static and mutable, it applies to every instance.
        /// </summary>
        public static int AttemptDelay = 1000;
        private readonly IMultipleScreens _multipleScreens;
        private readonly IRegistry _registry;
        private readonly ISystemProcesses _systemProcesses;
        private readonly IProcesses _kioskStarterProcesses;
        private readonly ISplashScreenFactory _splashScreenFactory;
        private readonly IKioskStarterApp _app;
        private readonly IStarterFactory _starterFactory;
        private const string RestartLauncherCommand = "restart_launcher";
        private const string RebootIfKioskOption = "reboot_if_kiosk";
        private const string RunLauncherCommand = "run_launcher";
        private const string OnlySplashCommand = "only_splash";
        private const int MaxAttempts = 10;
        private const string LauncherProcessName = "LauncherReceiver";

        private ILogger Log
        {
            get { return Serilog.Log.ForContext<Arguments>(); }
        }

        public Arguments() : this(
            new MultipleScreens(new MainWindowFactory(), new AllScreensWrapper(), new SystemEventsWrapper()),
            new Registry(),
            new SystemProcesses(),
            new Processes(),
            new SplashScreenFactory(),
            (App)Application.Current,
            new StarterFactory())
        {
        }

        public Arguments(IMultipleScreens multipleScreens, IRegistry registry, ISystemProcesses systemProcesses, IProcesses kioskStarterProcesses,
            ISplashScreenFactory splashScreenFactory, IKioskStarterApp app, IStarterFactory starterFactory)
        {
            _multipleScreens = multipleScreens;
            _registry = registry;
            _systemProcesses = systemProcesses;
            _kioskStarterProcesses = kioskStarterProcesses;
            _splashScreenFactory = splashScreenFactory;
            _app = app;
            _starterFactory = starterFactory;
        }

        /// <summary>
        /// args[0] selects the command, args[1] carries the launch protocol and args[2] the option.
        /// A command matching no case (the comparison is case-sensitive) returns without doing
        /// anything.
        /// </summary>
        public async Task Process(string[] args)
        {
            try
            {
                if (args.Length == 0) // Normal execution
                {
                    var splashScreen = _splashScreenFactory.Create();
                    splashScreen.StartSplashScreen();
                    _multipleScreens.ShowMainWindowRunningStarter(splashScreen);
                    return;
                }

                var command = args[0];
                var launchProtocol = args.Length > 1 ? args[1] : string.Empty;
                string option = args.Length > 2 ? args[2] : string.Empty;

                switch (command)
                {
                    case RunLauncherCommand:
                        _multipleScreens.ShowMainWindowJustRunningLauncher();
                        return;

                    case RestartLauncherCommand:
                        // The app shuts down after the wait whether or not the launcher was
                        // actually restarted.
                        await WaitForLauncherFinishesAndStartIt(args[1], option == RebootIfKioskOption);
                        _kioskStarterProcesses.ShutdownCurrentApp();
                        return;

                    case OnlySplashCommand:
                        var splash = _splashScreenFactory.Create();
                        // Shutdown goes through the app's dispatcher because WPF's
                        // Application.Shutdown must run on the thread that owns the application.
                        splash.OnSplashScreenClosed += (s, e) => _app.DispatcherInvoke(() => _kioskStarterProcesses.ShutdownCurrentApp());
                        splash.StartSplashScreen();
                        return;
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the returned task completes normally.
                Log.Error(e, e.Message);
            }
        }

        private async Task WaitForLauncherFinishesAndStartIt(string launchProtocol, bool rebootIfKiosk)
        {
            // The reboot check comes first, so in that case the launcher is neither awaited nor
            // restarted.
            if (rebootIfKiosk && IsKiosk())
            {
                _systemProcesses.RebootSystem();
                return;
            }

            var launcherFinished = await WaitForLauncherFinishes();
            // If the launcher is still running after every attempt, nothing is started and the
            // caller just shuts down.
            if (!launcherFinished)
            {
                return;
            }

            if (IsKiosk())
            {
                var splashScreen = _splashScreenFactory.Create();
                splashScreen.StartSplashScreen();
                await _starterFactory.Create(splashScreen).StartLauncher();
            }
            else
            {
                StartLauncher(launchProtocol);
            }
        }

        private bool IsKiosk()
        {
            try
            {
                // A non-string registry value makes the cast throw, which is logged and read as
                // not kiosk.
                return (string)_registry.GetValue(Registry.SHELL_KEY, Registry.SHELL_VALUE_NAME) == App.GetAppFullPath();
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks at most MaxAttempts times, sleeping AttemptDelay after each check. Example: if
        /// the launcher is gone at the third check, the loop ends after three delays, about 3
        /// seconds, and returns true; if it is already absent at the first check, one delay is
        /// still spent.
        /// </summary>
        private async Task<bool> WaitForLauncherFinishes()
        {
            var count = 0;
            bool launcherRunning;
            do
            {
                var launcherProcess = _systemProcesses.GetProcessesByName(LauncherProcessName);
                // A null or empty result counts as not running.
                launcherRunning = launcherProcess != null && launcherProcess.Length > 0;

                await Task.Delay(AttemptDelay);
                count++;
            } while (count < MaxAttempts & launcherRunning);

            // False only when the last of the attempts still found the launcher running.
            return !launcherRunning;
        }

        private void StartLauncher(string launchProtocol)
        {
            // UseShellExecute lets FileName be a protocol URI that the shell hands to its
            // registered handler, rather than an executable path.
            var exeStartInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = launchProtocol
            };

            _systemProcesses.Start(exeStartInfo);
        }
    }
}
