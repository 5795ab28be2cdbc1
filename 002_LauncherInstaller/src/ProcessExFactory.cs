/*
 * Returns a new ProcessEx as an IProcessEx on every call.
 */
namespace LauncherInstaller
{
	internal class ProcessExFactory : IProcessExFactory
	{
		public IProcessEx Create()
		{
			return new ProcessEx();
		}
	}
}
