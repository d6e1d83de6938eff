/*
 * Wraps a native unsigned integer so a message parameter converts implicitly to and from nuint,
 * compares by value and prints as hex.
 */
using System.Diagnostics;

namespace Windows.Win32.Foundation;

/// <summary>A message's pointer-sized unsigned parameter (minwindef.h).</summary>
[DebuggerDisplay("{Value}")]
internal readonly struct WPARAM : IEquatable<WPARAM>
{
    internal readonly nuint Value;

    internal WPARAM(nuint value) => this.Value = value;

    public static implicit operator nuint(WPARAM value) => value.Value;

    public static implicit operator WPARAM(nuint value) => new WPARAM(value);

    /// <summary>
    /// Equality and the hash code both rest only on Value.
    /// </summary>
    public static bool operator ==(WPARAM left, WPARAM right) => left.Value == right.Value;

    public static bool operator !=(WPARAM left, WPARAM right) => !(left == right);

    public bool Equals(WPARAM other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is WPARAM other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    /// Lowercase hex with a 0x prefix and no padding: 255 prints as 0xff.
    /// </summary>
    public override string ToString() => $"0x{this.Value.ToString("x")}";
}
