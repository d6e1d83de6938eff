using Clink.Services;

namespace Clink.Engine;

/// <summary>
/// What follows a manual recording's end, and what is said about it: whether a new part starts, the
/// status line, the saved summary and the problem a stop is reported as.
/// </summary>
internal static class RecordingPolicy
{
    /// <summary>
    /// A wanted recording goes on in a new part when it ended for a technical reason (the engine
    /// restarted, the duration limit, a capture stall, or an automatic part that recorded nothing)
    /// and the engine was not stopped on purpose (pause, the game ended, Clink is going).
    /// </summary>
    public static bool ShouldStartNewPart(RecordingEndReason reason, EngineStopCause cause, bool wanted, bool automaticStart)
    {
        if (!wanted || cause is not (EngineStopCause.None or EngineStopCause.Technical)) return false;
        return reason is RecordingEndReason.EngineStopped or RecordingEndReason.MaxDuration or RecordingEndReason.Discontinuity
            || reason == RecordingEndReason.Empty && automaticStart;
    }

    /// <summary>Elapsed time as mm:ss, or h:mm:ss from an hour up; fractions are cut off.</summary>
    public static string Elapsed(double seconds)
    {
        var s = (long)Math.Max(0, Math.Floor(seconds));
        return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60:00}:{s % 60:00}";
    }

    public static Note StatusLineNote(double seconds, string? game) => game is null
        ? Note.Of("Recording {elapsed}", ("elapsed", Note.Ltr(Elapsed(seconds))))
        : Note.Of("Recording {elapsed} · {game}", ("elapsed", Note.Ltr(Elapsed(seconds))), ("game", Note.Isolate(game)));

    public static string StatusLine(double seconds, string? game) => StatusLineNote(seconds, game).Shown;

    public static Note SavedSummaryNote(double seconds, long bytes)
        => Note.Of("{elapsed} · {size}", ("elapsed", Note.Ltr(Elapsed(seconds))), ("size", Note.Size(bytes)));

    public static string SavedSummary(double seconds, long bytes) => SavedSummaryNote(seconds, bytes).Shown;

    public static Note RecoveredTitleNote(int count) => Note.PluralOf("Recovered {count} recordings", count);

    public static string RecoveredTitle(int count) => RecoveredTitleNote(count).Shown;

    /// <summary>
    /// The title and text a recording that ended badly is reported with; null when it ended well (a
    /// stop, a limit, a restart) or recorded nothing, which the caller tells itself.
    /// </summary>
    public static (Note title, Note detail)? ProblemNote(RecordingResult r)
    {
        Note? why = r.Reason switch
        {
            RecordingEndReason.DiskFull => Note.Of("The disk is full: {error}", ("error", Note.Isolate(r.Error ?? ""))),
            RecordingEndReason.WriteFailed => Note.Of("Writing the file failed: {error}", ("error", Note.Isolate(r.Error ?? ""))),
            RecordingEndReason.Overflow => Note.Of("The disk could not keep up with the recording."),
            RecordingEndReason.Unrecoverable => Note.Verbatim(r.Error ?? ""),
            _ => null,
        };
        if (why is null) return null;
        // A full disk finishes the file normally; a failed write leaves one only by recovering it.
        Note? after = r.Path is null ? null
            : r.Reason == RecordingEndReason.WriteFailed ? Note.Of("The recording was recovered and saved.")
            : Note.Of("The recording was saved.");
        var detail = after is null ? why : Note.Of("{why} {after}", ("why", why), ("after", after));
        return (Note.Of("Recording stopped"), detail);
    }

    public static (string title, string detail)? Problem(RecordingResult r)
        => ProblemNote(r) is { } p ? (p.title.Shown, p.detail.Shown) : null;
}
