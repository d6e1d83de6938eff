namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>Window styles, GWL_STYLE (winuser.h).</summary>
[Flags]
internal enum WINDOW_STYLE : uint
{
    WS_THICKFRAME = 0x00040000U,
    WS_CAPTION = 0x00C00000U,
}
