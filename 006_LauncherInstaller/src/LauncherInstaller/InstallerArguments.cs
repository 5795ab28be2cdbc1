/*
 * Classifies raw command-line arguments by exact, case-sensitive match against fixed switch lists,
 * and takes the settings file path from the first argument that is not a switch.
 */
using System.Linq;

namespace LauncherInstaller
{
    internal class InstallerArguments
    {
        /// <summary>
        /// Still counted as reserved, so "kiosk" is never taken as a settings path, even though no
        /// flag reports it.
        /// </summary>
        private const string DeprecatedKioskArg = "kiosk";

        /// <summary>
        /// "silent" has no slash, and variants such as "/Q" or "/quiet " do not match.
        /// </summary>
        private readonly string[] _quietArgs = { "/quiet", "/q", "silent" };
        private readonly string[] _uninstallArgs = { "/uninstall", "/u" };
        private readonly string[] _args;

        public InstallerArguments(string[] args)
        {
            _args = args;
        }

        public bool HasQuietArg => _args.Any(IsSilentArg);

        public bool HasUninstallArg => _args.Any(IsUninstallArg);

        public bool HasNoOnboardingArg => _args.Any(IsNoOnboardingArg);

        public bool HasAllUsersArg => _args.Any(IsAllUsersArg);

        public string GetSettingsFilePath(System.Func<string> defaultPathProvider)
        {
            // For "/q C:\s.json" this returns "C:\s.json". Only the first non-switch argument is
            // examined, so a blank one falls to the default even if a later path follows.
            string filePath = _args.FirstOrDefault(arg => !IsReservedArg(arg));

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                return filePath;
            }

            return defaultPathProvider();
        }

        private bool IsReservedArg(string arg)
        {
            return IsSilentArg(arg) ||
                   IsUninstallArg(arg) ||
                   IsDeprecatedKioskArg(arg) ||
                   IsNoOnboardingArg(arg) ||
                   IsAllUsersArg(arg);
        }

        private bool IsSilentArg(string arg)
        {
            return _quietArgs.Any(quietArg => arg.Equals(quietArg));
        }

        private bool IsUninstallArg(string arg)
        {
            return _uninstallArgs.Any(uninstallArg => arg.Equals(uninstallArg));
        }

        private bool IsDeprecatedKioskArg(string arg)
        {
            return arg.Equals(DeprecatedKioskArg);
        }

        private bool IsNoOnboardingArg(string arg)
        {
            return arg.Equals("/no-onboarding");
        }

        private bool IsAllUsersArg(string arg)
        {
            return arg.Equals("/all-users");
        }
    }
}
