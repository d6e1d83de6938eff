namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// A constant buffer needs ByteWidth to be a multiple of 16.
/// </summary>
internal partial struct D3D11_BUFFER_DESC
{
    internal uint ByteWidth;

    internal D3D11_USAGE Usage;

    internal D3D11_BIND_FLAG BindFlags;

    internal D3D11_CPU_ACCESS_FLAG CPUAccessFlags;

    internal D3D11_RESOURCE_MISC_FLAG MiscFlags;

    internal uint StructureByteStride;
}
