/*
 * Describes a surface by pixel size, format and sample settings for multisampling.
 */
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Dxgi;

internal partial struct DXGI_SURFACE_DESC
{
    internal uint Width;

    internal uint Height;

    internal DXGI_FORMAT Format;

    internal DXGI_SAMPLE_DESC SampleDesc;
}
