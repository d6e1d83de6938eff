/*
 * Pairs a macro name with its definition text, both held as unmanaged pointers to ANSI strings.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D_SHADER_MACRO
{
    internal PCSTR Name;

    internal PCSTR Definition;
}
