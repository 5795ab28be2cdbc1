/*
 * Stands in for the Windows registry in the service tests. One object plays the key, every subkey
 * and both hive roots, so all writes land in the same two dictionaries that tests inspect
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SpotWin32Service.Registry;

namespace Tests.Service
{
    /// <summary>
    /// A registry key in memory; every subkey is the key itself.
    /// </summary>
    public class FakeRegistryKey : IRegistryKey, IRegistryKeyFactory
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// Records the kind passed with each write; the two-argument SetValue stores Unknown.
        /// </summary>
        public readonly Dictionary<string, RegistryValueKind> Kinds = new Dictionary<string, RegistryValueKind>();

        public object GetValue(string keyName, object defaultValue) => Values.TryGetValue(keyName, out object value) ? value : defaultValue;
        public void SetValue(string keyName, object value) => SetValue(keyName, value, RegistryValueKind.Unknown);
        public void SetValue(string keyName, object value, RegistryValueKind valueKind)
        {
            Values[keyName] = value;
            Kinds[keyName] = valueKind;
        }
        public void Close() { }
        /// <summary>
        /// Ignores throwOnMissingValue, so removing an absent value does nothing.
        /// </summary>
        public void DeleteValue(string name, bool throwOnMissingValue) => Values.Remove(name);
        public IRegistryKey CreateOrOpenSubKey(string subkey, bool writable) => this;
        /// <summary>
        /// When set, OpenSubKey finds no subkey, as for a key that does not exist.
        /// </summary>
        public bool SubKeysAbsent;
        /// <summary>
        /// Only OpenSubKey honours SubKeysAbsent; CreateOrOpenSubKey still returns the key.
        /// </summary>
        public IRegistryKey OpenSubKey(string subkey, bool writable) => SubKeysAbsent ? null : this;
        public void DeleteSubKey(string subkey) { }
        /// <summary>
        /// Lists value names, so every stored value also shows up as a subkey name.
        /// </summary>
        public string[] GetSubKeyNames() => Values.Keys.ToArray();
        public IRegistryKey GetHKLocalMachine() => this;
        public IRegistryKey GetHKUsers() => this;
    }
}
