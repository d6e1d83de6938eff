/*
 * Settings passed by pointer to CreateRasterizerState, which builds an immutable state object from
 * them.
 */
namespace Windows.Win32.Graphics.Direct3D11;

internal partial struct D3D11_RASTERIZER_DESC
{
    internal D3D11_FILL_MODE FillMode;

    internal D3D11_CULL_MODE CullMode;

    /// <summary>
    /// BOOL is a 4-byte integer rather than a C# bool, so the layout matches the native struct.
    /// </summary>
    internal Windows.Win32.Foundation.BOOL FrontCounterClockwise;

    internal int DepthBias;

    internal float DepthBiasClamp;

    internal float SlopeScaledDepthBias;

    internal Windows.Win32.Foundation.BOOL DepthClipEnable;

    internal Windows.Win32.Foundation.BOOL ScissorEnable;

    internal Windows.Win32.Foundation.BOOL MultisampleEnable;

    internal Windows.Win32.Foundation.BOOL AntialiasedLineEnable;
}
