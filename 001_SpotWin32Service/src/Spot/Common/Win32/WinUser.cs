/*
 * Represents a local Windows account handled by the service, classified as Client, Launcher or
 * Unknown by the prefix of its name. An account is built either from an existing name, with
 * GetTypeFromName inferring its type, or from CreateRandom, which prepends the prefix for the
 * requested type. For all three types, inferring the type from a generated name gives back the
 * type it was made for. The nested Settings class maps each type to the configuration keys under
 * which that kind of account's name, password and processes are stored. Its private constructor
 * makes Settings.For the only way to get an instance.
 */
using Serilog;

namespace Spot.Common.Win32
{
    public class WinUser
    {
        static private readonly ILogger _log = Log.ForContext<WinUser>();
        /// <summary>
        /// The prefixes are compared case-sensitively from the start of the name. Neither prefix
        /// begins with the other, so the order of the checks in GetTypeFromName does not change the
        /// result.
        /// </summary>
        const string LauncherUserPrefix = "LHost_";
        const string ClientUserPrefix = "Launcher_";

        // Properties
        public readonly string UserName;
        /// <summary>
        /// Kept as given, with no check; ToString leaves it out so it does not end up in logs.
        /// </summary>
        public readonly string Password;
        public readonly UserType Type;
        /// <summary>
        /// Both flags derive from Type; for Unknown, both are false.
        /// </summary>
        public bool IsClient { get => Type == UserType.Client; }
        public bool IsLauncher { get => Type == UserType.Launcher; }

        // Methods
        public WinUser(string name, string password) : this(name, password, GetTypeFromName(name)) { }
        /// <summary>
        /// No validation is done: the stated type is stored even if the name's prefix says
        /// otherwise.
        /// </summary>
        public WinUser(string name, string password, UserType type)
        {
            UserName = name;
            Password = password;
            Type = type;
        }

        static public UserType GetTypeFromName(string name)
        {
            // A null or empty name yields Unknown rather than throwing.
            if (string.IsNullOrEmpty(name))
                return UserType.Unknown;

            // For example, "Launcher_3f2a9c1e-7" starts with the client prefix and yields Client,
            // while "launcher_x" fails the case-sensitive test and yields Unknown.
            if (name.StartsWith(ClientUserPrefix))
                return UserType.Client;

            if (name.StartsWith(LauncherUserPrefix))
                return UserType.Launcher;

            return UserType.Unknown;
        }

        /// <summary>
        /// Inverse of GetTypeFromName. The fallback "Unknown" matches neither prefix, so such names
        /// still classify as Unknown.
        /// </summary>
        static private string GetPrefixForType(UserType type)
        {
            switch(type)
            {
                case UserType.Launcher:
                  return LauncherUserPrefix;
                case UserType.Client:
                  return ClientUserPrefix;
                default:
                    _log.Warning("Getting prefix for an unknown user type!");
                    return "Unknown";
            }
        }

        static public WinUser CreateRandom(UserType type)
        {
            // The first 10 characters of a GUID string are 8 hex digits, a dash and one more hex
            // digit. With the 9-character client prefix, the name is 19 characters, within the
            // 20-character limit for Windows account names.
            string name = System.Guid.NewGuid().ToString().Substring(0,10);
            // The first 32 of the 36 GUID characters contain all four dashes, so the password has
            // 28 hex digits and 4 dashes.
            string password = System.Guid.NewGuid().ToString().Substring(0,32);
            return new WinUser(GetPrefixForType(type) + name, password, type);
        }

        public override string ToString()
        {
            return $"[Type:'{Type}' | Name: '{UserName}']";
        }

        public sealed class Settings
        {
            private const string ClientNameKey = "app.spot.username";
            private const string ClientPasswordKey = "app.spot.password";
            private const string ClientProcessesKey = "app.spot.userprocesses";
            private const string ClientProcessKey = "app.spot.userprocess.";

            private const string LauncherNameKey = "app.launcher.username";
            private const string LauncherPasswordKey = "app.launcher.password";
            private const string LauncherProcessesKey = "app.launcher.userprocesses";
            private const string LauncherProcessKey = "app.launcher.userprocess.";

            private const string UnknownProcessesKey = "app.unknown.userprocesses";
            private const string UnknownProcessKey = "app.unknown.userprocess.";
            
            // Properties
            public string NameKey { get; private set; } = string.Empty;
            public string PasswordKey { get; private set; } = string.Empty;
            public string ProcessesKey { get; private set; } = string.Empty;
            public string ProcessKey { get; private set; } = string.Empty;

            // Methods
            private Settings() { }
            /// <summary>
            /// Unknown gets empty name and password keys but real process keys. Only values outside
            /// the enum, such as (UserType)3, reach the default branch and get null, so callers
            /// must handle null.
            /// </summary>
            static public Settings For(UserType type)
            {
                switch(type)
                {
                    case UserType.Client:
                        return new Settings { NameKey = ClientNameKey, PasswordKey = ClientPasswordKey, ProcessesKey = ClientProcessesKey, ProcessKey = ClientProcessKey };
                    case UserType.Launcher:
                        return new Settings { NameKey = LauncherNameKey, PasswordKey = LauncherPasswordKey, ProcessesKey = LauncherProcessesKey, ProcessKey = LauncherProcessKey };
                    case UserType.Unknown:
                        return new Settings { NameKey = string.Empty, PasswordKey = string.Empty, ProcessesKey=UnknownProcessesKey, ProcessKey= UnknownProcessKey };
                    default:
                        _log.Warning("Attempt to get setting from a not managed UserType! -> {type}", type);
                        return null;
                }
            }
        }

        public enum UserType
        {
            Unknown = 0,
            Launcher = 1,
            Client = 2,
        }
    }
}
