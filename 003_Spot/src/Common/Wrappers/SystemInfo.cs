using System;

namespace Spot.Common.Wrappers
{
    /// <summary>
    /// The running system's OS version.
    /// </summary>
    public class SystemInfo : ISystemInfo
    {
        public OperatingSystem OSVersion => Environment.OSVersion;
    }
}
