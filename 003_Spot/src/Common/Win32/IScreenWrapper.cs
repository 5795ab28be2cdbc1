namespace Spot.Common.Win32
{
    /// <summary>
    /// One display: whether it is the primary one, and where it lies on the desktop.
    /// </summary>
    public interface IScreenWrapper
    {
        bool Primary { get; }

        System.Drawing.Rectangle Bounds { get; }
    }
}
