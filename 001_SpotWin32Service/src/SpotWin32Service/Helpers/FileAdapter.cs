/*
 * Wraps File.Exists, FileStream and StreamReader behind interfaces so file reads and writes can be
 * swapped out. StreamReaderAdapter reads from the Stream of a given IFileStream.
 */
using System;
using System.IO;

namespace SpotWin32Service.Helpers
{
    public interface IFile
    {
        bool Exists(string path);
    }

    public class FileAdapter : IFile
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }
    }

    public interface IFileStream : IDisposable
    {
        Stream Stream { get; }

        void Write(byte[] array, int offset, int count);
    }

    public class FileStreamAdapter : IFileStream
    {
        private readonly FileStream _fileStream;

        public FileStreamAdapter(string path, FileMode mode, FileAccess access)
        {
            // The mode and access pass straight to FileStream, which opens the file here and
            // throws if it cannot.
            _fileStream = new FileStream(path, mode, access);
        }

        /// <summary>
        /// Exposes the FileStream itself, so reads through it move the same position that Write
        /// uses.
        /// </summary>
        public Stream Stream => _fileStream;

        public void Write(byte[] array, int offset, int count)
        {
            _fileStream.Write(array, offset, count);
        }

        public void Dispose()
        {
            _fileStream.Dispose();
        }
    }

    public interface IStreamReader : IDisposable
    {
        bool EndOfStream();

        string ReadLine();
    }

    public class StreamReaderAdapter : IStreamReader
    {
        private readonly StreamReader _reader;

        public StreamReaderAdapter(IFileStream fileStream)
        {
            // Disposing the reader also closes the underlying file stream, so the IFileStream must
            // not be used after that.
            _reader = new StreamReader(fileStream.Stream);
        }

        public bool EndOfStream()
        {
            return _reader.EndOfStream;
        }

        public string ReadLine()
        {
            return _reader.ReadLine();
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
