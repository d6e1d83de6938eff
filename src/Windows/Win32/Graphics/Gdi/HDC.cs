using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

/// <summary>A device context handle (windef.h).</summary>
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct HDC : IEquatable<HDC>
{
    internal readonly void* Value;

    internal HDC(void* value) => this.Value = value;

    internal HDC(nint value) : this((void*)value)
    {
    }

    internal static HDC Null => default;

    internal bool IsNull => this.Value == null;

    public static implicit operator void*(HDC value) => value.Value;

    public static explicit operator HDC(void* value) => new HDC(value);

    public static implicit operator nint(HDC value) => (nint)value.Value;

    public static explicit operator HDC(nint value) => new HDC(value);

    public static bool operator ==(HDC left, HDC right) => left.Value == right.Value;

    public static bool operator !=(HDC left, HDC right) => !(left == right);

    public bool Equals(HDC other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HDC other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}
