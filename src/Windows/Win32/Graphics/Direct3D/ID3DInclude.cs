/*
 * Lays out the native include-handler COM object as a single pointer to its function table, whose
 * Vtbl holds stdcall Open and Close slots.
 */
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct ID3DInclude
{
    private unsafe void** lpVtbl;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct Vtbl
    {
        /// <summary>
        /// The last two pointer arguments are outputs that receive the opened data and its size in
        /// bytes.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<ID3DInclude*, D3D_INCLUDE_TYPE, PCSTR, void*, void**, uint*, HRESULT> Open_1;

        internal unsafe delegate* unmanaged[Stdcall]<ID3DInclude*, void*, HRESULT> Close_2;
    }
}
