using System.Runtime.CompilerServices;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32;

/// <summary>
/// The fixed-length arrays that the Direct3D and DXGI structs carry inline, sized as in the
/// headers. The character ones end at their first null, as the text they hold does.
/// </summary>
[InlineArray(32)]
internal struct __char_32
{
    private char _element0;

    public override readonly string ToString() => ((ReadOnlySpan<char>)this).SliceAtNull().ToString();
}

[InlineArray(128)]
internal struct __char_128
{
    private char _element0;

    public override readonly string ToString() => ((ReadOnlySpan<char>)this).SliceAtNull().ToString();
}

[InlineArray(2)]
internal struct __float_2
{
    private float _element0;
}

[InlineArray(4)]
internal struct __float_4
{
    private float _element0;
}

[InlineArray(1025)]
internal struct __float_1025
{
    private float _element0;
}

[InlineArray(1025)]
internal struct __DXGI_RGB_1025
{
    private DXGI_RGB _element0;
}

/// <summary>
/// One entry per render target; with IndependentBlendEnable off only the first is read.
/// </summary>
[InlineArray(8)]
internal struct __D3D11_RENDER_TARGET_BLEND_DESC_8
{
    private D3D11_RENDER_TARGET_BLEND_DESC _element0;
}
