namespace Spot.Common.Win32
{
    /// <summary>
    /// File operations, replaceable in tests.
    /// </summary>
    public interface ISystemFile
    {
        bool FileExists(string path);

        void Delete(string path);

        string ReadAllText(string path);

        void Copy(string sourceFileName, string destFileName, bool overwrite);

        /// <summary>
        /// Writes the text as the file's whole content, creating or replacing it.
        /// </summary>
        void WriteToStream(string path, string text);

        void SetIsReadOnly(string path, bool isReadOnly);
    }
}
