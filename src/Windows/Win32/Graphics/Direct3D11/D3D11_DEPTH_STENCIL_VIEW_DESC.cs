/*
 * Describes a depth-stencil view: its format, which kind of texture it reads, its flags, and a
 * union holding the settings for that kind.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_DEPTH_STENCIL_VIEW_DESC
{
    internal DXGI_FORMAT Format;

    /// <summary>
    /// ViewDimension says which union member is meaningful; the other members overlay the same
    /// bytes.
    /// </summary>
    internal D3D11_DSV_DIMENSION ViewDimension;

    internal uint Flags;

    internal D3D11_DEPTH_STENCIL_VIEW_DESC._Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous_e__Union
    {
        /// <summary>
        /// All six members start at offset 0, so the union is as large as its biggest member and
        /// writing one overwrites the rest.
        /// </summary>
        [FieldOffset(0)]
        internal D3D11_TEX1D_DSV Texture1D;

        [FieldOffset(0)]
        internal D3D11_TEX1D_ARRAY_DSV Texture1DArray;

        [FieldOffset(0)]
        internal D3D11_TEX2D_DSV Texture2D;

        [FieldOffset(0)]
        internal D3D11_TEX2D_ARRAY_DSV Texture2DArray;

        [FieldOffset(0)]
        internal D3D11_TEX2DMS_DSV Texture2DMS;

        [FieldOffset(0)]
        internal D3D11_TEX2DMS_ARRAY_DSV Texture2DMSArray;
    }
}
