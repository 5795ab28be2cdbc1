/*
 * Writes DWORD values into the local machine hive or into a user's hive under HKEY_USERS. For
 * writes made with an empty user name, it keeps the prior value in a file beside the assembly so
 * that Unset can put it back. For a user write, GetSid resolves the SID and loads a named user's
 * NTUSER.DAT with REG LOAD; the key is then reached as HKU\<sid>\<path>, and REG UNLOAD runs in
 * finally. Unset relies on the record that an earlier Set wrote for the same value name. It also
 * unloads hives of accounts whose profile folder is gone, and lists or deletes SID entries under
 * ProfileList. Every public method logs and swallows its errors.
 */
using Serilog;
using SpotWin32Service.Clear;
using SpotWin32Service.Helpers;
using Spot.Common.Win32;
using System;
using Microsoft.Win32;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Security.Principal;
using Spot.Common.Wrappers;

namespace SpotWin32Service.Registry
{
    public class RegistryKeySetAndSave : IRegistryKeySetAndSave
    {
        private readonly ILogger _log = Log.ForContext<IRegistryKeySetAndSave>();
        private readonly IImpersonation _impersonation;
        private readonly IRegistryKeyFactory _registryFactory;
        private readonly ISystemFile _systemFile;
        private readonly IProcessRunCommand _processRunCommand;
        private readonly IQueryWindowsObjects _queryWindowsObjects;
        private readonly IAssemblyWrapper _assemblyWrapper;
        private readonly ISecurityIdentifierWrapperFactory _securityIdentifierFactory;
        private readonly IDirectory _directory;
        /// <summary>
        /// This is the folder of the executing assembly. Set and Unset keep one saved-reference
        /// file here per value name, named after the value name alone, so the same name written
        /// under different paths shares one record.
        /// </summary>
        private readonly string _savedRefPath;

        /// <summary>
        /// _sid holds the interactive user's SID as last looked up, and _namedUserSid/_username cache
        /// the last named user looked up.
        /// </summary>
        private string _sid = "";
        private string _username = "";
        private string _namedUserSid = "";

        public const uint HKEY_USERS = 0x80000003;
        /// <summary>
        /// These three constants are used by IsHiveAProfileUser to keep only ProfileList entries
        /// that look like local or domain account SIDs and to drop their _Classes companions.
        /// </summary>
        public const int MIN_USER_SID_LENGTH = 10;
        public const string S_Classes = "_Classes";
        public const string S_UserSIDPrefix = "S-1-5-21-";
        public const string PROFILE_LIST_REGISTRY = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList";
        /// <summary>
        /// This marker is written when the value was absent or empty before Set, so Unset deletes
        /// the value instead of restoring a number. It is distinct from "", which LoadSavedRef
        /// returns when there is no record at all.
        /// </summary>
        private const string NO_VALUE = "no_value";

        public RegistryKeySetAndSave() :
            this(
                    new RegistryKeyFactory(),
                    new SystemFile(),
                    new Impersonation(),
                    new ProcessRunCommand(),
                    new QueryWindowsObjects(),
                    new AssemblyWrapper(),
                    new SecurityIdentifierWrapperFactory(),
                    new DirectoryAdapter())
        {}

        public RegistryKeySetAndSave(
            IRegistryKeyFactory registryFactory,
            ISystemFile systemFile,
            IImpersonation impersonation,
            IProcessRunCommand processRunCommand,
            IQueryWindowsObjects queryWindowsObjects,
            IAssemblyWrapper assemblyWrapper,
            ISecurityIdentifierWrapperFactory securityIdentifierFactory,
            IDirectory directory)
        {
            _registryFactory = registryFactory;
            _systemFile = systemFile;
            _impersonation = impersonation;
            _processRunCommand = processRunCommand;
            _queryWindowsObjects = queryWindowsObjects;
            _assemblyWrapper = assemblyWrapper;
            _securityIdentifierFactory = securityIdentifierFactory;
            _directory = directory;

            _savedRefPath = Path.GetDirectoryName(_assemblyWrapper.ExecutingAssemblyLocation);
            _log.Debug("RegistryKeySetAndSave _savedRefPath: " + _savedRefPath);
        }

