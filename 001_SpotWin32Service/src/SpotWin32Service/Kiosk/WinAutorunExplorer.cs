/*
 * Blocks and restores drive autorun by writing the NoDriveTypeAutoRun policy value under
 * HKEY_LOCAL_MACHINE, remembering the value it replaced in a file next to the running assembly.
 * Disable saves the current value once, writing NO_VALUE when there was none, then sets 181.
 * Enable restores the saved value or deletes the entry, but only while the registry still holds
 * 181, and always removes the saved file. The registry key is opened once in the constructor and
 * reused by every call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using SpotWin32Service.Registry;

using Spot.Common.Win32;

using Serilog;

namespace SpotWin32Service.Kiosk;

public class WinAutorunExplorer : IWinAutorunExplorer
{
    public const string REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    public const string REG_DRIVE_KEY = @"NoDriveTypeAutoRun";
    public const int REG_KEY_VALUE = 181;
    public const int REG_KEY_DEFAULT = 145;

    const string NO_VALUE = "no_value";

    readonly string savedRefPath;
    readonly IRegistryKey _registryKey;
	private readonly ISystemFile _systemFile;

	public WinAutorunExplorer() : this(new RegistryKeyFactory(), new SystemFile()) { }

    private readonly ILogger _log = Log.ForContext<WinAutorunExplorer>();

    public WinAutorunExplorer(IRegistryKeyFactory registryFactory, ISystemFile systemFile)
    {
        var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        savedRefPath = path + "\\NoDriveTypeAutoRun";
        _registryKey = registryFactory.GetHKLocalMachine().CreateOrOpenSubKey(REG_KEY, true);
		_systemFile = systemFile;
		_log.Debug("WinAutorunExplorer ready savedRefPath: " + savedRefPath);
    }

    /// <summary>
    /// Enable the file explorer allowing it to open
    /// </summary>
    /// <returns>true-if enabled, false-cannot enable it</returns>
    public bool Enable()
    {
        _log.Debug("Enable the file explorer allowing it to open");
        try
        {
            var savedValue = LoadSavedRef();
            // An absent value reads as 145, the default.
            var currentValue = _registryKey.GetValue(REG_DRIVE_KEY, REG_KEY_DEFAULT);
            if (currentValue == null) return true;
            var currentValueText = currentValue.ToString();
            // Worked case: an original 145 was saved as "145" and Disable set 181, so Enable now
            // writes 145 back. If another value replaced 181 in the meantime, the registry is left
            // alone. If the saved text is "181", nothing changes.
            if (currentValueText == REG_KEY_VALUE.ToString())
            {
                if (savedValue != currentValueText)
                {
                    if (savedValue == "" || savedValue == NO_VALUE)
                    {
                        _log.Debug("Delete registry key");
                        _registryKey.DeleteValue(REG_DRIVE_KEY, false);
                    }
                    else
                    {
                        // Saved text that does not parse falls back to 145 rather than leaving
                        // 181.
                        if (!int.TryParse(savedValue, out var value))
                        {
                            value = REG_KEY_DEFAULT;
                        }

                        _log.Debug($"Set registry key to saved value {value}");
                        _registryKey.SetValue(REG_DRIVE_KEY, value);
                    }
                }
            }

            DeleteSavedRef();

            return true;
        }
        catch (Exception ex)
        {
			_log.Error(ex, "Unable to enable explorer");
        }
        return false;
    }

    /// <summary>
    /// Disable the file explorer from opening
    /// </summary>
    /// <returns>true-if disabled, false-cannot disable it</returns>
    public bool Disable()
    {
        _log.Debug("Disable the file explorer from opening");
        try
        {
            var currentValueObj = _registryKey.GetValue(REG_DRIVE_KEY, "");
            // The value is saved only when no saved file exists, so repeated Disable calls keep
            // the value from before the first call instead of recording 181. A read failure also
            // returns "", which leads to a new save.
            if (LoadSavedRef() == "")
            {
                _log.Debug($"Save current registry value {currentValueObj}");
                SaveCurrentRef(currentValueObj != null && currentValueObj.ToString() != "" ? currentValueObj.ToString() : NO_VALUE);
            }
            _registryKey.SetValue(REG_DRIVE_KEY, REG_KEY_VALUE);

            return true;
        }
        catch (Exception ex)
        {
			_log.Error(ex, "Unable to disable explorer");
        }
        return false;
    }

    private void SaveCurrentRef(string currentValue)
    {
        _log.Debug("Save current registry key: " + currentValue);
        try
        {
			// A failed write is only logged, so Disable still sets 181. A later Enable then finds
			// no saved file and deletes the value.
			_systemFile.WriteToStream(savedRefPath, currentValue);
        }        
		catch (Exception ex)
        {
			_log.Error(ex, "SaveCurrentRef() exception->{message}", ex.Message);
        }
    }

    private string LoadSavedRef()
    {
        _log.Debug("Load saved registry key");
		// Returns "" both when the file is missing and when reading it fails; callers treat that
		// as nothing saved.
		string savedKey = "";
		try
        {
			if (!_systemFile.FileExists(savedRefPath))
			{
				_log.Debug("No saved key found");
				return savedKey;
			}

			savedKey = _systemFile.ReadAllText(savedRefPath);
        }        
		catch (Exception ex)
        {
			_log.Error(ex, "LoadSavedRef() exception->{message}", ex.Message);
        }

        return savedKey;
    }

    private bool DeleteSavedRef()//return true if deleted OR if no file exists
    {
		// Returns true in every path, including when Delete throws.
		try
        {
			if (!_systemFile.FileExists(savedRefPath))
			{
				_log.Debug("No saved key found");
				return true;
			}

			_systemFile.Delete(savedRefPath);
        }        
		catch (Exception ex)
        {
			_log.Error(ex, "DeleteSavedRef() exception->{message}",ex.Message);
        }
        return true;
    }
}
