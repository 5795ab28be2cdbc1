using System.Security.Principal;

namespace Spot.Common.Win32
{
    /// <summary>
    /// Exposes only the account name of a Windows identity built from a token, so callers can
    /// depend on the interface instead of WindowsIdentity. Disposing it releases the identity's
    /// copy of the token.
    /// </summary>
    public class WindowsIdentityWrapper : IWindowsIdentityWrapper
    {
        private WindowsIdentity windowsIdentity;
        public string Name { get => windowsIdentity.Name; }

        public WindowsIdentityWrapper(nint token)
        {
            windowsIdentity = new WindowsIdentity(token);
        }

        public void Dispose() => windowsIdentity.Dispose();
    }
    /// <summary>
    /// Factory so code that turns tokens into identities can be given a substitute implementation.
    /// </summary>
    public class WindowsIdentityFactory : IWindowsIdentityFactory
    {
        public IWindowsIdentityWrapper Create(nint token)
        {
            return new WindowsIdentityWrapper(token);
        }
    }
}
