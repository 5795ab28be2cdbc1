/*
 * Deletes a fixed set of device-licensing values from one local-machine registry key through an
 * injected registry abstraction, trying every value and then reporting all failures together.
 */
using System;
using System.Collections.Generic;

namespace InstallersCommonClasses
{
    /// <summary>
    /// Removes the device-licensing values (DeviceLicense, DeviceSpot, DevicePin, DeviceOnboardingCompleted) under
    /// HKLM\SOFTWARE\GartaNexTechnologies\Launcher during the admin-side deletion pass.
    /// </summary>
    public class DeviceLicenseRegistryCleanup
    {
        private const string LauncherFullSubKey = "SOFTWARE\\GartaNexTechnologies\\Launcher";

        public static readonly string[] DeviceValueNames = { "DeviceLicense", "DeviceSpot", "DevicePin", "DeviceOnboardingCompleted" };

        private readonly ISystemRegistry _systemRegistry;

        public DeviceLicenseRegistryCleanup(ISystemRegistry systemRegistry)
        {
            _systemRegistry = systemRegistry;
        }

        public void DeleteDeviceLicensingValues()
        {
            ISystemRegistryKey? key = _systemRegistry.OpenLocalMachineSubKey(LauncherFullSubKey, writable: true);
            // When the open call yields null, nothing is deleted and no exception is raised.
            if (key == null)
            {
                return;
            }

            // Failures are collected rather than thrown at once, so one undeletable value does not
            // stop the rest.
            var failures = new List<Exception>();
            foreach (string valueName in DeviceValueNames)
            {
                try
                {
                    key.DeleteValue(valueName);
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                }
            }

            if (failures.Count > 0)
            {
                // For example, if only DevicePin fails, the other three are still deleted and this
                // exception wraps that single failure.
                throw new AggregateException("One or more device-licensing values could not be deleted", failures);
            }
        }
    }
}
