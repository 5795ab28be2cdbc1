/*
 * Wraps System.DirectoryServices.DirectoryEntry behind two interfaces. One adapter object serves
 * both as the entry and as its child collection, and each child it adds or finds is wrapped in a
 * new adapter.
 */
using System.DirectoryServices;

namespace SpotWin32Service.Helpers
{
    /// <summary>
    /// An ADSI entry.
    /// </summary>
    public interface IDirectoryEntry
    {
        IDirectoryEntries GetChildren();

        object Invoke(string methodName, params object[] args);

        void CommitChanges();

        string GetPath();
    }

    /// <summary>
    /// The children of an ADSI entry.
    /// </summary>
    public interface IDirectoryEntries
    {
        IDirectoryEntry Add(string name, string schemaClassName);

        IDirectoryEntry Find(string name, string schemaClassName);

        void Remove(IDirectoryEntry entry);
    }

    /// <summary>
    /// Wraps a DirectoryEntry, and stands for its children too.
    /// </summary>
    public class DirectoryEntryAdapter : IDirectoryEntry, IDirectoryEntries
    {
        private readonly DirectoryEntry _entry;

        public DirectoryEntryAdapter(string path) : this(new DirectoryEntry(path))
        {
        }

        public DirectoryEntryAdapter(DirectoryEntry entry)
        {
            _entry = entry;
        }

        /// <summary>
        /// Returns the same object, since the IDirectoryEntries members act on _entry.Children.
        /// </summary>
        public IDirectoryEntries GetChildren() => this;

        public object Invoke(string methodName, params object[] args) => _entry.Invoke(methodName, args);

        public void CommitChanges() => _entry.CommitChanges();

        public string GetPath() => _entry.Path;

        public IDirectoryEntry Add(string name, string schemaClassName) => new DirectoryEntryAdapter(_entry.Children.Add(name, schemaClassName));

        /// <summary>
        /// Wraps whatever Children.Find returns in a new adapter, so the result itself is never
        /// null.
        /// </summary>
        public IDirectoryEntry Find(string name, string schemaClassName) => new DirectoryEntryAdapter(_entry.Children.Find(name, schemaClassName));

        /// <summary>
        /// The cast means Remove accepts only entries made by this adapter; any other
        /// IDirectoryEntry throws InvalidCastException.
        /// </summary>
        public void Remove(IDirectoryEntry entry) => _entry.Children.Remove(((DirectoryEntryAdapter)entry)._entry);
    }
}