        /// <summary>
        /// An empty name means the interactive user, reached by impersonation on every call, since
        /// another user may have logged on since. A named user's hive is loaded from NTUSER.DAT on
        /// every call. A lookup or load error is logged and thrown, so the caller writes nothing.
        /// </summary>
        private string GetSid(string userName)
        {
            if (userName == "")
            {
                // The using block ends the impersonation as soon as the SID has been read.
                using (_impersonation.ImpersonateCurrentUser())
                {
                    _sid = _impersonation.GetCurrentSid();
                    _log.Debug("Current users sid: " + _sid);
                }

                return _sid;
            }
            else if (userName != "")
            {
                try
                {
                    _log.Debug("get sid for user " + userName);

                    // Set and Unset unload the hive after each call, so only the SID is cached and
                    // the hive is loaded again for every call.
                    if (userName != _username || _namedUserSid == "")
                    {
                        // For example, calling with "kiosk1" twice looks the SID up once. A call
                        // for "kiosk2" in between replaces the cache, so the next "kiosk1" call
                        // looks it up again.
                        _namedUserSid = _queryWindowsObjects.GetSidByUserName(userName);
                        _username = userName;
                        _log.Debug("Setting sid and username to " + _namedUserSid + " : " + _username);
                    }

                    // When NTUSER.DAT is missing, LoadRegistry just returns, so the SID is still
                    // returned and the caller works on whatever HKU\<sid> holds.
                    LoadRegistry(_namedUserSid, _username);
                    return _namedUserSid;
                }
                catch (Exception ex)
                {
                    _log.Error("Error running cmd to get sid " + userName + " : " + ex.Message);
                    throw;
                }
            }

            return _sid;
        }

        /// <summary>
        /// Writes an int value. With local set the key is HKLM\&lt;path&gt;; otherwise it is
        /// HKU\&lt;sid&gt;\&lt;path&gt; for the user that GetSid resolves, with an empty name
        /// meaning the interactive user.
        /// </summary>
        public void Set(string path, string key, int value, string userName, bool local = false, bool shouldCreatePath = true)
        {
            _log.Debug($"Set key value path: {path}, key: {key}, value: {value}, userName: {userName}, local: {local}");

            IRegistryKey registryKey = null;
            string userKey = "";

            try
            {
                if (local)
                {
                    var machine = _registryFactory.GetHKLocalMachine();
                    // OpenSubKey returns null for a missing key. That null then makes the inner
                    // block throw, which is logged, and the write is skipped.
                    registryKey = shouldCreatePath ? machine.CreateOrOpenSubKey(path, true) : machine.OpenSubKey(path, true);
                }
                else
                {
                    userKey = GetSid(userName);
                    var userPath = userKey + @"\" + path;

                    var users = _registryFactory.GetHKUsers();

                    try
                    {
                        // If this fails, or shouldCreatePath is false and the key is absent,
                        // registryKey stays null and the inner block below throws a null
                        // reference, which is caught and logged, so nothing is written.
                        registryKey = shouldCreatePath ? users.CreateOrOpenSubKey(userPath, true) : users.OpenSubKey(userPath, true);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Error creating sub key " + userPath + " error: " + ex.Message);
                    }
                }

                try
                {
                    // Only writes made with an empty user name record the prior value, whether
                    // they are local or not.
                    if (userName == "")
                    {
                        var currentValue = registryKey.GetValue(key, "");
                        var pathref = _savedRefPath + "\\" + key;
                        // The value is recorded only when no record exists, so repeated Sets keep
                        // the first original. For example, with a stored value of 0, Set 1 records
                        // "0"; a second Set 1 sees 1 but leaves the record at "0".
                        if (LoadSavedRef(pathref) == "")
                        {
                            _log.Debug($"Save current registry value {currentValue}");
                            SaveCurrentRef(currentValue != null && currentValue.ToString() != "" ? currentValue.ToString() : NO_VALUE, pathref);
                        }
                    }

                    // An int passed without a kind is stored as REG_DWORD.
                    registryKey.SetValue(key, value);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Unable to disable explorer");
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error setting key " + key + ", error: " + ex.Message);
            }
            finally
            {
                // Runs after every write, including one that fails or returns partway.
                UnloadRegistry(userKey);
            }
        }

        /// <summary>
        /// Restores a value that Set wrote. It acts only while the registry still holds that value,
        /// so a value changed since then is left alone. Unlike Set, it always creates the key path
        /// if it is absent.
        /// </summary>
        public void Unset(string path, string key, int value, int defaultValue, string userName, bool local = false)
        {
            _log.Debug($"Unset key value path: {path}, key: {key}, defaultValue:, {defaultValue}, userName: {userName}, local: {local}");

            IRegistryKey registryKey = null;
            string userKey = "";

            try
            {
                if (local)
                {
                    registryKey = _registryFactory.GetHKLocalMachine().CreateOrOpenSubKey(path, true);
                }
                else
                {
                    userKey = GetSid(userName);
                    var userPath = userKey + @"\" + path;
                    registryKey = _registryFactory.GetHKUsers().CreateOrOpenSubKey(userPath, true);
                }

                var pathref = _savedRefPath + "\\" + key;

                try
                {
                    var savedValue = LoadSavedRef(pathref);
                    // Because a default is passed, currentValue is null only when the default
                    // itself is null. A missing value therefore compares as defaultValue.
                    var currentValue = registryKey.GetValue(key, defaultValue);

                    if (currentValue == null)
                    {
                        _log.Debug("Unset nothing to clear");
                        // The return still runs finally, so a loaded hive is unloaded.
                        return;
                    }

                    var currentValueText = currentValue.ToString();

                    // Example with value 1 and defaultValue 0: a record of "no_value" with
                    // registry 1 deletes the value, and a record of "0" with registry 1 writes 0
                    // back. Registry 0, or a missing value read as 0, changes nothing, and neither
                    // does a record equal to the current text.
                    if (currentValueText == value.ToString() && savedValue != currentValueText)
                    {
                        // Here "" means no record was found, as from a missing, empty or
                        // unreadable file, and it is treated like NO_VALUE.
                        if (savedValue == "" || savedValue == NO_VALUE)
                        {
                            registryKey.DeleteValue(key, false);
                        }
                        else
                        {
                            int savedNumber = defaultValue;
                            // Saved text that is not a number, such as "abc", is replaced by
                            // defaultValue.
                            if (!int.TryParse(savedValue, out savedNumber))
                            {
                                savedNumber = defaultValue;
                            }

                            registryKey.SetValue(key, savedNumber);
                        }
                    }

                    // The record is dropped even when nothing was restored, so the next Set
                    // records afresh. Records are left in place when a user name is given.
                    if (userName == "")
                    {
                        DeleteSavedRef(pathref);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Unable to unset " + key);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error unsetting " + key + " " + ex.Message);
            }
            finally
            {
                UnloadRegistry(userKey);
            }
        }

        private void SaveCurrentRef(string currentValue, string savedRefPath)
        {
            _log.Debug("Save current registry key: " + currentValue);
            try
            {
                // A write failure is only logged. The Set still goes ahead, and a later Unset then
                // finds no record and deletes the value.
                _systemFile.WriteToStream(savedRefPath, currentValue);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "SaveCurrentRef() exception->{message}", ex.Message);
            }
        }

        private string LoadSavedRef(string savedRefPath)
        {
            _log.Debug("Load saved registry key");
            // Returns "" for a missing file, an empty file and a read error alike, and callers
            // read "" as no record.
            var originalValue = "";

            try
            {
                if (!_systemFile.FileExists(savedRefPath))
                {
                    _log.Debug("No saved key found");
                    return originalValue;
                }

                originalValue = _systemFile.ReadAllText(savedRefPath);
            }
            catch(Exception ex)
            {
                _log.Error(ex, "LoadSavedRef() exception->{message}", ex.Message);
            }

            return originalValue;
        }

        private void DeleteSavedRef(string savedRefPath)
        {
            _log.Debug("DeleteSavedRef savedRefPath: " + savedRefPath);
            try
            {
                if (!_systemFile.FileExists(savedRefPath))
                {
                    _log.Debug("No saved key found");
                    return;
                }

                _systemFile.Delete(savedRefPath);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "DeleteSavedRef() exception->{message}", ex.Message);
            }
        }

