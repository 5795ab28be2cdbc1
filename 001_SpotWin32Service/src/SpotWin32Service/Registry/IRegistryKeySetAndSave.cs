using System.Collections.Generic;

namespace SpotWin32Service.Registry
{
    /// <summary>
    /// Policy values written with their original saved, and the user hives and profile list behind them.
    /// </summary>
    public interface IRegistryKeySetAndSave
    {
        void Set(string path, string key, int value, string userName, bool local = false, bool shouldCreatePath = true);

        void Unset(string path, string key, int value, int defaultValue, string userName, bool local = false);

        void UnloadDeletedUsersRegistry();

        bool DeleteUserFromProfileList(string username);

        List<string> GetProfileListUsers();
    }
}
