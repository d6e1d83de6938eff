using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// A view that the output merger draws through.
/// </summary>
internal partial struct D3D11_RENDER_TARGET_VIEW_DESC
{
    internal DXGI_FORMAT Format;

    internal D3D11_RTV_DIMENSION ViewDimension;

    internal _Anonymous_e__Union Anonymous;

    /// <summary>
    /// The members share offset 0; ViewDimension says which one the device reads. Only the members
    /// that are used are declared, and the widest of the header's (a Texture2DArray) keeps the size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal D3D11_BUFFER_RTV Buffer;

        [FieldOffset(0)]
        internal D3D11_TEX2D_RTV Texture2D;

        [FieldOffset(0)]
        internal D3D11_TEX2D_ARRAY_RTV Texture2DArray;
    }
}
