namespace SpotWin32Service.Registry
{
    /// <summary>
    /// The device licensing values under the launcher key.
    /// </summary>
    public interface IDeviceLicenseRegistry
    {
        bool SetOrDeleteValue(string valueName, string payload);
    }
}
