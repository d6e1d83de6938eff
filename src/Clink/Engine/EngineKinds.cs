namespace Clink.Engine;

/// <summary>What the engine is doing; the text is looked up when it is shown.</summary>
internal enum EngineStatusKind { Stopped, Starting, Recording, Error }

/// <summary>Why the engine failed: a GPU reset has its own text, anything else carries the engine's message.</summary>
internal enum EngineErrorKind { GpuReset, Other }

/// <summary>Why the app stopped the engine, so a recording cut by it knows whether to go on.</summary>
internal enum EngineStopCause { None, Technical, Pause, GameEnded, Shutdown }

/// <summary>Why a recording to disk ended.</summary>
internal enum RecordingEndReason
{
    UserStopped, Requested, EngineStopped, MaxDuration, MaxSize, DiskFull, WriteFailed,
    Overflow, Discontinuity, Empty, Recovered, Unrecoverable,
}

/// <summary>A finished (or lost) recording: its file, length and size, and why it ended.</summary>
internal sealed record RecordingResult(string? Path, double DurationSeconds, long SizeBytes, string? Game,
    string[] AudioTracks, RecordingEndReason Reason, string? Error, long DroppedVideoFrames);

/// <summary>A snapshot of the recording in progress.</summary>
internal sealed record RecordingStatus(string PartialPath, DateTime StartedUtc, double Seconds,
    long BytesWritten, long QueueBytes, long Dropped);

/// <summary>Where a recording goes and the limits it runs under; null limits take the engine's own.</summary>
internal sealed record RecordingOptions(string Folder, TimeSpan? MaxDuration = null, long? MaxBytes = null);

/// <summary>How Media Foundation treats the edit lists of MP4 audio tracks.</summary>
internal enum EditListHandling { Unknown, Applies, Ignores, Other }

/// <summary>Why a trim that takes a source out of the Mix was refused.</summary>
internal enum TrimAlignmentRefusal { Untrusted, OlderClink }

/// <summary>What an audio track of a clip is, by its name: the Mix, one of its sources, or anything else.</summary>
internal enum TrackRole { Mix, Game, Mic, Voice, Desktop, Other }
