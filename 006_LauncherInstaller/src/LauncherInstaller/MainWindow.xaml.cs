/*
 * A window that binds to itself and runs install and uninstall through App's shared process
 * objects. The constructor copies the startup parameters and the installed flag, then hooks
 * progress from both processes and log text from the install process. It passes each update
 * through Dispatcher.Invoke so that the bound properties change on the UI thread. The click
 * handlers raise IsBusy around the awaited operation and update IsInstalled from its result. Each
 * setter raises PropertyChanged so the bindings refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using LauncherInstaller.Resources;

namespace LauncherInstaller
{
    /// <summary>
    /// The interactive installer: the settings file and options it was started with, whether the
    /// app is installed, and Install and Uninstall with their progress and log.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed at construction; SettingsFileText and HasSettingsFile are worked out from it on
        /// every read.
        /// </summary>
        private readonly string _settingsFilePath;
        private bool _isBusy;
        private bool _isInstalled;
        private int _progress;
        private string _log = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public MainWindow()
        {
            _settingsFilePath = App.StartupParameters.GetSettingsFilePath();
            NoOnboarding = App.StartupParameters.HasNoOnboardingArg;
            AllUsers = App.StartupParameters.HasAllUsersArg;
            _isInstalled = App.AppInstalled;

            InitializeComponent();
            // The window is its own DataContext, so bindings in the XAML resolve to the properties
            // below.
            DataContext = this;

            foreach (BaseProcess process in new BaseProcess[] { App.InstallProcess, App.UninstallProcess })
            {
                process.ProcessProgress += (sender, progress) => Dispatcher.Invoke(() => Progress = progress);
            }
            // Only the install process's messages reach Log, and they are appended, so the text
            // only grows; uninstall shows progress but no log.
            App.InstallProcess.LogMessage += (sender, message) => Dispatcher.Invoke(() => Log += message);
        }

        public string WindowTitle => string.Format(ResourcesUtils.GetStringResource("MainWindow_Title"), App.APP_NAME);

        public string SettingsFileText => SettingsFileDisplay.GetDisplayText(_settingsFilePath);

        public bool HasSettingsFile => !string.IsNullOrEmpty(SettingsFileText);

        public bool NoOnboarding { get; set; }

        public bool AllUsers { get; set; }

        public string InstalledText => string.Format(ResourcesUtils.GetStringResource(IsInstalled ? "MainWindow_Installed" : "MainWindow_NotInstalled"), App.APP_NAME);

        public bool IsInstalled
        {
            get => _isInstalled;
            // InstalledText is computed from IsInstalled, so its change is raised as well; without
            // that the bound text would stay stale.
            private set { _isInstalled = value; OnPropertyChanged(); OnPropertyChanged(nameof(InstalledText)); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set { _isBusy = value; OnPropertyChanged(); }
        }

        public int Progress
        {
            get => _progress;
            private set { _progress = value; OnPropertyChanged(); }
        }

        public string Log
        {
            get => _log;
            private set { _log = value; OnPropertyChanged(); }
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            IsBusy = true;
            int result = await App.InstallProcess.Install(true, _settingsFilePath, NoOnboarding, false, AllUsers);
            // Only a result of 0 sets the flag and a failure never clears it: true stays true
            // after a result of 1.
            IsInstalled = IsInstalled || result == 0;
            IsBusy = false;
        }

        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            // When KioskMode converts to true, uninstall is refused; the attempt is only logged
            // and no state changes.
            if (Convert.ToBoolean(App.KioskMode))
            {
                BaseProcess.WriteLog("Uninstall process aborted. Error message: Uninstall not allowed in Kiosk Mode", true);
                return;
            }

            IsBusy = true;
            // IsInstalled takes the negation of Uninstall's answer, so a false answer leaves the
            // app marked as installed.
            IsInstalled = !await App.UninstallProcess.Uninstall();
            IsBusy = false;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName supplies the calling property's name when the caller gives none.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
