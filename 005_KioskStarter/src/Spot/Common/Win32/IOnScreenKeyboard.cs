/*
 * Starts the on-screen keyboard or a floating one, and signals when the floating one closes.
 */
namespace Spot.Common.Win32;

public interface IOnScreenKeyboard
{
    event EventHandler FloatingOskClosed;
    void StartOSK();
    void StartFloatingOSK();
    void FinishFloatingOSK();
}
