namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>Window data offsets for Get/SetWindowLongPtr (winuser.h).</summary>
internal enum WINDOW_LONG_PTR_INDEX : int
{
    GWL_EXSTYLE = -20,
    GWL_STYLE = -16,
}
