using System.IO;

namespace Spot.Common.Win32
{
    public class SystemDirectory : ISystemDirectory
    {
        public DirectoryInfo[] GetDirectories(string path)
        {
            return new DirectoryInfo(path).GetDirectories();
        }

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetDirectories(path, searchPattern, searchOption);
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }
}
