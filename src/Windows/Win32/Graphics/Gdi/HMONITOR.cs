using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

/// <summary>A display monitor handle (windef.h).</summary>
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct HMONITOR : IEquatable<HMONITOR>
{
    internal readonly void* Value;

    internal HMONITOR(void* value) => this.Value = value;

    internal HMONITOR(nint value) : this((void*)value)
    {
    }

    internal static HMONITOR Null => default;

    internal bool IsNull => this.Value == null;

    public static implicit operator void*(HMONITOR value) => value.Value;

    public static explicit operator HMONITOR(void* value) => new HMONITOR(value);

    public static implicit operator nint(HMONITOR value) => (nint)value.Value;

    public static explicit operator HMONITOR(nint value) => new HMONITOR(value);

    public static bool operator ==(HMONITOR left, HMONITOR right) => left.Value == right.Value;

    public static bool operator !=(HMONITOR left, HMONITOR right) => !(left == right);

    public bool Equals(HMONITOR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HMONITOR other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}
