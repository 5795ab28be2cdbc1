/*
 * Watches a kiosk device from a one-shot timer and takes it out of kiosk mode once the kiosk
 * starter and all launcher installer processes have been absent long enough. Each tick reads the
 * logged-on user's Winlogon Shell value under HKEY_USERS to see whether the kiosk starter is the
 * shell. If it is, the tick looks for the starter or an installer process and counts consecutive
 * ticks without any. When the count reaches AbsentTicksThreshold, the checker deletes the app's
 * stored values file and the Shell value, then calls IKiosk.DisableKioskMode, which reboots. The
 * user's SID and name are cached across ticks until OnPowerResumeOrSessionEnd clears them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

using SpotWin32Service.Clear;
using SpotWin32Service.Registry;

using Spot.Common.Win32;
using Serilog;

namespace SpotWin32Service.Kiosk;

public class KioskStarterChecker : IKioskStarterChecker
{
    private readonly IImpersonation _impersonation;
    private readonly IRegistryKeyFactory _registryFactory;
    private readonly ISystemProcesses _systemProcesses;
    private readonly IKiosk _kiosk;
    private readonly ISystemFile _files;

    private static ILogger Log => Serilog.Log.ForContext<KioskStarterChecker>();

    const string ShellKey = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon";
    const string ShellValueName = "Shell";

    const string KioskStarter = "KioskStarter";
    const string PackageInstaller = "PackageInstaller";
    const string ServiceInstaller = "ServiceInstaller";
    const string LauncherInstallerPrefix = "LauncherInstaller_";
	const string LauncherDecoupledInstallerAppPrefix = "02_LauncherInstaller_app_";
	const string LauncherDecoupledInstallerServicePrefix = "01_LauncherInstaller_service_";
	const string LauncherAppName = "Launcher";
	const string LocalState = "LocalState";
	const string AppValuesFile = "appValues";

    private string KioskStarterPath => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)+"\\GartaNexTechnologies\\Launcher\\KioskStarter.exe";
    private string SystemDrive => Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
    private string LocalAppDataPackages => Path.Combine(SystemDrive, "Users", _username, "AppData", "Local", "Packages");
	/// <summary>
	/// Rounds LastTimeSeenMaxSeconds up to whole ticks, with a minimum of 1. With the defaults,
	/// (300000 + 4999) / 5000 = 60 ticks; with a 7000 ms interval, 306999 / 7000 = 43. The
	/// threshold is evaluated on every tick, while the timer's Interval is fixed at construction.
	/// </summary>
	static int AbsentTicksThreshold => TimerIntervalMs <= 0
        ? 1
        : (int)Math.Clamp(((long)LastTimeSeenMaxSeconds * 1000 + TimerIntervalMs - 1) / TimerIntervalMs, 1, int.MaxValue);

	private string _sid = string.Empty;
    private string _username = string.Empty;
	private readonly System.Timers.Timer _timer;
	private int _consecutiveAbsentTicks;
	private volatile bool _shuttingDown;

	public event EventHandler<bool>? TimerElapsedProcessed;

	public static int TimerIntervalMs = 5000;

    //If during this period of time we cannot detect any kiosk starter and launcher installer we move device out of kiosk mode
    //Moving out of kiosk mode means reverting all special kiosk keys which are need to do clean shortcuts and booster tasks
    public static int LastTimeSeenMaxSeconds = 300;

    public KioskStarterChecker() : this(new Impersonation(), new RegistryKeyFactory(), new SystemProcesses(), new KioskHelper(), new SystemFile())
    {
    }

	public KioskStarterChecker(IImpersonation impersonation, IRegistryKeyFactory registryFactory, ISystemProcesses systemProcesses, IKiosk kiosk, ISystemFile files)
	{
		_impersonation = impersonation;
		_registryFactory = registryFactory;
		_systemProcesses = systemProcesses;
		_kiosk = kiosk;
		_files = files;

		// AutoReset is false, so each tick fires once, and the next tick is scheduled only when
		// Timer_Elapsed restarts it or Start is called.
		_timer = new System.Timers.Timer() { Enabled = false, AutoReset = false, Interval = TimerIntervalMs };
		_timer.Elapsed += Timer_Elapsed;
	}

    public void Start()
    {
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    /// <summary>
    /// Forgets the absence count and the cached user, so the next tick resolves the SID and name
    /// again for whoever is logged on.
    /// </summary>
    public void OnPowerResumeOrSessionEnd()
    {
        Interlocked.Exchange(ref _consecutiveAbsentTicks, 0);
        _sid = string.Empty;
        _username = string.Empty;
    }

    public void OnSystemShutdown()
    {
        _shuttingDown = true;
    }

	private bool _restartTimer = false;

	private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
	{
		// The timer is restarted in finally unless shutdown is under way or kiosk mode was just
		// disabled, and the event reports that choice. A tick that finds kiosk mode off, or fails
		// with an exception, still restarts but leaves the absence count unchanged.
		_restartTimer = true;
		try
		{
			if (_shuttingDown)
			{
				_restartTimer = false;
				return;
			}

			if (!IsKioskMode())
			{
				return;
			}

			if (IsKioskStarterRunning() || IsLauncherInstallerRunning())
			{
				Interlocked.Exchange(ref _consecutiveAbsentTicks, 0);
				return;
			}

			// Tolerate single missed ticks. Only disable kiosk mode after
			// AbsentTicksThreshold consecutive absent ticks (~5 min at default TimerIntervalMs).
			if (Interlocked.Increment(ref _consecutiveAbsentTicks) >= AbsentTicksThreshold)
			{
				_restartTimer = false;
				DisableKiosk();
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, ex.Message);
		}
		finally
		{
			if (_restartTimer)
			{
				Start();
			}

			TimerElapsedProcessed?.Invoke(this, _restartTimer);
		}
	}

    private bool IsKioskMode()
    {
        var key = GetOSUserRegistryKey(ShellKey);
		if (key == null)
		{
			return false;
		}

		try
		{
			// A missing value reads as empty, so the check returns false. The comparison is exact
			// and case-sensitive on the full path.
			return (string?)key.GetValue(ShellValueName, string.Empty) == KioskStarterPath;
		}
		finally
		{
			key.Close();
		}
	}

    private IRegistryKey? GetOSUserRegistryKey(string path)
    {
        try
        {
            var sid = GetOSSid();

            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }

            // The key is opened writable because DeleteShellValue uses the same helper to delete
            // the Shell value.
            return _registryFactory.GetHKUsers().CreateOrOpenSubKey($@"{sid}\{path}", true);
        }        
        catch (Exception ex)
        {
			Log.Error(ex, ex.Message);
			return null;
        }
    }

	private string GetOSSid()
	{
        try
        {
			if (string.IsNullOrEmpty(_sid))
			{
				using(_impersonation.ImpersonateCurrentUser())
				{
					_sid = _impersonation.GetCurrentSid();
					var currentName = _impersonation.GetCurrentName();
					var currentNameSplitted = currentName.Split('\\');
					_username = currentNameSplitted.Length > 1 ? currentNameSplitted.Last() : currentName;
				}
			}

            return _sid;
        }       
		catch (Impersonation.CannotFindExplorerException)
        {
			Log.Information("Explorer is not running yet");
			return string.Empty;
		}
    }

    private bool IsKioskStarterRunning()
    {
		return IsProcessRunning(KioskStarter);
    }

    private bool IsLauncherInstallerRunning()
    {
		
		return IsProcessRunning(PackageInstaller) || IsProcessRunning(ServiceInstaller) || IsAnyProcessWithPrefixRunning(LauncherInstallerPrefix, LauncherDecoupledInstallerAppPrefix, LauncherDecoupledInstallerServicePrefix);
    }

    private bool IsProcessRunning(string processName)
    {
		return _systemProcesses.GetProcessesByName(processName).FirstOrDefault() != null;
	}

	private bool IsAnyProcessWithPrefixRunning(params string[] prefixes)
	{
		// StartsWith here is culture-sensitive and case-sensitive, and each call scans every
		// running process.
		return _systemProcesses.GetProcesses().Any(process => prefixes.Any(prefix => process.ProcessName.StartsWith(prefix)));
	}

    private void DisableKiosk()
    {
		// This runs only after IsKioskMode succeeded in the same tick, so GetOSSid has already
		// filled _username. The values file and the Shell value are removed before
		// DisableKioskMode reboots the device, so the device does not come back with the kiosk
		// starter as its shell.
		Log.Fatal($"{KioskStarter} is not running!!!! This should never happen. Disabling kiosk mode and rebooting device for {LauncherAppName} with user {_username}.");

		DeleteAppValues(LauncherAppName);

		DeleteShellValue();
		_kiosk.DisableKioskMode(_username, LauncherAppName);
    }

    private void DeleteShellValue()
    {
        try
        {
            var key = GetOSUserRegistryKey(ShellKey);
			if (key == null)
			{
				Log.Error("DeleteShellValue: OS user registry key not found.");
				return;
			}

			try
			{
				key.DeleteValue(ShellValueName, false);
			}
			finally
			{
				key.Close();
			}
		}
        catch (Exception ex)
        {
			Log.Error(ex, ex.Message);
        }
    }

	private void DeleteAppValues(string appName)
    {
        try
        {
			// Builds the path of the stored values file inside the app's package LocalState
			// folder, under the cached user's profile on the system drive. A missing file is not
			// treated as an error.
			var appValuesPath = Path.Combine(LocalAppDataPackages, $"Gartanex.{appName}_dd93t4t878ybj", LocalState, AppValuesFile);
			if (_files.FileExists(appValuesPath))
			{
				_files.Delete(appValuesPath);
			}
        }
        catch (Exception ex)
        {
			Log.Error(ex, ex.Message);
        }
    }
}
