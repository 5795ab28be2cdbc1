/*
 * Abstraction for the executing assembly's location and for reading an assembly's embedded
 * resource as text.
 */
using System.Reflection;

namespace Spot.Common.Wrappers
{
    public interface IAssemblyWrapper
    {
        string ExecutingAssemblyLocation { get; }

        string ReadResourceFileContent(Assembly assembly, string resourceName);
    }
}
