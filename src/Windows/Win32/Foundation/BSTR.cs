using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct BSTR : IEquatable<BSTR>
{
    internal readonly char* Value;

    internal BSTR(char* value)
    {
        this.Value = value;
    }

    internal BSTR(nint value) : this((char*)value)
    {
    }

    public static implicit operator char*(BSTR value) => value.Value;

    public static explicit operator BSTR(char* value) => new BSTR(value);

    public static bool operator ==(BSTR left, BSTR right) => left.Value == right.Value;

    public static bool operator !=(BSTR left, BSTR right) => !(left == right);

    public bool Equals(BSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is BSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    public override string? ToString()
    {
        return this.Value is null ? null : Marshal.PtrToStringBSTR((nint)this.Value);
    }

    public static implicit operator nint(BSTR value) => (nint)value.Value;

    public static explicit operator BSTR(nint value) => new BSTR((char*)(value).ToPointer());

    public static explicit operator BSTR(nuint value) => new BSTR((char*)(value).ToPointer());

    internal int Length => this.Value is not null ? (int)((((uint*)this.Value)[-1]) / sizeof(char)) : 0;

    public static implicit operator ReadOnlySpan<char>(BSTR bstr) => bstr.Value is null ? default : new ReadOnlySpan<char>(bstr.Value, bstr.Length);

    internal ReadOnlySpan<char> AsSpan() => this;
}
