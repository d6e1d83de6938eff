namespace Windows.Win32.UI.Shell;

/// <summary>SHFileOperation's operation, SHFILEOPSTRUCTW.wFunc (shellapi.h).</summary>
internal enum FILE_OPERATION_FUNC : uint
{
    FO_MOVE = 1U,
    FO_COPY = 2U,
    FO_DELETE = 3U,
    FO_RENAME = 4U,
}
