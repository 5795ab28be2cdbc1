/*
 * Declares the user32 display-configuration functions and managed mirrors of their native enums
 * and structures, used by WinDisplayDevicesApi to map a desktop position to a monitor name. The
 * functions are called in order: GetDisplayConfigBufferSizes gives element counts,
 * QueryDisplayConfig fills DISPLAYCONFIG_PATH_INFO and DISPLAYCONFIG_MODE_INFO arrays in place,
 * and DisplayConfigGetDeviceInfo fills a DISPLAYCONFIG_TARGET_DEVICE_NAME request. The operating
 * system writes these structures directly, so the field order, field types and explicit layouts
 * here must match the native definitions byte for byte. Structs without a StructLayout attribute
 * use the C# default sequential layout.
 */
using System;
using System.Runtime.InteropServices;

namespace Spot.Common.Win32
{
    public class WinDisplayDevicesWrapper
    {
        /// <summary>
        /// Fallback name that WinDisplayDevicesApi returns whenever a lookup throws or yields an
        /// empty name.
        /// </summary>
        public const string DEFAULT_MONITOR_NAME = "Generic PnP Monitor";
        /// <summary>
        /// Each imported function returns a Win32 error code, and the API class treats anything
        /// other than this value as failure.
        /// </summary>
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Reports how many path and mode elements a query with the same flags needs, so the caller
        /// can allocate both arrays.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS Flags, out uint NumPathArrayElements, out uint NumModeInfoArrayElements);

        /// <summary>
        /// The [Out] arrays make the marshaller copy the natively filled elements back. The ref
        /// counts carry capacity in and the written count out.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS Flags, ref uint NumPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] PathInfoArray, ref uint NumModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] ModeInfoArray, IntPtr CurrentTopologyId);

        /// <summary>
        /// The header inside the passed structure tells the function which request it is and for
        /// which adapter and target.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName);


        /// <summary>
        /// Values after the first auto-increment: GET_TARGET_NAME is 2, GET_TARGET_PREFERRED_MODE
        /// is 3, and so on up to GET_TARGET_BASE_TYPE at 6.
        /// </summary>
        public enum DISPLAYCONFIG_DEVICE_INFO_TYPE : uint

        {
            DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1u,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_PREFERRED_MODE,
            DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME,
            DISPLAYCONFIG_DEVICE_INFO_SET_TARGET_PERSISTENCE,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE,
            DISPLAYCONFIG_DEVICE_INFO_FORCE_UINT32 = 0xFFFFFFFF,
        }


