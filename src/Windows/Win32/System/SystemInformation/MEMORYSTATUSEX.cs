namespace Windows.Win32.System.SystemInformation;

/// <summary>Physical and virtual memory figures from GlobalMemoryStatusEx (sysinfoapi.h); dwLength must be set first.</summary>
internal partial struct MEMORYSTATUSEX
{
    internal uint dwLength;
    internal uint dwMemoryLoad;
    internal ulong ullTotalPhys;
    internal ulong ullAvailPhys;
    internal ulong ullTotalPageFile;
    internal ulong ullAvailPageFile;
    internal ulong ullTotalVirtual;
    internal ulong ullAvailVirtual;
    internal ulong ullAvailExtendedVirtual;
}
