/*
 * Exposes all attached screens as wrappers, so screen lookups can be replaced.
 */
namespace Spot.Common.Win32;

public interface IAllScreensWrapper
{
    IScreenWrapper[] AllScreens { get; }
}
