/*
 * Shows the main window in one of two ways: running the starter with a splash screen, or only
 * running the Launcher.
 */
namespace KioskStarter;

public interface IMultipleScreens
{
    void ShowMainWindowRunningStarter(ISplashScreen splashScreen);

    void ShowMainWindowJustRunningLauncher();
}
