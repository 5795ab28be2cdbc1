/*
 * Creates and deletes local Windows accounts, and tracks the ones it manages both in the public
 * CreatedUsers list and in a data file beside the assembly, so the set survives restarts. Building
 * an instance scans the profile folders and the ProfileList registry entries, and adopts accounts
 * found there that are not yet tracked. DeleteUser removes only tracked accounts: it waits for the
 * profile to unload, deletes the profile, falls back to the ProfileList entry and a forced folder
 * delete, then removes the account and its record. DeleteLastUsers runs that for every tracked
 * name after unloading stale user hives.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using SpotWin32Service.Helpers;
using Spot.Common;
using Serilog;

namespace SpotWin32Service.Users
{
    public class WindowsTempUser
    {
        private static readonly ILogger _log = Log.ForContext<WindowsTempUser>();
        /// <summary>
        /// Kept in step with the data file: every add and remove here is paired with SaveUserToFile
        /// or RemoveUserFromFile.
        /// </summary>
        public List<string> CreatedUsers = new List<string>();

        /// <summary>
        /// True only when an IDirectoryInfo was injected. ScanOrphanUsers then reuses that one
        /// instance for every folder instead of making one per folder.
        /// </summary>
        private bool _setDirectoryInfo;
        private string dataFilePath;
        private string userProfilesPath;
        private IActiveDirectoryUsers _activeDirectoryUsers;
        private IDirectoryInfo _directoryInfo;
        private IWinUserProfile _winUserProfile;
        private IDirectory _directory;
        private IIOUsersFile _ioUsers;
        private IWinUser _winUser;
        private IQueryWindowsObjects _queryWindowsObject;
        private IUtils _utils;
        private readonly IAccessControl _accessControl;
        private readonly SpotWin32Service.Registry.IRegistryKeySetAndSave _registryKeySetAndSave;

        public WindowsTempUser()
            : this(
                new AccessControl(),
                new SpotWin32Service.Registry.RegistryKeySetAndSave(),
                new WinUserProfileAdapter(),
                new ActiveDirectoryUsers(),
                new DirectoryAdapter(),
                new IOUsersFile(),
                new WinUserAdapter(),
                new QueryWindowsObjects(),
                new Utils())
        {
        }

        public WindowsTempUser(IAccessControl accessControl, SpotWin32Service.Registry.IRegistryKeySetAndSave registryKeySetAndSave, IWinUserProfile winUserProfile, IActiveDirectoryUsers activeDirectoryUsers, IDirectory directory, IIOUsersFile ioUsers, IWinUser winUser, IQueryWindowsObjects queryWindowsObjects, IUtils utils, IDirectoryInfo directoryInfo = null)
        {
            _accessControl = accessControl;
            _registryKeySetAndSave = registryKeySetAndSave;
            _directoryInfo = directoryInfo;
            _winUserProfile = winUserProfile;
            _activeDirectoryUsers = activeDirectoryUsers;
            _directory = directory;
            _ioUsers = ioUsers;
            _winUser = winUser;
            _utils = utils;
            _queryWindowsObject = queryWindowsObjects;

            if (_directoryInfo != null)
            {
                _setDirectoryInfo = true;
            }

            var folderPath =
              System.IO.Path.GetDirectoryName(
                  Assembly.GetExecutingAssembly().Location);

            dataFilePath = folderPath + "\\data";
            userProfilesPath = _winUserProfile.GetAllUsersFolder();

            _log.Information("Data path: {dataFilePath}", dataFilePath);
            _log.Information("User profiles at: {userProfilesPath}", userProfilesPath);

            // The scans run last because SaveOrphanUser writes to dataFilePath and ScanOrphanUsers
            // lists userProfilesPath, and both are set just above.
            ScanOrphanUsers();
            ScanOrphanUserProfiles();
        }

        public bool CreateUser(string UserName, string Password)
        {
            _log.Information("CreateUser({UserName})", UserName);

            // A null entry means the account was not added, so nothing is tracked and false is
            // returned.
            IDirectoryEntry entry = _activeDirectoryUsers.AddUser(UserName, Password);

            if (entry == null)
            {
                return false;
            }

            _activeDirectoryUsers.AddUserToGroup(UserName, entry);

            // A profile failure is only logged. The account still exists, so it is tracked and
            // true is returned, which leaves it for later deletion.
            try
            {
                _winUserProfile.CreateUserProfile(UserName);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "CreateUser() Create profile, exception->{message}", ex.Message);
            }

            CreatedUsers.Add(UserName);
            _ioUsers.SaveUserToFile(UserName, dataFilePath);

            return true;
        }

        public async Task DeleteUser(string UserName)
        {
            try
            {
                _log.Information("DeleteUser({UserName})", UserName);
                // Trimming first means a name made only of spaces is refused as empty.
                UserName = UserName.Trim();

                if (string.IsNullOrEmpty(UserName))
                {
                    _log.Error("Can't delete empty username.");
                    return;
                }

                // Checks the list and then the data file, so only tracked accounts are ever
                // deleted.
                if (!IsUserFromUs(UserName))
                {
                    _log.Error("We haven't created user {UserName}, then we shouldn't delete it.", UserName);
                    return;
                }

                // Profile and folder removal come before the account is removed. An exception
                // anywhere skips the remaining steps, including RemoveUserFromFile, so the name
                // stays recorded for a later DeleteLastUsers.
                await DeleteUserFolder(UserName);
                _activeDirectoryUsers.RemoveUser(UserName);
                CreatedUsers.Remove(UserName);
                _ioUsers.RemoveUserFromFile(UserName, dataFilePath);
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
            }
        }

        public bool IsUserFromUs(string userName)
        {
            // List.Contains compares names ordinally and case-sensitively, so "Kiosk" and "kiosk"
            // count as different users here.
            if (CreatedUsers.Contains(userName))
            {
                return true;
            }

            // The file is read again on every call that misses the list.
            var usersFromFile = _ioUsers.LoadUsersFromFile(dataFilePath);

            if (usersFromFile.Contains(userName))
            {
                return true;
            }

            return false;
        }

        public void DeleteLastUsers()
        {
            _log.Information("DeleteLastUsers()");
            try
            {
                // Hives of accounts whose profile folder is gone are unloaded before any deletion
                // starts.
                _registryKeySetAndSave.UnloadDeletedUsersRegistry();

                // A copy is iterated because DeleteUser removes names from CreatedUsers, which
                // would break a foreach over the live list.
                var createdUserList = new List<string>(CreatedUsers);

                foreach(string createdUser in createdUserList)
                {
                    // Each deletion is waited for, so none runs beside another or the file pass
                    // below. A name may be attempted twice; the second attempt returns early if
                    // the first has already removed it from the file.
                    DeleteUser(createdUser).Wait();
                }
                
                // The file pass reaches names recorded by an earlier run that are not in the
                // in-memory list.
                var usersFromFile = _ioUsers.LoadUsersFromFile(dataFilePath);

                foreach(var user in usersFromFile)
                {
                    DeleteUser(user).Wait();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
            }
        }

        private async Task<bool> DeleteUserFolder(string UserName)
        {
            _log.Information("DeleteUserFolder({UserName})", UserName);
            try
            {
                // The wait result is only logged, and deletion goes ahead even if the profile is
                // still loaded.
                var result = await WaitForUnloadUserProfile(UserName);
                _log.Debug($"WaitForUnloadUserProfile - Username: {UserName}, result: {result}");
                var deleteUserProfileResult = _winUserProfile.DeleteUserProfile(UserName);
                _log.Debug("User profile of user {UserName} was deleted ->{result}", UserName, deleteUserProfileResult);

                // When the profile call reports failure, the account's ProfileList entry is
                // removed directly instead.
                if (!deleteUserProfileResult)
                {
                    var deleteUserFromProfileListResult = _registryKeySetAndSave.DeleteUserFromProfileList(UserName);
                    _log.Debug("User profilelist of user {UserName} was deleted ->{result}", UserName, deleteUserFromProfileListResult);
                }
            }
            catch(Exception ex)
            { 
                _log.Error(ex, ex.Message);
            }

            // This is a separate try, so a leftover folder is still handled when the profile steps
            // throw.
            try
            {
                var profilePath = userProfilesPath + "\\" + UserName;

                if (_directory.Exists(profilePath))
                {
                    _log.Warning("Profile folder for user {UserName} still exists, removing it manually", UserName);
                    await PrepareFolderPermissionsToDelete(profilePath);
                    await _directory.InsistentDelete(profilePath, true, 5, 500);
                }
            }
            catch(Exception ex)
            { 
                _log.Error(ex, ex.Message);
            }
            
            // Always true; failures show only in the log.
            return true;
        }

        private async Task PrepareFolderPermissionsToDelete(string profilePath, int retries=10, int delayOnRetries=500)
        {
          _log.Information("Prepare folder {profilePath} permissions to delete", profilePath);
          // UnauthorizedAccessException and IOException are passed to InsistentVoidAction as its
          // exception types, together with the retry count and delay.
          await _utils.InsistentVoidAction(
              () => 
              { 
                _accessControl.AllowFullControl(new System.IO.DirectoryInfo(profilePath));
                _log.Information("Allowed full control to: " + profilePath);
              },
              retries, 
              delayOnRetries,  
              typeof(UnauthorizedAccessException), typeof(System.IO.IOException)
          );
        }

        private void ScanOrphanUserProfiles()
        {
            _log.Debug("ScanOrphanUsersProfiles()");

            try
            {
                // Names come from GetProfileListUsers and go through the same checks as folder
                // names.
                foreach (string user in _registryKeySetAndSave.GetProfileListUsers())
                {
                    _log.Debug("ScanOrphanUsersProfiles, user: " + user);
                    SaveOrphanUser(user);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
            }
        }

        private void ScanOrphanUsers()
        {
            _log.Debug("ScanOrphanUsers()");
            try
            {
                string[] dirs = _directory.GetDirectories(userProfilesPath);

                foreach (string dir in dirs)
                {
                    try
                    {
                        if (!_setDirectoryInfo)
                        {
                            _directoryInfo = new DirectoryInfoAdapter(dir);
                        }

                        // The folder name is taken as the account name, so a profile folder named
                        // differently from its account is not matched. A failure for one folder is
                        // ignored and the scan goes on.
                        string userName = _directoryInfo.GetName();
                        SaveOrphanUser(userName);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failure retrieving Orphan users");
            }
        }

        private void SaveOrphanUser(string userName)
        {
            try
            {
                // Only names whose account type differs from the enum's default value are adopted,
                // and only when they are not already tracked, so repeated scans add nothing twice.
                if (_winUser.GetTypeFromName(userName) != default(WinUserAdapter.SidNameUse))
                {
                    if (!IsUserFromUs(userName))
                    {
                        _log.Information("Adding orphan user {userName} to list to manage", userName);
                        CreatedUsers.Add(userName);
                        _ioUsers.SaveUserToFile(userName, dataFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Polls until the profile is no longer loaded. With the defaults that is up to 10 checks 500 ms
        /// apart, about 5 seconds.
        /// </summary>
        private async Task<bool> WaitForUnloadUserProfile(string UserName, int numberOfRetries = 10, int delayOnRetries = 500)
        {
            return await _utils.InsistentBoolAction(
                () => !_queryWindowsObject.IsProfileLoaded(UserName),
                numberOfRetries, 
                delayOnRetries
            );
        }
    }
}
