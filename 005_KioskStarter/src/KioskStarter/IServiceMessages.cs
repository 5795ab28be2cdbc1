/*
 * Declares the commands sent to the background service and how the connection to it is set up on a
 * port.
 */
namespace KioskStarter;

public interface IServiceMessages
{
    void Reboot();
    void Reconnect();
    void InitServiceConnection(int port);
    void SendDisableKiosk();
}
