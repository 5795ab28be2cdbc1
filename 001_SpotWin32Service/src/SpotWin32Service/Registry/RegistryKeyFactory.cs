/*
 * Hands out IRegistryKey adapters over the root registry keys, so code that takes
 * IRegistryKeyFactory can be given fakes. Each call builds a fresh adapter, and OpenBaseKey also
 * lets the caller choose the 32- or 64-bit registry view.
 */
using System.Security.AccessControl;
using Microsoft.Win32;

namespace SpotWin32Service.Registry
{
    public class RegistryKeyFactory : IRegistryKeyFactory
    {
        public IRegistryKey GetHKLocalMachine()
        {
            return new RegistryKeyAdapter(Microsoft.Win32.Registry.LocalMachine);
        }

        public IRegistryKey GetHKCurrentUser()
        {
            return new RegistryKeyAdapter(Microsoft.Win32.Registry.CurrentUser);
        }

        public IRegistryKey GetHKUsers()
        {
            return new RegistryKeyAdapter(Microsoft.Win32.Registry.Users);
        }

        public IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            return new RegistryKeyAdapter(Microsoft.Win32.RegistryKey.OpenBaseKey(hKey, view));
        }
    }
}
