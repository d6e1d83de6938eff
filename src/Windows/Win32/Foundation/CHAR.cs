using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly struct CHAR : IEquatable<CHAR>
{
    internal readonly sbyte Value;

    internal CHAR(sbyte value)
    {
        this.Value = value;
    }

    public static implicit operator sbyte(CHAR value) => value.Value;

    public static explicit operator CHAR(sbyte value) => new CHAR(value);

    public static bool operator ==(CHAR left, CHAR right) =>
        left.Value == right.Value;

    public static bool operator !=(CHAR left, CHAR right) => !(left == right);

    public bool Equals(CHAR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is CHAR other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString()
    {
        return $"0x{this.Value.ToString("x")}";
    }
}
