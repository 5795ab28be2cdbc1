/*
 * Carries out kiosk commands for the service. It parses keep-alive messages and turns kiosk mode
 * on or off by toggling swipe gestures, special keys, explorer autorun and admin tools together.
 * It also forwards reboot and per-user admin access requests. ProcessKeepAlive and
 * DisableKioskMode both end in ProcessKeepAliveData, which runs the touch-service step first, then
 * the feature toggles and the shortcut check, and reboots last so every registry change is written
 * before the restart. The parameterless constructor wires the real implementations; the second one
 * takes them injected.
 */
using System;

using Serilog;

namespace SpotWin32Service.Kiosk;

public class KioskHelper : IKiosk
{
    private readonly IWinReboot _winReboot;
    private readonly IWinSpecialKeys _specialKeys;

    private readonly IWinSwipeGestures _swipeGestures;

    private readonly ILauncherShortcut _launcherShortcut;
    private readonly IWinAutorunExplorer _autoRunExplorer;

    private readonly IWinAdminAccess _winAdminAccess;
    private readonly IWinOskIssue _winOskIssue;

    private readonly ILogger _log = Log.ForContext<KioskHelper>();

    public KioskHelper() : this(new WinReboot(), new WinSpecialKeys(), new WinSwipeGestures(), new LauncherShortcut(), new WinAutorunExplorer(), new WinAdminAccess(), new WinOskIssue())
    {
    }

    public KioskHelper(IWinReboot winReboot,
                        IWinSpecialKeys specialKeys,
                        IWinSwipeGestures swipeGestures,
                        ILauncherShortcut launcherShortcut,
                        IWinAutorunExplorer autoRunExplorer,
                        IWinAdminAccess winAdminAccess,
                        IWinOskIssue winOskIssue)
    {
        _winReboot = winReboot;
        _specialKeys = specialKeys;
        _swipeGestures = swipeGestures;
        _launcherShortcut = launcherShortcut;
        _autoRunExplorer = autoRunExplorer;
        _winAdminAccess = winAdminAccess;
        _winOskIssue = winOskIssue;
    }

    public bool Reboot()
    {
        _log.Debug("Reboot!");
        return _winReboot.Reboot();
    }

    /// <summary>
    /// Convert.ToBoolean accepts only "true" or "false", ignoring case; anything else throws and is
    /// only logged. The method returns true in every case, so callers cannot detect a failure from
    /// its result.
    /// </summary>
    public bool UpdateUser(string userName, string enableAccessSt)
    {
        try
        {
            if (Convert.ToBoolean(enableAccessSt))
            {
                _winAdminAccess.Enable(userName);
            }
            else
            {
                _winAdminAccess.Disable(userName);
            }
        }
        catch (Exception e)
        {
            _log.Error("UpdateUser failed ex " + e.Message);
        }

        return true;
    }

    public bool ProcessKeepAlive(string received_data)
    {
        // StartsWith runs before the try, so received_data must not be null.
        if (!received_data.StartsWith("KeepAlive$"))
        {
            _log.Error("Message is not starting properly");
            return false;
        }

        _log.Debug("ProcessKeepAlive() {data}", received_data);
        try
        {
            // The message must have exactly five '$'-separated fields. For example,
            // "KeepAlive$true$kiosk$Launcher$false" gives kiosk on, user "kiosk", app "Launcher"
            // and no reboot. An empty user or app field is accepted and only skips the shortcut
            // check.
            var parmsArr = received_data.Split('$');
            if (parmsArr.Length == 5)
            {
                var kioskModeOn = Convert.ToBoolean(parmsArr[1]);
                var winUser = parmsArr[2];
                var appName = parmsArr[3];
                var rebootNeeded = Convert.ToBoolean(parmsArr[4]);
                ProcessKeepAliveData(kioskModeOn, winUser, appName, rebootNeeded);
                return true;
            }
            else
            {
                _log.Error("Failure processing keep alive message, missing params! {data}", received_data);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failure processing keep alive message!");
        }
        return false;
    }

    private void ProcessKeepAliveData(bool kioskEnabled, string userName, string appName, bool rebootNeeded)
    {
        _log.Debug("rebootNeeded: {rebootNeeded}", rebootNeeded);
        _winOskIssue.EnableTouchService(rebootNeeded, kioskEnabled);

        if (kioskEnabled)
        {
            DisableFeatures();
        }
        else
        {
            EnableFeatures();
        }

        CleanOldWayToStartLauncherOnKioskMode(kioskEnabled, userName, appName);

        if (rebootNeeded)
        {
            _winReboot.Reboot();
        }
    }

    private void DisableFeatures()
    {
        _swipeGestures.Disable();
        _specialKeys.Disable();
        _autoRunExplorer.Disable();
        _winAdminAccess.Disable("");
    }

    private void EnableFeatures()
    {
        _swipeGestures.Enable();
        _specialKeys.Enable();
        _autoRunExplorer.Enable();
        _winAdminAccess.Enable("");
    }

    private void CleanOldWayToStartLauncherOnKioskMode(bool kioskEnabled, string userName, string appName)
    {
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(appName))
        {
            return;
        }

        _launcherShortcut.CheckShortcut(appName, userName, kioskEnabled);
    }

    public void DisableKioskMode(string userName, string appName)
    {
        // Passing rebootNeeded as true forces the touch-service step to run again and reboots at
        // the end. Passing kioskEnabled as false skips the second start-mode change in that step.
        ProcessKeepAliveData(false, userName, appName, true);
    }
}
