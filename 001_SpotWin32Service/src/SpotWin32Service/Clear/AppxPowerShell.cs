using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Serilog;

namespace SpotWin32Service.Clear
{
    /// <summary>
    /// Runs an Appx cmdlet script in Windows PowerShell, passed as an encoded command.
    /// </summary>
    internal static class AppxPowerShell
    {
        /// <summary>
        /// Quotes a value for a single-quoted PowerShell string.
        /// </summary>
        public static string Quote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns the script's exit code; its output is logged when it fails.
        /// </summary>
        public static int Run(string script, ILogger log)
        {
            string powerShellPath = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            string encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            using (Process powerShell = Process.Start(new ProcessStartInfo
            {
                FileName = powerShellPath,
                Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encodedScript,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            }))
            {
                string output = powerShell.StandardOutput.ReadToEnd();
                powerShell.WaitForExit();
                if (powerShell.ExitCode != 0)
                {
                    log.Error("PowerShell exited with code {ExitCode}: {Output}", powerShell.ExitCode, output);
                }
                return powerShell.ExitCode;
            }
        }
    }
}
