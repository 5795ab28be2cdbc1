/*
 * Builds a WindowsIdentityWrapper around a raw token handle and returns it as an
 * IWindowsIdentityWrapper.
 */
using Spot.Common.Win32.Entities;

namespace Spot.Common.Win32
{
    public class WindowsIdentityFactory : IWindowsIdentityFactory
    {
        public IWindowsIdentityWrapper Create(nint token) => new WindowsIdentityWrapper(token);
    }
}
