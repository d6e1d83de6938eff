/*
 * Native code fills this struct, so the fields must keep this order and these sizes.
 */
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32.Storage.FileSystem;

/// <summary>What FindFirstFileW and IShellLinkW::GetPath report of a file (minwinbase.h).</summary>
internal unsafe partial struct WIN32_FIND_DATAW
{
    internal uint dwFileAttributes;
    internal FILETIME ftCreationTime;
    internal FILETIME ftLastAccessTime;
    internal FILETIME ftLastWriteTime;
    internal uint nFileSizeHigh;
    internal uint nFileSizeLow;
    internal uint dwReserved0;
    internal uint dwReserved1;
    /// <summary>
    /// Inline buffers of 260 and 14 UTF-16 units hold null-terminated names; reading one stops at
    /// its first null character.
    /// </summary>
    internal fixed char cFileName[260];
    internal fixed char cAlternateFileName[14];
}
