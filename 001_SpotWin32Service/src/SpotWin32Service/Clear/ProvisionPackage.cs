/*
 * Provisions an Appx package file for all users with Add-AppxProvisionedPackage, run on a pool
 * thread through AppxPowerShell. It then writes the given version as a string under the launcher
 * key in HKLM. The registry write happens only after a 0 exit code, so a failed provision leaves
 * the recorded version unchanged. Every failure, including a missing file or a registry error, is
 * logged and returns false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;
using SpotWin32Service.Registry;

namespace SpotWin32Service.Clear
{
    /// <summary>
    /// Provisions an Appx package for every user of the machine and records its version as
    /// ProvisionedVersion, where KioskStarter and the installers read it.
    /// </summary>
    public class ProvisionPackage
    {
        private const string LauncherSubKey = @"SOFTWARE\GartaNexTechnologies\Launcher";
        private const string ProvisionedVersionValueName = "ProvisionedVersion";

        private readonly ILogger _log;
        private readonly IRegistryKeyFactory _registryFactory;

        /// <summary>
        /// The default constructor uses the real registry; the other takes any IRegistryKeyFactory,
        /// such as a fake.
        /// </summary>
        public ProvisionPackage(ILogger log) : this(log, new RegistryKeyFactory())
        {
        }

        public ProvisionPackage(ILogger log, IRegistryKeyFactory registryFactory)
        {
            _log = log;
            _registryFactory = registryFactory;
        }

        public async Task<bool> ProvisionForAllUsers(string packagePath, string version)
        {
            if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath))
            {
                _log.Error("Cannot provision, package not found: {PackagePath}", packagePath);
                return false;
            }

            try
            {
                string commands = $"  Add-AppxProvisionedPackage -Online -PackagePath {AppxPowerShell.Quote(packagePath)} -SkipLicense -ErrorAction Stop | Out-Null";
                // Task.Run keeps the blocking wait for the PowerShell process off the caller's
                // thread.
                if (await Task.Run(() => AppxPowerShell.Run(commands, _log)) != 0)
                {
                    return false;
                }

                // With a null or empty version the package is still provisioned and true is
                // returned, but no version is recorded.
                if (!string.IsNullOrEmpty(version))
                {
                    IRegistryKey launcherKey = _registryFactory.GetHKLocalMachine().CreateOrOpenSubKey(LauncherSubKey, true);
                    try
                    {
                        launcherKey.SetValue(ProvisionedVersionValueName, version, RegistryValueKind.String);
                    }
                    finally
                    {
                        launcherKey.Close();
                    }
                }

                _log.Information("Provisioned {PackagePath} version {Version} for all users", packagePath, version);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Provisioning {PackagePath} failed", packagePath);
                return false;
            }
        }
    }
}
