using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// A view that shaders read through; a null description views the whole resource.
/// </summary>
internal partial struct D3D11_SHADER_RESOURCE_VIEW_DESC
{
    internal DXGI_FORMAT Format;

    internal Windows.Win32.Graphics.Direct3D.D3D_SRV_DIMENSION ViewDimension;

    internal _Anonymous_e__Union Anonymous;

    /// <summary>
    /// The members share offset 0; ViewDimension says which one the device reads. Only the members
    /// that are used are declared, and the widest of the header's (a Texture2DArray) keeps the size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal D3D11_BUFFER_SRV Buffer;

        [FieldOffset(0)]
        internal D3D11_TEX2D_SRV Texture2D;

        [FieldOffset(0)]
        internal D3D11_TEX2D_ARRAY_SRV Texture2DArray;

        [FieldOffset(0)]
        internal D3D11_BUFFEREX_SRV BufferEx;
    }
}
