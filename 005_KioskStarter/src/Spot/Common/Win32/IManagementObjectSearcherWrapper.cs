/*
 * Wraps WMI queries: run a query string or a SelectQuery, or read one property from a class that
 * matches a condition.
 */
using System.Management;

namespace Spot.Common.Win32;

public interface IManagementObjectSearcherWrapper
{
    ManagementObjectCollection ExecuteQuery(string query);
    ManagementObjectCollection ExecuteQuery(SelectQuery query);
    string GetElement(string className, string condition, string selectedProperty);
}
