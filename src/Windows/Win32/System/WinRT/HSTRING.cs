using System.Diagnostics;

namespace Windows.Win32.System.WinRT;

/// <summary>A Windows Runtime string handle (winstring.h); null is the empty string.</summary>
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct HSTRING : IEquatable<HSTRING>
{
    internal readonly void* Value;

    internal HSTRING(void* value) => this.Value = value;

    internal static HSTRING Null => default;

    internal bool IsNull => this.Value == null;

    public static implicit operator nint(HSTRING value) => (nint)value.Value;

    public static explicit operator HSTRING(nint value) => new HSTRING((void*)value);

    public static bool operator ==(HSTRING left, HSTRING right) => left.Value == right.Value;

    public static bool operator !=(HSTRING left, HSTRING right) => !(left == right);

    public bool Equals(HSTRING other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HSTRING other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}
