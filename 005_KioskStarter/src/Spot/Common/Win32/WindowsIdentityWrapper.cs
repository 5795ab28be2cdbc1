using Spot.Common.Win32.Entities;
using System.Security.Principal;

namespace Spot.Common.Win32;
/// <summary>
/// Holds a WindowsIdentity built from a raw token so callers can read the account name through an
/// interface. Disposing it releases the identity's copy of the token.
/// </summary>
public class WindowsIdentityWrapper(nint token) : IWindowsIdentityWrapper
{
    /// <summary>
    /// The identity is built here, so an invalid token makes construction of the wrapper throw.
    /// </summary>
    private WindowsIdentity _windowsIdentity = new(token);
    public string Name => _windowsIdentity.Name;

    public void Dispose() => _windowsIdentity.Dispose();
}
