/*
 * Mirrors, field for field, the native struct that GetFileInformationByHandle fills for an open
 * handle.
 */
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32.Storage.FileSystem;

/// <summary>What GetFileInformationByHandle reports of an open file (fileapi.h).</summary>
internal partial struct BY_HANDLE_FILE_INFORMATION
{
    internal uint dwFileAttributes;
    internal FILETIME ftCreationTime;
    internal FILETIME ftLastAccessTime;
    internal FILETIME ftLastWriteTime;
    internal uint dwVolumeSerialNumber;
    /// <summary>
    /// The size is nFileSizeHigh shifted left 32 bits, ORed with nFileSizeLow; high 1 and low 0
    /// give 4294967296 bytes.
    /// </summary>
    internal uint nFileSizeHigh;
    internal uint nFileSizeLow;
    internal uint nNumberOfLinks;
    /// <summary>
    /// The two index halves, together with dwVolumeSerialNumber, identify the file on its volume.
    /// </summary>
    internal uint nFileIndexHigh;
    internal uint nFileIndexLow;
}
