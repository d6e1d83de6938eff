namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>SetWindowPos options (winuser.h).</summary>
[Flags]
internal enum SET_WINDOW_POS_FLAGS : uint
{
    SWP_NOSIZE = 0x0001U,
    SWP_NOMOVE = 0x0002U,
    SWP_NOZORDER = 0x0004U,
    SWP_NOACTIVATE = 0x0010U,
}
