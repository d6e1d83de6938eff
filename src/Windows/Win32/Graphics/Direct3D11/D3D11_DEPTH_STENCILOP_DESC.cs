/*
 * Stencil actions for one face: when the stencil test fails, when it passes but depth fails, and
 * when both pass, plus the compare function.
 */
namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_DEPTH_STENCILOP_DESC
{
    internal D3D11_STENCIL_OP StencilFailOp;

    internal D3D11_STENCIL_OP StencilDepthFailOp;

    internal D3D11_STENCIL_OP StencilPassOp;

    internal D3D11_COMPARISON_FUNC StencilFunc;
}
