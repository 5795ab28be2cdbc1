/*
 * Declares the full startup sequence and a separate entry point that starts only the Launcher.
 */
using System.Threading.Tasks;

namespace KioskStarter;

public interface IStarter
{
    Task Start();
    Task StartLauncher();
}
