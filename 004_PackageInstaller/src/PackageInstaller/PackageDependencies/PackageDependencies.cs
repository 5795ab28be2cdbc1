/*
 * Lists the executing assembly's manifest resources whose names start with a given prefix and
 * pairs each full resource name with the name left once that prefix is cut off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PackageInstaller.PackageDependencies
{
    /// <summary>
    /// The files an executable needs beside it: the manifest resources under a name prefix.
    /// </summary>
    public class PackageDependencies : IPackageDependencies
    {
        private readonly string _resourcePrefix;

        public PackageDependencies(string resourcePrefix)
        {
            _resourcePrefix = resourcePrefix;
        }

        public List<PackageDependency> GetPackageDependencies()
        {
            // For prefix "Files." and resource "Files.a.dll" the file name is "a.dll"; an empty
            // prefix matches every resource and keeps its full name.
            return Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Where(name => name.StartsWith(_resourcePrefix))
                .Select(name => new PackageDependency(name, name.Substring(_resourcePrefix.Length)))
                .ToList();
        }
    }

    /// <summary>
    /// An immutable pair: the full resource name and that name without the prefix.
    /// </summary>
    public class PackageDependency
    {
        public PackageDependency(string resourceName, string fileName)
        {
            ResourceName = resourceName;
            FileName = fileName;
        }

        public string ResourceName { get; }

        public string FileName { get; }
    }
}
