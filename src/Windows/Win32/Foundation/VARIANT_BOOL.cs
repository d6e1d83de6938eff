/*
 * Wraps the 16-bit OLE boolean so it converts to and from short and bool and compares by its raw
 * value.
 */
using System.Diagnostics;

namespace Windows.Win32.Foundation;

/// <summary>
/// The OLE automation boolean (wtypes.h): a 16-bit value where true is -1 (VARIANT_TRUE).
/// </summary>
[DebuggerDisplay("{Value}")]
internal readonly partial struct VARIANT_BOOL : IEquatable<VARIANT_BOOL>
{
    internal readonly short Value;

    internal VARIANT_BOOL(short value) => this.Value = value;

    /// <summary>
    /// Built through the explicit short conversion; -1 sets all 16 bits.
    /// </summary>
    internal static readonly VARIANT_BOOL VARIANT_TRUE = (VARIANT_BOOL)(-1);

    internal static readonly VARIANT_BOOL VARIANT_FALSE = (VARIANT_BOOL)0;

    public static implicit operator short(VARIANT_BOOL value) => value.Value;

    public static explicit operator VARIANT_BOOL(short value) => new VARIANT_BOOL(value);

    /// <summary>
    /// Any non-zero short reads as true, so 1 reads as true even though it is not VARIANT_TRUE.
    /// </summary>
    public static implicit operator bool(VARIANT_BOOL value) => value.Value != 0;

    /// <summary>
    /// Writing true always stores -1, never 1.
    /// </summary>
    public static implicit operator VARIANT_BOOL(bool value) => value ? VARIANT_TRUE : VARIANT_FALSE;

    /// <summary>
    /// Compares the raw shorts, so 1 and -1 both read as true yet are not equal.
    /// </summary>
    public static bool operator ==(VARIANT_BOOL left, VARIANT_BOOL right) => left.Value == right.Value;

    public static bool operator !=(VARIANT_BOOL left, VARIANT_BOOL right) => !(left == right);

    public bool Equals(VARIANT_BOOL other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is VARIANT_BOOL other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();
}
