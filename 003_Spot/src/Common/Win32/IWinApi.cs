using System;
using System.Collections.Generic;
using System.Text;

namespace Spot.Common.Win32
{
    /// <summary>
    /// The Win32 calls that WinApi makes, as an interface so callers can replace them.
    /// </summary>
    public interface IWinApi
    {
        nint FindWindow(string className, string windowText);
        nint FindWindowByCaption(nint ZeroOnly, string lpWindowName);
        bool DestroyWindow(nint hWnd);
        nint GetParent(nint hWnd);
        bool CloseWindow(nint hWnd);
        string GetClassName(nint hWnd);
        WindowsApiWrapper.MonitorInfo? GetMonitorInfo(nint hMonitor);
        List<DisplayInfo> EnumDisplayMonitors();
        int GetSystemMetrics(WindowsApiWrapper.SystemMetric smIndex);
        nint GetTopWindow(nint hWnd);
        nint GetWindow(nint hWnd, WindowsApiWrapper.GetWindowType uCmd);
        WindowsApiWrapper.WINDOWINFO GetWindowInfo(nint hwnd);
        bool GetWindowRect(nint hwnd, out WindowsApiWrapper.RECT lpRect);
        string GetWindowText(nint hWnd);
        uint GetWindowThreadProcessId(nint hWnd);
        bool IsWindow(nint hWnd);
        nint MonitorFromWindow(nint hwnd, uint dwFlags);
        int GetWindowLong(nint hWnd, int nIndex);
        nint SetWindowLong(nint hWnd, int nIndex, uint dwNewLong);
        bool SetLayeredWindowAttributes(nint hWnd, uint crKey, byte bAlpha, uint dwFlags);
        bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        bool SetForegroundWindow(nint hWnd);
        nint GetForegroundWindow();
        bool ShowWindow(nint hWnd, int nCmdShow);
        bool UpdateWindow(nint hWnd);
        bool QueryFullProcessImageName(nint hprocess, int dwFlags, StringBuilder lpExeName, out int size);
        nint OpenProcess(WindowsApiWrapper.ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);
        string GetModuleFileNameEx(nint hProcess);
        bool CloseHandle(nint hHandle);
        List<nint> GetChildWindows(nint parent);
        List<string> GetAdminUsersList();
        string GetGroupNameBySID(string sid);
        void GetGroupUsersList(string groupName, List<string> users);
        uint GetParentProcessID(uint pid);
        IntPtr[] GetProcessWindows(int process);
        ushort RegisterClassW(string className, Delegate winProcDelegate);
        IntPtr CreateWindowExW(uint exStyle, string className, uint style);
        IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        int GetMessage(out WindowsApiWrapper.MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
        bool TranslateMessage(ref WindowsApiWrapper.MSG lpMsg);
        IntPtr DispatchMessage(ref WindowsApiWrapper.MSG lpmsg);
        int RegisterWindowMessage(string lpString);
        int DeregisterShellHookWindow(IntPtr hWnd);
        int RegisterShellHookWindow(IntPtr hWnd);
        uint GetLastInputTimeInSeconds();
        uint SetProcessDpiAwareness(WindowsApiWrapper.PROCESS_DPI_AWARENESS awareness);
        string GetDisplayDeviceNameByPosition(int x, int y);
        WindowsApiWrapper.DISP_CHANGE SetAsPrimaryMonitor(int monitorX, int monitorY);
        uint SendInput(uint nInputs, WindowsApiWrapper.INPUT[] pInputs, int cbSize);
        bool SetCursorPos(int X, int Y);
        uint DwmGetWindowAttribute(nint hwnd);
        int DwmSetWindowAttribute(nint hwnd, WindowsApiWrapper.DWMWINDOWATTRIBUTE dwAttribute, nint pvAttribute, int cbAttribute);
        bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);
        int EmptyRecycleBin(nint hwnd, string pszRootPath, WindowsApiWrapper.Recycle dwFlags);
        int QueryRecycleBin(string pszRootPath, out WindowsApiWrapper.SHQUERYRBINFO info);
        long GetTickCount64();
        nint SetWindowsHookEx(int idHook, WindowsApiWrapper.LowLevelProc lpfn, nint hMod, uint dwThreadId);
        bool UnhookWindowsHookEx(nint hhk);
        nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
        nint GetModuleHandle(string lpModuleName);
        nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WindowsApiWrapper.WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);
        bool UnhookWinEvent(nint hWinEventHook);
    }
}
