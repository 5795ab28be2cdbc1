/*
 * Classifies command-line arguments by exact, case-sensitive comparison: /quiet, /q or silent;
 * /uninstall or /u; /no-onboarding; /all-users; and kiosk, which is only reserved. The first
 * argument matching none of these is taken as the settings file path.
 */
using System;
using System.Linq;

namespace LauncherInstaller
{
	internal class InstallerArguments
	{
		private const string DeprecatedKioskArg = "kiosk";
		private readonly string[] _args;
		private readonly string[] _quietArgs = new[] { "/quiet", "/q", "silent" };
		private readonly string[] _uninstallArgs = { "/uninstall", "/u" };

		public InstallerArguments(string[] args)
		{
			_args = args;
		}

		public bool HasQuietArg => _args.Any(IsSilentArg);

		public bool HasUninstallArg => _args.Any(IsUninstallArg);

		public bool HasNoOnboardingArg => _args.Any(IsNoOnboardingArg);

		public bool HasAllUsersArg => _args.Any(IsAllUsersArg);

		public string GetSettingsFilePath(Func<string> defaultPathProvider)
		{
			// For ["/q", "C:\s.json"] the path is the second entry; with only reserved arguments,
			// or a blank first unreserved one, the provider is called instead.
			var positionalArg = _args.FirstOrDefault(arg => !IsReservedArg(arg));
			return !string.IsNullOrWhiteSpace(positionalArg) ? positionalArg : defaultPathProvider();
		}

		private bool IsReservedArg(string arg)
		{
			return IsSilentArg(arg) || IsUninstallArg(arg) || IsDeprecatedKioskArg(arg) || IsNoOnboardingArg(arg) || IsAllUsersArg(arg);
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
