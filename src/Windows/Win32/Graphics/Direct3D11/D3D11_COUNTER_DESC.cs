/*
 * Requests a counter by its id; MiscFlags carries extra options as a raw uint.
 */
namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_COUNTER_DESC
{
    internal D3D11_COUNTER Counter;

    internal uint MiscFlags;
}
