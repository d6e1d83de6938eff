namespace Windows.Win32.System.Threading;

/// <summary>Access rights OpenProcess asks for (winnt.h).</summary>
[Flags]
internal enum PROCESS_ACCESS_RIGHTS : uint
{
    PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000U,
}
