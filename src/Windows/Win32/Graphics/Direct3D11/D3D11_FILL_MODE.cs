/*
 * Rasterizer fill modes; the values start at 2, not 0.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal enum D3D11_FILL_MODE
{
    D3D11_FILL_WIREFRAME = 2,
    D3D11_FILL_SOLID = 3,
}
