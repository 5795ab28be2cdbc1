/*
 * Wraps a single process-wide IFileLogger, so every Logs instance writes to the same log file.
 */
using System;

namespace InstallersCommonClasses
{
    internal class Logs
    {
        private static IFileLogger _logger;
        private const string AppNameLog = "GartanexLauncherInstaller";

        /// <summary>
        /// Only the first constructor call creates the file logger; suffixes passed later are
        /// ignored.
        /// </summary>
        public Logs(string logNameSuffix)
        {
            if (_logger == null)
            {
                _logger = new FileLogger(AppNameLog + "_" + logNameSuffix);
            }
        }

        /// <summary>
        /// Replaces the shared logger for every existing and future instance.
        /// </summary>
        public Logs(IFileLogger logger)
        {
            _logger = logger;
        }

        public void WriteLog(string message, bool error = false)
        {
            // Adds a newline because FileLogger writes the message bytes exactly as given.
            _logger.WriteLog(message + Environment.NewLine, error);
        }
    }
}
