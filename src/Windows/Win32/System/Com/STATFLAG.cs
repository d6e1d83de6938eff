namespace Windows.Win32.System.Com;

/// <summary>Whether IStream::Stat fills in the name (wtypes.h).</summary>
internal enum STATFLAG : int
{
    STATFLAG_DEFAULT = 0,
    STATFLAG_NONAME = 1,
    STATFLAG_NOOPEN = 2,
}
