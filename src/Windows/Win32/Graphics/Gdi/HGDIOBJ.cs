using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

/// <summary>Any GDI object handle (windef.h), as DeleteObject and SelectObject take it.</summary>
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct HGDIOBJ : IEquatable<HGDIOBJ>
{
    internal readonly void* Value;

    internal HGDIOBJ(void* value) => this.Value = value;

    internal HGDIOBJ(nint value) : this((void*)value)
    {
    }

    internal static HGDIOBJ Null => default;

    internal bool IsNull => this.Value == null;

    public static implicit operator void*(HGDIOBJ value) => value.Value;

    public static explicit operator HGDIOBJ(void* value) => new HGDIOBJ(value);

    public static implicit operator nint(HGDIOBJ value) => (nint)value.Value;

    public static explicit operator HGDIOBJ(nint value) => new HGDIOBJ(value);

    public static bool operator ==(HGDIOBJ left, HGDIOBJ right) => left.Value == right.Value;

    public static bool operator !=(HGDIOBJ left, HGDIOBJ right) => !(left == right);

    public bool Equals(HGDIOBJ other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HGDIOBJ other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();
}
