/*
 * Creates a new SplashScreen with its default dependencies on every call.
 */
namespace KioskStarter;

public class SplashScreenFactory : ISplashScreenFactory
{
    public ISplashScreen Create()
    {
        return new SplashScreen();
    }
}
