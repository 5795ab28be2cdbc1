/*
 * Wraps a Microsoft.Win32.RegistryKey behind IRegistryKey so that registry code can run against
 * fakes. Every member forwards straight to the wrapped key, and the subkey methods wrap their
 * result in a new adapter.
 */
using System.Security.AccessControl;
using Microsoft.Win32;

namespace SpotWin32Service.Registry
{
    public class RegistryKeyAdapter : IRegistryKey
    {
        private readonly Microsoft.Win32.RegistryKey _registryKey;

        public RegistryKeyAdapter(Microsoft.Win32.RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }

        public object GetValue(string keyName, object defaultValue)
        {
            return _registryKey.GetValue(keyName, defaultValue);
        }

        public void SetValue(string keyName, object value)
        {
            _registryKey.SetValue(keyName, value);
        }

        /// <summary>
        /// The explicit kind fixes the stored type, whereas the two-argument overload lets the
        /// runtime infer it from the value's type.
        /// </summary>
        public void SetValue(string keyName, object value, RegistryValueKind valueKind)
        {
            _registryKey.SetValue(keyName, value, valueKind);
        }

        public void Close()
        {
            _registryKey.Close();
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            _registryKey.DeleteValue(name, throwOnMissingValue);
        }

        public IRegistryKey CreateOrOpenSubKey(string subkey, bool writable)
        {
            return CreateRegistryKeyAdapter(_registryKey.CreateSubKey(subkey, writable));
        }

        public IRegistryKey OpenSubKey(string subkey, bool writable)
        {
            return CreateRegistryKeyAdapter(_registryKey.OpenSubKey(subkey, writable));
        }

        /// <summary>
        /// A null key from OpenSubKey, as for a missing subkey, stays null instead of becoming an
        /// adapter over null, so callers must test the result for null.
        /// </summary>
        private IRegistryKey CreateRegistryKeyAdapter(Microsoft.Win32.RegistryKey registryKey)
        {
            if (registryKey == null) return null;
            return new RegistryKeyAdapter(registryKey);
        }

        public void DeleteSubKey(string subkey)
        {
            // The single-argument RegistryKey.DeleteSubKey throws when the subkey is missing or
            // has subkeys of its own.
            _registryKey.DeleteSubKey(subkey);
        }

        public string[] GetSubKeyNames()
        {
            return _registryKey.GetSubKeyNames();
        }
    }
}
