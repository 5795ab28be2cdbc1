/*
 * Holds the fixed command words and slash-prefixed switches the installers pass around as text.
 * The entries starting with "/" are switch flags, while the rest are bare command names.
 */
namespace InstallersCommonClasses
{
    static class Commands
    {
        public const string Install = "install";
        public const string Uninstall = "uninstall";
        public const string ComparePacakageInstalled = "comparePacakageInstalled";
        public const string LaunchApp = "launchApp";
        public const string RestoredSideloadMode = "restoredSideloadMode";
        public const string NoOnboardingArg = "/no-onboarding";
        public const string AllUsersArg = "/all-users";
        public const string Provision = "provision";
        public const string Deprovision = "deprovision";
        public const string Extract = "extract";
    }
}
