using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// ArraySize above 1 makes a texture array, whose slices are the subresources views and
/// copies address.
/// </summary>
internal partial struct D3D11_TEXTURE2D_DESC
{
    internal uint Width;

    internal uint Height;

    internal uint MipLevels;

    internal uint ArraySize;

    internal DXGI_FORMAT Format;

    internal DXGI_SAMPLE_DESC SampleDesc;

    internal D3D11_USAGE Usage;

    internal D3D11_BIND_FLAG BindFlags;

    internal D3D11_CPU_ACCESS_FLAG CPUAccessFlags;

    internal D3D11_RESOURCE_MISC_FLAG MiscFlags;
}
