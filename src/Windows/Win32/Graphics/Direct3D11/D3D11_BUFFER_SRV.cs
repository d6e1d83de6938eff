/*
 * Gives the element range a shader resource view sees in a buffer, with each value reachable under
 * two overlapping names.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_BUFFER_SRV
{
    internal D3D11_BUFFER_SRV._Anonymous1_e__Union Anonymous1;

    internal D3D11_BUFFER_SRV._Anonymous2_e__Union Anonymous2;

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous1_e__Union
    {
        /// <summary>
        /// Both fields sit at offset 0, so they are one value under two names.
        /// </summary>
        [FieldOffset(0)]
        internal uint FirstElement;

        [FieldOffset(0)]
        internal uint ElementOffset;
    }

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous2_e__Union
    {
        /// <summary>
        /// NumElements and ElementWidth overlay each other, so assigning 5 to one makes the other
        /// read 5.
        /// </summary>
        [FieldOffset(0)]
        internal uint NumElements;

        [FieldOffset(0)]
        internal uint ElementWidth;
    }
}
