using System;
using System.IO;
using Spot.Common;
using Serilog;
using System.ServiceProcess;

namespace SpotWin32Service
{
    internal static class Program
    {
        private static void Main()
        {
            // The logger is created before the service starts, so startup failures are logged.
            Log.Logger = Logger.GetLogger(GetFilePath());

            ServiceBase.Run(new ServiceBase[] {new SpotService()});
        }

        static private string GetFilePath()
        {
            // Logs go under ProgramData. The logger adds the date after the trailing dash and starts
            // a new file each day.
            return Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GartaNexTechnologies",
                "Launcher",
                "Logs"),
            "log-launcher-service-.txt");
        }
    }
}
