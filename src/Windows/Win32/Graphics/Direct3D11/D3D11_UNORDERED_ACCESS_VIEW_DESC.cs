using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// A view that a compute shader writes through. Texture2D and Texture2DArray reach into the union
/// the way the header's anonymous union lets C code write d.Texture2D.MipSlice.
/// </summary>
internal partial struct D3D11_UNORDERED_ACCESS_VIEW_DESC
{
    internal DXGI_FORMAT Format;

    internal D3D11_UAV_DIMENSION ViewDimension;

    internal _Anonymous_e__Union Anonymous;

    [UnscopedRef]
    internal ref D3D11_TEX2D_UAV Texture2D => ref Anonymous.Texture2D;

    [UnscopedRef]
    internal ref D3D11_TEX2D_ARRAY_UAV Texture2DArray => ref Anonymous.Texture2DArray;

    /// <summary>
    /// The members share offset 0; ViewDimension says which one the device reads. Only the members
    /// that are used are declared, and the widest of the header's (a Texture2DArray) keeps the size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal D3D11_BUFFER_UAV Buffer;

        [FieldOffset(0)]
        internal D3D11_TEX2D_UAV Texture2D;

        [FieldOffset(0)]
        internal D3D11_TEX2D_ARRAY_UAV Texture2DArray;
    }
}
