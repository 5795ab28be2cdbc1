/*
 * Reads and writes registry values through an injectable ISystemRegistry, and uses them to put the
 * session into kiosk setup and back out of it. The Winlogon Shell value is deleted, or set back to
 * this app's full path. The taskbar StuckRects3 blob is patched at a single byte to turn on
 * auto-hide. The unpatched blob is kept in memory so that a later restore can write it back.
 * SetValue and DeleteValue log and swallow exceptions, and the getters return null when the key
 * cannot be opened.
 */
using System.Security.Principal;

using Microsoft.Win32;
using Spot.Common.Win32;

namespace KioskStarter;

public class Registry : IRegistry
{
    ISystemRegistry _systemRegistry = null;

    public static readonly string SHELL_KEY = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
    public static readonly string SHELL_VALUE_NAME = "Shell";

    public static readonly string TASKBARSETTINGS_KEY = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StuckRects3";
    public static readonly string TASKBARSETTINGS_VALUE_NAME = "Settings";
    public static readonly int TASKBARSETTINGS_POSITION = 8;
    public static readonly byte ENABLE_TASKBARSETTING_VALUE = 0x03;

    public static readonly string LAUNCHER_KEY = @"SOFTWARE\GartaNexTechnologies\Launcher";
    public static readonly string SERVICE_PORT_VALUE_NAME = "ListenPort";
    // Provision-readiness coordination values, read from HKEY_LOCAL_MACHINE.
    public static readonly string INSTALL_FOR_ALL_USERS_VALUE_NAME = "InstallForAllUsers";
    public static readonly string PROVISIONED_VERSION_VALUE_NAME = "ProvisionedVersion";
    private readonly Serilog.ILogger _log = Serilog.Log.ForContext<Registry>();
    /// <summary>
    /// Holds a copy of the taskbar blob taken before patching. A non-null value means the taskbar
    /// was changed and not yet restored. This is the only state that both the enable and restore
    /// methods check.
    /// </summary>
    private byte[] _originalAutoHideTaskBarValue = null;

    /// <summary>
    /// Uses the real SystemRegistry; the other constructor accepts any ISystemRegistry.
    /// </summary>
    public Registry() : this(new SystemRegistry())
    {
        
    }

    public Registry(ISystemRegistry systemRegistry)
    {
        _systemRegistry = systemRegistry;
    }

    public void RemoveShell()
    {
        DeleteValue(SHELL_KEY,SHELL_VALUE_NAME);
    }

    public void RestoreShell()
    {
        // Points Shell back at this app's full path, which undoes RemoveShell.
        SetValue(SHELL_KEY, SHELL_VALUE_NAME, App.GetAppFullPath(), RegistryValueKind.String);
    }

    public void EnableAutoHideTaskBar()
    {
        // Toggle task bar autohide and show property
        // Settings is a byte array, the eighth position determines these settings
        // values: 3 -> autohide enabled and Always show task bar disabled
        //         2 -> autohide disabled and Always show task bar disabled

        if (!IsAutoHideTaskBarChanged())
        {
            // The cast expects a binary value. This block has no try, so a value of another type
            // throws to the caller.
            var settings = (byte[])GetValue(TASKBARSETTINGS_KEY, TASKBARSETTINGS_VALUE_NAME);
            
            if(settings == null)
            {
                _log.Warning($"Registry value {TASKBARSETTINGS_KEY}\\{TASKBARSETTINGS_VALUE_NAME} not found!!!");
                return;
            }

            // A snapshot is taken before patching. Repeated calls skip this whole block while the
            // snapshot exists, so the saved copy is always the unpatched blob.
            _originalAutoHideTaskBarValue = new byte[settings.Length];

            settings.CopyTo(_originalAutoHideTaskBarValue, 0);

            // Only this one byte changes. For example, a blob holding 2 here becomes 3, which
            // turns auto-hide on according to the table above.
            settings[TASKBARSETTINGS_POSITION] = ENABLE_TASKBARSETTING_VALUE;

            // SetValue swallows its errors, so even a failed write leaves the snapshot set, and
            // RestoreAutoHideTaskBar will still write the original back.
            SetValue(TASKBARSETTINGS_KEY, TASKBARSETTINGS_VALUE_NAME, settings, RegistryValueKind.Binary);
        }
    }
    public void RestoreAutoHideTaskBar()
    {
        if (IsAutoHideTaskBarChanged())
        {
            SetValue(TASKBARSETTINGS_KEY, TASKBARSETTINGS_VALUE_NAME, _originalAutoHideTaskBarValue, RegistryValueKind.Binary);
            // Clearing the snapshot lets a later EnableAutoHideTaskBar take a fresh copy.
            _originalAutoHideTaskBarValue = null;
        }
    }

    bool IsAutoHideTaskBarChanged()
    {
        return _originalAutoHideTaskBarValue != null;
    }

    public object GetValue(string key, string name)
    {
        // When the key cannot be opened, returns null. Otherwise returns the raw stored object,
        // which callers cast or convert.
        var rkey = _systemRegistry.OpenSubKey(key);
        if (rkey != null)
        {
            return rkey.GetValue(name);
        }
        return null;
    }

    public object GetLocalMachineValue(string key, string name)
    {
        // Same lookup, but on the local machine hive; Starter reads ListenPort, InstallForAllUsers
        // and ProvisionedVersion this way.
        var rkey = _systemRegistry.OpenLocalMachineSubKey(key);
        if (rkey != null)
        {
            return rkey.GetValue(name);
        }
        return null;
    }

    public void SetValue(string key, string name, object value, RegistryValueKind kind)
    {
        try
        {
            // Obtains the key through CreateSubKey rather than OpenSubKey. Any failure is only
            // logged, so callers get no sign that a write failed.
            var rkey = _systemRegistry.CreateSubKey(key); 
            if (rkey != null)
            {
                rkey.SetValue(name, value, kind);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.Message);
        }
    }

    public void DeleteValue(string key, string name)
    {
        try
        {
            // Opens the key writable so the delete can happen. The GetValue check makes
            // RemoveShell do nothing when Shell is already absent.
            var rkey = _systemRegistry.OpenSubKey(key, true);
            if (rkey != null && rkey.GetValue(name) != null)
            {
                rkey.DeleteValue(name);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, ex.Message);
        }
    }
}
