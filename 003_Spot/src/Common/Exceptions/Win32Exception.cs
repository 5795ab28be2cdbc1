/*
 * Lists Win32 system error codes by name and wraps them in an exception. The numeric values are
 * the standard Windows error codes, so a native result can be cast straight to the enum.
 */
using System;

namespace Spot.Common.Exceptions
{
    public enum Win32ExceptionEnum
    {
        ERROR_SUCCESS = 0,
        ERROR_ACCESS_DENIED = 5,
        ERROR_BAD_DEV_TYPE = 66,
        ERROR_BAD_DEVICE = 1200,
        ERROR_BAD_NET_NAME = 67,
        ERROR_BAD_PROFILE = 1206,
        ERROR_BAD_PROVIDER = 1204,
        ERROR_BAD_USERNAME = 2202,
        ERROR_BUSY = 170,
        ERROR_CANCELLED = 1223,
        ERROR_CANNOT_OPEN_PROFILE = 1205,
        ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
        ERROR_EXTENDED_ERROR = 1208,
        ERROR_INVALID_ADDRESS = 487,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INVALID_PASSWORD = 86,
        ERROR_LOGON_FAILURE = 1326,
        ERROR_NO_NET_OR_BAD_PATH = 1203,
        ERROR_NO_NETWORK = 1222,
        ERROR_OPEN_FILES = 2401,
        ERROR_NOT_CONNECTED = 2250,
        ERROR_DEVICE_IN_USE = 2404,
        ERROR_BAD_NETPATH = 53,
        ERROR_SESSION_CREDENTIAL_CONFLICT = 1219,
    }

    public class Win32Exception : Exception
    {
        /// <summary>
        /// This is a public field with no initializer, so it reads ERROR_SUCCESS (0) until the
        /// thrower assigns it. The constructor takes no code.
        /// </summary>
        public Win32ExceptionEnum ErrorCode;
        public Win32Exception() : base() { }
    }
}
