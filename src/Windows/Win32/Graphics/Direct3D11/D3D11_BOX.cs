/*
 * Bounds a 3D region with unsigned coordinates; in Direct3D, right, bottom and back are exclusive,
 * so left 2 and right 5 give a width of 3.
 */
namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_BOX
{
    internal uint left;

    internal uint top;

    internal uint front;

    internal uint right;

    internal uint bottom;

    internal uint back;
}
