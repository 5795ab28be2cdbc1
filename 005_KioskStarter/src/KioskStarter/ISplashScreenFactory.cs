/*
 * Supplies ISplashScreen instances; SplashScreenFactory returns a default SplashScreen.
 */
namespace KioskStarter;

public interface ISplashScreenFactory
{
    ISplashScreen Create();
}