        private void LoadRegistry(string sid, string username)
        {
            // The hive path is built from the account name, so for a profile folder named
            // otherwise nothing is found and nothing is loaded.
            var path = WinUserProfile.GetAllUsersFolder() + "\\" + username + "\\NTUSER.DAT";

            if (!_systemFile.FileExists(path))
            {
                _log.Debug("LoadRegistry path: " + path + ", does not exsist");
                return;
            }

            // Runs REG LOAD HKU\<sid> "<path>" through the command runner; the quotes keep a path
            // with spaces whole. The output is only logged, not checked.
            var output = _processRunCommand.WriteLine(@"REG LOAD HKU\" + sid + " \"" + path + "\"", false);
            _log.Debug("LoadRegistry path: " + path + ", output: " + output);
        }

        private void UnloadRegistry(string sid)
        {
            try
            {
                // Local writes pass an empty SID, so no unload is attempted for them.
                if (string.IsNullOrEmpty(sid))
                {
                    return;
                }

                var output = _processRunCommand.WriteLine(@"REG UNLOAD HKU\" + sid, false);
                _log.Debug("UnloadRegistry sid: " + sid + ", output: " + output);
            }
            catch (Exception ex)
            {
                _log.Error(ex, sid);
            }
        }

        public void UnloadDeletedUsersRegistry()
        {
            try
            {
                var hkeyUsers = _registryFactory.GetHKUsers();

                foreach (var hive in hkeyUsers.GetSubKeyNames())
                {
                    // Each HKU subkey name is tried as a SID. Names the factory rejects give null
                    // and are skipped, as are well-known SIDs. A hive is unloaded only when no
                    // profile folder named after its account exists.
                    ISecurityIdentifierWrapper sid = GetSecurityIdentifier(hive);
                    if (sid != null && !IsWellKnownSid(sid) && !UserWithSidExists(hive))
                    {
                        UnloadRegistry(hive);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.Message);
            }
        }

        public bool DeleteUserFromProfileList(string username)
        {
            try
            {
                foreach (var hive in GetProfileListHives())
                {
                    if (IsHiveAProfileUser(hive))
                    {
                        if (IsHiveAssociatedToUserName(hive, username))
                        {
                            // Only the first matching entry is deleted, and the method returns
                            // true at that point. It returns false when nothing matches or
                            // anything throws.
                            _registryFactory.GetHKLocalMachine().DeleteSubKey(PROFILE_LIST_REGISTRY + "\\" + hive);
                            return true;
                        }
                    }
                }
                return false;
            }
            catch(Exception ex) 
            {
                _log.Error(ex, ex.Message);
                return false;
            }
        }


        public List<string> GetProfileListUsers()
        {
            var res = new List<string>();

            try
            {
                foreach (var hive in GetProfileListHives())
                {
                    if (IsHiveAProfileUser(hive))
                    {
                        var user = GetProfilePathAssociatedToHive(hive);

                        if (!string.IsNullOrEmpty(user))
                        {
                            res.Add(user);
                        }
                    }
                }
            }
            catch(Exception ex) 
            {
                // An exception partway through returns the entries gathered before it.
                _log.Error(ex, ex.Message);
            }

            return res;
        }


        private string[] GetProfileListHives()
        {
            return GetProfileListHives(_registryFactory.GetHKLocalMachine());
        }

        private string[] GetProfileListHives(IRegistryKey lmReg)
        {
            // The ProfileList key is opened writable. If it is missing, the null adapter makes
            // GetSubKeyNames throw, which the public callers catch.
            return lmReg.OpenSubKey(PROFILE_LIST_REGISTRY, true).GetSubKeyNames();
        }

        private bool IsHiveAProfileUser(string hive)
        {
            // Example: "S-1-5-18" fails the prefix test, "S-1-5-21-1-2-3-1001" passes, and the
            // same name with "_Classes" appended is dropped.
            return (hive.Length > MIN_USER_SID_LENGTH &&
                hive.StartsWith(S_UserSIDPrefix, StringComparison.InvariantCultureIgnoreCase) &&
                !hive.EndsWith(S_Classes, StringComparison.InvariantCultureIgnoreCase));
        }

        private bool IsHiveAssociatedToUserName(string hive, string username)
        {
            var profilePath = GetProfilePathAssociatedToHive(hive);

            // string.Equals is ordinal and case-sensitive, so "kiosk1" does not match a path
            // ending in "Kiosk1".
            return !string.IsNullOrEmpty(profilePath) && username.Equals(GetUsernameFromProfilePath(profilePath));
        }

        private string GetUsernameFromProfilePath(string path)
        {
            // Example: "C:\Users\kiosk1" gives "kiosk1", while a trailing backslash would give "".
            return path.Split('\\').Last();
        }

        /// <summary>
        /// Callers take the profile path's last segment as the username.
        /// </summary>
        private string GetProfilePathAssociatedToHive(string hive)
        {
            // An absent value gives the empty default. A value that is not a string gives null
            // from the as cast and is returned as "".
            var filePath = _registryFactory.GetHKLocalMachine().OpenSubKey(PROFILE_LIST_REGISTRY + "\\" + hive, true).GetValue("ProfileImagePath", string.Empty) as string;
            return filePath != null ? filePath : string.Empty;
        }

        private ISecurityIdentifierWrapper GetSecurityIdentifier(string sid)
        {
            try
            {
                // Any exception from the factory becomes null, which UnloadDeletedUsersRegistry
                // skips.
                return _securityIdentifierFactory.Create(sid);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        private bool IsWellKnownSid(ISecurityIdentifierWrapper sid)
        {
            // Tests the SID against every member of WellKnownSidType and stops at the first match.
            foreach (WellKnownSidType sidType in Enum.GetValues(typeof(WellKnownSidType)))
            {
                if (sid.IsWellKnown(sidType))
                {
                    return true;
                }
            }
            return false;
        }

        private bool UserWithSidExists(string sid)
        {
            // Existence is judged by the profile folder, not by the account: a folder named after
            // the account name under the profiles folder counts as existing.
            var username = _queryWindowsObjects.GetUserNameBySid(sid);
            var userFolder = WinUserProfile.GetAllUsersFolder() + "\\" + username;
            return _directory.Exists(userFolder);
        }
    }
}
