/*
 * Command codes exchanged with the launcher service, stored as a byte so each fits the packet's
 * single command byte. Replies carry the same code as their request, which is how ServiceMessages
 * matches them to the waiting call.
 */
namespace Spot.Sockets
{
    public enum LauncherServiceCmd : byte
    {
        UPDATE_LAUNCHER_SERVICE     = 0x01,
        RESTORE_SIDELOADMODE         = 0x3c,
        SET_SIDELOADMODE             = 0x3e,
        CLEAR_APP                 = 0x42,
        CREATE_USER                 = 0x43,
        DELETE_USER                 = 0x44,
        ENABLE_ADMIN                = 0x45,
        COPY_FILE                 = 0x46,
        KEEP_ALIVE                 = 0x4b,
        REMOVE_FILES                = 0x4c,
        REMOVE_FILE                 = 0x4d,
        REMOVE_FOLDER                 = 0x4F,
        REBOOT                     = 0x52,
        SET_LOW_INTEGRITY            = 0x53,
        EMPTY_FOLDER                = 0x54,
        CHECK_POWERCFG_REQUESTS = 0x55,
        EXPORT_EVENT_LOGS           = 0x56,
        ENSURE_BONJOUR_SERVICE      = 0x57,
        SET_DEVICE_LICENSING_VALUE  = 0x58,
        /// <summary>
        /// Its request payload is the encrypted "path$version" string that ServiceMessages builds.
        /// </summary>
        PROVISION_PACKAGE           = 0x59,
        
    }
}
