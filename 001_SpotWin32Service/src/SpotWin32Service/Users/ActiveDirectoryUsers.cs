/*
 * Creates, removes and groups Windows accounts on the local machine through a directory-entry
 * wrapper bound to the computer's account container. AddUser makes a user entry, sets its password
 * and description, and saves it. The entry it returns is what AddUserToGroup later puts into the
 * built-in Guests group. RemoveUser finds an account by name and deletes it. Failures in adding a
 * user or joining the group are only logged, while a failed removal is also thrown to the caller.
 */
using Serilog;
using SpotWin32Service.Helpers;
using System;
using System.Security.Principal;

namespace SpotWin32Service.Users
{
    public class ActiveDirectoryUsers : IActiveDirectoryUsers
    {
        private static readonly ILogger _log = Log.ForContext<ActiveDirectoryUsers>();
        private IDirectoryEntry _activeDirectory;

        /// <summary>
        /// The WinNT provider path names the local computer, so accounts are made on this machine;
        /// the other constructor lets a different IDirectoryEntry be given instead.
        /// </summary>
        public ActiveDirectoryUsers() : this(new DirectoryEntryAdapter($"WinNT://{Environment.MachineName},computer"))
        {
        }

        public ActiveDirectoryUsers(IDirectoryEntry activeDirectory)
        {
            _activeDirectory = activeDirectory;
        }

        public IDirectoryEntry? AddUser(string username, string password)
        {
            try
            {
                // If any step here fails, the error is logged and null is returned, so a caller
                // must check for null before passing the entry to AddUserToGroup.
                IDirectoryEntry user = _activeDirectory.GetChildren().Add(username, "user");
                user.Invoke("SetPassword", password);
                user.Invoke("Put", "Description", "Temp user for Launcher");
                user.CommitChanges();
                return user;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "CreateUser() exception->{message}", ex.Message);
                return null;
            }
        }

        public void RemoveUser(string username)
        {
            try
            {
                IDirectoryEntries directoryEntry = _activeDirectory.GetChildren();
                IDirectoryEntry newEntry = directoryEntry.Find(username, "user");
                directoryEntry.Remove(newEntry);
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
                // Thrown on, so the caller keeps tracking an account that is still there.
                throw;
            }
        }

        public void AddUserToGroup(string username, IDirectoryEntry entry)
        {
            try
            {
                // Get Guest group name in local language.
                string? guestGroupName = new SecurityIdentifier(WellKnownSidType.BuiltinGuestsSid, null)
                                .Translate(typeof(NTAccount)).Value
                                .Split('\\')[1];

                IDirectoryEntry? group = _activeDirectory.GetChildren().Find(guestGroupName, "group");
                // When no group comes back, nothing is added and nothing is logged.
                if (group != null)
                {
                    // The group's Add takes the user's directory path, so entry should be the
                    // saved entry that AddUser returned.
                    group.Invoke("Add", entry.GetPath().ToString());
                    _log.Debug("User {UserName} added to group {guestGroupName}", username, guestGroupName);
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed, so an account can exist without being in the group.
                _log.Error(ex, "CreateUser() Add to group, exception->{message}", ex.Message);
            }
        }
    }
}
