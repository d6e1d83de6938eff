/*
 * Present and refresh counts, with the last sync time in QueryPerformanceCounter and GPU units.
 */
namespace Windows.Win32.Graphics.Dxgi;

internal partial struct DXGI_FRAME_STATISTICS
{
    internal uint PresentCount;

    internal uint PresentRefreshCount;

    internal uint SyncRefreshCount;

    internal long SyncQPCTime;

    internal long SyncGPUTime;
}
