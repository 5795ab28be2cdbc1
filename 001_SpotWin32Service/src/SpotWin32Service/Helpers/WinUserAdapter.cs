using Spot.Common.Win32;

namespace SpotWin32Service.Helpers
{
    /// <summary>
    /// The static WinUserProfile, as an instance.
    /// </summary>
    public interface IWinUserProfile
    {
        string GetAllUsersFolder();

        bool CreateUserProfile(string username);

        bool DeleteUserProfile(string username);
    }

    public class WinUserProfileAdapter : IWinUserProfile
    {
        public string GetAllUsersFolder() => WinUserProfile.GetAllUsersFolder();

        public bool CreateUserProfile(string username) => WinUserProfile.CreateUserProfile(username);

        public bool DeleteUserProfile(string username) => WinUserProfile.DeleteUserProfile(username);
    }

    /// <summary>
    /// The static WinUser, as an instance.
    /// </summary>
    public interface IWinUser
    {
        WinUserAdapter.SidNameUse GetTypeFromName(string name);
    }

    public class WinUserAdapter : IWinUser
    {
        /// <summary>
        /// The kind of account a name stands for, as WinUser.UserType gives it.
        /// </summary>
        public enum SidNameUse
        {
            Unknown = WinUser.UserType.Unknown,
            Launcher = WinUser.UserType.Launcher,
            Client = WinUser.UserType.Client,
        }

        public SidNameUse GetTypeFromName(string name) => (SidNameUse)WinUser.GetTypeFromName(name);
    }
}
