using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct PSTR : IEquatable<PSTR>
{
    internal readonly byte* Value;

    internal PSTR(byte* value)
    {
        this.Value = value;
    }

    internal PSTR(nint value) : this((byte*)value)
    {
    }

    public static implicit operator byte*(PSTR value) => value.Value;

    public static implicit operator PSTR(byte* value) => new PSTR(value);

    public static bool operator ==(PSTR left, PSTR right) => left.Value == right.Value;

    public static bool operator !=(PSTR left, PSTR right) => !(left == right);

    public bool Equals(PSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    public override string? ToString() => new PCSTR(this.Value).ToString();

    public static implicit operator PCSTR(PSTR value) => new PCSTR(value.Value);

    internal int Length => new PCSTR(this.Value).Length;

    internal Span<byte> AsSpan() => this.Value is not null
        ? new Span<byte>(this.Value, this.Length)
        : default;

    private string DebuggerDisplay => this.ToString();
}
