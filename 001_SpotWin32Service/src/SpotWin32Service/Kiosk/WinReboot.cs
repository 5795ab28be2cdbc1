/*
 * Requests a system reboot through ISystemProcesses. It returns true once that call returns, or
 * logs and returns false when it throws.
 */
using System;

using Spot.Common.Win32;

using Serilog;

namespace SpotWin32Service.Kiosk;

public class WinReboot : IWinReboot
{
    private readonly ISystemProcesses _systemProcesses;

    public WinReboot() : this(new SystemProcesses())
    {

    }
    private readonly ILogger _log = Log.ForContext<WinReboot>();

    public WinReboot(ISystemProcesses systemProcesses)
    {
        _systemProcesses = systemProcesses;
    }

    public bool Reboot()
    {
        _log.Information("Reboot!");

        try
        {
			_systemProcesses.RebootSystem();
			return true;
        }
        catch (Exception ex)
        {
			_log.Error(ex, "Failure sending reboot command!");
        }

        return false;
    }
}
