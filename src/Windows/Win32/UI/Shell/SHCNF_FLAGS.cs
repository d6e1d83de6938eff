namespace Windows.Win32.UI.Shell;

/// <summary>How SHChangeNotify reads its items and whether it waits (shlobj_core.h).</summary>
[Flags]
internal enum SHCNF_FLAGS : uint
{
    SHCNF_PATHW = 0x0005U,
    SHCNF_FLUSH = 0x1000U,
    SHCNF_FLUSHNOWAIT = 0x3000U,
}
