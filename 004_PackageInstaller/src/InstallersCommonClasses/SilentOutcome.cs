/*
 * Defines outcome codes with fixed integer values and two uninstall routes.
 */
namespace InstallersCommonClasses
{
    public enum SilentOutcome
    {
        Success = 0,
        Failure = 1,
        UnsupportedContext = 2,
        ServiceNotRunning = 3,
    }

    public enum UninstallRoute { PerUser, ElevatedAllUsers }
}
