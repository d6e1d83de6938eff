namespace Windows.Win32.Foundation;

/// <summary>What a wait function returns (synchapi.h / winbase.h).</summary>
internal enum WAIT_EVENT : uint
{
    WAIT_OBJECT_0 = 0U,
    WAIT_ABANDONED = 128U,
    WAIT_TIMEOUT = 258U,
    WAIT_FAILED = 4294967295U,
}
