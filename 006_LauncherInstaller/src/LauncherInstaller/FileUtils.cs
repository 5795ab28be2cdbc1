using System.IO;
using System.Reflection;

namespace LauncherInstaller
{
    internal static class FileUtils
    {
        /// <summary>
        /// Copies the running installer to the destination file, replacing it.
        /// </summary>
        public static void CopyInstaller(string destination)
        {
            File.Copy(Assembly.GetExecutingAssembly().Location, destination, true);
        }
    }
}
