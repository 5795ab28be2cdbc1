/*
 * Dispatches the first argument to one of the installer functions and returns that function's
 * integer as the process exit code. Main blocks on the async dispatcher and turns any exception
 * into a logged message and stack trace with exit code 1.
 */
using InstallersCommonClasses;
using PackageInstaller.Functions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PackageInstaller
{
    /// <summary>
    /// Runs one verb of Commands, as the installers pass them, and returns its result as the exit
    /// code.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Created once and shared with the other classes, which write through Program.Log.
        /// </summary>
        public static Logs Log { get; } = new Logs("PackageInstaller");

        internal static int Main(string[] args)
        {
            try
            {
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so the real message is logged.
                return Run(args).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.WriteLog($"PackageInstaller failed, error message: {e.Message}", error: true);
                Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                return 1;
            }
        }

        private static async Task<int> Run(string[] args)
        {
            string verb = args.FirstOrDefault();
            // Positional arguments are those after the verb with the two flags removed wherever
            // they occur: for [verb, NoOnboardingArg, "x"], Argument(0) is "x". Except also drops
            // repeated values, and an index past the end gives null.
            string Argument(int index) => args.Skip(1).Except(new[] { Commands.NoOnboardingArg, Commands.AllUsersArg }).ElementAtOrDefault(index);
            Log.WriteLog($"PackageInstaller {string.Join(" ", args)}");

            switch (verb)
            {
                case Commands.Install:
                    return await new Install().InstallPackage(Argument(0), args.Contains(Commands.NoOnboardingArg));
                case Commands.Uninstall:
                    return await new Uninstall().UninstallPackage();
                case Commands.LaunchApp:
                    // Convert.ToBoolean(null) gives false; text other than true or false throws,
                    // and Main returns 1.
                    return new Install().LaunchApp(Convert.ToBoolean(Argument(0)), Argument(1));
                case Commands.InstallMachine:
                    return await new InstallMachine().InstallForMachine(Argument(0), Argument(1));
                case Commands.Provision:
                    return await new Provision().ProvisionForAllUsers();
                case Commands.Deprovision:
                    return await new Uninstall().DeprovisionPackage();
                case Commands.Extract:
                    return new ExtractPackage().Extract(Argument(0));
                case Commands.ComparePacakageInstalled:
                    return new ComparePackageInstalled().Compare(Argument(0));
                // Also reached with no arguments, where the verb is null.
                default:
                    Log.WriteLog($"Unknown command '{verb}'. Commands: {Commands.Install}, {Commands.Uninstall}, {Commands.LaunchApp}, {Commands.InstallMachine}, {Commands.Provision}, {Commands.Deprovision}, {Commands.Extract}, {Commands.ComparePacakageInstalled}", error: true);
                    return 1;
            }
        }
    }
}
