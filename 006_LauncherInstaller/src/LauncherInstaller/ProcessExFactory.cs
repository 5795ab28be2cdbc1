/*
 * Returns a new IProcessEx that wraps a fresh Process on every call.
 */
namespace LauncherInstaller
{
    class ProcessExFactory : IProcessExFactory
    {
        public IProcessEx Create() => new ProcessEx();
    }
}
