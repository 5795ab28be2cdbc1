/*
 * Gives access to the PIN, the kiosk flag and a backup of the Launcher settings file.
 */
namespace KioskStarter;

public interface ILauncherSettings
{
    string GetPin();
    void SetKioskValue(bool kioskValue);
    void BackupSettingsFile();
}
