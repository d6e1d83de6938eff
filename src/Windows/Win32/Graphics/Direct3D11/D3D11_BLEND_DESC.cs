/*
 * Describes blend state as two switches followed by the per-render-target settings in
 * RenderTarget.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_BLEND_DESC
{
    internal BOOL AlphaToCoverageEnable;

    internal BOOL IndependentBlendEnable;

    internal __D3D11_RENDER_TARGET_BLEND_DESC_8 RenderTarget;
}
