/*
 * Starts and closes splash screens and raises an event each time they are closed.
 */
using System;

namespace KioskStarter;

public interface ISplashScreen
{
    event EventHandler OnSplashScreenClosed;
    void StartSplashScreen();
    void CloseSplashScreens();
}
