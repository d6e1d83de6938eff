using Clink.Native;

namespace Clink.Screenshots.Sources;

/// <summary>A way of copying one monitor's pixels off the screen.</summary>
internal interface IScreenshotSource
{
    /// <summary>The short name written to the log and to <see cref="FrozenMonitor.SourceName"/>.</summary>
    string Name { get; }

    /// <summary>Can this source copy the monitor at all?</summary>
    bool Handles(MonitorInfo monitor);

    /// <summary>Copies the whole monitor; throws <see cref="ScreenshotCaptureException"/> when it cannot.</summary>
    FrozenMonitor Capture(MonitorInfo monitor);
}
