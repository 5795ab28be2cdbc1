/*
 * Abstraction over the environment's drive list and special-folder lookup, so callers can
 * substitute it.
 */
using System;

namespace Spot.Common
{
    public interface IEnvironmentWrapper
    {
        string[] GetLogicalDrives();

        string GetFolderPath(Environment.SpecialFolder specialFolder);
    }
}
