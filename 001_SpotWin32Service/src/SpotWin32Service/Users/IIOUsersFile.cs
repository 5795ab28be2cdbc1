using System.Collections.Generic;
using SpotWin32Service.Helpers;

namespace SpotWin32Service.Users
{
    /// <summary>
    /// The created users, kept one a line in a file.
    /// </summary>
    public interface IIOUsersFile
    {
        void SaveUserToFile(string UserName, string dataFilePath, IFileStream? fileStream = null);

        List<string> LoadUsersFromFile(string dataFilePath, IFileStream? fileStream = null, IStreamReader? reader = null);

        void RemoveUserFromFile(string UserName, string dataFilePath, IFileStream? fileStream = null, IFileStream? fileStream2 = null, IStreamReader? reader = null);
    }
}
