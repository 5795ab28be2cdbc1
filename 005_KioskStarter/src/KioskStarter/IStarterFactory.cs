/*
 * Builds an IStarter bound to the splash screen it should manage.
 */
namespace KioskStarter;

public interface IStarterFactory
{
    IStarter Create(ISplashScreen splashScreen);
}
