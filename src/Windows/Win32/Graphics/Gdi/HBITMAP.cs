using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

/// <summary>A GDI bitmap handle (windef.h).</summary>
[DebuggerDisplay("{Value}")]
internal readonly unsafe struct HBITMAP : IEquatable<HBITMAP>
{
    internal readonly void* Value;

    internal HBITMAP(void* value) => this.Value = value;

    internal HBITMAP(nint value) : this((void*)value)
    {
    }

    internal static HBITMAP Null => default;

    internal bool IsNull => this.Value == null;

    public static implicit operator void*(HBITMAP value) => value.Value;

    public static explicit operator HBITMAP(void* value) => new HBITMAP(value);

    public static implicit operator nint(HBITMAP value) => (nint)value.Value;

    public static explicit operator HBITMAP(nint value) => new HBITMAP(value);

    public static bool operator ==(HBITMAP left, HBITMAP right) => left.Value == right.Value;

    public static bool operator !=(HBITMAP left, HBITMAP right) => !(left == right);

    public bool Equals(HBITMAP other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HBITMAP other && Equals(other);

    public override int GetHashCode() => ((nint)Value).GetHashCode();

    // A bitmap is a GDI object, so it goes wherever an HGDIOBJ is taken (SelectObject, DeleteObject).
    public static implicit operator HGDIOBJ(HBITMAP value) => new HGDIOBJ(value.Value);
}
