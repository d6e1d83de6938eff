namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>Hook types for SetWindowsHookEx (winuser.h).</summary>
internal enum WINDOWS_HOOK_ID : int
{
    WH_KEYBOARD_LL = 13,
    WH_MOUSE_LL = 14,
}
