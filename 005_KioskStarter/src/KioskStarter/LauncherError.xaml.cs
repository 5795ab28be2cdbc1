/*
 * Modal dialog shown when the launcher has closed unexpectedly, offering to run it again or to
 * leave kiosk mode. ShowError maps the dialog result to an action: false runs the launcher, true
 * disables kiosk mode, and null or a forced close gives no action. Leaving kiosk mode requires the
 * PIN from the launcher settings whenever one is stored. The window is its own data context, so
 * its text properties take the launcher name from IProcesses.
 */
using Serilog;
using System;
using System.Windows;

namespace KioskStarter
{
    public partial class LauncherError : ILauncherError
    {
        private readonly IProcesses _processes;
        private readonly ILauncherSettings _launcherSettings;
        /// <summary>
        /// Set only by the hiding Close, so a programmatic close reports NoAction even if a button
        /// already set a result.
        /// </summary>
        private bool _closeForced;

        private static ILogger Log
        {
            get { return Serilog.Log.ForContext<LauncherError>(); }
        }
        
        public string LauncherClosed
        {
            get
            {
                return _processes.GetLauncherAppName() + " was unexpectedly closed.";
            }
        }

        public string RunLauncher
        {
            get
            {
                return "Run " + _processes.GetLauncherAppName();
            }
        }

        public LauncherError() : this(new Processes(), new LauncherSettings())
        {

        }

        public LauncherError(IProcesses processes, ILauncherSettings launcherSettings)
        {
            _processes = processes;
            _launcherSettings = launcherSettings;
            InitializeComponent();
            DataContext = this;
        }

        public LauncherErrorAction ShowError()
        {
            var result = base.ShowDialog();
            if (_closeForced || result == null)
            {
                return LauncherErrorAction.NoAction;
            }

            return result.Value ? LauncherErrorAction.DisableKiosk : LauncherErrorAction.RunLauncher;
        }
        
        /// <summary>
        /// Declared with new rather than override, so a call made through a Window-typed reference
        /// bypasses it and leaves the flag unset.
        /// </summary>
        public new void Close()
        {
            _closeForced = true;
            base.Close();
        }

        private void RunLauncherButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CloseDialog(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        private void ExitKioskButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no stored PIN, leaving kiosk mode needs no confirmation; otherwise the PIN
                // panel is revealed.
                if (string.IsNullOrEmpty(_launcherSettings.GetPin()))
                {
                    CloseDialog(true);
                }
                else
                {
                    spPinPanel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_launcherSettings.GetPin() == pbPin.Password)
                {
                    CloseDialog(true);
                }
                else
                {
                    // A wrong entry clears the box and leaves the dialog open.
                    pbPin.Password = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        private void CancelPinButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                spPinPanel.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        
        private void CloseDialog(bool result)
        {
            // The buttons are disabled first so no further click can change the result; assigning
            // DialogResult then closes the modal window.
            DisableButtons();
            DialogResult = result;
        }
        
        private void DisableButtons()
        {
            btnRunLauncher.IsEnabled = false;
            btnExitKiosk.IsEnabled = false;
            btnPinButtonOK.IsEnabled = false;
            btnPinButtonCancel.IsEnabled = false;
        }
    }
}
