/*
 * Reads and appends plain-text settings lines on disk through the IFile and stream adapters, so
 * tests can pass fakes for the existence check, the stream and the reader. Loading returns every
 * line of an existing file, or an empty list when the file is missing or cannot be read. Saving
 * appends one UTF-8 line per call. Both methods log exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using SpotWin32Service.Helpers;

using Serilog;

namespace SpotWin32Service.Kiosk;

public class IOWindowsSettingsFile : IIOWindowsSettingsFile
{
    static readonly ILogger _log = Log.ForContext<IOWindowsSettingsFile>();

    private IFile _file;

    public IOWindowsSettingsFile() : this(new Helpers.FileAdapter())
    {

    }

    public IOWindowsSettingsFile(IFile file)
    {
        this._file = file;
    }

    /// <summary>
    /// Any stream or reader passed in is disposed by the using blocks here, so the caller gives up
    /// ownership. If reading fails part way, the lines already read are still returned.
    /// </summary>
    public List<string> LoadWindowsSettingsFromFile(string dataFilePath, IFileStream? fileStream = null, IStreamReader? reader = null)
    {
        var res = new List<string>();
        try
        {
            if (!_file.Exists(dataFilePath))
            {
                return res;
            }

            fileStream = fileStream ?? new FileStreamAdapter(dataFilePath, FileMode.Open, FileAccess.Read);
            reader = reader ?? new StreamReaderAdapter(fileStream);
                using (fileStream)
            {

                using (reader)
                {

                    while (!reader.EndOfStream())
                    {
                        res.Add(reader.ReadLine());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "LoadUsersFromFile() exception->{message}", ex.Message);
        }
        return res;
    }


    public void SaveWindowsSettingsToFile(string WindowsSettings, string dataFilePath, IFileStream? fileStream = null)
    {
        _log.Debug("SaveWindowsSettingsToFile({UserName})", WindowsSettings);
        try
        {
            // FileMode.Append creates the file when it is missing and writes after any existing
            // content. GetBytes does not emit the UTF-8 preamble, so no byte-order mark is written
            // in the middle of the file.
            fileStream = fileStream ?? new FileStreamAdapter(dataFilePath, FileMode.Append, FileAccess.Write);
            using (fileStream) // using is important !
            {
                var encoding = new UTF8Encoding(true);
                byte[] WindowsSettingsArray = encoding.GetBytes(WindowsSettings + Environment.NewLine);
                fileStream.Write(WindowsSettingsArray, 0, WindowsSettingsArray.Length);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "SaveUserToFile() exception->{message}", ex.Message);
        }
    }
}
