using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>A hook handle from SetWindowsHookEx (windef.h).</summary>
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct HHOOK : IEquatable<HHOOK>
{
    internal readonly void* Value;

    internal HHOOK(void* value) => this.Value = value;

    internal HHOOK(nint value) : this((void*)value)
    {
    }

    internal static HHOOK Null => default;

    internal bool IsNull => this.Value == null;

    public static implicit operator void*(HHOOK value) => value.Value;

    public static explicit operator HHOOK(void* value) => new HHOOK(value);

    public static implicit operator nint(HHOOK value) => (nint)value.Value;

    public static explicit operator HHOOK(nint value) => new HHOOK(value);

    public static bool operator ==(HHOOK left, HHOOK right) => left.Value == right.Value;

    public static bool operator !=(HHOOK left, HHOOK right) => !(left == right);

    public bool Equals(HHOOK other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HHOOK other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}
