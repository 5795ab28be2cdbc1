/*
 * One full-screen window per screen. Only a window built with runStarter owns a Starter, which on
 * first render either runs the full start sequence or just starts the launcher. Clicking or
 * touching any window reopens the launcher through its shell protocol.
 */
using Serilog;
using System;
using System.Windows;
using System.Windows.Input;

namespace KioskStarter
{
    public partial class MainWindow : IMainWindow
    {
        private readonly Starter _starter;
        private readonly bool _justRunLauncher;
        private readonly IProcesses _processes = new Processes();

        public MainWindow(bool runStarter, bool justRunLauncher, ISplashScreen splashScreen)
        {
            InitializeComponent();
            if (runStarter)
            {
                _justRunLauncher = justRunLauncher;
                // _justRunLauncher is set only here, so windows without a starter keep it false,
                // and their render handler does nothing because _starter is null.
                _starter = new Starter(splashScreen);
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            BringLauncherToFront();
            base.OnMouseDown(e);
        }

        protected override void OnTouchDown(TouchEventArgs e)
        {
            BringLauncherToFront();
            base.OnTouchDown(e);
        }

        private void BringLauncherToFront()
        {
            _processes.StartLauncher();
        }

#pragma warning disable IDE1006 // Naming Styles
        private void Window_ContentRendered(object sender, EventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            if (_justRunLauncher)
            {
                _starter?.StartLauncher();
            }
            else
            {
                _starter?.Start();
            }
        }
    }
}
