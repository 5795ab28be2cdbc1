namespace Spot.Common.Win32
{
    /// <summary>
    /// One monitor as EnumDisplayMonitors reports it; Density is the effective DPI over 96.
    /// </summary>
    public class DisplayInfo
    {
        public string Availability { get; set; }
        public int ScreenHeight { get; set; }
        public int ScreenWidth { get; set; }
        public WindowsApiWrapper.RECT MonitorArea { get; set; }
        public WindowsApiWrapper.RECT WorkArea { get; set; }
        public double Density { get; set; }
    }
}
