/*
 * Abstraction exposing the operating-system version, so it can be replaced in tests.
 */
using System;

namespace Spot.Common.Wrappers
{
    public interface ISystemInfo
    {
        OperatingSystem OSVersion { get; }
    }
}
