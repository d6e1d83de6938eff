/*
 * Shaders read MipLevels mips from MostDetailedMip, over ArraySize slices from FirstArraySlice.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_TEX2D_ARRAY_SRV
{
    internal uint MostDetailedMip;

    internal uint MipLevels;

    internal uint FirstArraySlice;

    internal uint ArraySize;
}
