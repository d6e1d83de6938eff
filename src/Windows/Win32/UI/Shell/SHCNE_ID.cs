namespace Windows.Win32.UI.Shell;

/// <summary>Shell change events for SHChangeNotify (shlobj_core.h).</summary>
[Flags]
internal enum SHCNE_ID : uint
{
    SHCNE_CREATE = 0x00000002U,
    SHCNE_DELETE = 0x00000004U,
    SHCNE_UPDATEITEM = 0x00002000U,
}
