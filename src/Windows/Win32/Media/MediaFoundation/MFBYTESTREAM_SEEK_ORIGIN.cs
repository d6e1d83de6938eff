namespace Windows.Win32.Media.MediaFoundation;

/// <summary>Where a byte stream seek counts from (mfobjects.h).</summary>
internal enum MFBYTESTREAM_SEEK_ORIGIN : int
{
    msoBegin = 0,
    msoCurrent = 1,
}
