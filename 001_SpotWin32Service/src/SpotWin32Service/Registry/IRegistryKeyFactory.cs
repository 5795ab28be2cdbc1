namespace SpotWin32Service.Registry
{
    /// <summary>
    /// Hands out the root hives as IRegistryKey.
    /// </summary>
    public interface IRegistryKeyFactory
    {
        IRegistryKey GetHKLocalMachine();

        IRegistryKey GetHKUsers();
    }
}
