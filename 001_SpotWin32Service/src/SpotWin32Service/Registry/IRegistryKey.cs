/*
 * Mirrors the Microsoft.Win32.RegistryKey members the service uses. Code such as ProvisionPackage
 * can then reach the registry through a factory, and a fake can stand in for it.
 */
using Microsoft.Win32;

namespace SpotWin32Service.Registry
{
    /// <summary>
    /// A registry key, so registry code can run against fakes.
    /// </summary>
    public interface IRegistryKey
    {
        object GetValue(string keyName, object defaultValue);

        void SetValue(string keyName, object value);

        void SetValue(string keyName, object value, RegistryValueKind valueKind);

        void Close();

        void DeleteValue(string name, bool throwOnMissingValue);

        IRegistryKey CreateOrOpenSubKey(string subkey, bool writable);

        IRegistryKey OpenSubKey(string subkey, bool writable);

        void DeleteSubKey(string subkey);

        string[] GetSubKeyNames();
    }
}
