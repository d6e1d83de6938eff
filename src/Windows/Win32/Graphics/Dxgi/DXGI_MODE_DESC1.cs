/*
 * The same display mode fields as DXGI_MODE_DESC, in the same order, with a Stereo flag appended
 * at the end.
 */
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Dxgi;

internal partial struct DXGI_MODE_DESC1
{
    internal uint Width;

    internal uint Height;

    internal DXGI_RATIONAL RefreshRate;

    internal DXGI_FORMAT Format;

    internal DXGI_MODE_SCANLINE_ORDER ScanlineOrdering;

    internal DXGI_MODE_SCALING Scaling;

    internal Windows.Win32.Foundation.BOOL Stereo;
}
