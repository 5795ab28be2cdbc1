using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Spot.Common.Win32
{
    /// <summary>
    /// Runs a command line through cmd.exe and waits for it.
    /// </summary>
    public class ProcessRunCommand : IProcessRunCommand
    {
        /// <summary>
        /// customEncoding reads the output in the console's OEM code page.
        /// </summary>
        public string WriteLine(string cmd, bool customEncoding = false)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c " + cmd)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (customEncoding)
            {
                startInfo.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }

            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
