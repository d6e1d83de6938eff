namespace Windows.Win32.Media.MediaFoundation;

/// <summary>How far an object's shutdown has got (mfidl.h).</summary>
internal enum MFSHUTDOWN_STATUS : int
{
    MFSHUTDOWN_INITIATED = 0,
    MFSHUTDOWN_COMPLETED = 1,
}
