using System.Runtime.CompilerServices;

namespace Windows.Win32.Graphics.Gdi;

/// <summary>
/// MONITORINFO followed by the monitor's device name (winuser.h); GetMonitorInfo fills the name when
/// cbSize is this struct's size.
/// </summary>
internal partial struct MONITORINFOEXW
{
    internal MONITORINFO monitorInfo;
    internal __char_32 szDevice;
}

/// <summary>A fixed 32-character buffer holding a NUL-terminated name (CCHDEVICENAME).</summary>
[InlineArray(32)]
internal partial struct __char_32
{
    private char _element0;

    /// <summary>The text up to the first NUL.</summary>
    public override readonly string ToString()
    {
        ReadOnlySpan<char> chars = this;
        int end = chars.IndexOf('\0');
        return (end < 0 ? chars : chars[..end]).ToString();
    }
}
