namespace Spot.Common.Win32
{
    /// <summary>
    /// The account name of a Windows identity; disposing it releases the identity.
    /// </summary>
    public interface IWindowsIdentityWrapper : System.IDisposable
    {
        string Name { get; }
    }

    /// <summary>
    /// Turns a token into an identity.
    /// </summary>
    public interface IWindowsIdentityFactory
    {
        IWindowsIdentityWrapper Create(nint token);
    }
}
