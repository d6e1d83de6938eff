/*
 * Selects NumElements buffer elements, starting at FirstElement, for a shader resource view, with
 * extra view options in Flags.
 */
namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_BUFFEREX_SRV
{
    internal uint FirstElement;

    internal uint NumElements;

    internal uint Flags;
}
