/*
 * Looks up the friendly name of the monitor whose desktop origin is at a given point, using the
 * Windows display-configuration API, and returns a fixed generic name on any failure.
 * GetDisplayNameFromPosition asks GetDisplaysInfo for the active paths and modes. GetDisplaysInfo
 * first sizes two arrays with GetDisplayConfigBufferSizes and then has QueryDisplayConfig fill
 * them. Both arrays go to GetDisplayNameFromDisplayModes, which chains source mode to path to
 * target mode and asks DisplayConfigGetDeviceInfo for the name. Win32 error codes become
 * exceptions, and both the outer and inner methods catch, log and return the default name. Callers
 * therefore get a string rather than an exception.
 */
using Serilog;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Spot.Common.Win32
{
    public class WinDisplayDevicesApi
    {
        /// <summary>
        /// Expression-bodied, so ForContext runs on every access and always wraps whatever
        /// Serilog.Log.Logger is at that moment, even one set after this type was loaded.
        /// </summary>
        static private ILogger Log => Serilog.Log.ForContext<WinDisplayDevicesApi>();

        /// <summary>
        /// Returns the monitor display name or a generic display name if an error occurs
        /// </summary>
        static public string GetDisplayNameFromPosition(int x, int y)
        {
            try
            {
                // The arrays come back sized by the first call and filled by the second, so they
                // describe the active displays at the moment of this call.
                GetDisplaysInfo(out var displayPaths, out var displayModes);
                return GetDisplayNameFromDisplayModes(x, y, displayPaths, displayModes);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return WinDisplayDevicesWrapper.DEFAULT_MONITOR_NAME;
            }
        }

        /// <summary>
        /// Chain: source mode at exactly (x, y), then the path with that source's adapter and id,
        /// then that path's target, then the target mode on the same adapter, then its name. If no
        /// source matches, First throws and the generic name is returned.
        /// </summary>
        static private string GetDisplayNameFromDisplayModes(int x, int y, WinDisplayDevicesWrapper.DISPLAYCONFIG_PATH_INFO[] DisplayPaths, WinDisplayDevicesWrapper.DISPLAYCONFIG_MODE_INFO[] DisplayModes)
        {
            try
            {
                // The position test is exact equality, not containment. On a monitor whose origin
                // is (0,0), the point (0,0) matches but (100,100) finds no source, so First
                // throws.
                var source = DisplayModes.Where(e => e.infoType == WinDisplayDevicesWrapper.DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
                                  .Where(e => e.modeInfo.sourceMode.position.x == x && e.modeInfo.sourceMode.position.y == y).First();
                // Ids are unique per adapter only, so each step matches the adapter as well.
                var targetInfo = DisplayPaths.Where(e => e.sourceInfo.id == source.id && e.sourceInfo.adapterId.Equals(source.adapterId)).FirstOrDefault().targetInfo;
                // On a struct sequence, FirstOrDefault yields a default-filled struct instead of
                // throwing, so a missing path or target mode does not stop the chain here.
                var target = DisplayModes.Where(e => e.id == targetInfo.id && e.adapterId.Equals(targetInfo.adapterId)).FirstOrDefault();
                var displayName = GetDisplayName(target.adapterId, target.id);
                // An empty friendly name is mapped to the generic name, so callers never receive
                // an empty string.
                return String.IsNullOrEmpty(displayName) ? WinDisplayDevicesWrapper.DEFAULT_MONITOR_NAME : displayName;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return WinDisplayDevicesWrapper.DEFAULT_MONITOR_NAME;
            }
        }

        static private string GetDisplayName(WinDisplayDevicesWrapper.LUID adapterId, uint targetId)
        {
            var displayName = new WinDisplayDevicesWrapper.DISPLAYCONFIG_TARGET_DEVICE_NAME();
            // The request carries its own marshalled size, including the inline 64- and
            // 128-character name buffers, so the API can check which structure it was given.
            displayName.header.size = (uint)Marshal.SizeOf(typeof(WinDisplayDevicesWrapper.DISPLAYCONFIG_TARGET_DEVICE_NAME));
            displayName.header.adapterId = adapterId;
            displayName.header.id = targetId;
            displayName.header.type = WinDisplayDevicesWrapper.DISPLAYCONFIG_DEVICE_INFO_TYPE.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;

            // Passed by ref, so the marshaller copies the header in and copies the filled
            // structure, including the name strings, back into displayName.
            var windisplayResult = WinDisplayDevicesWrapper.DisplayConfigGetDeviceInfo(ref displayName);
            if (windisplayResult != WinDisplayDevicesWrapper.ERROR_SUCCESS)
                throw new Exception($"DisplayConfigGetDeviceInfo error: {windisplayResult}");

            // The name is read from the fixed-size buffer; it can be empty, which the caller
            // handles.
            return displayName.monitorFriendlyDeviceName;
        }

        static private void GetDisplaysInfo(out WinDisplayDevicesWrapper.DISPLAYCONFIG_PATH_INFO[] DisplayPaths, out WinDisplayDevicesWrapper.DISPLAYCONFIG_MODE_INFO[] DisplayModes)
        {
            // Sizing must come first, because QueryDisplayConfig fills caller-allocated arrays and
            // needs their capacities.
            GetPathsAndModesCount(out var pathsCount,out var modeCount);
            DisplayPaths = new WinDisplayDevicesWrapper.DISPLAYCONFIG_PATH_INFO[pathsCount];
            DisplayModes = new WinDisplayDevicesWrapper.DISPLAYCONFIG_MODE_INFO[modeCount];

            // The counts go in as capacities and come back as the number of entries written.
            // Entries past that count keep default values, whose infoType of 0 the source filter
            // skips.
            GetPathsAndModes(DisplayPaths, DisplayModes, ref pathsCount, ref modeCount);
        }
        static private void GetPathsAndModes(WinDisplayDevicesWrapper.DISPLAYCONFIG_PATH_INFO[] DisplayPaths, WinDisplayDevicesWrapper.DISPLAYCONFIG_MODE_INFO[] DisplayModes, ref uint PathCount, ref uint ModeCount)
        {
            // The flag must be the same one used for sizing, or the counts would not fit the
            // requested set; no topology id is requested.
            var windisplayResult = WinDisplayDevicesWrapper.QueryDisplayConfig(WinDisplayDevicesWrapper.QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS,
                ref PathCount, DisplayPaths, ref ModeCount, DisplayModes, IntPtr.Zero);

            // A nonzero Win32 code is turned into an exception so the catch in
            // GetDisplayNameFromPosition can log it and return the default name.
            if (windisplayResult != WinDisplayDevicesWrapper.ERROR_SUCCESS)
                throw new Exception($"QueryDisplayConfig error: {windisplayResult}");
        }

        static private void GetPathsAndModesCount(out uint PathCount, out uint ModeCount)
        {
            var windisplayResult = WinDisplayDevicesWrapper.GetDisplayConfigBufferSizes(WinDisplayDevicesWrapper.QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out PathCount, out ModeCount);

            // Same rule as the query: a nonzero code aborts before any arrays are allocated.
            if (windisplayResult != WinDisplayDevicesWrapper.ERROR_SUCCESS)
                throw new Exception($"GetDisplayConfigBufferSizes error: {windisplayResult}");
        }
    }
}
