namespace Clink.Services;

/// <summary>What the planner made of a clip: Plan carries the copy to make; MaxSeconds is the
/// longest length that would fit when it can't; EstimatedBytes is the size a remux comes to.</summary>
internal sealed record ShareFitResult(ShareFitKind Kind, ShareFitPlan? Plan, int MaxSeconds, long EstimatedBytes)
{
    public static readonly ShareFitResult NoCopyNeeded = new(ShareFitKind.NoCopyNeeded, null, 0, 0);
    public static readonly ShareFitResult CopyFits = new(ShareFitKind.CopyFits, null, 0, 0);
}

internal enum ShareFitKind
{
    NoCopyNeeded,
    // The share copy's own name for a source that needs no copy.
    OriginalFits = NoCopyNeeded,
    CopyFits,
    Plan,
    RemuxOnly,
    CantFit,
    Failed,
}

/// <summary>One planned copy: the output raster, rate and bitrate, and every source input the
/// planner needs to re-plan it from a measured size.</summary>
internal sealed record ShareFitPlan(
    int Width, int Height, int Fps, double VideoMbps, long VideoBitrateBps, string Codec,
    long EstimatedBytes, string Label, int SourceWidth, int SourceHeight, double SourceFps,
    int RungIndex, double FloorMbps, int Attempt, double DurationSeconds, int AudioKbps,
    double SourceKeyframeSeconds, long LimitBytes);

internal enum ShareFitStateKind { Fits, Over, Waiting, Preparing, Working, Done, CantFit, Failed, Unavailable, Refused }

internal enum ShareCopyOutcome { UseOriginal, UseCopy, CantFit, Refused, Failed, Cancelled }

// The default is Waiting: a pass that has not reported yet waits. Queued is the share view's name
// for a copy Waiting for its turn.
internal enum ShareCopyStage { Waiting, Queued = Waiting, Working }

internal enum ShareCopyError
{
    None, Failed, LowDisk, StayedTooBig, CacheUnavailable, GameInFront,
    FileMissing, Unreadable, Unsupported, DecoderMissing, NoHardwareEncoder, GpuLost, DiskFull,
    // A transcode that failed for no more particular reason is reported as Failed.
    TranscodeFailed = Failed,
}

internal enum ShareUnavailableKind { Unknown, Elevated, Redirected, Linked }

// How a share refusal reads: a phrase of its own, a smaller copy to make, or the account's limit.
internal enum ShareRefusalKind { None, Phrase, SmallerCopy, OverLimit }

internal enum ShareOutcome { None, Uploaded, LinkCopied, FileShareOpened, Declined, Refused, Failed, WindowFailed }

internal enum ShareChoice { Upload, CopyLink, ShareFile, SaveCopy }

/// <summary>One item of a Share menu.</summary>
internal sealed record ShareChoiceItem(ShareChoice Choice, string Header, string ToolTip);

internal enum SaveOutcome { Saved, Cancelled, Refused, Failed }

internal enum ShortcutOutcome { Created, Updated, Replaced, AlreadyShown, Removed, Missing, NotOurs, LeftAlone, Refused, Failed }

// The order matters: ConsentGate counts every context up to Trim as a clip upload.
internal enum ConsentContext
{
    ClipShare,
    ShareLast,
    ClipUpload,
    CopyShareLink,
    CreateClip,
    ImportExisting,
    TrimShare,
    Trim = TrimShare,
    ScreenshotUploadManual,
    // The gate's name for a manual screenshot upload, where the prompt offers automatic uploads.
    FirstUpload = ScreenshotUploadManual,
    ScreenshotUploadHotkey,
    ScreenshotUploadLibrary,
    // The gate's name for an upload asked for again from the library's row, where the prompt offers automatic uploads too.
    Retry = ScreenshotUploadLibrary,
    ScreenshotUploadSetting,
    TokenSaved,
    Proactive,
}

internal enum ConsentChoice { NotNow, Enable, DontAskAgain }

internal enum SignInStatus { SignedOut, Starting, Waiting, SignedIn, Failed }

internal enum SignInFailure
{
    Network, RateLimited, Unsupported, Denied, Expired, Unexpected, CouldNotSave, AlreadySignedIn,
    CloudSharingOff, DevInstanceNeedsToken,
}

internal enum SignOutResult { NotSignedIn, Revoked, Manual, NotSupportedDisconnectOnWebsite, FailedButSignedOutLocally }

internal enum ConnectFailure { Network, RateLimited, Unsupported, Denied, Expired, Cancelled, Unexpected }

// WaitingForApproval is the main window's name for the card's Waiting panel.
internal enum SydalorPanel { SignedOut, Waiting, WaitingForApproval = Waiting, Finishing, Expired, SignedIn, PastedToken }

internal enum MediaKind { Video, Image }

internal enum BulkAction { ShareFiles, Upload, CopyLinks, SaveCopies, Delete }

// ShareSplit is the library pane's name for the split button.
internal enum BulkBarButtonKind { ShareFiles, CopyLinks, Split, ShareSplit = Split }
