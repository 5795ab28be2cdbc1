/*
 * An in-memory ISystemRegistry for tests. Each key lives in one flat dictionary under its full
 * path with an HKCU\ or HKLM\ prefix, and each FakeKey keeps its own dictionary of values. The
 * open methods only look a path up and never create one. CreateSubkey goes through Add, which
 * reuses an existing key. The writable flag and value kinds are accepted but not stored.
 */
extern alias PackageInstallerExe;

using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using PackageInstallerExe::InstallersCommonClasses;

namespace Tests.Installers
{
    /// <summary>
    /// Registry keys in memory, by full path; a key that was not created comes back null.
    /// </summary>
    public class FakeSystemRegistry : ISystemRegistry
    {
        public readonly Dictionary<string, FakeKey> Keys = new Dictionary<string, FakeKey>();

        public FakeKey Add(string path)
        {
            if (!Keys.TryGetValue(path, out FakeKey key))
            {
                // Adding a path that exists returns the same key, so values set earlier survive a
                // second create.
                Keys[path] = key = new FakeKey(this, path);
            }
            return key;
        }

        public ISystemRegistryKey OpenOriginalUserSubKey(string name, bool writable) => Keys.TryGetValue(@"HKCU\" + name, out FakeKey key) ? key : null;

        public ISystemRegistryKey OpenLocalMachineSubKey(string name, bool writable) => Keys.TryGetValue(@"HKLM\" + name, out FakeKey key) ? key : null;

        public class FakeKey : ISystemRegistryKey
        {
            private readonly FakeSystemRegistry _registry;
            private readonly string _path;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

            public FakeKey(FakeSystemRegistry registry, string path)
            {
                _registry = registry;
                _path = path;
            }

            public ISystemRegistryKey CreateSubkey(string name) => _registry.Add(_path + @"\" + name);
            public void DeleteSubKeyTree(string name) => _registry.Keys.Remove(_path + @"\" + name);
            public void DeleteValue(string name) => Values.Remove(name);
            public object GetValue(string name) => Values.TryGetValue(name, out object value) ? value : null;
            public void SetValue(string name, object value, RegistryValueKind type) => Values[name] = value;
            /// <summary>
            /// Only direct children are listed: a path counts when it starts with this key's path
            /// and a backslash and has no further backslash. Under HKLM\A, HKLM\A\B gives B and
            /// HKLM\A\B\C is left out.
            /// </summary>
            public string[] GetSubKeyNames() => _registry.Keys.Keys
                .Where(path => path.StartsWith(_path + @"\") && !path.Substring(_path.Length + 1).Contains(@"\"))
                .Select(path => path.Substring(_path.Length + 1)).ToArray();
        }
    }
}
