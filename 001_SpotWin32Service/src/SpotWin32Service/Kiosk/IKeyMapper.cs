namespace SpotWin32Service.Kiosk;

/// <summary>
/// Builds the Scancode Map value from key remappings.
/// </summary>
public interface IKeyMapper
{
    bool Add(KeyMapper.Key key, KeyMapper.Key to);

    byte[] GetRegistryEntryBytes();
}
