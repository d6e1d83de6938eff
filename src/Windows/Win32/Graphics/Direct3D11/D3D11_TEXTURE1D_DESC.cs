/*
 * Description of a 1D texture or, with ArraySize above 1, a 1D texture array; unlike the 2D
 * description, it has no Height and no SampleDesc.
 */
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_TEXTURE1D_DESC
{
    internal uint Width;

    internal uint MipLevels;

    internal uint ArraySize;

    internal DXGI_FORMAT Format;

    internal D3D11_USAGE Usage;

    internal D3D11_BIND_FLAG BindFlags;

    internal D3D11_CPU_ACCESS_FLAG CPUAccessFlags;

    internal D3D11_RESOURCE_MISC_FLAG MiscFlags;
}
