using System;
using Microsoft.Win32;

namespace Spot.Common.Win32
{
    /// <summary>
    /// System events, replaceable in tests.
    /// </summary>
    public interface ISystemEventsWrapper
    {
        /// <summary>
        /// Raised when a display is added or removed, or its resolution changes.
        /// </summary>
        event EventHandler DisplaySettingsChanged;
    }

    public class SystemEventsWrapper : ISystemEventsWrapper
    {
        public event EventHandler DisplaySettingsChanged
        {
            add => SystemEvents.DisplaySettingsChanged += value;
            remove => SystemEvents.DisplaySettingsChanged -= value;
        }
    }
}
