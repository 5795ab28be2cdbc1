using Microsoft.Win32;

namespace Spot.Common.Win32
{
    /// <summary>
    /// Registry keys of the current user, and of the machine; a missing key comes back null.
    /// </summary>
    public interface ISystemRegistry
    {
        RegistryKey OpenSubKey(string name);

        RegistryKey OpenSubKey(string name, bool writable);

        RegistryKey OpenLocalMachineSubKey(string name);

        /// <summary>
        /// Opens the current user's key for writing, creating it when it is missing.
        /// </summary>
        RegistryKey CreateSubKey(string name);
    }

    public class SystemRegistry : ISystemRegistry
    {
        public RegistryKey OpenSubKey(string name) => Registry.CurrentUser.OpenSubKey(name);

        public RegistryKey OpenSubKey(string name, bool writable) => Registry.CurrentUser.OpenSubKey(name, writable);

        public RegistryKey OpenLocalMachineSubKey(string name) => Registry.LocalMachine.OpenSubKey(name);

        public RegistryKey CreateSubKey(string name) => Registry.CurrentUser.CreateSubKey(name);
    }
}
