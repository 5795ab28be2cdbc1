using Serilog;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using static Spot.Common.Win32.WinDisplayDevicesWrapper;

namespace Spot.Common.Win32
{
    /// <summary>
    /// Maps a desktop position to the friendly name of the monitor shown there, using the display
    /// configuration API.
    /// </summary>
    public class WinDisplayDevicesApi
    {
        static ILogger Log => Serilog.Log.ForContext<WinDisplayDevicesApi>();
        /// <summary>
        /// Never throws. Any failure is logged and the generic monitor name is returned instead.
        /// </summary>
        public static string GetDisplayNameFromPosition(int x, int y)
        {
            try
            {
                GetDisplaysInfo(out var displayPaths, out var displayModes);
                return GetDisplayNameFromDisplayModes(x, y, displayPaths, displayModes);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return DEFAULT_MONITOR_NAME;
            }
        }

        /// <summary>
        /// Follows the chain: source mode at (x, y), then the active path using that source, then
        /// the target mode for that path's target, each on the same adapter. For example, with a
        /// 1920-wide primary screen at (0,0), a second screen to its right is matched with (1920,0).
        /// </summary>
        private static string GetDisplayNameFromDisplayModes(int x, int y, DISPLAYCONFIG_PATH_INFO[] DisplayPaths, DISPLAYCONFIG_MODE_INFO[] DisplayModes)
        {
            try
            {
                // The position must equal the source's top-left corner exactly. A point inside a
                // screen that is not its origin finds nothing, and First throws.
                var displaySource = DisplayModes
                    .Where(e => e.infoType == DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE && e.modeInfo.sourceMode.position.x == x && e.modeInfo.sourceMode.position.y == y)
                    .First();

                // Ids are unique per adapter only, so each step matches the adapter as well.
                var targetInfo = DisplayPaths
                    .Where(e => e.sourceInfo.id == displaySource.id && e.sourceInfo.adapterId.Equals(displaySource.adapterId))
                    .FirstOrDefault().targetInfo;

                var displayMode = DisplayModes
                    .Where(e => e.id == targetInfo.id && e.adapterId.Equals(targetInfo.adapterId))
                    .FirstOrDefault();

                var name = GetDisplayName(displayMode.adapterId, displayMode.id);
                // An empty name from the driver is reported as the generic name, so callers never
                // get an empty string.
                return string.IsNullOrEmpty(name) ? DEFAULT_MONITOR_NAME : name;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return DEFAULT_MONITOR_NAME;
            }
        }

        private static string GetDisplayName(LUID adapterId, uint targetId)
        {
            // The header must carry the full struct size and the request type, or the call rejects
            // the buffer.
            var deviceName = default(DISPLAYCONFIG_TARGET_DEVICE_NAME);
            deviceName.header.size = (uint)Marshal.SizeOf(typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME));
            deviceName.header.adapterId = adapterId;
            deviceName.header.id = targetId;
            deviceName.header.type = DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;

            var result = DisplayConfigGetDeviceInfo(ref deviceName);

            if (result != ERROR_SUCCESS)
                throw new Exception($"DisplayConfigGetDeviceInfo error: {result}");

            return deviceName.monitorFriendlyDeviceName;
        }

        /// <summary>
        /// Sizes are queried first, then the arrays are filled. The query updates the counts by
        /// ref, and it can fail if the topology changes between the two calls.
        /// </summary>
        private static void GetDisplaysInfo(out DISPLAYCONFIG_PATH_INFO[] DisplayPaths, out DISPLAYCONFIG_MODE_INFO[] DisplayModes)
        {
            GetPathsAndModesCount(out var displayPathsCount, out var displayModesCount);
            DisplayPaths = new DISPLAYCONFIG_PATH_INFO[displayPathsCount];
            DisplayModes = new DISPLAYCONFIG_MODE_INFO[displayModesCount];

            GetPathsAndModes(DisplayPaths, DisplayModes, ref displayPathsCount, ref displayModesCount);
        }

        private static void GetPathsAndModes(DISPLAYCONFIG_PATH_INFO[] DisplayPaths, DISPLAYCONFIG_MODE_INFO[] DisplayModes, ref uint PathCount, ref uint ModeCount)
        {
            var result = QueryDisplayConfig(
                QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS,
                ref PathCount, DisplayPaths,
                ref ModeCount, DisplayModes,
                IntPtr.Zero);

            if (result != ERROR_SUCCESS)
                throw new Exception($"QueryDisplayConfig error: {result}");
        }

        private static void GetPathsAndModesCount(out uint PathCount, out uint ModeCount)
        {
            var result = GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out PathCount, out ModeCount);
            if (result != ERROR_SUCCESS)
                throw new Exception($"GetDisplayConfigBufferSizes error: {result}");
        }
    }
}
