namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>A low-level keyboard event, what a WH_KEYBOARD_LL hook's lParam points at (winuser.h).</summary>
internal partial struct KBDLLHOOKSTRUCT
{
    internal uint vkCode;
    internal uint scanCode;
    internal KBDLLHOOKSTRUCT_FLAGS flags;
    internal uint time;
    internal nuint dwExtraInfo;
}
