/*
 * Process subclass that implements IProcessEx through explicit members forwarding to the inherited
 * ones; the DesignerCategory attribute keeps the Visual Studio designer from opening it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace LauncherInstaller
{
	[DesignerCategory("Code")]
	internal class ProcessEx : Process, IProcessEx
	{
		ProcessStartInfo IProcessEx.StartInfo { get => StartInfo; set => StartInfo = value; }

		StreamReader IProcessEx.StandardOutput => StandardOutput;

		int IProcessEx.ExitCode => ExitCode;

		bool IProcessEx.Start()
		{
			return Start();
		}

		void IProcessEx.WaitForExit()
		{
			WaitForExit();
		}
	}
}
