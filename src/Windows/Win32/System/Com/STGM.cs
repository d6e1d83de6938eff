namespace Windows.Win32.System.Com;

/// <summary>Storage and stream access modes (objbase.h).</summary>
[Flags]
internal enum STGM : uint
{
    STGM_DIRECT = 0x00000000U,
    STGM_READ = 0x00000000U,
}
