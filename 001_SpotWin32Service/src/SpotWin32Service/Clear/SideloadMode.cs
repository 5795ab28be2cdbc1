using SpotWin32Service.Registry;

namespace SpotWin32Service.Clear
{
    /// <summary>
    /// The policy that lets trusted sideloaded apps install: Set turns it on and saves the value
    /// found, Restore puts that value back.
    /// </summary>
    public class SideloadMode
    {
        public const string REG_KEY = @"SOFTWARE\Policies\Microsoft\Windows\Appx";
        public const string REG_ALLOW_ALL_TRUSTED_APPS = "AllowAllTrustedApps";
        public const int REG_KEY_VALUE = 1;
        const int REG_KEY_DEFAULT = 0;

        private readonly IRegistryKeySetAndSave _registrySetAndSave;

        public SideloadMode() : this(new RegistryKeySetAndSave())
        {
        }

        public SideloadMode(IRegistryKeySetAndSave registrySetAndSave)
        {
            _registrySetAndSave = registrySetAndSave;
        }

        public void Set()
        {
            _registrySetAndSave.Set(REG_KEY, REG_ALLOW_ALL_TRUSTED_APPS, REG_KEY_VALUE, string.Empty, true);
        }

        public void Restore()
        {
            _registrySetAndSave.Unset(REG_KEY, REG_ALLOW_ALL_TRUSTED_APPS, REG_KEY_VALUE, REG_KEY_DEFAULT, string.Empty, true);
        }
    }
}
