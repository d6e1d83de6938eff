/*
 * Describes which part of a buffer a render target view covers, using two unions that each place
 * two names on one uint.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.Direct3D11;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct D3D11_BUFFER_RTV
{
    internal D3D11_BUFFER_RTV._Anonymous1_e__Union Anonymous1;

    internal D3D11_BUFFER_RTV._Anonymous2_e__Union Anonymous2;

    [StructLayout(LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous1_e__Union
    {
        /// <summary>
        /// FirstElement and ElementOffset share offset 0, so writing either one sets the other, and
        /// the union is four bytes.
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
        /// NumElements and ElementWidth are the same uint, so setting ElementWidth also changes
        /// NumElements.
        /// </summary>
        [FieldOffset(0)]
        internal uint NumElements;

        [FieldOffset(0)]
        internal uint ElementWidth;
    }
}
