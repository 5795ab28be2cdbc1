using System.IO;

namespace Spot.Common.Win32
{
    public class SystemFile : ISystemFile
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public void WriteToStream(string path, string text)
        {
            using (StreamWriter writer = new StreamWriter(path, false))
            {
                writer.Write(text);
            }
        }

        public void SetIsReadOnly(string path, bool isReadOnly)
        {
            new FileInfo(path).IsReadOnly = isReadOnly;
        }
    }
}
