/*
 * Wraps Win32, DWM, shell and directory calls behind the IWinApi instance methods, and most of
 * them pass their arguments straight to WindowsApiWrapper. The other methods add managed logic:
 * they size buffers and struct size fields before native calls, turn enumeration callbacks into
 * lists, walk a Toolhelp process snapshot, and find local administrators through a WMI query and
 * AccountManagement principal searches. SetAsPrimaryMonitor stages a new position for each
 * attached display with CDS_NORESET and applies them all in one final call, so that commit has to
 * come after every staged change. The class has no instance fields, so calls share no state.
 */
#pragma warning disable CS8602 // Dereference of a possibly null reference.

using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using static Spot.Common.Win32.ManagementObjectSearcherWrapper;

namespace Spot.Common.Win32
{
    /// <summary>
    /// WIN32 API
    /// </summary>
    public class WinApi : IWinApi
    {
        
        /// <summary>
        /// Well-known SID of the built-in Administrators group; it is the same on every machine,
        /// while the group's display name changes with the system language.
        /// </summary>
        private static readonly string ADMIN_GROUP_SID = "S-1-5-32-544";
        /// <summary>
        /// Win32 error code that RegisterClassW sees when a class with the same name is already
        /// registered; RegisterClassW does not count it as a failure.
        /// </summary>
        private const int ERROR_CLASS_ALREADY_EXISTS = 1410;
        private static readonly String REGISTER_WINDOW_CLASS_EXCEPTION = "Could not register window class";
        private static readonly string GCHANDLE_CAST_EXCEPTION = "GCHandle Target could not be cast as List<IntPtr>";

        #region Windows
        /// <summary>
        /// Passes both name arguments through unchanged and returns the native window handle, which
        /// is zero when no window matches.
        /// </summary>
        public nint FindWindow(string className, string windowText)
        {
            return WindowsApiWrapper.FindWindow(className, windowText);
        }

        /// <summary>
        /// Only the caption is matched here; the first argument is passed through as the class-name
        /// slot, which its name says should be zero.
        /// </summary>
        public nint FindWindowByCaption(nint ZeroOnly, string lpWindowName)
        {
            return WindowsApiWrapper.FindWindowByCaption(ZeroOnly, lpWindowName);
        }


        /// <summary>
        /// Destroy a Window Handle
        /// </summary>
        /// <param name="hWnd"></param>
        ///<returns>
        /// If the function succeeds, the return value is nonzero.
        /// If the function fails, the return value is zero.To get extended error information, call GetLastError.
        /// </returns>
        public bool DestroyWindow(nint hWnd)
        {
            return WindowsApiWrapper.DestroyWindow(hWnd);
        }

        public nint GetParent(nint hWnd)
        {
            return WindowsApiWrapper.GetParent(hWnd);
        }

        public bool CloseWindow(nint hWnd)
        {
            return WindowsApiWrapper.CloseWindow(hWnd);
        }

        /// <summary>
        /// Reads the window class name into a fixed 256-character buffer, and the capacity is
        /// passed as the maximum length.
        /// </summary>
        public string GetClassName(nint hWnd)
        {
            StringBuilder className = new StringBuilder(256);
            // The length this call returns is ignored, so a failed call gives back the empty
            // builder as an empty string.
            WindowsApiWrapper.GetClassName(hWnd, className, className.Capacity);
            return className.ToString();
        }
       
        /// <summary>
        /// Returns null instead of a partly filled struct when the native call fails, which lets
        /// callers tell the two cases apart.
        /// </summary>
        public WindowsApiWrapper.MonitorInfo? GetMonitorInfo(nint hMonitor)
        {
            WindowsApiWrapper.MonitorInfo monitorInfo = new WindowsApiWrapper.MonitorInfo();
            // The size field has to be set before the call so the native side knows which version
            // of the structure it is filling.
            monitorInfo.size = (uint)Marshal.SizeOf(monitorInfo);
            if (WindowsApiWrapper.GetMonitorInfo(hMonitor, ref monitorInfo))
                return monitorInfo;
            else
                return null;
        }

