/*
 * Writes installer errors to a timestamped text file in the installer temp folder and raises
 * LogMessageEvHandler for every message. Non-error messages reach only the event subscribers.
 * Every write failure is swallowed, so logging cannot interrupt an install.
 */
using System;
using System.IO;
using System.Text;

namespace InstallersCommonClasses
{
    internal class FileLogger : IDisposable, IFileLogger
    {
        private readonly FileStream LogFile;
        private bool disposed = false;

        public event EventHandler<string>? LogMessageEvHandler;

        public FileLogger(string appNameLog)
        {
            LogFile = FileSystemPermissions.CreateFile(GetLogFullPath(appNameLog));
        }

        /// <summary>
        /// Names the file &lt;app&gt;_&lt;timestamp&gt;.txt. If that name exists, it recurses with
        /// a counter, giving app_1_&lt;timestamp&gt;.txt, then app_2_&lt;timestamp&gt;.txt, until a
        /// free name is found. The timestamp resolves to seconds, so two loggers created in the
        /// same second need the counter.
        /// </summary>
        private string GetLogFullPath(string appNameLog, int iteration = 0)
        {
            string tmpFolderPath = InstallerPaths.GetInstallerTempPath();
            string logPrefix = iteration == 0 ? appNameLog : $"{appNameLog}_{iteration}";
            string logPath = tmpFolderPath + "\\" + logPrefix + "_" + DateTime.Now.ToString("ddMMyyhhmmss") + ".txt";
            if (File.Exists(logPath))
            {
                iteration++;
                return GetLogFullPath(appNameLog, iteration);
            }
            return logPath;
        }

        public void WriteLog(string message, bool error)
        {
            try
            {
                LogMessageEvHandler?.Invoke(this, message);

                if (!error)
                {
                    return;
                }

                // Passing true to UTF8Encoding affects only GetPreamble; GetBytes adds no
                // byte-order mark, so each message is written as plain UTF-8.
                var encoding = new UTF8Encoding(true);
                byte[] bytes = encoding.GetBytes(message);
                LogFile.Write(bytes, 0, bytes.Length);
                // Nothing disposes the shared logger before the process exits, so each error goes
                // to disk at once.
                LogFile.Flush();
            }
            catch (System.Exception)
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes a second Dispose do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose managed resources
                LogFile.Close();
                // Drops the subscribers, so the disposed logger keeps no references to them.
                LogMessageEvHandler = null;
            }

            disposed = true;
        }
    }
}
