/*
 * Reports whether the background service is running; Starter polls this before it reads the
 * service port.
 */
namespace KioskStarter;

public interface ISpotServiceController
{
    bool IsRunning();
}
