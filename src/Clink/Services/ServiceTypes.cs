namespace Clink.Services;

/// <summary>Whether the update feed this build ships is used: off (empty feed.json), on, or unusable.</summary>
internal enum FeedState { Off, On, Misconfigured }

/// <summary>What moving one clip to the archive did in the library.</summary>
internal enum ArchiveMove
{
    Moved,
    /// <summary>The clip left the library while it was being copied; the copy is not recorded.</summary>
    NotInLibrary,
    /// <summary>The local file could not be deleted; the clip stays local.</summary>
    NotDeleted,
}

/// <summary>Which clips an archive run takes: those the rules make due, or every local clip.</summary>
internal enum ArchiveScope
{
    Due,
    All,
    /// <summary>The same clips as Due, asked for by the age and size rules rather than a person.</summary>
    DueByRules,
}

/// <summary>What deleting a clip came to, or why it was not deleted.</summary>
internal enum ClipDeleteResult
{
    Deleted,
    /// <summary>Only the link was removed: the clip lives elsewhere (archive or share).</summary>
    Link,
    NotLocal,
    Uploading,
    TrimOpen,
    Refused,
    Unreachable,
    Failed,
}

/// <summary>The first-run flow to show: none, only the options step, or the whole of it.</summary>
internal enum FirstRunMode { None, OptionsOnly, Full }

/// <summary>What kind of folder the running Clink.exe sits in.</summary>
internal enum LocationClass
{
    Other,
    Downloads,
    Desktop,
    Documents,
    Temp,
    Cloud,
    Network,
    Removable,
    ProgramFiles,
    ProgramsFolder,
}

/// <summary>What a relocation plan will do.</summary>
internal enum RelocationKind { NoOp, Install, LaunchExisting, Refused }

/// <summary>What carrying out a relocation did.</summary>
internal enum RelocationOutcome { NothingToDo, Moved, LaunchedExisting, Refused, Failed }

/// <summary>The quality presets of the setup and options; Custom is any other combination.</summary>
internal enum QualityPreset { Light, Balanced, High, Custom }

/// <summary>How quiet mode treats a window that is being shown.</summary>
internal enum QuietWindowKind { NotTopLevel, Overlay, Ours, Foreign }

/// <summary>What quiet mode does when the foreground window changes.</summary>
internal enum QuietForegroundAction { None, Remembered, Exempt, Restore, NothingToRestore, Stale, Throttled }

/// <summary>
/// How this copy is packaged (the verdict), what the runtime alone says, the label the build
/// stamped, and why the two disagreed when they did.
/// </summary>
internal sealed record PackagingDecision(Packaging Packaging, Packaging RuntimeSays, string? BuildLabel, string? Disagreement);
