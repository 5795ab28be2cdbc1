/*
 * Creates a new launcher error dialog on every call; CreateDialog is virtual so it can be
 * overridden.
 */
namespace KioskStarter
{
    public class LauncherErrorFactory
    {
        public virtual ILauncherError CreateDialog()
        {
            return new LauncherError();
        }
    }
}
