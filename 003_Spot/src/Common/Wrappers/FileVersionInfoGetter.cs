/*
 * Reads a file's version resource and returns it behind IFileVersionInfoWrapper, whose properties
 * read straight through to the FileVersionInfo fields.
 */
using System.Diagnostics;

namespace Spot.Common.Wrappers
{
    /// <summary>
    /// Reads a file's version resource through FileVersionInfo.
    /// </summary>
    public class FileVersionInfoGetter : IFileVersionInfoGetter
    {
        public IFileVersionInfoWrapper GetVersionInfo(string fileName)
        {
            // FileVersionInfo.GetVersionInfo throws FileNotFoundException for a missing file; a
            // file with no version resource still returns an object whose fields are null.
            return new FileVersionInfoWrapper(FileVersionInfo.GetVersionInfo(fileName));
        }
    }

    /// <summary>
    /// The FileVersionInfo fields the Office checker reads.
    /// </summary>
    public class FileVersionInfoWrapper : IFileVersionInfoWrapper
    {
        /// <summary>
        /// Every property below reads from this object on each access.
        /// </summary>
        private readonly FileVersionInfo _info;

        public FileVersionInfoWrapper(FileVersionInfo info)
        {
            _info = info;
        }

        public string ProductVersion => _info.ProductVersion;
        public string ProductName => _info.ProductName;
        public string OriginalFilename => _info.OriginalFilename;
        public string FileDescription => _info.FileDescription;
        public string FileVersion => _info.FileVersion;
    }
}
