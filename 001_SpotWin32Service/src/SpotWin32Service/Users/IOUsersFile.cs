/*
 * Keeps a plain-text list of user names at a given path, one name per line in UTF-8.
 * SaveUserToFile appends a single name, and LoadUsersFromFile reads every line back into a list.
 * RemoveUserFromFile loads that list, drops the name and rewrites the file with what is left.
 * Streams and readers can be passed in, and each method disposes whatever it uses, including ones
 * it was given. Errors are logged and not thrown, so a caller sees either a shorter list or an
 * unchanged file.
 */
using Serilog;
using SpotWin32Service.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SpotWin32Service.Users
{
    public class IOUsersFile : IIOUsersFile
    {
        private static readonly ILogger _log = Log.ForContext<IOUsersFile>();

        private IFile _file;
        public IOUsersFile() : this(new FileAdapter())
        {
        }

        public IOUsersFile(IFile file)
        {
            _file = file;
        }

        public void SaveUserToFile(string UserName, string dataFilePath, IFileStream? fileStream = null)
        {
            _log.Debug("SaveUserToFile({UserName})", UserName);
            try
            {
                if (fileStream == null)
                {
                    // Append mode creates the file when it is missing and writes after any
                    // existing content.
                    fileStream = new FileStreamAdapter(dataFilePath, FileMode.Append, FileAccess.Write);
                }

                // A stream passed in by the caller is disposed here as well, so it cannot be
                // reused after the call.
                using(fileStream)
                {
                    // GetBytes does not emit the byte-order mark that UTF8Encoding(true) allows,
                    // so only the name and a newline are written, with no mark at the start of the
                    // file.
                    Byte[] info = new UTF8Encoding(true).GetBytes(
                        UserName + Environment.NewLine);
                    // Add some information to the file.
                    fileStream.Write(info, 0, info.Length);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "SaveUserToFile() exception->{message}", ex.Message);
            }
        }

        public List<string> LoadUsersFromFile(string dataFilePath, IFileStream? fileStream = null, IStreamReader? reader = null)
        {
            List<string> result = new();

            try
            {
                if (!_file.Exists(dataFilePath))
                {
                    // A missing file gives an empty list without opening any stream.
                    return result;
                }

                fileStream ??= new FileStreamAdapter(dataFilePath, FileMode.Open, FileAccess.Read);

                // The reader wraps the same stream, and both are disposed on exit, the reader
                // first.
                reader ??= new StreamReaderAdapter(fileStream);

                using (fileStream)
                {
                    using (reader)
                    {
                        while (!reader.EndOfStream())
                        {
                            result.Add(reader.ReadLine());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If reading fails partway through, the names read up to that point are still
                // returned.
                _log.Error(ex, "LoadUsersFromFile() exception->{message}", ex.Message);
            }

            return result;
        }

        public void RemoveUserFromFile(string UserName, string dataFilePath, IFileStream? fileStream = null, IFileStream? fileStream2 = null, IStreamReader? reader = null)
        {
            _log.Debug("RemoveUserFromFile({UserName})", UserName);
            try
            {
                if (!_file.Exists(dataFilePath))
                {
                    return;
                }

                // fileStream2 and reader serve this read, while fileStream is kept for the rewrite
                // below; they must be separate streams because the read disposes its own.
                List<string> users = LoadUsersFromFile(dataFilePath, fileStream2, reader);

                // A read that failed gives a list without the user; the file is then left as it is
                // rather than rewritten with what was read.
                if (!users.Remove(UserName))
                {
                    return;
                }

                // Create truncates the file, so the remaining names replace its whole content.
                // Remove drops only the first match, so a file holding a, b, a loses "a" and
                // becomes b, a.
                fileStream ??= new FileStreamAdapter(dataFilePath, FileMode.Create, FileAccess.Write);

                using (fileStream)
                {
                    foreach (string user in users)
                    {
                        Byte[] info = new UTF8Encoding(true).GetBytes(user + Environment.NewLine);
                        fileStream.Write(info, 0, info.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "RemoveUserFromFile() exception->{message}", ex.Message);
            }
        }
    }
}
