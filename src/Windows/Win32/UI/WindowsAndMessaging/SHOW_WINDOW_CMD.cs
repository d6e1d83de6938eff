namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>ShowWindow commands, also a shell link's show command (winuser.h).</summary>
internal enum SHOW_WINDOW_CMD : int
{
    SW_HIDE = 0,
    SW_SHOWNORMAL = 1,
    SW_SHOWMINIMIZED = 2,
    SW_SHOWMAXIMIZED = 3,
    SW_SHOWNOACTIVATE = 4,
    SW_SHOW = 5,
    SW_MINIMIZE = 6,
    SW_SHOWMINNOACTIVE = 7,
    SW_SHOWNA = 8,
    SW_RESTORE = 9,
}
