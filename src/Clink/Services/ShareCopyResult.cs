namespace Clink.Services;

/// <summary>
/// The file one note leaves behind for a share, and how it was chosen. Seconds
/// is the predicted upload time on the link just measured.
/// </summary>
internal sealed record ShareCopyResult(
    ShareCopyOutcome Outcome, string Path, long Bytes) : IDisposable
{
    public ShareFitPlan Plan { get; init; }
    public string Label { get; init; } = "";
    public double Seconds { get; init; }
    public bool Reused { get; init; }

    /// <summary>Failure details. MaxSeconds is the limit that was asked for;
    /// Error is the copy's raw message; ErrorNote is the note it concerns.</summary>
    public int MaxSeconds { get; init; }
    public ShareCopyError ErrorKind { get; init; }
    public string Error { get; init; }
    public Note ErrorNote { get; init; }

    /// <summary>Why no copy is available.</summary>
    public ShareUnavailableKind Unavailable { get; init; }

    /// <summary>The size of the note's original file.</summary>
    public long OriginalBytes { get; init; }
    /// <summary>
    /// True only for UseOriginal; Path then names the note's own file.
    /// </summary>
    public bool UsedOriginal => Outcome == ShareCopyOutcome.UseOriginal;

    /// <summary>A hold on the copy, released when this result is disposed.</summary>
    public IDisposable Lease { get; init; }

    public void Dispose()
    {
        // Lease may be null; disposing a result without a hold does nothing.
        Lease?.Dispose();
    }

    /// <summary>Gives up on a pending share ask: the ask is withdrawn, and a
    /// copy that still arrives successfully is disposed.</summary>
    public static void Abandon(Task pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        // The ask is withdrawn before the continuation is attached, so a copy that still completes
        // is disposed here rather than handed on.
        AppController.LeaveShareAsk(pending);
        pending.ContinueWith(
            t =>
            {
                // Only a successful Task<ShareCopyResult> carries a copy to release; faulted,
                // cancelled or non-generic tasks leave nothing to dispose.
                if (t is Task<ShareCopyResult> copy && t.IsCompletedSuccessfully)
                    copy.Result?.Dispose();
            },
            TaskScheduler.Default);
    }
}
