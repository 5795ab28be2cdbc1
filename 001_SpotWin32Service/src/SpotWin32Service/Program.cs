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
            // Logs go under ProgramData. The trailing dash in the file name suggests the logger
            // adds a rolling date suffix.
            return Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GartaNexTechnologies",
                "Launcher",
                "Logs"),
            "log-launcher-service-.txt");
        }
    }
}
