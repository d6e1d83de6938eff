using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct HMODULE : IEquatable<HMODULE>
{
    internal readonly void* Value;

    internal HMODULE(void* value)
    {
        this.Value = value;
    }

    internal HMODULE(nint value) : this((void*)value)
    {
    }

    internal static HMODULE Null => default(HMODULE);
    internal bool IsNull => this.Value == null;
    public static implicit operator void*(HMODULE value) => value.Value;

    public static explicit operator HMODULE(void* value) => new HMODULE(value);

    public static bool operator ==(HMODULE left, HMODULE right) => left.Value == right.Value;

    public static bool operator !=(HMODULE left, HMODULE right) => !(left == right);

    public bool Equals(HMODULE other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HMODULE other && Equals(other);

    public override int GetHashCode() => (int)Value;

    public override string ToString()
    {
        return $"0x{((nuint)this.Value).ToString("x")}";
    }

    public static implicit operator nint(HMODULE value) => (nint)value.Value;

    public static explicit operator HMODULE(nint value) => new HMODULE((value).ToPointer());

    public static explicit operator HMODULE(nuint value) => new HMODULE((value).ToPointer());

    public static implicit operator HINSTANCE(HMODULE value) => new HINSTANCE(value.Value);
}
