namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>Extended window styles, GWL_EXSTYLE (winuser.h).</summary>
[Flags]
internal enum WINDOW_EX_STYLE : uint
{
    WS_EX_TRANSPARENT = 0x00000020U,
    WS_EX_TOOLWINDOW = 0x00000080U,
    WS_EX_NOACTIVATE = 0x08000000U,
}
