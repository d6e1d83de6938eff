using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct DECIMAL
{
        internal ushort wReserved;

        internal _Anonymous1_e__Union Anonymous1;

        internal uint Hi32;

        internal _Anonymous2_e__Union Anonymous2;

    public unsafe DECIMAL(decimal value)
    {
        this = *(DECIMAL*)&value;
    }

    public static unsafe implicit operator decimal(DECIMAL value) => *(decimal*)&value;

    public static implicit operator DECIMAL(decimal value) => new DECIMAL(value);
    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous1_e__Union
    {
        [FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        [FieldOffset(0)]
        internal ushort signscale;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
        internal struct _Anonymous_e__Struct
        {
            internal byte scale;

            internal byte sign;
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous2_e__Union
    {
        [FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;

        [FieldOffset(0)]
        internal ulong Lo64;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
        internal struct _Anonymous_e__Struct
        {
            internal uint Lo32;

            internal uint Mid32;
        }
    }
}
