namespace Windows.Win32.UI.Shell;

/// <summary>SHGetKnownFolderPath options (shlobj_core.h).</summary>
[Flags]
internal enum KNOWN_FOLDER_FLAG : int
{
    KF_FLAG_DEFAULT = 0,
}
