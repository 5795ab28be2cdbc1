/*
 * Creates a Starter with its default dependencies around the given splash screen.
 */
namespace KioskStarter;

internal class StarterFactory : IStarterFactory
{
    public IStarter Create(ISplashScreen splashScreen)
    {
        return new Starter(splashScreen);
    }
}
