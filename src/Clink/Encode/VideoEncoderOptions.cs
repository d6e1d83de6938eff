using System.Threading;

namespace Clink.Encode;

/// <summary>Behaviour switches for the video encoder, covering the live (sync, low-latency) and offline (async, throughput) use cases.</summary>
/// <param name="Blocking">`true` waits for an output sample per input (offline); `false` is event-driven.</param>
/// <param name="EventThreadPriority">Priority of the event-processing thread.</param>
/// <param name="OfflineSettings">Extra settings for the offline path.</param>
/// <param name="LiveTuning">Overrides for the live path.</param>
/// <param name="QualityVsSpeedBeforeTypes">Override the quality/speed setting before negotiation.</param>
internal sealed record VideoEncoderOptions(
    bool Blocking,
    ThreadPriority EventThreadPriority,
    OfflineEncoderSettings OfflineSettings = null,
    LiveEncoderTuning LiveTuning = null,
    uint? QualityVsSpeedBeforeTypes = null)
{
    /// <summary>Async event-driven pipeline, for live preview and recording.</summary>
    public static readonly VideoEncoderOptions Live = new(
        Blocking: false,
        EventThreadPriority: ThreadPriority.AboveNormal);

    /// <summary>Blocking pipeline for the offline path.</summary>
    /// <param name="priority">Priority of the event-processing thread.</param>
    /// <param name="settings">Settings for the offline path; the defaults when omitted.</param>
    public static VideoEncoderOptions Offline(ThreadPriority priority = ThreadPriority.BelowNormal, OfflineEncoderSettings settings = null) => new(
        Blocking: true,
        EventThreadPriority: priority,
        settings ?? OfflineEncoderSettings.Default);
}
