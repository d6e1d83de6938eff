/*
 * A multisampled texture has one mip level, so only the slice range is given.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_TEX2DMS_ARRAY_DSV
{
    internal uint FirstArraySlice;

    internal uint ArraySize;
}
