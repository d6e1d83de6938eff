namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>Flags of a low-level keyboard event (winuser.h).</summary>
[Flags]
internal enum KBDLLHOOKSTRUCT_FLAGS : uint
{
    LLKHF_EXTENDED = 0x00000001U,
    LLKHF_LOWER_IL_INJECTED = 0x00000002U,
    LLKHF_INJECTED = 0x00000010U,
    LLKHF_ALTDOWN = 0x00000020U,
    LLKHF_UP = 0x00000080U,
}
