namespace SpotWin32Service
{
    /// <summary>
    /// The startup shortcut an older version used to start the launcher.
    /// </summary>
    public interface ILauncherShortcut
    {
        void CheckShortcut(string appName, string userName, bool kioskMode);
    }
}
