using System.Collections.Generic;
using SpotWin32Service.Helpers;

namespace SpotWin32Service.Kiosk;

/// <summary>
/// Windows settings kept one a line in a file.
/// </summary>
public interface IIOWindowsSettingsFile
{
    List<string> LoadWindowsSettingsFromFile(string dataFilePath, IFileStream? fileStream = null, IStreamReader? reader = null);

    void SaveWindowsSettingsToFile(string WindowsSettings, string dataFilePath, IFileStream? fileStream = null);
}
