using Microsoft.Win32;

namespace InstallersCommonClasses
{
    /// <summary>
    /// Enables a mockable wrapper for registry access
    /// </summary>
    public interface ISystemRegistry
    {
        ISystemRegistryKey OpenOriginalUserSubKey(string name, bool writable);
        ISystemRegistryKey OpenLocalMachineSubKey(string name, bool writable);
    }

    /// <summary>
    /// Extra useful methods added on top of RegistryKey
    /// </summary>
    public interface ISystemRegistryKey
    {
        /// <summary>
        /// Returns a key wrapper for the named subkey, creating it when it does not exist.
        /// </summary>
        ISystemRegistryKey CreateSubkey(string name);
        void DeleteSubKeyTree(string name);
        void DeleteValue(string name);
        object GetValue(string name);
        /// <summary>
        /// type sets the stored registry kind, for example RegistryValueKind.DWord for an int.
        /// </summary>
        void SetValue (string name, object value, RegistryValueKind type);
        string[] GetSubKeyNames();
    }
}
