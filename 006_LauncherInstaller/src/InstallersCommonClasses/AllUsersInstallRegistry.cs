/*
 * Reads and writes the launcher's machine-wide install markers under one HKLM\SOFTWARE subkey: an
 * InstallForAllUsers DWORD flag and a ProvisionedVersion string. Access goes through the
 * injectable ISystemRegistry. The setters open SOFTWARE writable and reach the launcher subkey
 * through CreateSubkey. The reader opens the full path read-only and treats any failure as not
 * installed.
 */
using Microsoft.Win32;
using System;

namespace InstallersCommonClasses
{
    public class AllUsersInstallRegistry
    {
        private const string LocalMachineSoftwareSubKey = "SOFTWARE";
        private const string LauncherRelativeSubKey = "GartaNexTechnologies\\Launcher";
        /// <summary>
        /// The full path, SOFTWARE plus the relative key, is used only for read-only access.
        /// </summary>
        private const string LauncherFullSubKey = $"{LocalMachineSoftwareSubKey}\\{LauncherRelativeSubKey}";

        public const string InstallForAllUsersValueName = "InstallForAllUsers";
        public const string ProvisionedVersionValueName = "ProvisionedVersion";

        private readonly ISystemRegistry _systemRegistry;

        public AllUsersInstallRegistry(ISystemRegistry systemRegistry)
        {
            _systemRegistry = systemRegistry;
        }

        public void SetInstalledForAllUsers(bool installedForAllUsers)
        {
            ISystemRegistryKey localMachineSoftware = _systemRegistry.OpenLocalMachineSubKey(LocalMachineSoftwareSubKey, writable: true);
            ISystemRegistryKey key = localMachineSoftware.CreateSubkey(LauncherRelativeSubKey);
            // Stored as DWORD 1 or 0, and IsInstalledForAllUsers treats only 1 as true.
            key.SetValue(InstallForAllUsersValueName, installedForAllUsers ? 1 : 0, RegistryValueKind.DWord);
        }

        public void SetProvisionedVersion(string version)
        {
            ISystemRegistryKey localMachineSoftware = _systemRegistry.OpenLocalMachineSubKey(LocalMachineSoftwareSubKey, writable: true);
            ISystemRegistryKey key = localMachineSoftware.CreateSubkey(LauncherRelativeSubKey);
            key.SetValue(ProvisionedVersionValueName, version, RegistryValueKind.String);
        }

        public void ClearProvisionedVersion()
        {
            ISystemRegistryKey localMachineSoftware = _systemRegistry.OpenLocalMachineSubKey(LocalMachineSoftwareSubKey, writable: true);
            ISystemRegistryKey key = localMachineSoftware.CreateSubkey(LauncherRelativeSubKey);
            key.DeleteValue(ProvisionedVersionValueName);
        }

        public bool IsInstalledForAllUsers()
        {
            try
            {
                ISystemRegistryKey? key = _systemRegistry.OpenLocalMachineSubKey(LauncherFullSubKey, writable: false);
                object? value = key?.GetValue(InstallForAllUsersValueName);
                // A missing key or value gives false, and so does any value other than 1, such as
                // 0 or 2. A value that Convert cannot turn into an int throws and is caught below.
                return value != null && Convert.ToInt32(value) == 1;
            }
            catch (Exception)
            {
                // Any registry error reads as not installed for all users.
                return false;
            }
        }
    }
}
