/*
 * Factory that returns version-resource details for a file, through IFileVersionInfoWrapper.
 */
namespace Spot.Common.Wrappers
{
    public interface IFileVersionInfoGetter
    {
        IFileVersionInfoWrapper GetVersionInfo(string fileName);
    }
}
