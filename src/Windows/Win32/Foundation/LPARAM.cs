using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly struct LPARAM : IEquatable<LPARAM>
{
    internal readonly nint Value;

    internal LPARAM(nint value)
    {
        this.Value = value;
    }

    public static implicit operator nint(LPARAM value) => value.Value;

    public static implicit operator LPARAM(nint value) => new LPARAM(value);

    public static bool operator ==(LPARAM left, LPARAM right) => left.Value == right.Value;

    public static bool operator !=(LPARAM left, LPARAM right) => !(left == right);

    public bool Equals(LPARAM other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is LPARAM other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString()
    {
        return $"0x{this.Value.ToString("x")}";
    }
}
