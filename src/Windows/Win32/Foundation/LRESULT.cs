using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly struct LRESULT : IEquatable<LRESULT>
{
    internal readonly nint Value;

    internal LRESULT(nint value)
    {
        this.Value = value;
    }

    public static implicit operator nint(LRESULT value) => value.Value;

    public static explicit operator LRESULT(nint value) => new LRESULT(value);

    public static bool operator ==(LRESULT left, LRESULT right) =>
        left.Value == right.Value;

    public static bool operator !=(LRESULT left, LRESULT right) => !(left == right);

    public bool Equals(LRESULT other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is LRESULT other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString()
    {
        return $"0x{this.Value.ToString("x")}";
    }
}
