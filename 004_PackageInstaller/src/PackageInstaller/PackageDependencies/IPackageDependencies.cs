/*
 * Supplies the dependency list that Install stages and copies file by file.
 */
using System.Collections.Generic;

namespace PackageInstaller.PackageDependencies
{
    public interface IPackageDependencies
    {
        List<PackageDependency> GetPackageDependencies();
    }
}
