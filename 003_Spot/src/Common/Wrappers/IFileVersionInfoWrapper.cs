/*
 * Read-only view of a file's version-resource fields, which OfficeAppsWindows2004Checker uses to
 * identify products.
 */
namespace Spot.Common.Wrappers
{
    public interface IFileVersionInfoWrapper
    {
        string ProductVersion { get; }

        string ProductName { get; }
        
        string OriginalFilename { get; }

        string FileDescription { get; }

        string FileVersion { get; }
    }
}
