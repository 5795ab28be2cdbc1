/*
 * Thin wrappers over System.IO directory calls behind interfaces. DirectoryAdapter's delete goes
 * through Utils.InsistentVoidAction, so it is retried on IOException or
 * UnauthorizedAccessException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Spot.Common;

namespace SpotWin32Service.Helpers
{
    public interface IDirectory
    {
        bool Exists(string path);

        string[] GetDirectories(string path);

        /// <summary>
        /// Deletes, trying again while the folder is in use or locked.
        /// </summary>
        Task InsistentDelete(string path, bool recursive, int numberOfRetries, int delayOnRetry);
    }

    public class DirectoryAdapter : IDirectory
    {
        private readonly IUtils _utils = new Utils();

        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public Task InsistentDelete(string path, bool recursive, int numberOfRetries, int delayOnRetry)
        {
            // numberOfRetries counts all tries, the first included. With 3 and 500, Delete runs at
            // most three times with 500 ms pauses between tries. The third failure, or any
            // exception of another type, is thrown from the returned task.
            return _utils.InsistentVoidAction(() => Directory.Delete(path, recursive), numberOfRetries, delayOnRetry,
                typeof(IOException), typeof(UnauthorizedAccessException));
        }
    }

    public interface IDirectoryInfo
    {
        string GetName();
    }

    public class DirectoryInfoAdapter : IDirectoryInfo
    {
        private readonly DirectoryInfo _directoryInfo;

        public DirectoryInfoAdapter(string path)
        {
            // GetName returns the last segment of the path, whether or not the folder exists.
            _directoryInfo = new DirectoryInfo(path);
        }

        public string GetName()
        {
            return _directoryInfo.Name;
        }
    }
}
