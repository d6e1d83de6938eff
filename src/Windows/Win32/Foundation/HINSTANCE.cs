using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct HINSTANCE : IEquatable<HINSTANCE>
{
    internal readonly void* Value;

    internal HINSTANCE(void* value)
    {
        this.Value = value;
    }

    internal HINSTANCE(nint value) : this((void*)value)
    {
    }

    internal static HINSTANCE Null => default(HINSTANCE);
    internal bool IsNull => this.Value == null;
    public static implicit operator void*(HINSTANCE value) => value.Value;

    public static explicit operator HINSTANCE(void* value) => new HINSTANCE(value);

    public static bool operator ==(HINSTANCE left, HINSTANCE right) => left.Value == right.Value;

    public static bool operator !=(HINSTANCE left, HINSTANCE right) => !(left == right);

    public bool Equals(HINSTANCE other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HINSTANCE other && Equals(other);

    public override int GetHashCode() => (int)Value;

    public override string ToString()
    {
        return $"0x{((nuint)this.Value).ToString("x")}";
    }

    public static implicit operator nint(HINSTANCE value) => (nint)value.Value;

    public static explicit operator HINSTANCE(nint value) => new HINSTANCE((value).ToPointer());

    public static explicit operator HINSTANCE(nuint value) => new HINSTANCE((value).ToPointer());

    public static implicit operator HMODULE(HINSTANCE value) => new HMODULE(value.Value);
}
