/*
 * Answers account and OS questions. Names and SIDs are translated through NTAccount and
 * SecurityIdentifier, while profile and OS values come as strings from WMI through the searcher
 * wrapper and are converted here.
 */
using System;
using System.Security.Principal;
using Spot.Common.Win32;

namespace SpotWin32Service.Helpers
{
    /// <summary>
    /// Account and system facts, from the security API and WMI.
    /// </summary>
    public interface IQueryWindowsObjects
    {
        string GetSidByUserName(string userName);

        string GetUserNameBySid(string sid);

        bool IsProfileLoaded(string userName);

        /// <summary>
        /// The OS version, such as "10.0.19041".
        /// </summary>
        string SystemVersion();

        int SystemBuildNumber();
    }

    public class QueryWindowsObjects : IQueryWindowsObjects
    {
        private readonly IManagementObjectSearcherWrapper _searcher;

        public QueryWindowsObjects() : this(new ManagementObjectSearcherWrapper())
        {
        }

        public QueryWindowsObjects(IManagementObjectSearcherWrapper searcher)
        {
            _searcher = searcher;
        }

        public string GetSidByUserName(string userName)
        {
            // Translate throws IdentityNotMappedException when the name matches no account.
            return new NTAccount(userName).Translate(typeof(SecurityIdentifier)).Value;
        }

        /// <summary>
        /// The account name without its domain.
        /// </summary>
        public string GetUserNameBySid(string sid)
        {
            string account = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            return account.Substring(account.LastIndexOf('\\') + 1);
        }

        public bool IsProfileLoaded(string userName)
        {
            // The SID filter is built from the user name, so the account must resolve.
            // Convert.ToBoolean accepts "True" or "False", returns false for null, and throws on
            // other text.
            string loaded = _searcher.GetElement("Win32_UserProfile", $"SID='{GetSidByUserName(userName)}'", "Loaded");
            return Convert.ToBoolean(loaded);
        }

        public string SystemVersion()
        {
            return _searcher.GetElement("Win32_OperatingSystem", null, "Version");
        }

        public int SystemBuildNumber()
        {
            // Convert.ToInt32 returns 0 for a null string and throws on non-numeric text.
            return Convert.ToInt32(_searcher.GetElement("Win32_OperatingSystem", null, "BuildNumber"));
        }
    }
}
