using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32.System.Com;

/// <summary>What IStream::Stat reports of a stream (objidl.h).</summary>
internal partial struct STATSTG
{
    internal Foundation.PWSTR pwcsName;
    internal uint type;
    internal ulong cbSize;
    internal FILETIME mtime;
    internal FILETIME ctime;
    internal FILETIME atime;
    internal STGM grfMode;
    internal uint grfLocksSupported;
    internal Guid clsid;
    internal uint grfStateBits;
    internal uint reserved;
}
