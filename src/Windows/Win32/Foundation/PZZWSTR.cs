using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct PZZWSTR : IEquatable<PZZWSTR>
{
    internal readonly char* Value;

    internal PZZWSTR(char* value)
    {
        this.Value = value;
    }

    public static explicit operator char*(PZZWSTR value) => value.Value;

    public static implicit operator PZZWSTR(char* value) => new PZZWSTR(value);

    public static implicit operator PCZZWSTR(PZZWSTR value) => new PCZZWSTR(value.Value);

    public bool Equals(PZZWSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PZZWSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    internal int Length => new PCZZWSTR(this.Value).Length;

    public override string? ToString() => new PCZZWSTR(this.Value).ToString();

    internal Span<char> AsSpan() => this.Value is not null
        ? new Span<char>(this.Value, this.Length)
        : default;

    private string DebuggerDisplay => this.ToString();
}
