using System.IO;

namespace Spot.Common.Win32
{
    /// <summary>
    /// Folder operations, replaceable in tests.
    /// </summary>
    public interface ISystemDirectory
    {
        DirectoryInfo[] GetDirectories(string path);

        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);

        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);

        void Delete(string path, bool recursive);
    }
}
