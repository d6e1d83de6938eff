using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly struct HRESULT : IEquatable<HRESULT>
{
    internal readonly int Value;

    internal HRESULT(int value)
    {
        this.Value = value;
    }

    public static implicit operator int(HRESULT value) => value.Value;

    public static explicit operator HRESULT(int value) => new HRESULT(value);

    public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

    public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

    public bool Equals(HRESULT other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is HRESULT other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", this.Value);

    internal static readonly HRESULT DXGI_ERROR_NOT_FOUND = (HRESULT)unchecked((int)0x887A0002);

    internal static readonly HRESULT DXGI_ERROR_DEVICE_REMOVED = (HRESULT)unchecked((int)0x887A0005);

    internal static readonly HRESULT MF_E_TRANSFORM_NEED_MORE_INPUT = (HRESULT)unchecked((int)0xC00D6D72);

    internal static readonly HRESULT MF_E_TRANSFORM_TYPE_NOT_SET = (HRESULT)unchecked((int)0xC00D6D60);

    internal static readonly HRESULT MF_E_NOTACCEPTING = (HRESULT)unchecked((int)0xC00D36B5);

    internal static readonly HRESULT MF_E_NO_MORE_TYPES = (HRESULT)unchecked((int)0xC00D36B9);

    internal static readonly HRESULT MF_E_SAMPLEALLOCATOR_EMPTY = (HRESULT)unchecked((int)0xC00D4A3E);

    internal static readonly HRESULT MF_E_INVALIDMEDIATYPE = (HRESULT)unchecked((int)0xC00D36B4);

    internal static readonly HRESULT MF_E_TRANSFORM_STREAM_CHANGE = (HRESULT)unchecked((int)0xC00D6D61);

    internal static readonly HRESULT AUDCLNT_E_DEVICE_INVALIDATED = (HRESULT)unchecked((int)0x88890004);

    internal static readonly HRESULT AUDCLNT_E_BUFFER_ERROR = (HRESULT)unchecked((int)0x88890018);

    internal static readonly HRESULT AUDCLNT_S_BUFFER_EMPTY = (HRESULT)unchecked((int)0x08890001);

    public static implicit operator uint(HRESULT value) => unchecked((uint)value.Value);

    public static explicit operator HRESULT(uint value) => new HRESULT((int)value);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool Succeeded => Value >= 0;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool Failed => Value < 0;

    internal HRESULT ThrowOnFailure(nint errorInfo = 0)
    {
        Marshal.ThrowExceptionForHR(this.Value, errorInfo);
        return this;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string DebuggerDisplay => $"{ToString()} {Marshal.GetPInvokeErrorMessage(Value)}";

    internal string ToString(string? format, IFormatProvider? formatProvider) =>
        unchecked((uint)this.Value).ToString(format, formatProvider);
}
