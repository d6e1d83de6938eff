using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct PWSTR : IEquatable<PWSTR>
{
    internal readonly char* Value;

    internal PWSTR(char* value)
    {
        this.Value = value;
    }

    internal PWSTR(nint value) : this((char*)value)
    {
    }

    public static implicit operator char*(PWSTR value) => value.Value;

    public static implicit operator PWSTR(char* value) => new PWSTR(value);

    public static bool operator ==(PWSTR left, PWSTR right) => left.Value == right.Value;

    public static bool operator !=(PWSTR left, PWSTR right) => !(left == right);

    public bool Equals(PWSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PWSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    public override string? ToString() => new PCWSTR(this.Value).ToString();

    public static implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);

    internal int Length => new PCWSTR(this.Value).Length;

    internal Span<char> AsSpan() => this.Value is not null
        ? new Span<char>(this.Value, this.Length)
        : default;

    private string DebuggerDisplay => this.ToString();
}
