/*
 * Turns edge swipes off by writing 0 to the AllowEdgeSwipe policy through IRegistryKeySetAndSave,
 * and back on by undoing that write. Each call logs its outcome and returns false instead of
 * throwing.
 */
using System;

using SpotWin32Service.Registry;

using Serilog;

namespace SpotWin32Service.Kiosk;

/// <summary>
/// Edge swipes, turned off through the machine's EdgeUI policy.
/// </summary>
public interface IWinSwipeGestures
{
    bool Enable();

    bool Disable();
}

public class WinSwipeGestures : IWinSwipeGestures
{
    public const string REG_KEY = @"SOFTWARE\Policies\Microsoft\Windows\EdgeUI";
    public const string REG_ALLOW_EDGE_SWIPE = "AllowEdgeSwipe";
    /// <summary>
    /// REG_KEY_VALUE, 0, is what Disable writes. REG_KEY_DEFAULT, 1, is handed to Unset as the
    /// default.
    /// </summary>
    public const int REG_KEY_VALUE = 0;
    const int REG_KEY_DEFAULT = 1;

    private readonly IRegistryKeySetAndSave _registrySetAndSave;

    private readonly ILogger _log = Log.ForContext<WinSwipeGestures>();

    public WinSwipeGestures() : this(new RegistryKeySetAndSave())
    {
    }

    public WinSwipeGestures(IRegistryKeySetAndSave registrySetAndSave)
    {
        _registrySetAndSave = registrySetAndSave;
    }

    public bool Enable()
    {
        try
        {
            // Puts back the value found before Disable, or removes the policy if there was none.
            _registrySetAndSave.Unset(REG_KEY, REG_ALLOW_EDGE_SWIPE, REG_KEY_VALUE, REG_KEY_DEFAULT, string.Empty, true);
            _log.Information("Edge swipes are ENABLED");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Unable to enable edge swipes!");
        }
        return false;
    }

    public bool Disable()
    {
        try
        {
            // Passes an empty user name and local as true, as Enable does, so both calls act on
            // the same place.
            _registrySetAndSave.Set(REG_KEY, REG_ALLOW_EDGE_SWIPE, REG_KEY_VALUE, string.Empty, true);
            _log.Information("Edge swipes are DISABLED");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Unable to disable edge swipes!");
        }
        return false;
    }
}
