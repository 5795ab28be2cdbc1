using System.Linq;
using System.Management;

namespace Spot.Common.Win32
{
    /// <summary>
    /// WMI queries through System.Management.
    /// </summary>
    public class ManagementObjectSearcherWrapper : IManagementObjectSearcherWrapper
    {
        public ManagementObjectCollection ExecuteQuery(string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                return searcher.Get();
            }
        }

        public ManagementObjectCollection ExecuteQuery(SelectQuery query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                return searcher.Get();
            }
        }

        /// <summary>
        /// The property of the first instance that matches, or null when none does.
        /// </summary>
        public string GetElement(string className, string condition, string selectedProperty)
        {
            SelectQuery query = new SelectQuery(className, condition, new[] { selectedProperty });
            return ExecuteQuery(query).Cast<ManagementBaseObject>()
                .Select(item => item[selectedProperty]?.ToString())
                .FirstOrDefault();
        }
    }
}
