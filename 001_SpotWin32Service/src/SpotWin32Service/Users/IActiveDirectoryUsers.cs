/*
 * Adds and removes local accounts and group memberships through the IDirectoryEntry wrappers over
 * ADSI; AddUser may return null.
 */
using SpotWin32Service.Helpers;

namespace SpotWin32Service.Users
{
    /// <summary>
    /// Local accounts through ADSI.
    /// </summary>
    public interface IActiveDirectoryUsers
    {
        IDirectoryEntry? AddUser(string username, string password);

        void RemoveUser(string username);

        void AddUserToGroup(string username, IDirectoryEntry entry);
    }
}
