/*
 * Abstraction for obtaining the current UTC time from a network source.
 */
using System;

namespace Spot.Common
{
    public interface INetworkTime
    {
        DateTime GetNetworkUtcTime();
    }
}
