using InstallersCommonClasses;
using System;

namespace PackageInstaller.Functions
{
    /// <summary>
    /// Compares a package version with the one installed for the user, as an exit code: zero or
    /// less when the installed package is the same version or newer, positive when it is older or
    /// not installed.
    /// </summary>
    internal class ComparePackageInstalled
    {
        public int Compare(string version)
        {
            if (!Version.TryParse(version, out Version ours))
            {
                Program.Log.WriteLog($"{Commands.ComparePacakageInstalled} needs a package version, got '{version}'", error: true);
                return 1;
            }

            AppPackage installed = PackageUtils.GetAppPackage(Program.Log);
            Program.Log.WriteLog($"Package version {ours}, installed {installed?.Version.ToString() ?? "none"}");
            return installed == null ? 1 : ours.CompareTo(installed.Version);
        }
    }
}