        /// <summary>
        /// Builds one DisplayInfo for each monitor the system reports, in enumeration order, and
        /// skips any monitor whose info query fails.
        /// </summary>
        public List<DisplayInfo> EnumDisplayMonitors()
        {
            List<DisplayInfo> displays = new List<DisplayInfo>();
            // Passing zero for the device context and the clip rectangle enumerates every monitor
            // on the virtual desktop. The anonymous callback is held by the call for its whole
            // run, so it cannot be collected while the enumeration is still going.
            WindowsApiWrapper.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate (IntPtr hMonitor, IntPtr hdcMonitor, ref WindowsApiWrapper.RECT lprcMonitor, IntPtr dwData)
            {
                WindowsApiWrapper.MonitorInfo? monitorInfo = GetMonitorInfo(hMonitor);
                if (monitorInfo != null)
                {
                    // Only the horizontal effective DPI is kept, and the call's result code is not
                    // checked.
                    WindowsApiWrapper.GetDpiForMonitor(hMonitor, WindowsApiWrapper.MonitorDpiType.MDT_EFFECTIVE_DPI, out uint xDpi, out uint _);
                    // Width and height come from the full monitor rectangle, not the work area.
                    // Density is DPI over 96: for example, 144 DPI gives 1.5, and 96 DPI gives
                    // 1.0.
                    displays.Add(new DisplayInfo()
                    {
                        ScreenWidth = monitorInfo.Value.monitor.Right - monitorInfo.Value.monitor.Left
                    ,
                        ScreenHeight = monitorInfo.Value.monitor.Bottom - monitorInfo.Value.monitor.Top,
                        MonitorArea = monitorInfo.Value.monitor,
                        WorkArea = monitorInfo.Value.work,
                        Availability = monitorInfo.Value.flags.ToString(),
                        Density = (double)xDpi / 96
                    });


                }
                // Returning true tells the enumerator to go on to the next monitor.
                return true;
            }, IntPtr.Zero);
            return displays;
        }

        public int GetSystemMetrics(WindowsApiWrapper.SystemMetric smIndex)
        {
            return WindowsApiWrapper.GetSystemMetrics(smIndex);
        }

        public nint GetTopWindow(nint hWnd)
        {
            return WindowsApiWrapper.GetTopWindow(hWnd);
        }

        public nint GetWindow(nint hWnd, WindowsApiWrapper.GetWindowType uCmd)
        {
            return WindowsApiWrapper.GetWindow(hWnd, uCmd);
        }

        /// <summary>
        /// The native result is ignored, so a failed query returns the default-initialised struct.
        /// </summary>
        public WindowsApiWrapper.WINDOWINFO GetWindowInfo(nint hwnd)
        {
            WindowsApiWrapper.WINDOWINFO pwi = new WindowsApiWrapper.WINDOWINFO();
            WindowsApiWrapper.GetWindowInfo(hwnd, ref pwi);
            return pwi;
        }

        public bool GetWindowRect(nint hwnd, out WindowsApiWrapper.RECT lpRect)
        {
            return WindowsApiWrapper.GetWindowRect(hwnd, out lpRect);
        }

        public string GetWindowText(nint hWnd)
        {
            // The buffer is sized to the reported text length plus one, which leaves room for the
            // terminating null. For a 5-character title the capacity is 6.
            StringBuilder windowText = new StringBuilder(WindowsApiWrapper.GetWindowTextLength(hWnd) + 1);
            WindowsApiWrapper.GetWindowText(hWnd, windowText, windowText.Capacity);
            return windowText.ToString();
        }

        /// <summary>
        /// Only the process id is returned; the thread id that the native call gives back is
        /// dropped.
        /// </summary>
        public uint GetWindowThreadProcessId(nint hWnd)
        {
            WindowsApiWrapper.GetWindowThreadProcessId(hWnd, out uint processid);
            return processid;
        }

        public bool IsWindow(nint hWnd)
        {
            return WindowsApiWrapper.IsWindow(hWnd);
        }


