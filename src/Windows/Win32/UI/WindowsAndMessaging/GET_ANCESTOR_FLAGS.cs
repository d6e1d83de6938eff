namespace Windows.Win32.UI.WindowsAndMessaging;

/// <summary>Which ancestor GetAncestor returns (winuser.h).</summary>
internal enum GET_ANCESTOR_FLAGS : uint
{
    GA_PARENT = 1U,
    GA_ROOT = 2U,
    GA_ROOTOWNER = 3U,
}
