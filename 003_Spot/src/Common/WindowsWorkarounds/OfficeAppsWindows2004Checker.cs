/*
 * Decides whether an executable is an Office or Outlook app, or separately Word or OneNote,
 * running on Windows 10 build 19041 or later. It also maps paths to and from a copy whose name
 * carries the _dnlauncher suffix. Product identity comes from the file's version resource through
 * IFileVersionInfoGetter, and the OS version comes from ISystemInfo. Both are injected, and the
 * parameterless constructor supplies real implementations. When IsCustomCleanupProfile is true,
 * both predicates return false and GetWorkaroundedFilePath returns its input unchanged. The
 * predicates catch every exception and report false.
 */
using Spot.Common.Wrappers;
using System;
using System.IO;

namespace Spot.Common.WindowsWorkarounds
{
    public class OfficeAppsWindows2004Checker : IOfficeAppsWindows2004Checker
    {
        public const string WindowsBuildNumberRegistryKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public const string WindowsBuildNumberRegistryValueName = "UBR";

        private int? _currentBuildNumber;
        private bool? _isCustomCleanupProfile;

        private readonly ISystemInfo _systemInfo;
        private readonly IFileVersionInfoGetter _fileVersionInfoGetter;

        /// <summary>
        /// GetWorkaroundedFilePath inserts this suffix before the extension, and
        /// GetOriginalFilePath strips it out again.
        /// </summary>
        private const string WorkaroundedFileAppendix = "_dnlauncher";
        private const string OfficeProductName = "Microsoft Office";
        private const string OutlookProductName = "Microsoft Outlook";
        private const string OneNoteProductName = "Microsoft OneNote";
        private const string WordFileDescription = "Microsoft Word";
        private const string WordOriginalFileName = "WinWord.exe";
        private const int Windows2004MajorVersion = 10;
        /// <summary>
        /// Together with the major version, this marks the first build treated as affected.
        /// </summary>
        private const int Windows2004BuildVersion = 19041;

        public int? CurrentBuildNumber { get => _currentBuildNumber; set => _currentBuildNumber = value; }
        /// <summary>
        /// A null value counts as false in GetIsCustomCleanupProfileValue.
        /// </summary>
        public bool? IsCustomCleanupProfile { get => _isCustomCleanupProfile; set => _isCustomCleanupProfile = value; }

        public OfficeAppsWindows2004Checker() : this(new SystemInfo(), new FileVersionInfoGetter())
        {

        }

        public OfficeAppsWindows2004Checker(ISystemInfo systemInfo, IFileVersionInfoGetter fileVersionInfoGetter)
        {
            _systemInfo = systemInfo;
            _fileVersionInfoGetter = fileVersionInfoGetter;
        }

        public bool IsOfficeAppOverWindowsVersionsWithIssue(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || GetIsCustomCleanupProfileValue())
                {
                    return false;
                }

                // Both conditions must hold, and the OS check runs only if the product name
                // matches. If the version lookup returns null, reading ProductName throws, and the
                // catch below turns that into false.
                return IsOfficePath(path: path) && IsWindows2004OrHigher();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsOfficePath(string path)
        {
            IFileVersionInfoWrapper pathInfo = _fileVersionInfoGetter.GetVersionInfo(path);

            // The match ignores case. A null ProductName differs from both names, so the method
            // returns false.
            return CompareIgnoreCase(pathInfo.ProductName, OfficeProductName) || CompareIgnoreCase(pathInfo.ProductName, OutlookProductName);
        }

        private bool IsWindows2004OrHigher()
        {
            OperatingSystem osVersion = _systemInfo.OSVersion;

            // Version.Build is the third component of the version. For example, 10.0.19041 and
            // 10.0.22000 pass, 10.0.18363 fails on the build check, and 6.3.9600 fails on the
            // major check.
            return osVersion.Platform == PlatformID.Win32NT && osVersion.Version.Major == Windows2004MajorVersion && osVersion.Version.Build >= Windows2004BuildVersion
                && !IsEqualOrHigherThanFixVersion();
        }

        private bool IsEqualOrHigherThanFixVersion()
        {
            return false;
        }

        public bool IsWordOrOneNoteOverWindowsVersionsWithIssue(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || GetIsCustomCleanupProfileValue())
                {
                    return false;
                }

                IFileVersionInfoWrapper pathInfo = _fileVersionInfoGetter.GetVersionInfo(path);

                // The file cannot be identified without a version record, so the answer is false
                // rather than an exception.
                if (pathInfo == null)
                {
                    return false;
                }

                return (IsWinWordPath(pathInfo) || IsOneNotePath(pathInfo)) && IsWindows2004OrHigher();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsWinWordPath(IFileVersionInfoWrapper pathInfo)
        {
            // Word needs the Office product name plus either the Word description or the
            // WinWord.exe original file name. OneNote is recognized by product name alone.
            return CompareIgnoreCase(pathInfo.ProductName, OfficeProductName) && (CompareIgnoreCase(pathInfo.FileDescription, WordFileDescription) || CompareIgnoreCase(pathInfo.OriginalFilename, WordOriginalFileName));
        }

        private bool IsOneNotePath(IFileVersionInfoWrapper pathInfo)
        {
            return CompareIgnoreCase(pathInfo.ProductName, OneNoteProductName);
        }

        private bool CompareIgnoreCase(string strA, string strB)
        {
            // This uses an ordinal, case-insensitive comparison. A null compared with a non-null
            // string is unequal, and two nulls are equal.
            return string.Compare(strA, strB, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public string GetWorkaroundedFilePath(string path)
        {
            if (string.IsNullOrEmpty(path) || GetIsCustomCleanupProfileValue())
            {
                return path;
            }

            var dir = Path.GetDirectoryName(path);
            var fileName = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);

            // Example: C:\Tools\app.exe becomes C:\Tools\app_dnlauncher.exe, and a path with no
            // extension just gets the suffix appended.
            return Path.Combine(dir, fileName + WorkaroundedFileAppendix + extension);
        }

        public string GetOriginalFilePath(string path)
        {
            // Removes every occurrence of the suffix anywhere in the string, which undoes
            // GetWorkaroundedFilePath. A null input returns null.
            return path?.Replace(WorkaroundedFileAppendix, string.Empty);
        }

        private bool GetIsCustomCleanupProfileValue()
        {
            if (IsCustomCleanupProfile.HasValue)
            {
                return IsCustomCleanupProfile.Value;
            }

            return false;
        }
    }
}
