/*
 * Wraps machine name, system directory, user identity and the list of logical drives behind an
 * interface.
 */
namespace Spot.Common.Win32;

public interface IEnvironmentWrapper
{
    string MachineName { get; }
    string SystemDirectory { get; }
    string UserDomainName { get; }
    string UserName { get; }

    string[] GetLogicalDrives();
}
