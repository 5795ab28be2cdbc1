/*
 * Narrow view of a process that can be started, awaited and read.
 */
using System.Diagnostics;
using System.IO;

namespace LauncherInstaller
{
	internal interface IProcessEx
	{
		ProcessStartInfo StartInfo { set; get; }
		StreamReader StandardOutput { get; }
		int ExitCode { get; }

		bool Start();
		void WaitForExit();
	}
}
