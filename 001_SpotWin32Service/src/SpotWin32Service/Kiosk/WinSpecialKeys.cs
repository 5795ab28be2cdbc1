/*
 * Remaps the keys WinLeft, WinRight, AltLeft, CtrlLeft and CtrlRight to Disable machine-wide by
 * writing a Scancode Map value, and restores them by deleting that value. KeyMapper builds the map
 * bytes once in the constructor, and every Disable reuses them. Windows reads this value at
 * startup, so changes apply after a restart.
 */
using System;

using SpotWin32Service.Registry;

using Serilog;

namespace SpotWin32Service.Kiosk;

public class WinSpecialKeys : IWinSpecialKeys
{
    public const string REG_KEY = @"System\CurrentControlSet\Control\Keyboard Layout";
    public const string REG_SPECIAL_KEYS = "Scancode Map";

    readonly IRegistryKey _registryKey;

    readonly byte[] _regEntryBytes;

    public WinSpecialKeys() : this(new RegistryKeyFactory(), new KeyMapper())
    {

    }

    private readonly ILogger _log = Log.ForContext<WinSpecialKeys>();

    public WinSpecialKeys(IRegistryKeyFactory registryFactory, IKeyMapper keyMapper)
    {
        try
        {
            _registryKey = registryFactory.GetHKLocalMachine().CreateOrOpenSubKey(REG_KEY, true);

            keyMapper.Add(KeyMapper.Key.WinLeft, KeyMapper.Key.Disable);
            keyMapper.Add(KeyMapper.Key.WinRight, KeyMapper.Key.Disable);
            keyMapper.Add(KeyMapper.Key.AltLeft, KeyMapper.Key.Disable);
            keyMapper.Add(KeyMapper.Key.CtrlLeft, KeyMapper.Key.Disable);
            keyMapper.Add(KeyMapper.Key.CtrlRight, KeyMapper.Key.Disable);

            // Five mappings give 36 bytes: a 12-byte header with an entry count of 6, twenty bytes
            // of entries and a four-byte terminator.
            _regEntryBytes = keyMapper.GetRegistryEntryBytes();

            _log.Debug("Win special keys enabler/disabler is ready!");
        }
        catch (Exception ex)
        {
			// If construction fails, the fields stay null, so Disable and Enable end up in their
			// catch blocks and return false.
			_log.Error(ex, "Cannot use Registry!");
        }
    }

    public bool Disable()
    {
        try
        {
            // Deleting first clears any existing value before the new binary value is written; a
            // missing value does not throw here.
            _registryKey.DeleteValue(REG_SPECIAL_KEYS, false);
            _registryKey.SetValue(REG_SPECIAL_KEYS, _regEntryBytes);
            _log.Information("Win special keys are DISABLED: {keys}", _regEntryBytes);
            return true;
        }
        catch (Exception ex)
        {
			_log.Error(ex, "Unable to disable special keys!");
        }
        return false;
    }

    public bool Enable()
    {
        try
        {
            _registryKey.DeleteValue(REG_SPECIAL_KEYS, false);
            _log.Information("Win special keys are ENABLED");
            return true;
        }
        catch (Exception ex)
        {
			_log.Error(ex, "Unable to enable special keys!");
        }
        return false;
    }
}
