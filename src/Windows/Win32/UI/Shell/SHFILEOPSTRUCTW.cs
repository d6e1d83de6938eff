using Windows.Win32.Foundation;

namespace Windows.Win32.UI.Shell;

/// <summary>
/// An SHFileOperation request (shellapi.h). The header packs it to 1 byte only for 32-bit
/// builds; this is the 64-bit layout, with natural alignment.
/// </summary>
internal unsafe partial struct SHFILEOPSTRUCTW
{
    internal HWND hwnd;
    internal uint wFunc;
    internal PCZZWSTR pFrom;
    internal PCZZWSTR pTo;
    internal ushort fFlags;
    internal BOOL fAnyOperationsAborted;
    internal void* hNameMappings;
    internal PCWSTR lpszProgressTitle;
}
