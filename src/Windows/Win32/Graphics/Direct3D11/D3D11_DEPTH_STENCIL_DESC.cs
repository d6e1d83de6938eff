/*
 * Describes depth and stencil testing, with separate stencil operations for front-facing and
 * back-facing triangles.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_DEPTH_STENCIL_DESC
{
    internal BOOL DepthEnable;

    internal D3D11_DEPTH_WRITE_MASK DepthWriteMask;

    internal D3D11_COMPARISON_FUNC DepthFunc;

    internal BOOL StencilEnable;

    /// <summary>
    /// The read and write masks are one byte each, matching an 8-bit stencil value.
    /// </summary>
    internal byte StencilReadMask;

    internal byte StencilWriteMask;

    internal D3D11_DEPTH_STENCILOP_DESC FrontFace;

    internal D3D11_DEPTH_STENCILOP_DESC BackFace;
}
