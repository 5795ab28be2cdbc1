namespace Spot.Common.Win32
{
    /// <summary>
    /// The account name of a Windows identity.
    /// </summary>
    public interface IWindowsIdentityWrapper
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
