/*
 * Starts the kiosk app. On startup it points the global Serilog logger at a log file under the
 * machine-wide application data folder, logs the command-line arguments, hooks three global
 * exception sources so failures get logged, and then passes the arguments to Arguments.Process.
 * Later lifecycle events (exit, activation, deactivation, session end) are only logged.
 * DispatcherInvoke lets other code run work on the UI thread.
 */
using Serilog;
using Spot.Common;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace KioskStarter
{
    public partial class App : Application, IKioskStarterApp
    {
        /// <summary>
        /// This is a property rather than a field, so each use calls ForContext on the current
        /// Serilog.Log.Logger. That includes the file logger assigned during startup.
        /// </summary>
        private ILogger Log => Serilog.Log.ForContext<App>();
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Any failure here, including one from argument processing, is logged and swallowed,
            // so startup does not crash. A failure before the global handlers are hooked is caught
            // only by this block.
            try
            {
                var filePath = GetFilePath();
                Serilog.Log.Logger = Logger.GetLogger(filePath);
                Log.Information($"{nameof(KioskStarter)} started: Args count {e.Args.Length}. Args [{string.Join(" ", e.Args)}]");
                // Hooked after the logger is replaced, so handler output goes to the log file.
                SetupGlobalExceptionHandling();
                new Arguments().Process(e.Args);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "App_Startup: " + ex.Message);
            }
        }

        private static string GetFilePath()
        {
            return Path.Combine(
                       Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "GartaNexTechnologies", "Launcher", "Logs"),
                    $"log-{nameof(KioskStarter)}-.txt");
        }

        /// <summary>
        /// Runs the delegate synchronously on the UI dispatcher and blocks the calling thread until
        /// it returns.
        /// </summary>
        public void DispatcherInvoke(ThreadStart method)
        {
            Current.Dispatcher.Invoke(method);
        }

        private void SetupGlobalExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                LogUnhandledException(
                    (Exception)e.ExceptionObject,
                    "AppDomain.CurrentDomain.UnhandledException");
            };

            // Setting Handled keeps the dispatcher loop running after a UI-thread exception. The
            // AppDomain handler above can only log and cannot stop the process from ending.
            DispatcherUnhandledException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
                e.Handled = true;
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception,
                                      "TaskScheduler.UnobservedTaskException");
                // Marking the exception observed stops the runtime from escalating the failed
                // task's exception.
                e.SetObserved();
            };
        }

        private void LogUnhandledException(Exception exception, string source)
        {
            // This source-based text is kept only if reading the assembly name fails. Otherwise it
            // is replaced by the assembly name and version, and the source string is not logged.
            string message = "Unhandled exception (" + source + ")";
            try
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName();
                message = string.Format("Unhandled exception in {0} v{1}", assemblyName.Name, assemblyName.Version);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Exception in LogUnhandledException");
            }
            finally
            {
                // Runs in finally, so the original exception is still logged when building the
                // message throws.
                Log.Fatal(exception, message);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log?.Information($"OnExit {e.ApplicationExitCode}");
            base.OnExit(e);

        }

        protected override void OnActivated(EventArgs e)
        {
            Log?.Information($"OnActivated {e}");
            base.OnActivated(e);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            Log?.Information($"OnDeactivated {e}");
            base.OnDeactivated(e);
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            Log?.Information($"OnSessionEnding {e.ReasonSessionEnding}");
            base.OnSessionEnding(e);
        }

        /// <summary>
        /// Assumes the executable is named after the assembly and sits in the application's base
        /// directory.
        /// </summary>
        public static string GetAppFullPath()
        {
            var myAppName = Assembly.GetExecutingAssembly().GetName().Name;
            return Path.Combine(AppContext.BaseDirectory, myAppName + ".exe");
        }

    }
}
