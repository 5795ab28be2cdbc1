/*
 * Keeps one maximised main window on each attached screen and gives the starter only to the
 * primary screen's window. The first show records the splash screen and mode, builds the windows
 * and subscribes to display-setting changes. Every change switches to launcher-only mode, builds a
 * fresh set of windows for the current screens, and then closes the old set.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Windows;
using Spot.Common.Win32;

namespace KioskStarter
{
    public class MultipleScreens : IMultipleScreens
    {
        private readonly IMainWindowFactory _mainWindowFactory;
        private readonly IAllScreensWrapper _screens;
        private readonly ISystemEventsWrapper _systemEvents;
        /// <summary>
        /// Windows currently shown, one per screen at creation; a failed creation adds null.
        /// </summary>
        private readonly ICollection<IMainWindow> _windows = new List<IMainWindow>();
        /// <summary>
        /// Remembered so that windows rebuilt after a display change reuse the same splash screen
        /// and mode.
        /// </summary>
        private ISplashScreen _splashScreen;
        private bool _justRunLauncher;
        private static ILogger Log
        {
            get{ return Serilog.Log.ForContext<MultipleScreens>();}
        }

        public MultipleScreens(IMainWindowFactory mainWindowFactory, IAllScreensWrapper allScreens, ISystemEventsWrapper systemEvents)
        {
            _mainWindowFactory = mainWindowFactory;
            _screens = allScreens;
            _systemEvents = systemEvents;
        }

        public void ShowMainWindowRunningStarter(ISplashScreen splashScreen)
        {
            ShowMainWindow(splashScreen, false);
        }

        public void ShowMainWindowJustRunningLauncher()
        {
            ShowMainWindow(null, true);
        }

        private void ShowMainWindow(ISplashScreen splashScreen, bool justRunLauncher)
        {
            _splashScreen = splashScreen;
            _justRunLauncher = justRunLauncher;
            CreateAndShowWindows();

            _systemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        }

#pragma warning disable IDE1006 // Naming Styles
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
#pragma warning restore IDE1006 // Naming Styles
        {
            // Set before rebuilding because CreateAndShowWindow reads the field when constructing
            // each window.
            _justRunLauncher = true;
            ModifyWindowsIfNeeded();
        }

        private void ModifyWindowsIfNeeded()
        {
            try
            {
                // The list is snapshotted and cleared so CreateAndShowWindows can refill it with
                // new windows while the old ones are still closed afterwards; creating before
                // closing keeps every screen covered.
                var windows = new IMainWindow[_windows.Count];
                _windows.CopyTo(windows, 0);
                _windows.Clear();
                // The primary screen's rebuilt window gets a starter, which with _justRunLauncher
                // set only reopens the launcher.
                CreateAndShowWindows();
                foreach (var oldWindow in windows)
                {
                    CloseWindow(oldWindow);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        private static void CloseWindow(IMainWindow oldWindow)
        {
            try
            {
                // We close the windows here to allow recreation for new screens.
                oldWindow.Close();
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        private void CreateAndShowWindows(bool mustRunStarter = true)
        {
            foreach (var screen in _screens.AllScreens)
            {
                _windows.Add(CreateAndShowWindow(screen, mustRunStarter));
            }
        }

        private IMainWindow CreateAndShowWindow(IScreenWrapper screen, bool mustRunStarter)
        {
            try
            {
                // Example: with three screens, only the one reporting Primary gets runStarter
                // true; the other two get plain windows.
                bool mustRunStarterOnThisScreen = mustRunStarter && screen.Primary;
                var window = _mainWindowFactory.Create(mustRunStarterOnThisScreen, _justRunLauncher, _splashScreen);
                // Bounds are applied before Show and maximising comes after it, so the window
                // maximises on the screen it was placed on.
                PlaceWindow(window, screen);
                window.Show();
                window.WindowState = WindowState.Maximized;
                return window;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return null;
            }
        }

        private void PlaceWindow(IMainWindow view, IScreenWrapper screen)
        {
            // A null screen leaves the window at its default position and size.
            if (screen != null)
            {
                var bounds = screen.Bounds;
                view.Top = bounds.Top;
                view.Left = bounds.Left;
                view.Width = bounds.Width;
                view.Height = bounds.Height;
            }
        }
    }
}
