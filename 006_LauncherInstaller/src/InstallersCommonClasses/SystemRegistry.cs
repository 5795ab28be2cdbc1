using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;

namespace InstallersCommonClasses
{
    /// <summary>
    /// The machine's registry; a key that does not exist comes back null.
    /// </summary>
    public class SystemRegistry : ISystemRegistry
    {
        private const string ExplorerProcessQuery = "SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'";

        /// <summary>
        /// The hive of the user running explorer, who may not be the account this process runs
        /// as once elevated; the current user's when there is no explorer to ask.
        /// </summary>
        public ISystemRegistryKey OpenOriginalUserSubKey(string name, bool writable)
        {
            string sid = GetOriginalUserSid();
            RegistryKey key = sid == null
                ? Registry.CurrentUser.OpenSubKey(name, writable)
                : Registry.Users.OpenSubKey(sid + "\\" + name, writable);
            return SystemRegistryKey.From(key);
        }

        public ISystemRegistryKey OpenLocalMachineSubKey(string name, bool writable)
        {
            return SystemRegistryKey.From(Registry.LocalMachine.OpenSubKey(name, writable));
        }

        private static string GetOriginalUserSid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(ExplorerProcessQuery))
                {
                    foreach (ManagementObject process in searcher.Get().Cast<ManagementObject>())
                    {
                        ManagementBaseObject owner = process.InvokeMethod("GetOwnerSid", null, null);
                        if (owner?["Sid"] is string sid)
                        {
                            return sid;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // No WMI to ask: the current user's hive is used.
            }
            return null;
        }
    }

    public class SystemRegistryKey : ISystemRegistryKey
    {
        private readonly RegistryKey _key;

        private SystemRegistryKey(RegistryKey key)
        {
            _key = key;
        }

        public static ISystemRegistryKey From(RegistryKey key)
        {
            return key == null ? null : new SystemRegistryKey(key);
        }

        public ISystemRegistryKey CreateSubkey(string name) => From(_key.CreateSubKey(name));

        public void DeleteSubKeyTree(string name) => _key.DeleteSubKeyTree(name, false);

        /// <summary>
        /// A value that is not there is no error.
        /// </summary>
        public void DeleteValue(string name) => _key.DeleteValue(name, false);

        public object GetValue(string name) => _key.GetValue(name);

        public void SetValue(string name, object value, RegistryValueKind type) => _key.SetValue(name, value, type);

        public string[] GetSubKeyNames() => _key.GetSubKeyNames();
    }
}
