/*
 * Puts registry access behind interfaces: callers open a subkey of either the original user's hive
 * or the local machine hive, then create, read, write or delete keys and values through
 * ISystemRegistryKey. InstallContextKind separates an interactive context from a machine context.
 */
using Microsoft.Win32;

namespace InstallersCommonClasses
{
    public enum InstallContextKind { Interactive, Machine }

    public interface ISystemRegistry
    {
        ISystemRegistryKey OpenOriginalUserSubKey(string name, bool writable);
        ISystemRegistryKey OpenLocalMachineSubKey(string name, bool writable);
    }

    public interface ISystemRegistryKey
    {
        ISystemRegistryKey CreateSubkey(string name);
        void DeleteSubKeyTree(string name);
        void DeleteValue(string name);
        object GetValue(string name);
        void SetValue(string name, object value, RegistryValueKind type);
        string[] GetSubKeyNames();
    }
}
