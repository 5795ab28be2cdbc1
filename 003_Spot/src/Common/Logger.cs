using Serilog;

namespace Spot.Common
{
    /// <summary>
    /// Builds the programs' file logger; the file sink adds the date before the extension and
    /// starts a new file each day.
    /// </summary>
    public static class Logger
    {
        public static ILogger GetLogger(string filePath)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(filePath, rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }
    }
}
