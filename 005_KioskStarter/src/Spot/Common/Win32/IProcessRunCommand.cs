namespace Spot.Common.Win32;

/// <summary>
/// Takes one command string, with an optional custom-encoding flag, and returns a string.
/// </summary>
public interface IProcessRunCommand
{
    string WriteLine(string cmd, bool customEncoding = false);
}
