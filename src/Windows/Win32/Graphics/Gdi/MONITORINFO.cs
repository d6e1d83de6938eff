using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Gdi;

/// <summary>A monitor's bounds and work area (winuser.h); cbSize must be set before GetMonitorInfo.</summary>
internal partial struct MONITORINFO
{
    internal uint cbSize;
    internal RECT rcMonitor;
    internal RECT rcWork;
    internal uint dwFlags;
}
