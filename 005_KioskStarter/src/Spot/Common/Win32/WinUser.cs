/*
 * Represents a Windows account used by the kiosk as a name, password and type, where the type is
 * either given or inferred from the name's prefix. CreateRandom builds a new account by joining
 * the type's prefix with a GUID fragment and adding a GUID-based password, so GetTypeFromName maps
 * the name back to the same type. The nested Settings class maps each type to the setting keys for
 * its name, password and processes.
 */
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Spot.Common.Win32
{
    public class WinUser
    {
        private static readonly ILogger _log = Log.ForContext<WinUser>();
        /// <summary>
        /// Launcher users carry this prefix and client users carry Launcher_. A name that starts
        /// with Launcher_ is therefore a client, not a launcher.
        /// </summary>
        private const string LauncherUserPrefix = "LHost_";
        private const string ClientUserPrefix = "Launcher_";

        public readonly string UserName;
        public readonly string Password;
        public readonly UserType Type;
        public bool IsClient => Type == UserType.Client;
        public bool IsLauncher => Type == UserType.Launcher;

        /// <summary>
        /// Infers the type from the name, so a name with neither prefix gets Unknown.
        /// </summary>
        public WinUser(string name, string password) : this(name, password, GetTypeFromName(name))
        {
        }

        public WinUser(string name, string password, UserType type)
        {
            UserName = name;
            Password = password;
            Type = type;
        }

        /// <summary>
        /// StartsWith here is case-sensitive. For example, 'LHost_ab12' gives Launcher, while
        /// 'lhost_ab12' and an empty name give Unknown.
        /// </summary>
        public static UserType GetTypeFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return UserType.Unknown;
            else if (name.StartsWith(ClientUserPrefix))
                return UserType.Client;
            else if (name.StartsWith(LauncherUserPrefix))
                return UserType.Launcher;

            return UserType.Unknown;
        }

        /// <summary>
        /// Gets the prefix of a WinUser name, based on its Type.
        /// </summary>
        /// <param name="type">The type of the user.</param>
        /// <returns>The prefix.</returns>
        private static string GetPrefixForType(UserType type)
        {
            switch (type)
            {
                case UserType.Launcher:
                    return LauncherUserPrefix;
                case UserType.Client:
                    return ClientUserPrefix;
                // Unknown, and any value outside the enum, get the literal text Unknown, which
                // GetTypeFromName maps back to Unknown.
                default:
                    _log.Warning("Getting prefix for an unknown user type!");
                    return "Unknown";
            }
        }

        /// <summary>
        /// Creates a WinUser with random values.
        /// </summary>
        public static WinUser CreateRandom(UserType type)
        {
            // The first 10 characters of a hyphenated GUID are 8 hex digits, a hyphen and 1 more
            // digit. A launcher name is therefore 16 characters long and a client name is 19.
            var username = $"{GetPrefixForType(type)}{Guid.NewGuid().ToString().Substring(0, 10)}";
            // Takes the first 32 of the GUID's 36 hyphenated characters: lowercase hex digits plus
            // all four hyphens, with the last group cut to 8 of its 12 digits.
            var password = Guid.NewGuid().ToString().Substring(0, 32);

            return new WinUser(username, password, type);
        }

        public override string ToString()
        {
            return $"[Type:'{Type}' | Name: '{UserName}']";
        }

        public enum UserType
        {
            Unknown, Launcher, Client
        }

        /// <summary>
        /// The constructor is private, so instances come only from For, and each one carries a key
        /// set that belongs together.
        /// </summary>
        public sealed class Settings
        {
            private const string ClientNameKey = "app.spot.username";
            private const string ClientPasswordKey = "app.spot.password";
            private const string ClientProcessesKey = "app.spot.userprocesses";
            /// <summary>
            /// The single-process keys end in a dot, unlike the name, password and processes keys.
            /// </summary>
            private const string ClientProcessKey = "app.spot.userprocess.";

            private const string LauncherNameKey = "app.launcher.username";
            private const string LauncherPasswordKey = "app.launcher.password";
            private const string LauncherProcessesKey = "app.launcher.userprocesses";
            private const string LauncherProcessKey = "app.launcher.userprocess.";

            private const string UnknownProcessesKey = "app.unknown.userprocesses";
            private const string UnknownProcessKey = "app.unknown.userprocess.";

            public string NameKey { get; private set; } = string.Empty;
            public string PasswordKey { get; private set; } = string.Empty;
            public string ProcessesKey { get; private set; } = string.Empty;
            public string ProcessKey { get; private set; } = string.Empty;

            private Settings() { }

            public static Settings For(UserType type)
            {
                switch (type)
                {
                    case UserType.Client:
                        return new Settings
                        {
                            NameKey = ClientNameKey,
                            PasswordKey = ClientPasswordKey,
                            ProcessesKey = ClientProcessesKey,
                            ProcessKey = ClientProcessKey
                        };
                    case UserType.Launcher:
                        return new Settings
                        {
                            NameKey = LauncherNameKey,
                            PasswordKey = LauncherPasswordKey,
                            ProcessesKey = LauncherProcessesKey,
                            ProcessKey = LauncherProcessKey
                        };
                    // Unknown has no name or password keys, only the process keys.
                    case UserType.Unknown:
                        return new Settings
                        {
                            NameKey = string.Empty,
                            PasswordKey = string.Empty,
                            ProcessesKey = UnknownProcessesKey,
                            ProcessKey = UnknownProcessKey
                        };
                    // Reached only for values outside the enum, such as (UserType)5. The null!
                    // only silences the nullable warning; callers still receive null.
                    default:
                        _log.Warning("Attempt to get setting from a not managed UserType! -> {type}", type);
                        return null!;
                }
            }
        }
    }
}
