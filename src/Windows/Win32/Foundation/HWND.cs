using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct HWND : IEquatable<HWND>
{
    internal readonly void* Value;

    internal HWND(void* value)
    {
        this.Value = value;
    }

    internal HWND(nint value) : this((void*)value)
    {
    }

    internal static HWND Null => default(HWND);
    internal static readonly HWND HWND_TOPMOST = (HWND)(nint)unchecked((int)0xffffffff);

    internal bool IsNull => this.Value == null;
    public static implicit operator void*(HWND value) => value.Value;

    public static explicit operator HWND(void* value) => new HWND(value);

    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

    public static bool operator !=(HWND left, HWND right) => !(left == right);

    public bool Equals(HWND other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HWND other && Equals(other);

    public override int GetHashCode() => (int)Value;

    public override string ToString()
    {
        return $"0x{((nuint)this.Value).ToString("x")}";
    }

    public static implicit operator nint(HWND value) => (nint)value.Value;

    public static explicit operator HWND(nint value) => new HWND((value).ToPointer());

    public static explicit operator HWND(nuint value) => new HWND((value).ToPointer());

    public static implicit operator HANDLE(HWND value) => new HANDLE(value.Value);
}
