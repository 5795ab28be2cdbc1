namespace InstallersCommonClasses
{
    /// <summary>
    /// The steps an install runs in a context. Abort means none runs, and AbortReason says why.
    /// </summary>
    public class InstallStepPlan
    {
        public bool Abort { get; set; }
        public string AbortReason { get; set; }
        public bool RunServiceInstall { get; set; }
        public bool RunMachineWideInstall { get; set; }
        public bool RunPerUserPackageInstall { get; set; }
        public bool RunProvisionAfterPerUserInstall { get; set; }
        public bool RunAppLaunch { get; set; }

        /// <summary>
        /// A service that registered but never ran fails the install (exit code 3) instead of
        /// only warning.
        /// </summary>
        public bool ServiceNotRunningIsFatal { get; set; }
    }

    /// <summary>
    /// What an install or uninstall does in each context. The machine context (SYSTEM) has no user
    /// session: it can't show the installer or install and start the app for a user, so it
    /// installs machine-wide and removes for all users.
    /// </summary>
    public static class SilentInstallDecision
    {
        public static InstallStepPlan Plan(InstallContextKind context, bool silent, bool allUsers)
        {
            bool machine = context == InstallContextKind.Machine;
            if (machine && !silent)
            {
                return new InstallStepPlan
                {
                    Abort = true,
                    AbortReason = "[machine context] The installer runs without a user session and can only install silently (/quiet).",
                };
            }

            return new InstallStepPlan
            {
                RunServiceInstall = true,
                RunMachineWideInstall = machine,
                RunPerUserPackageInstall = !machine,
                RunProvisionAfterPerUserInstall = !machine && allUsers,
                RunAppLaunch = !machine,
                // A silent caller has only the exit code to learn that the service never ran.
                ServiceNotRunningIsFatal = silent,
            };
        }

        public static int ExitCodeFor(SilentOutcome outcome)
        {
            return (int)outcome;
        }

        public static UninstallRoute RouteUninstall(InstallContextKind context, bool installedForAllUsers)
        {
            return installedForAllUsers || context == InstallContextKind.Machine ? UninstallRoute.ElevatedAllUsers : UninstallRoute.PerUser;
        }
    }
}
