/*
 * Turns four Windows policy restrictions on or off: the command prompt, Task Manager, registry
 * tools and Control Panel. Disable writes each policy value as 1 through IRegistryKeySetAndSave.
 * Enable calls Unset with the same value and 0 as the default, passing the optional user name
 * along. The Task Manager value is handled twice, the second time with a trailing true argument,
 * which the Control Panel call also passes.
 */
using System;
using System.Diagnostics;

using SpotWin32Service.Registry;

using Serilog;

namespace SpotWin32Service.Kiosk;

public class WinAdminAccess : IWinAdminAccess
{
    public const string REG_KEY_CMD = @"Software\Policies\Microsoft\Windows\System";//HKEY_CURRENT_USER
    public const string REG_KEY_TSK_MNG = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";//HKEY_CURRENT_USER
    /// <summary>
    /// This is the same path as REG_KEY_TSK_MNG, so the Task Manager and registry tools values sit
    /// in one key.
    /// </summary>
    public const string REG_KEY_REG = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";//HKEY_CURRENT_USER
    public const string REG_KEY_CP = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";//HKEY_LOCAL_MACHINE

    public const string REG_REF_KEY_CMD = "DisableCMD";
    public const string REG_REF_KEY_TSK_MNG = "DisableTaskMgr";
    public const string REG_REF_KEY_REG = "DisableRegistryTools";
    public const string REG_REF_KEY_CP = "NoControlPanel";


    public const int REG_KEY_VALUE_CMD = 1;
    public const int REG_KEY_VALUE_TSK_MNG = 1;
    public const int REG_KEY_VALUE_REG = 1;
    public const int REG_KEY_VALUE_CP = 1;

    const int REG_KEY_DEFAULT = 0;

	private readonly IRegistryKeySetAndSave _registrySetAndSave;

    public WinAdminAccess() : this(new RegistryKeySetAndSave())
    {

    }

    private readonly ILogger _log = Log.ForContext<WinAdminAccess>();

    public WinAdminAccess(IRegistryKeySetAndSave registrySetAndSave)
    {
        _registrySetAndSave = registrySetAndSave;
    }

    public void Enable(string userName = "")
    {
        _log.Debug("Unset all admin restrictions");

        // All the calls share one try, so a failure stops the remaining calls and leaves the
        // restrictions partly removed. The error is logged, not thrown.
        try
        {
            _registrySetAndSave.Unset(REG_KEY_CMD, REG_REF_KEY_CMD, REG_KEY_VALUE_CMD, REG_KEY_DEFAULT, userName);
            _registrySetAndSave.Unset(REG_KEY_TSK_MNG, REG_REF_KEY_TSK_MNG, REG_KEY_VALUE_TSK_MNG, REG_KEY_DEFAULT, userName);
            _registrySetAndSave.Unset(REG_KEY_REG, REG_REF_KEY_REG, REG_KEY_VALUE_REG, REG_KEY_DEFAULT, userName);
            _registrySetAndSave.Unset(REG_KEY_TSK_MNG, REG_REF_KEY_TSK_MNG, REG_KEY_VALUE_TSK_MNG, REG_KEY_DEFAULT, userName, true);
            _registrySetAndSave.Unset(REG_KEY_CP, REG_REF_KEY_CP, REG_KEY_VALUE_CP, REG_KEY_DEFAULT, userName, true);
        }
        catch (Exception ex)
        {
			_log.Error(ex, "Error enabling admin restrictions " + ex.Message);
        }
    }

    public void Disable(string userName = "")
    {
        _log.Debug("DISABLE WINDOWS ADMIN "+userName);

        // As in Enable, the first failing call skips the rest and leaves the restrictions partly
        // applied.
        try
        {
            _registrySetAndSave.Set(REG_KEY_CMD, REG_REF_KEY_CMD, REG_KEY_VALUE_CMD, userName);
            _registrySetAndSave.Set(REG_KEY_TSK_MNG, REG_REF_KEY_TSK_MNG, REG_KEY_VALUE_TSK_MNG, userName);
            _registrySetAndSave.Set(REG_KEY_REG, REG_REF_KEY_REG, REG_KEY_VALUE_REG, userName);
            _registrySetAndSave.Set(REG_KEY_TSK_MNG, REG_REF_KEY_TSK_MNG, REG_KEY_VALUE_TSK_MNG, userName, true);
            _registrySetAndSave.Set(REG_KEY_CP, REG_REF_KEY_CP, REG_KEY_VALUE_CP, userName, true);
        }
        catch (Exception ex)
        {
			_log.Error(ex, "Error  admin restrictions " + ex.Message);
        }
    }
}
