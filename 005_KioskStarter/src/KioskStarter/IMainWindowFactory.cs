/*
 * Builds an IMainWindow from the two mode flags and a splash screen.
 */
namespace KioskStarter;

public interface IMainWindowFactory
{
    IMainWindow Create(bool runStarter, bool justRunLauncher, ISplashScreen splashScreen);
}
