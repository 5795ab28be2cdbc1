/*
 * Gives the executing assembly's file location and reads a named embedded resource of a given
 * assembly to the end as text.
 */
using System.IO;
using System.Reflection;

namespace Spot.Common.Wrappers
{
    public class AssemblyWrapper : IAssemblyWrapper
    {
        public string ExecutingAssemblyLocation => Assembly.GetExecutingAssembly().Location;

        public string ReadResourceFileContent(Assembly assembly, string resourceName)
        {
            // A resource name the assembly lacks yields a null stream, which makes the
            // StreamReader constructor throw.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
