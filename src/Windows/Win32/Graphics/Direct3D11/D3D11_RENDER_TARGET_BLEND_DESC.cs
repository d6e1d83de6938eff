/*
 * Blending for one render target; the color and alpha halves each have their own factors and
 * operator.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_RENDER_TARGET_BLEND_DESC
{
    internal Windows.Win32.Foundation.BOOL BlendEnable;

    internal D3D11_BLEND SrcBlend;

    internal D3D11_BLEND DestBlend;

    internal D3D11_BLEND_OP BlendOp;

    internal D3D11_BLEND SrcBlendAlpha;

    internal D3D11_BLEND DestBlendAlpha;

    internal D3D11_BLEND_OP BlendOpAlpha;

    internal byte RenderTargetWriteMask;
}
