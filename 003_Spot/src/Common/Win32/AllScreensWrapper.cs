using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Spot.Common.Win32
{
    /// <summary>
    /// Every display that Windows Forms' Screen reports.
    /// </summary>
    public class AllScreensWrapper : IAllScreensWrapper
    {
        public IScreenWrapper[] AllScreens => Screen.AllScreens.Select(screen => (IScreenWrapper)new ScreenWrapper(screen)).ToArray();
    }

    public class ScreenWrapper : IScreenWrapper
    {
        private readonly Screen _screen;

        public ScreenWrapper(Screen screen)
        {
            _screen = screen;
        }

        public bool Primary => _screen.Primary;

        public Rectangle Bounds => _screen.Bounds;
    }
}
