/*
 * Creates a new MainWindow on every call, passing the flags and splash screen through unchanged.
 */
namespace KioskStarter
{
    internal class MainWindowFactory : IMainWindowFactory
    {
        public IMainWindow Create(bool runStarter, bool justRunLauncher, ISplashScreen splashScreen)
        {
            return new MainWindow(runStarter, justRunLauncher, splashScreen);
        }
    }
}
