/*
 * Wraps registry access for kiosk setup: removing and restoring the shell value, toggling taskbar
 * auto-hide, and general get, set and delete of values, including reads from the local machine.
 */
using Microsoft.Win32;

namespace KioskStarter;

public interface IRegistry
{
    void RemoveShell();
    void RestoreShell();
    void EnableAutoHideTaskBar();
    void RestoreAutoHideTaskBar();
    void SetValue(string key, string name, object value, RegistryValueKind kind);
    void DeleteValue(string key, string name);
    object GetValue(string key, string name);
    object GetLocalMachineValue(string key, string name);
}
