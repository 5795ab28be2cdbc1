/*
 * Holds the subcommand names and slash-prefixed argument switches as string constants, so code
 * that compares or reports them, such as the machine-wide install's usage message, shares one
 * spelling.
 */
namespace InstallersCommonClasses
{
    internal static class Commands
    {
        public const string Install = "install";
        public const string Uninstall = "uninstall";
        public const string ComparePacakageInstalled = "comparePacakageInstalled";
        public const string LaunchApp = "launchApp";
        public const string RestoredSideloadMode = "restoredSideloadMode";
        public const string NoOnboardingArg = "/no-onboarding";
        public const string AllUsersArg = "/all-users";
        public const string Provision = "provision";
        public const string InstallMachine = "install-machine";
        public const string Deprovision = "deprovision";
        public const string Extract = "extract";
    }
}