        public nint MonitorFromWindow(nint hwnd, uint dwFlags)
        {
            return WindowsApiWrapper.MonitorFromWindow(hwnd, dwFlags);
        }

        public int GetWindowLong(nint hWnd, int nIndex)
        {
            return WindowsApiWrapper.GetWindowLong(hWnd, nIndex);
        }


        public nint SetWindowLong(nint hWnd, int nIndex, uint dwNewLong)
        {
            return WindowsApiWrapper.SetWindowLong(hWnd, nIndex, dwNewLong);
        }


        public bool SetLayeredWindowAttributes(nint hWnd, uint crKey, byte bAlpha, uint dwFlags)
        {
            return WindowsApiWrapper.SetLayeredWindowAttributes(hWnd, crKey, bAlpha, dwFlags);
        }

        public bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags)
        {
            return WindowsApiWrapper.SetWindowPos(hWnd, hWndInsertAfter, X, Y, cx, cy, uFlags);
        }

        public bool SetForegroundWindow(nint hWnd)
        {
            return WindowsApiWrapper.SetForegroundWindow(hWnd);
        }

        public nint GetForegroundWindow()
        {
            return WindowsApiWrapper.GetForegroundWindow();
        }

        public bool ShowWindow(nint hWnd, int nCmdShow)
        {
            return WindowsApiWrapper.ShowWindow(hWnd, nCmdShow);
        }

        public bool UpdateWindow(nint hWnd)
        {
            return WindowsApiWrapper.UpdateWindow(hWnd);
        }

        #endregion
        #region Processes
        public bool QueryFullProcessImageName(nint hprocess, int dwFlags, StringBuilder lpExeName, out int size)
        {
            return WindowsApiWrapper.QueryFullProcessImageName(hprocess, dwFlags, lpExeName, out size);
        }

        public nint OpenProcess(WindowsApiWrapper.ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId)
        {
            return WindowsApiWrapper.OpenProcess(dwDesiredAccess, bInheritHandle, dwProcessId);
        }

        /// <summary>
        /// A zero module handle asks for the path of the process's main executable. Paths longer
        /// than the 1024-character buffer are cut short.
        /// </summary>
        public string GetModuleFileNameEx(nint hProcess)
        {
            StringBuilder fileName = new StringBuilder(1024);
            WindowsApiWrapper.GetModuleFileNameEx(hProcess, IntPtr.Zero, fileName, (uint)fileName.Capacity);
            return fileName.ToString();
        }

        public bool CloseHandle(nint hHandle)
        {
            return WindowsApiWrapper.CloseHandle(hHandle);
        }

        /// <summary>
        /// The managed list is pinned in a GCHandle so it can travel through the native lParam to
        /// EnumWindow, which adds each child handle it is given.
        /// </summary>
        public List<nint> GetChildWindows(nint parent)
        {
            List<nint> result = new List<nint>();
            GCHandle listHandle = GCHandle.Alloc(result);
            try
            {
                // The delegate stays referenced by this local for the whole synchronous
                // enumeration, so it cannot be collected while native code still calls it.
                WindowsApiWrapper.EnumWindowsProc childProc = new WindowsApiWrapper.EnumWindowsProc(EnumWindow);
                WindowsApiWrapper.EnumChildWindows(parent, childProc, GCHandle.ToIntPtr(listHandle));
            }
            finally
            {
                // The handle is freed in finally, so an exception thrown from EnumWindow during
                // enumeration does not leak it.
                if (listHandle.IsAllocated)
                    listHandle.Free();
            }
            return result;
        }

        /// <summary>
        /// Callback for EnumChildWindows: it turns the lParam back into the GCHandle made in
        /// GetChildWindows and appends the handle it receives.
        /// </summary>
        private bool EnumWindow(IntPtr handle, IntPtr pointer)
        {
            GCHandle gcHandle = GCHandle.FromIntPtr(pointer);
            List<IntPtr>? list = gcHandle.Target as List<IntPtr>;
            if (list == null)
            {
                // Thrown if the pointer does not refer to a List of IntPtr, which only happens
                // when the callback is used with some other handle.
                throw new InvalidCastException(GCHANDLE_CAST_EXCEPTION);
            }

            list.Add(handle);
            // Returning true keeps the enumeration going through every child window.
            return true;
        }

        #endregion
        #region Users and groups
        /// <summary>
        /// Looks up the localised name of the Administrators group from its SID, then collects the
        /// enabled local users who belong to it.
        /// </summary>
        public List<string> GetAdminUsersList()
        {
            List<string> users = new List<string>();
            GetGroupUsersList(GetAdminGroupLocalizedName(), users);
            return users;
        }

        private string GetAdminGroupLocalizedName()
        {
            return GetGroupNameBySID(ADMIN_GROUP_SID);
        }

        public string GetGroupNameBySID(string sid)
        {
            ManagementObjectSearcherWrapper wrapper = new ManagementObjectSearcherWrapper();
            // Backslashes and single quotes are escaped so the SID sits safely inside the quoted
            // WQL string literal.
            string escapedSid = sid?.Replace("\\", "\\\\").Replace("'", "\\'");
            // Limits the Win32_Group query to this machine's domain and returns the Name property
            // of the match.
            return wrapper.GetElement("Win32_Group", $"Domain='{Environment.MachineName}' and SID='{escapedSid}'", "Name");

        }
        /// <summary>
        /// Searches every local group with a wildcard name and adds the members of the first group
        /// whose name matches exactly. If no group matches, the list is left as it was.
        /// </summary>
        public void GetGroupUsersList(string groupName, List<string> users)
        {
            using PrincipalContext context = new PrincipalContext(ContextType.Machine, Environment.MachineName);
            using GroupPrincipal allgroupsPrincipal = new GroupPrincipal(context);
            allgroupsPrincipal.Name = "*";

            using PrincipalSearcher pS = new PrincipalSearcher();
            pS.QueryFilter = allgroupsPrincipal;
            using var allGroupsDirectoryResult = pS.FindAll();
            foreach (var entry in allGroupsDirectoryResult)
            {
                // Each result is disposed as soon as it has been checked; the early return still
                // disposes the group and the searcher through their using scopes.
                using (GroupPrincipal gP = (GroupPrincipal)entry)
                {
                    if (gP.Name == groupName)
                    {
                        GetUsersMemberOfGroup(gP, users);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Goes through all local users and adds the names of those who are enabled and belong to
        /// the given group, in the order the searcher returns them.
        /// </summary>
        private void GetUsersMemberOfGroup(GroupPrincipal group, List<string> users)
        {
            using PrincipalContext context = new PrincipalContext(ContextType.Machine, Environment.MachineName);
            using UserPrincipal up = new UserPrincipal(context);
            up.Name = "*";

            using PrincipalSearcher pS = new PrincipalSearcher();
            pS.QueryFilter = up;
            using var allUsersResult = pS.FindAll();
            foreach (var entry in allUsersResult)
            {
                using (UserPrincipal usr = (UserPrincipal)entry)
                {
                    // An unknown (null) Enabled value counts as disabled, so those accounts are
                    // left out.
                    if (usr.Enabled != null && (bool)usr.Enabled && usr.IsMemberOf(group))
                    {
                        users.Add(usr.Name);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Walks a Toolhelp process snapshot to find the entry for pid and returns its parent id.
        /// It returns 0 when the pid is not found or anything throws.
        /// </summary>
        public uint GetParentProcessID(uint pid)
        {
            uint ppid = 0;
            IntPtr hToolhelpSnapshot = IntPtr.Zero;

            try
            {
                WindowsApiWrapper.PROCESSENTRY32 procInfo = new WindowsApiWrapper.PROCESSENTRY32();
                // The entry size has to be set before Process32First, or the walk does not start.
                procInfo.dwSize = (uint)Marshal.SizeOf(typeof(WindowsApiWrapper.PROCESSENTRY32));
                hToolhelpSnapshot = WindowsApiWrapper.CreateToolhelp32Snapshot(WindowsApiWrapper.CreateToolhelpSnapshotFlags.TH32CS_SNAPPROCESS, 0);

                if (WindowsApiWrapper.Process32First(hToolhelpSnapshot, ref procInfo))
                {
                    do
                    {
                        if (pid == procInfo.th32ProcessID)
                        {
                            ppid = procInfo.th32ParentProcessID;
                            break;
                        }
                    } while (WindowsApiWrapper.Process32Next(hToolhelpSnapshot, ref procInfo));
                }
            }
            catch (Exception)
            {
                // Unexpected error, return 0
            }
            finally
            {
                // The snapshot handle is closed in finally, whether or not the walk succeeded.
                WindowsApiWrapper.CloseHandle(hToolhelpSnapshot);
            }


            return ppid;

        }

        /// <summary>
        /// Collects the top-level windows owned by the process by stepping through FindWindowEx,
        /// which returns zero after the last window. The buffer starts at 256 entries and doubles
        /// when full.
        /// </summary>
        public IntPtr[] GetProcessWindows(int process)
        {
            IntPtr[] apRet = new IntPtr[256];
            int iCount = 0;
            IntPtr iptrWnd = IntPtr.Zero;
            do
            {
                // Each call continues from the previous top-level window; after the last one it
                // returns zero, which ends the loop.
                iptrWnd = WindowsApiWrapper.FindWindowEx(IntPtr.Zero, iptrWnd, null, null);

                WindowsApiWrapper.GetWindowThreadProcessId(iptrWnd, out uint iProcess);

                // The buffer is grown before any write, so the index is always in range. The 257th
                // match, for example, doubles the capacity to 512.
                if (iCount == apRet.Length)
                    Array.Resize(ref apRet, apRet.Length * 2);
                if (iProcess == process)
                    apRet[iCount++] = iptrWnd;

            } while (iptrWnd != IntPtr.Zero);
            // Trims the array to the number of matches, so callers get an exact-length result.
            Array.Resize(ref apRet, iCount);
            return apRet;
        }

        /// <summary>
        /// Registers a window class from a name and a window-procedure delegate. The caller has to
        /// keep the delegate referenced for as long as the class can be called, because the
        /// function pointer taken from it does not keep it alive.
        /// </summary>
        public ushort RegisterClassW(string className, Delegate winProcDelegate)
        {
            WindowsApiWrapper.WNDCLASS wndClass = new WindowsApiWrapper.WNDCLASS
            {
                lpszClassName = className,
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(winProcDelegate)
            };

            ushort atom = WindowsApiWrapper.RegisterClassW(ref wndClass);

            // The error is read right after the call, before any other interop can overwrite it.
            int lastError = Marshal.GetLastWin32Error();
            // An existing class counts as success, so in that case the method returns a zero atom
            // and does not throw.
            if (atom == 0 && lastError != ERROR_CLASS_ALREADY_EXISTS)
            {
                throw new Exception(REGISTER_WINDOW_CLASS_EXCEPTION);
            }

            return atom;
        }

        /// <summary>
        /// Creates a zero-sized window with an empty title and no parent, menu or instance handle;
        /// only the class, style and extended style come from the caller.
        /// </summary>
        public IntPtr CreateWindowExW(uint exStyle, string className, uint style)
        {
            return WindowsApiWrapper.CreateWindowExW(exStyle, className, string.Empty, style,
                0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        public IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return WindowsApiWrapper.DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        public int GetMessage(out WindowsApiWrapper.MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
        {
            return WindowsApiWrapper.GetMessage(out lpMsg, hWnd, wMsgFilterMin, wMsgFilterMax);
        }


        public bool TranslateMessage(ref WindowsApiWrapper.MSG lpMsg)
        {
            return WindowsApiWrapper.TranslateMessage(ref lpMsg);
        }

        public IntPtr DispatchMessage(ref WindowsApiWrapper.MSG lpmsg)
        {
            return WindowsApiWrapper.DispatchMessage(ref lpmsg);
        }
        public int RegisterWindowMessage(string lpString)
        {
            return WindowsApiWrapper.RegisterWindowMessage(lpString);
        }

        public int DeregisterShellHookWindow(IntPtr hWnd)
        {
            return WindowsApiWrapper.DeregisterShellHookWindow(hWnd);
        }

        public int RegisterShellHookWindow(IntPtr hWnd)
        {
            return WindowsApiWrapper.RegisterShellHookWindow(hWnd);
        }

        /// <summary>
        /// Returns how many whole seconds have passed since the last user input, or 0 if the query
        /// fails.
        /// </summary>
        public uint GetLastInputTimeInSeconds()
        {
            uint seconds = 0;
            WindowsApiWrapper.LASTINPUTINFO lastInputInfo = new WindowsApiWrapper.LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)Marshal.SizeOf<WindowsApiWrapper.LASTINPUTINFO>(lastInputInfo);
            lastInputInfo.dwTime = 0;

            // Both tick values are 32-bit millisecond counts, and unsigned subtraction still gives
            // the right gap when the counter has wrapped between them.
            uint envTicks = (uint)Environment.TickCount;

            if (WindowsApiWrapper.GetLastInputInfo(ref lastInputInfo))
            {
                uint lastInputTick = lastInputInfo.dwTime;
                // For example, with the current tick at 125000 and the last input at 120500, the
                // gap is 4500 ms.
                seconds = envTicks - lastInputTick;
            }

            // Integer division drops the partial second, so 4500 ms becomes 4.
            return (seconds <= 0) ? 0 : (seconds / 1000);
        }

        public uint SetProcessDpiAwareness(WindowsApiWrapper.PROCESS_DPI_AWARENESS awareness)
        {
            return WindowsApiWrapper.SetProcessDpiAwareness(awareness);
        }

        public string GetDisplayDeviceNameByPosition(int x, int y)
        {
            return WinDisplayDevicesApi.GetDisplayNameFromPosition(x, y);
        }

        /// <summary>
        /// Makes the monitor whose top-left corner is at the given position the primary one by
        /// moving it to the origin and shifting every other attached display by the same offset.
        /// </summary>
        public WindowsApiWrapper.DISP_CHANGE SetAsPrimaryMonitor(int monitorX, int monitorY)
        {
            // A position that matches no monitor gives back the device count, which is one past
            // the last index.
            uint primaryMonitorIndex = GetMonitorIndexByPosition(monitorX, monitorY);

            WindowsApiWrapper.DISPLAY_DEVICE displayDevice = new WindowsApiWrapper.DISPLAY_DEVICE();
            WindowsApiWrapper.DEVMODE displayDevMode = new WindowsApiWrapper.DEVMODE();

            displayDevice.cb = Marshal.SizeOf(displayDevice);
            // A position that matches no monitor gives an index past the last device, which is
            // refused rather than applied to the default display.
            if (!WindowsApiWrapper.EnumDisplayDevices(null, primaryMonitorIndex, ref displayDevice, 0))
                return WindowsApiWrapper.DISP_CHANGE.BADPARAM;
            displayDevMode.dmSize = (short)Marshal.SizeOf(displayDevMode);
            WindowsApiWrapper.EnumDisplaySettings(displayDevice.DeviceName, WindowsApiWrapper.ENUM_CURRENT_SETTINGS, ref displayDevMode);
            // The monitor's old position is kept as the offset, because the other displays must
            // shift by the same amount to keep their layout around it.
            int xOffset = displayDevMode.dmPosition.x;
            int yOffset = displayDevMode.dmPosition.y;

            displayDevMode.dmFields |= WindowsApiWrapper.DM_POSITION;
            displayDevMode.dmPosition.x = 0;
            displayDevMode.dmPosition.y = 0;
            // CDS_NORESET only stages this change in the registry; nothing changes on screen until
            // the final commit call.
            var dispChange = WindowsApiWrapper.ChangeDisplaySettingsEx(displayDevice.DeviceName, ref displayDevMode, IntPtr.Zero, WindowsApiWrapper.ChangeDisplaySettingsFlags.CDS_UPDATEREGISTRY | WindowsApiWrapper.ChangeDisplaySettingsFlags.CDS_SET_PRIMARY | WindowsApiWrapper.ChangeDisplaySettingsFlags.CDS_NORESET, IntPtr.Zero);
            if (dispChange != WindowsApiWrapper.DISP_CHANGE.SUCCESSFUL)
                return dispChange;

            displayDevice = new WindowsApiWrapper.DISPLAY_DEVICE();
            displayDevice.cb = Marshal.SizeOf(displayDevice);
            // For example, if the new primary was at (1920,0) and another display sat at (0,0),
            // that display is moved to (-1920,0).
            for (uint deviceNum = 0; WindowsApiWrapper.EnumDisplayDevices(null, deviceNum, ref displayDevice, 0); deviceNum++)
            {
                // The new primary and any display not attached to the desktop are skipped.
                if (displayDevice.StateFlags.HasFlag(WindowsApiWrapper.DisplayDeviceStateFlags.AttachedToDesktop) && deviceNum != primaryMonitorIndex)
                {
                    displayDevice.cb = Marshal.SizeOf(displayDevice);
                    WindowsApiWrapper.DEVMODE monitorDevMode = new WindowsApiWrapper.DEVMODE();
                    monitorDevMode.dmSize = (short)Marshal.SizeOf(monitorDevMode);
                    WindowsApiWrapper.EnumDisplaySettings(displayDevice.DeviceName, WindowsApiWrapper.ENUM_CURRENT_SETTINGS, ref monitorDevMode);
                    monitorDevMode.dmFields |= WindowsApiWrapper.DM_POSITION;
                    monitorDevMode.dmPosition.x -= xOffset;
                    monitorDevMode.dmPosition.y -= yOffset;
                    dispChange = WindowsApiWrapper.ChangeDisplaySettingsEx(displayDevice.DeviceName, ref monitorDevMode, IntPtr.Zero, WindowsApiWrapper.ChangeDisplaySettingsFlags.CDS_UPDATEREGISTRY | WindowsApiWrapper.ChangeDisplaySettingsFlags.CDS_NORESET, IntPtr.Zero);
                    if (dispChange != WindowsApiWrapper.DISP_CHANGE.SUCCESSFUL)
                        return dispChange;
                }
                // The size field is reset before the next enumeration call, because each
                // EnumDisplayDevices call needs it set.
                displayDevice.cb = Marshal.SizeOf(displayDevice);
            }
            // A null device with no mode applies every staged change at once, and its result is
            // what the method returns.
            dispChange = WindowsApiWrapper.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, WindowsApiWrapper.ChangeDisplaySettingsFlags.CDS_NONE, IntPtr.Zero);
            return dispChange;
        }

        /// <summary>
        /// Returns the index of the first display device whose current position equals (x,y). If
        /// none matches, it returns the number of devices enumerated.
        /// </summary>
        private static uint GetMonitorIndexByPosition(int x, int y)
        {
            WindowsApiWrapper.DISPLAY_DEVICE displayDevice = new WindowsApiWrapper.DISPLAY_DEVICE();
            displayDevice.cb = Marshal.SizeOf<WindowsApiWrapper.DISPLAY_DEVICE>(displayDevice);
            uint displayDeviceIndex = 0;
            while (WindowsApiWrapper.EnumDisplayDevices(null, displayDeviceIndex, ref displayDevice, 0))
            {
                WindowsApiWrapper.DEVMODE displayDevMode = new WindowsApiWrapper.DEVMODE();
                displayDevMode.dmSize = (short)Marshal.SizeOf<WindowsApiWrapper.DEVMODE>(displayDevMode);
                // Devices whose current settings cannot be read are passed over as non-matching.
                if (WindowsApiWrapper.EnumDisplaySettings(displayDevice.DeviceName, WindowsApiWrapper.ENUM_CURRENT_SETTINGS, ref displayDevMode) && displayDevMode.dmPosition.x == x && displayDevMode.dmPosition.y == y)
                {
                    break;
                }
                ++displayDeviceIndex;
                // A fresh struct with its size set is used for each index, so values from the
                // previous device do not carry over.
                displayDevice = new WindowsApiWrapper.DISPLAY_DEVICE();
                displayDevice.cb = Marshal.SizeOf<WindowsApiWrapper.DISPLAY_DEVICE>(displayDevice);
            }
            return displayDeviceIndex;
        }

        public uint SendInput(uint nInputs, WindowsApiWrapper.INPUT[] pInputs, int cbSize)
        {
            return WindowsApiWrapper.SendInput(nInputs, pInputs, cbSize);
        }

        public bool SetCursorPos(int X, int Y)
        {
            return WindowsApiWrapper.SetCursorPos(X, Y);
        }


        /// <summary>
        /// Asks DWM only for the Cloaked attribute, a 4-byte value, and returns it; a non-zero
        /// value marks the window as cloaked. The HRESULT is discarded.
        /// </summary>
        public uint DwmGetWindowAttribute(nint hwnd)
        {
            _ = WindowsApiWrapper.DwmGetWindowAttribute(hwnd, WindowsApiWrapper.DWMWINDOWATTRIBUTE.Cloaked, out uint pvAttribute, 4);
            return pvAttribute;
        }

        public int DwmSetWindowAttribute(nint hwnd, WindowsApiWrapper.DWMWINDOWATTRIBUTE dwAttribute, nint pvAttribute, int cbAttribute)
        {
            return WindowsApiWrapper.DwmSetWindowAttribute(hwnd, dwAttribute, pvAttribute, cbAttribute);
        }

        public bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam)
        {
            // HandleRef keeps this object reachable until the native post call returns.
            return WindowsApiWrapper.PostMessage(new HandleRef(this, hWnd), Msg, wParam, lParam);
        }

        public int EmptyRecycleBin(nint hwnd, string pszRootPath, WindowsApiWrapper.Recycle dwFlags)
        {
            return WindowsApiWrapper.SHEmptyRecycleBinW(hwnd, pszRootPath, dwFlags);
        }

        public int QueryRecycleBin(string pszRootPath, out WindowsApiWrapper.SHQUERYRBINFO info)
        {
            return WindowsApiWrapper.SHQueryRecycleBinW(pszRootPath, out info);
        }


        /// <summary>
        /// A 64-bit millisecond count, so unlike Environment.TickCount it does not wrap in
        /// practice.
        /// </summary>
        public long GetTickCount64()
        {
            return WindowsApiWrapper.GetTickCount64();
        }


        /// <summary>
        /// The hook delegate must stay referenced by the caller until UnhookWindowsHookEx runs,
        /// because native code keeps calling it.
        /// </summary>
        public nint SetWindowsHookEx(int idHook, WindowsApiWrapper.LowLevelProc lpfn, nint hMod, uint dwThreadId)
        {
            return WindowsApiWrapper.SetWindowsHookEx(idHook, lpfn, hMod, dwThreadId);
        }

        public bool UnhookWindowsHookEx(nint hhk)
        {
            return WindowsApiWrapper.UnhookWindowsHookEx(hhk);
        }

        public nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam)
        {
            return WindowsApiWrapper.CallNextHookEx(hhk, nCode, wParam, lParam);
        }

        public nint GetModuleHandle(string lpModuleName)
        {
            return WindowsApiWrapper.GetModuleHandle(lpModuleName);
        }

        /// <summary>
        /// The event delegate has to stay referenced until UnhookWinEvent is called.
        /// </summary>
        public nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WindowsApiWrapper.WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags)
        {
            return WindowsApiWrapper.SetWinEventHook(eventMin, eventMax, hmodWinEventProc, lpfnWinEventProc, idProcess, idThread, dwFlags);
        }

        public bool UnhookWinEvent(nint hWinEventHook)
        {
            return WindowsApiWrapper.UnhookWinEvent(hWinEventHook);
        }

    }
}
