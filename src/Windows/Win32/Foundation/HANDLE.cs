using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct HANDLE : IEquatable<HANDLE>
{
    internal readonly void* Value;

    internal HANDLE(void* value)
    {
        this.Value = value;
    }

    internal HANDLE(nint value) : this((void*)value)
    {
    }

    internal static HANDLE Null => default(HANDLE);
    internal bool IsNull => this.Value == null;
    public static implicit operator void*(HANDLE value) => value.Value;

    public static explicit operator HANDLE(void* value) => new HANDLE(value);

    public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

    public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

    public bool Equals(HANDLE other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HANDLE other && Equals(other);

    public override int GetHashCode() => (int)Value;

    public override string ToString()
    {
        return $"0x{((nuint)this.Value).ToString("x")}";
    }

    public static implicit operator nint(HANDLE value) => (nint)value.Value;

    public static explicit operator HANDLE(nint value) => new HANDLE((value).ToPointer());

    public static explicit operator HANDLE(nuint value) => new HANDLE((value).ToPointer());
}
