using Clink.Audio;
using Clink.Engine;

namespace Clink.Services.Localization;

/// <summary>
/// Turns the engine’s language-neutral status (<see cref="AudioDetail"/>,
/// <see cref="EngineError"/>) into text for the UI. Kept apart from
/// <c>Clink.Engine</c> so the engine never depends on localization.
/// </summary>
internal static class EngineStatusText
{
    /// <summary>The display name of a track.</summary>
    public static string Track(TrackKind kind) => kind switch
    {
        TrackKind.Mix => L.T("track|Mix"),
        TrackKind.Game => L.T("track|Game"),
        TrackKind.Mic => L.T("track|Mic"),
        TrackKind.Voice => L.T("track|Voice"),
        TrackKind.Desktop => L.T("track|Desktop"),
        _ => AudioText.TrackName(kind),
    };

    /// <summary>
    /// Any kind not listed, including new ones, shows as "Stopped".
    /// </summary>
    public static string Status(EngineStatusKind kind) => kind switch
    {
        EngineStatusKind.Starting => L.T("engine-status|Starting…"),
        EngineStatusKind.Recording => L.T("engine-status|Recording"),
        EngineStatusKind.Error => L.T("engine-status|Error"),
        _ => L.T("engine-status|Stopped"),
    };

    /// <summary>
    /// Takes the shown text from ErrorNote, so both callers always agree.
    /// </summary>
    public static string Error(EngineError error) => ErrorNote(error).Shown;

    /// <summary>The error as a <see cref="Note"/>; <see cref="Error"/> shows it.</summary>
    public static Note ErrorNote(EngineError error)
        => error.Kind == EngineErrorKind.GpuReset
            ? Note.Of("engine-error|The GPU was reset (graphics driver crash or TDR)")
            // Free text from the engine, shown as it is.
            : Note.Verbatim(error.Arg ?? "");

    /// <summary>The availability problem as it appears in an audio source row; <c>null</c> when there is none to show.</summary>
    public static string? DeviceProblem(AudioProblemKind kind) => kind switch
    {
        AudioProblemKind.NotConnected => L.T("audio-problem|not connected"),
        AudioProblemKind.Disabled => L.T("audio-problem|disabled"),
        _ => null,
    };

    /// <summary>The detail text for an audio source.</summary>
    public static string Detail(AudioDetailKind kind, string? arg) => kind switch
    {
        AudioDetailKind.Everything => L.T("audio-detail|everything"),
        AudioDetailKind.EverythingExcept => L.T("audio-detail|everything except {app}",
            ("app", arg is null ? null : L.Isolate(arg))),
        AudioDetailKind.MixParts => L.T("audio-detail|game + mic + voice, always track 1"),
        AudioDetailKind.WaitingForApp => L.T("audio-detail|waiting for app"),
        AudioDetailKind.NotConnectedOrDisabled => L.T("audio-detail|not connected or disabled"),
        AudioDetailKind.InUseExclusive => L.T("audio-detail|in use by another app (exclusive mode)"),
        AudioDetailKind.AccessDenied => L.T("audio-detail|access denied"),
        AudioDetailKind.MicBlocked => L.T("audio-detail|blocked: allow microphone access for desktop apps in Windows privacy settings"),
        AudioDetailKind.NotOutputDevice => L.T("audio-detail|not an output device"),
        AudioDetailKind.NotInputDevice => L.T("audio-detail|not an input device"),
        AudioDetailKind.AudioServiceDown => L.T("audio-detail|Windows Audio service not running"),
        // Verbatim: free text.
        _ => L.Isolate(arg ?? ""),
    };

    /// <summary>The detail for one track row of the source line, including the "mix only" note.</summary>
    public static string? Detail(AudioTrackStatus track)
    {
        // Info may be null: with MixOnly false the result is null and the row shows only the name.
        var detail = track.Info is null ? null : Detail(track.Info.Kind, track.Info.Arg);
        if (!track.MixOnly) return detail;
        return detail is null
            ? L.T("audio-detail|mix only")
            : L.T("audio-detail|{detail}, mix only", ("detail", detail));
    }

    /// <summary>
    /// One track of the selected audio source, with its detail if any.
    /// No-break spaces keep one entry together on a line.
    /// </summary>
    public static string AudioEntry(AudioTrackStatus track)
    {
        var name = Track(track.Kind);
        var detail = Detail(track);
        // Every space becomes U+00A0, including ones inside the translated text, so one entry
        // never wraps across lines.
        return ((track.Running ? "●" : "○") + " " +
            (detail is null ? name : L.T("audio-line|{name} ({detail})",
                ("name", name), ("detail", detail)))).Replace(' ', '\u00A0');
    }

    /// <summary>All tracks on one line.</summary>
    public static string AudioLine(IEnumerable<AudioTrackStatus> tracks)
        => string.Join("   ", tracks.Select(AudioEntry));
}
