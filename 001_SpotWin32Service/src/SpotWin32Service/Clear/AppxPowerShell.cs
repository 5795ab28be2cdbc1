using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Serilog;

namespace SpotWin32Service.Clear
{
    /// <summary>
    /// Runs Appx cmdlets in Windows PowerShell, passed as an encoded command.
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
        /// Runs the commands, which may exit early with their own code; an error they throw exits
        /// with 1. Returns the exit code, and logs the output when it is not 0.
        /// </summary>
        public static int Run(string commands, ILogger log)
        {
            string script = "try {" + Environment.NewLine + commands + Environment.NewLine +
                "} catch { Write-Output $_; exit 1 }" + Environment.NewLine +
                "exit 0";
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
