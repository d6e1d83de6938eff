namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// RowPitch can be larger than a row of pixels; rows are copied one at a time with it.
/// </summary>
internal unsafe partial struct D3D11_MAPPED_SUBRESOURCE
{
    internal void* pData;

    internal uint RowPitch;

    internal uint DepthPitch;
}
