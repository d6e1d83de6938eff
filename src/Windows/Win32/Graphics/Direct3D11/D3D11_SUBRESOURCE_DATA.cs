/*
 * Initial contents for CreateBuffer or CreateTexture2D; the pitches are byte strides between rows
 * and between slices.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal unsafe partial struct D3D11_SUBRESOURCE_DATA
{
    internal void* pSysMem;

    internal uint SysMemPitch;

    internal uint SysMemSlicePitch;
}
