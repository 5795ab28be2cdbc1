namespace SpotWin32Service.Service
{
    /// <summary>
    /// Zoom meeting policies.
    /// </summary>
    public interface IZoom
    {
        void ForceShowControlsPanel(string userName = "");
    }
}
