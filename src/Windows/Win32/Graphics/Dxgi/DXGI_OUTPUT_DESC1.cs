using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The luminance fields are in nits; ColorSpace tells whether the output is in HDR mode.
/// </summary>
internal partial struct DXGI_OUTPUT_DESC1
{
    internal __char_32 DeviceName;

    internal Windows.Win32.Foundation.RECT DesktopCoordinates;

    internal Windows.Win32.Foundation.BOOL AttachedToDesktop;

    internal DXGI_MODE_ROTATION Rotation;

    internal Windows.Win32.Graphics.Gdi.HMONITOR Monitor;

    internal uint BitsPerColor;

    internal DXGI_COLOR_SPACE_TYPE ColorSpace;

    internal __float_2 RedPrimary;

    internal __float_2 GreenPrimary;

    internal __float_2 BluePrimary;

    internal __float_2 WhitePoint;

    internal float MinLuminance;

    internal float MaxLuminance;

    internal float MaxFullFrameLuminance;
}
