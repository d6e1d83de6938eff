/*
 * Picks the mip level of a 2D texture that a render-target view draws into.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_TEX2D_RTV
{
    internal uint MipSlice;
}
