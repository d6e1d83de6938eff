namespace Windows.Win32.UI.Shell;

/// <summary>IShellItemImageFactory::GetImage options (shobjidl_core.h).</summary>
[Flags]
internal enum SIIGBF : int
{
    SIIGBF_RESIZETOFIT = 0,
}