        /// <summary>
        /// Tells which union member of a mode entry is valid: 1 means source, 2 means target. A
        /// default-initialized entry holds 0, which is neither.
        /// </summary>
        public enum DISPLAYCONFIG_MODE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1u,
            DISPLAYCONFIG_MODE_INFO_TYPE_TARGET,
            DISPLAYCONFIG_MODE_INFO_TYPE_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_PIXELFORMAT : uint
        {
            DISPLAYCONFIG_PIXELFORMAT_8BPP = 1u,
            DISPLAYCONFIG_PIXELFORMAT_16BPP,
            DISPLAYCONFIG_PIXELFORMAT_24BPP,
            DISPLAYCONFIG_PIXELFORMAT_32BPP,
            DISPLAYCONFIG_PIXELFORMAT_NONGDI,
            DISPLAYCONFIG_PIXELFORMAT_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_ROTATION : uint
        {
            DISPLAYCONFIG_ROTATION_IDENTITY = 1u,
            DISPLAYCONFIG_ROTATION_ROTATE90,
            DISPLAYCONFIG_ROTATION_ROTATE180,
            DISPLAYCONFIG_ROTATION_ROTATE270,
            DISPLAYCONFIG_ROTATION_FORCE_UINT32 = 0xFFFFFFFF,
        }

        public enum DISPLAYCONFIG_SCALING : uint
        {
            DISPLAYCONFIG_SCALING_IDENTITY = 1u,
            DISPLAYCONFIG_SCALING_CENTERED,
            DISPLAYCONFIG_SCALING_STRETCHED,
            DISPLAYCONFIG_SCALING_ASPECTRATIOCENTEREDMAX,
            DISPLAYCONFIG_SCALING_CUSTOM,
            /// <summary>
            /// PREFERRED breaks the sequence at 128; the members above it run from 1 to 5.
            /// </summary>
            DISPLAYCONFIG_SCALING_PREFERRED = 128u,
            DISPLAYCONFIG_SCALING_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_SCANLINE_ORDERING : uint
        {
            DISPLAYCONFIG_SCANLINE_ORDERING_UNSPECIFIED = 0u,
            DISPLAYCONFIG_SCANLINE_ORDERING_PROGRESSIVE,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED,
            /// <summary>
            /// The alias takes the value 2 of INTERLACED, so the next member, LOWERFIELDFIRST,
            /// becomes 3.
            /// </summary>
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_UPPERFIELDFIRST = DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_LOWERFIELDFIRST,
            DISPLAYCONFIG_SCANLINE_ORDERING_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
        {
            /// <summary>
            /// OTHER shares 0xFFFFFFFF with FORCE_UINT32, so these two names are one value. Value 7
            /// has no member, and INTERNAL is 0x80000000, the top bit alone.
            /// </summary>
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER = 0xFFFFFFFF,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HD15 = 0u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SVIDEO = 1u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPOSITE_VIDEO = 2u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPONENT_VIDEO = 3u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DVI = 4u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HDMI = 5u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_LVDS = 6u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_D_JPN = 8u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDI = 9u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EXTERNAL = 10u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EXTERNAL = 12u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED = 13u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDTVDONGLE = 14u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_MIRACAST = 15u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 2147483648u,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_FORCE_UINT32 = 0xFFFFFFFF
        }

        public struct DISPLAYCONFIG_2DREGION
        {
            public UInt32 cx;
            public UInt32 cy;
        }

        /// <summary>
        /// Common first member of every device-info request; the order type, size, adapterId, id
        /// must stay fixed.
        /// </summary>
        public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public DISPLAYCONFIG_DEVICE_INFO_TYPE type;
            public UInt32 size;
            public LUID adapterId;
            public UInt32 id;
        }

        /// <summary>
        /// infoType selects which overlapping member of modeInfo holds data. With the
        /// 8-byte-aligned union at offset 16, an element is 64 bytes, which must equal the native
        /// stride for the array to be read correctly.
        /// </summary>
        public struct DISPLAYCONFIG_MODE_INFO
        {
            public DISPLAYCONFIG_MODE_INFO_TYPE infoType;
            public UInt32 id;
            public LUID adapterId;
            public DISPLAYCONFIG_MODE_INFO_UNION modeInfo;
        }

        /// <summary>
        /// Both members start at offset 0 and overlay each other, so the union is as large as the
        /// target mode (48 bytes). Only the member that matches infoType is meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DISPLAYCONFIG_MODE_INFO_UNION
        {
            [FieldOffset(0)] public DISPLAYCONFIG_TARGET_MODE targetMode;
            [FieldOffset(0)] public DISPLAYCONFIG_SOURCE_MODE sourceMode;

        }

        /// <summary>
        /// Links one source to one target. The API matches sourceInfo against a source mode and
        /// then follows targetInfo to the target mode.
        /// </summary>
        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
            public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
            public UInt32 flags;
        }

        public struct DISPLAYCONFIG_PATH_SOURCE_INFO
        {
            public LUID adapterId;
            public UInt32 id;
            public UInt32 modeInfoIdx;
            public UInt32 statusFlags;
        }

        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public LUID adapterId;
            public UInt32 id;
            public UInt32 modeInfoIdx;
            /// <summary>
            /// These private fields are never read, but they must stay to keep targetAvailable,
            /// statusFlags and the element size at their native offsets.
            /// </summary>
            private DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            private DISPLAYCONFIG_ROTATION rotation;
            private DISPLAYCONFIG_SCALING scaling;
            private DISPLAYCONFIG_RATIONAL refreshRate;
            private DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
            /// <summary>
            /// A bool in a struct marshals by default as a 4-byte Win32 BOOL, which keeps this
            /// field the native size.
            /// </summary>
            public bool targetAvailable;
            public UInt32 statusFlags;
        }

        public struct DISPLAYCONFIG_RATIONAL
        {
            public UInt32 Numerator;
            public UInt32 Denominator;
        }

        public struct DISPLAYCONFIG_SOURCE_MODE
        {
            public UInt32 width;
            public UInt32 height;
            public DISPLAYCONFIG_PIXELFORMAT pixelFormat;
            /// <summary>
            /// Position of the source in desktop coordinates; this is the value
            /// WinDisplayDevicesApi compares against the requested x and y.
            /// </summary>
            public POINTL position;
        }

        /// <summary>
        /// With CharSet.Unicode, each ByValTStr field is an inline UTF-16 buffer: 64 characters
        /// (128 bytes) and 128 characters (256 bytes). These buffers count toward the size sent in
        /// the header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS flags;
            public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            public UInt16 edidManufactureId;
            public UInt16 edidProductCodeId;
            public UInt32 connectorInstance;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string monitorFriendlyDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string monitorDevicePath;
        }

        /// <summary>
        /// Wraps the native flags word as a single 32-bit value, keeping the structure's size
        /// without exposing individual bits.
        /// </summary>
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS
        {
            public UInt32 value;

        }

        public struct DISPLAYCONFIG_TARGET_MODE
        {
            public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
        }

        public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
        {
            public UInt64 pixelRate;
            public DISPLAYCONFIG_RATIONAL hSyncFreq;
            public DISPLAYCONFIG_RATIONAL vSyncFreq;
            public DISPLAYCONFIG_2DREGION activeSize;
            public DISPLAYCONFIG_2DREGION totalSize;
            public UInt32 videoStandard;
            public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
        }

        /// <summary>
        /// Adapter id as two 32-bit halves. The API compares LUIDs with Equals, which for this
        /// struct compares both halves by value.
        /// </summary>
        public struct LUID
        {
            public UInt32 LowPart;
            public Int32 HighPart;
        }

        /// <summary>
        /// The coordinates are signed, so a monitor left of or above the desktop origin has
        /// negative values.
        /// </summary>
        public struct POINTL
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Bit flags; the API passes QDC_ONLY_ACTIVE_PATHS to both the sizing and the query call.
        /// </summary>
        public enum QUERY_DEVICE_CONFIG_FLAGS : uint
        {
            QDC_ALL_PATHS = 0x00000001,
            QDC_ONLY_ACTIVE_PATHS = 0x00000002,
            QDC_DATABASE_CURRENT = 0x00000004
        }
    }
}
