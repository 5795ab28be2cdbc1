/*
 * Runs a ThreadStart delegate through the application's dispatcher; Starter shows its error popup
 * this way.
 */
using System.Windows.Threading;

namespace KioskStarter;

public interface IKioskStarterApp
{
    void DispatcherInvoke(ThreadStart method);
}
