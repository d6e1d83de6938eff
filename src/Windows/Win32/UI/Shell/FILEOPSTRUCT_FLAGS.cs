namespace Windows.Win32.UI.Shell;

/// <summary>SHFileOperation options, SHFILEOPSTRUCTW.fFlags (shellapi.h).</summary>
[Flags]
internal enum FILEOPSTRUCT_FLAGS : ushort
{
    FOF_SILENT = 0x0004,
    FOF_NOCONFIRMATION = 0x0010,
    FOF_ALLOWUNDO = 0x0040,
    FOF_NOERRORUI = 0x0400,
    FOF_WANTNUKEWARNING = 0x4000,
}
