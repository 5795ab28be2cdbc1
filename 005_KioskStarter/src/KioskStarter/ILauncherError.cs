/*
 * Defines the actions an error dialog can return, along with the dialog's show, result and close
 * members.
 */
namespace KioskStarter;

public enum LauncherErrorAction
{
    RunLauncher,
    DisableKiosk,
    NoAction
}

public interface ILauncherError
{
    LauncherErrorAction ShowError();
    bool? DialogResult { get; }

    void Close();
}
