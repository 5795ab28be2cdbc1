/*
 * Writes or removes a fixed set of four device licensing values under one subkey of the local
 * machine hive, and refuses any other value name. Three of the names hold strings, while the
 * onboarding flag holds a DWORD parsed from the payload. An empty or null payload deletes the
 * value instead. The key is reached through the injected factory, and every failure is logged and
 * reported as false rather than thrown.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;

namespace SpotWin32Service.Registry
{
    public class DeviceLicenseRegistry : IDeviceLicenseRegistry
    {
        private readonly ILogger _log = Log.ForContext<DeviceLicenseRegistry>();
        private readonly IRegistryKeyFactory _registryFactory;

        public const string DeviceLicenseValueName = "DeviceLicense";
        public const string DeviceSpotValueName = "DeviceSpot";
        public const string DevicePinValueName = "DevicePin";
        public const string DeviceOnboardingCompletedValueName = "DeviceOnboardingCompleted";

        private const string LauncherSubKey = @"SOFTWARE\GartaNexTechnologies\Launcher";

        /// <summary>
        /// These names are written as REG_SZ. Together with DeviceOnboardingCompletedValueName they
        /// make up the whole allow-list, which is matched ordinally, so "devicelicense" is
        /// rejected.
        /// </summary>
        private static readonly HashSet<string> StringValues =
            new HashSet<string>(StringComparer.Ordinal)
            {
                DeviceLicenseValueName,
                DeviceSpotValueName,
                DevicePinValueName,
            };

        public DeviceLicenseRegistry() : this(new RegistryKeyFactory()) { }

        public DeviceLicenseRegistry(IRegistryKeyFactory registryFactory)
        {
            _registryFactory = registryFactory;
        }

        public bool SetOrDeleteValue(string valueName, string payload)
        {
            var isDword = string.Equals(valueName, DeviceOnboardingCompletedValueName, StringComparison.Ordinal);
            if (!isDword && !StringValues.Contains(valueName))
            {
                _log.Warning("Rejected non-whitelisted device licensing value name {ValueName}", valueName);
                return false;
            }

            IRegistryKey? launcherKey = null;
            try
            {
                // CreateOrOpenSubKey creates the subkey when it is absent, so even a delete can
                // leave an empty subkey behind.
                launcherKey = _registryFactory.GetHKLocalMachine().CreateOrOpenSubKey(LauncherSubKey, true);
                if (string.IsNullOrEmpty(payload))
                {
                    // Passing false makes deleting an absent value a no-op that still returns
                    // true.
                    launcherKey.DeleteValue(valueName, false);
                    _log.Information("Deleted device licensing value {ValueName}", valueName);
                    return true;
                }

                if (isDword)
                {
                    // Convert.ToInt32 turns "1" into 1. A non-numeric payload such as "yes" throws
                    // FormatException, which the catch turns into false.
                    launcherKey.SetValue(valueName, Convert.ToInt32(payload), RegistryValueKind.DWord);
                }
                else
                {
                    launcherKey.SetValue(valueName, payload, RegistryValueKind.String);
                }

                _log.Information("Wrote device licensing value {ValueName}", valueName);
                return true;
            }
            catch (Exception e)
            {
                _log.Error("Failed to write device licensing value {ValueName}: {Message}", valueName, e.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including the early return after a delete.
                launcherKey?.Close();
            }
        }
    }
}
