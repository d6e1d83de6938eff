namespace Windows.Win32.Foundation;

/// <summary>Win32 error codes (winerror.h) as the functions that return them type them.</summary>
internal enum WIN32_ERROR : uint
{
    ERROR_SUCCESS = 0U,
    ERROR_ACCESS_DENIED = 5U,
    ERROR_INSUFFICIENT_BUFFER = 122U,
}
