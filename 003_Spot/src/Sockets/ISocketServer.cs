/*
 * Defines the byte-sized command codes sent to the launcher service and the server contract that
 * sends them to peers. Peers are addressed by a string peerId. The caller adds listeners, starts
 * the server or connects a client, and then sends commands. A Send overload accepts a raw byte so
 * codes outside LauncherServiceCmd can also be sent. Each Send has an optional pause flag, and
 * PausePinger pauses or resumes the pinger for a single peer.
 */
namespace Spot.Sockets
{
    /// <summary>
    /// Values are fixed wire bytes, so changing one breaks agreement with the other end.
    /// </summary>
    public enum LauncherServiceCmd : byte
    {
        UPDATE_LAUNCHER_SERVICE = 0x01,
        RESTORE_SIDELOADMODE = 0x3C,
        SET_SIDELOADMODE = 0x3E,
        CLEAR_APP = 0x42,
        CREATE_USER = 0x43,
        DELETE_USER = 0x44,
        ENABLE_ADMIN = 0x45,
        COPY_FILE = 0x46,
        KEEP_ALIVE = 0x4B,
        REMOVE_FILES = 0x4C,
        REMOVE_FILE = 0x4D,
        REMOVE_FOLDER = 0x4F,
        REBOOT = 0x52,
        SET_LOW_INTEGRITY = 0x53,
        EMPTY_FOLDER = 0x54,
        CHECK_POWERCFG_REQUESTS = 0x55,
        EXPORT_EVENT_LOGS = 0x56,
        ENSURE_BONJOUR_SERVICE = 0x57,
        SET_DEVICE_LICENSING_VALUE = 0x58,
        PROVISION_PACKAGE = 0x59
    }

    public interface ISocketServer
    {
        void AddListener(ISocketServerListener listener);

        void PausePinger(string peerId, bool pause);

        bool Send(string peerId, byte cmd, byte[] data, bool pause = false);

        bool Send(string peerId, LauncherServiceCmd cmd, byte[] data, bool pause = false);

        void ConnectClient(string peerId, string ip, int port);

        void StartServer();

        void Stop();
    }
}
