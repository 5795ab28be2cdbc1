/*
 * Resets every installed copy of an Appx package for all users by running Get-AppxPackage and
 * Reset-AppxPackage through AppxPowerShell, and returns true only when the script exits with 0.
 */
using System;
using Serilog;

namespace SpotWin32Service.Clear
{
    /// <summary>
    /// Resets a packaged app: its data is removed and it starts as newly installed.
    /// </summary>
    public class ClearApp
    {
        private readonly ILogger _log = Log.ForContext<ClearApp>();

        public bool ProcessRequest(string packageName)
        {
            _log.Information("ClearApp({PackageName})", packageName);
            try
            {
                // Quote doubles any single quote in the name so it stays inside the string. If no
                // package matches, the script exits with 1 and the request returns false.
                string commands = $"  $pkgs = @(Get-AppxPackage -AllUsers -Name {AppxPowerShell.Quote(packageName)}){Environment.NewLine}" +
                    "  if ($pkgs.Count -eq 0) { exit 1 }" + Environment.NewLine +
                    "  foreach ($p in $pkgs) { $p | Reset-AppxPackage -ErrorAction Stop }";
                return AppxPowerShell.Run(commands, _log) == 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "ClearApp({PackageName}) failed", packageName);
                return false;
            }
        }
    }
}
