/*
 * Contract for spotting Office, Word or OneNote executables on affected Windows builds, and for
 * mapping their paths to and from a renamed copy.
 */
namespace Spot.Common.WindowsWorkarounds
{
    public interface IOfficeAppsWindows2004Checker
    {
        int? CurrentBuildNumber { get; set; }

        bool? IsCustomCleanupProfile { get; set; }

        string GetOriginalFilePath(string path);

        string GetWorkaroundedFilePath(string path);

        bool IsOfficeAppOverWindowsVersionsWithIssue(string path);

        bool IsWordOrOneNoteOverWindowsVersionsWithIssue(string path);
    }
}
