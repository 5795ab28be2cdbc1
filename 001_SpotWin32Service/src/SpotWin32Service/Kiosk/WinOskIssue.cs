/*
 * Starts TabletInputService on Windows 10 build 19041 and later, and adjusts its start mode
 * through IWindowsServices. It acts once per instance unless force is set. It calls
 * ChangeServiceStartMode with false before starting the service and, when disable is set, again
 * with true afterwards. Errors are logged.
 */
using System;
using System.ServiceProcess;

using Serilog;

using SpotWin32Service.Helpers;

namespace SpotWin32Service.Kiosk;

public class WinOskIssue : IWinOskIssue
{
	private readonly IQueryWindowsObjects _queryWindowsObjects;
	private readonly IWindowsServices _windowsServices;

	private ILogger Log => Serilog.Log.ForContext<WinOskIssue>();

	private const string ServiceName = "TabletInputService";

	private const int Windows2004MajorVersion = 10;
	private const int Windows2004BuildNumber = 19041;

	private bool _enabled = false;

	public WinOskIssue() : this(new QueryWindowsObjects(), new WindowsServices()) { }

	public WinOskIssue(IQueryWindowsObjects queryWindowsObjects, IWindowsServices windowsServices)
	{
		_queryWindowsObjects = queryWindowsObjects;
		_windowsServices = windowsServices;
	}

	public void EnableTouchService(bool force, bool disable)
	{
		try
		{
			if (!IsWindows2004OrHigher())
			{
				Log.Information("Is not affected version. Do nothing.");
				return;
			}

			if (!force && _enabled)
			{
				Log.Information("Touch service already enabled");
				return;
			}

			// The flag is set before the service calls, so a failing call still counts as done and
			// a later call without force is skipped.
			_enabled = true;

                    _windowsServices.ChangeServiceStartMode(ServiceName, false);
			_windowsServices.StartService(ServiceName);

			if (disable)
			{
				_windowsServices.ChangeServiceStartMode(ServiceName, true);
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, ex.Message);
		}
	}

	private bool IsWindows2004OrHigher()
	{
		// 10.0.19041.3929
		var systemVersion = new Version(_queryWindowsObjects.SystemVersion());
		// Major must equal 10 exactly, so any other major version is treated as unaffected. A
		// version string that does not parse throws and is logged by the caller.
		return systemVersion.Major == Windows2004MajorVersion && _queryWindowsObjects.SystemBuildNumber() >= Windows2004BuildNumber;
	}
}
