using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// Monitor is the GDI handle of the display, the key that joins DXGI outputs to monitors.
/// </summary>
internal partial struct DXGI_OUTPUT_DESC
{
    internal __char_32 DeviceName;

    internal Windows.Win32.Foundation.RECT DesktopCoordinates;

    internal Windows.Win32.Foundation.BOOL AttachedToDesktop;

    internal DXGI_MODE_ROTATION Rotation;

    internal Windows.Win32.Graphics.Gdi.HMONITOR Monitor;
}
