using System.Diagnostics;

namespace Windows.Win32.Foundation;

/// <summary>
/// The Win32 32-bit boolean (minwindef.h). A struct over an int, not <see cref="bool"/>, so it stays
/// blittable in function pointers and <c>UnmanagedCallersOnly</c> signatures.
/// </summary>
[DebuggerDisplay("{Value}")]
internal readonly partial struct BOOL : IEquatable<BOOL>
{
    internal readonly int Value;

    internal BOOL(int value) => this.Value = value;

    internal BOOL(bool value) => this.Value = value ? 1 : 0;

    public static implicit operator int(BOOL value) => value.Value;

    public static explicit operator BOOL(int value) => new BOOL(value);

    // Any non-zero value is true, as Win32 returns it.
    public static implicit operator bool(BOOL value) => value.Value != 0;

    public static implicit operator BOOL(bool value) => new BOOL(value);

    public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

    public static bool operator !=(BOOL left, BOOL right) => !(left == right);

    public bool Equals(BOOL other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is BOOL other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();
}
