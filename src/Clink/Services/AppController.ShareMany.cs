using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Clink.Audio;
using Clink.Capture;
using Clink.Engine;
using Clink.Native;
using Clink.Screenshots;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink.Services;

internal sealed partial class AppController : IDisposable
{
    // Suffix of a second, development instance; empty for the default one.
    public static string InstanceSuffix { get; set; } = "";

    private static readonly TimeSpan GameExitGrace = TimeSpan.FromSeconds(5);

    public static AppController? Instance { get; private set; }

    private static readonly TimeSpan ExitStopLimit = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan RecorderStopLimit = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TechnicalRestartSlack = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ContinueWindow = TimeSpan.FromSeconds(180);
    private static readonly TimeSpan StallPause = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan QueuedStartWindow = TimeSpan.FromSeconds(30);
    private static readonly ConditionalWeakTable<Task, ShareAsk> s_shareAsks = new();

    internal readonly record struct RunningClink(int Pid, int SessionId, string ExePath, string Version);

    private sealed partial record FitOutcome(string Path, Note? Refusal, Note? Notice, ShareCopyResult Copy,
        ShareRefusalKind Kind = ShareRefusalKind.None);

    // Makes the copy; what it must not leave behind and to whom it must stop is in
    // docs/external-process-management.md.
    private async Task<ShareCopyResult> ShareCopyCoreAsync(ShareJob job, ShareCache cache, ShareJobState state,
        string src, double entrySeconds, long size, ShareFitTarget target, ShareCopyResult original,
        Func<ShareCopyError, Note?, int, ShareCopyResult> failed)
    {
        var ct = job.Cts.Token;
        // Local, not read off ShareTranscoderImpl at each use.
        var impl = ShareTranscoderImpl;
        string name = Path.GetFileName(src);
        long limit = target.LimitBytes;
        ct.ThrowIfCancellationRequested();

        string key = job.Key;
        // The lease is taken before any early return so that the finally block always disposes it.
        // When reuse is false, the key's folder may still be in cleanup and the copy is made
        // again.
        var jobLease = cache.MarkInUse(key, out bool reuse);
        try
        {
        if (!cache.IsAvailable)
            return original with { ErrorKind = ShareCopyError.CacheUnavailable,
                Error = "not available while Clink runs as administrator", Unavailable = ShareUnavailableKind.Elevated };
        if (reuse)
        {
            var reused = ReusableCopy(cache, key, name, original);
            if (reused is not null) return reused;
        }
        if (!reuse) Log.Info($"share copy: the cache folder of {name} may still be being cleaned up; making the copy again");

        if (ShareGameBlocks()) return GameRefusal(original, target);
        if (FreeSpaceProbe(cache.Root) < ShareFitModel.RequiredFreeBytes(limit))
            return failed(ShareCopyError.LowDisk, ShareFitModel.LowDiskNote(limit), 0);

        var probe = impl.Probe(src, Settings.KeyframeSeconds);
        ct.ThrowIfCancellationRequested();
        // When the probe gives no length, the library entry's seconds are used. If both are zero
        // or less, the copy fails just below, because no bitrate can be worked out from that
        // duration.
        double duration = probe.DurationSeconds > 0 ? probe.DurationSeconds : entrySeconds;
        // When the probe gives no frame rate, the fit model is fed 30 fps rather than 0, so a plan
        // can still be made.
        double fps = probe.Fps > 0 ? probe.Fps : 30;
        int tracks = probe.AudioTracks;
        // Audio is budgeted at 192 kbps when there is any track, and at 0 when the clip has none,
        // so a silent clip gives its whole budget to video.
        int audioKbps = tracks > 0 ? Capabilities.AudioKbps : 0;
        if (duration <= 0) return failed(ShareCopyError.Unreadable, Note.Of("reason|the clip's length could not be read"), 0);

        ShareFitResult Next(bool first)
        {
            // Remux size in bytes is seconds × tracks × kbps × 1000 / 8. Example: a 60 s clip with
            // 2 tracks at 192 kbps comes to 60 × 2 × 192000 / 8 = 2,880,000 bytes.
            double remux = tracks > 0 ? duration * tracks * audioKbps * 1000.0 / 8 : 0;
            return ShareFit.Begin(duration, size, audioKbps, remux, limit, first, fps, probe);
        }

        var step = Next(true);
        if (step.Kind == ShareFitKind.OriginalFits) return original;
        if (step.Kind == ShareFitKind.CantFit) return original with { Outcome = ShareCopyOutcome.CantFit, MaxSeconds = step.MaxSeconds };

        // One share at a time: this machine has one hardware encoder. Named shares from several
        // places queue here.
        bool queued = !_shareGate.Wait(0);
        // Wait(0) tries the gate without blocking. Only a copy that really waits reports the
        // Waiting stage, and only that copy checks the disk space a second time.
        if (queued)
        {
            job.Report(new ShareCopyProgress(ShareCopyStage.Waiting, 0, null));
            await _shareGate.WaitAsync(ct);
        }
        // From here on the job holds the gate, so the owner of state has to release it. Every
        // early return below still leaves the gate recorded as held.
        state.HoldsGate = true;
        // A game may have come to the front while this copy waited for the gate.
        if (ShareGameBlocks()) return GameRefusal(original, target);
        // A wait may have been over a whole clip's re-encode; space checked at entry can be gone by
        // now.
        if (queued && FreeSpaceProbe(cache.Root) < ShareFitModel.RequiredFreeBytes(limit))
            return failed(ShareCopyError.LowDisk, ShareFitModel.LowDiskNote(limit), 0);
        // The caller may have left while this copy was queued. Checking after the wait means
        // nothing has started yet, so there is nothing to cancel and clean.
        ct.ThrowIfCancellationRequested();

        job.Report(new ShareCopyProgress(ShareCopyStage.Working, 0, step.Plan));
        state.Part = cache.BeginCopy(key, name);
        ShareFitPlan? made = null;
        ShareTranscodeResult? file = null;
        bool encoded = false;
        if (step.Kind == ShareFitKind.RemuxOnly)
        {
            file = await impl.RemuxMixOnlyAsync(src, state.Part,
                new ShareFractionProgress(f => job.Report(new ShareCopyProgress(ShareCopyStage.Working, f, null))), ct);
            if (file.SizeBytes > limit)
            {
                Log.Info($"share copy: the stream copy of {name} came out at " +
                         $"{file.SizeBytes / 1048576.0:0.0} MB, over the limit; re-encoding");
                file = null;
                // The stream copy is thrown away and a new step is asked for with first = false,
                // so the fit can go straight to a re-encode plan.
                step = Next(false);
            }
        }

        // Encode, measure, and learn from the output the size the estimate could never see.
        while (file is null && step.Kind == ShareFitKind.Plan)
        {
            var plan = step.Plan!;
            job.Report(new ShareCopyProgress(ShareCopyStage.Working, 0, plan));
            var request = new ShareTranscodeRequest(plan.Width, plan.Height, plan.Fps,
                plan.VideoBitrateBps, 2f) { Adapter = ShareAdapterLuid() };
            var attempt = await impl.TranscodeAsync(src, state.Part, request,
                new ShareFractionProgress(f => job.Report(new ShareCopyProgress(ShareCopyStage.Working, f, plan))), ct);
            encoded = true;

            Log.Info($"share copy of {name}: attempt {plan.Attempt} {plan.Label} at {plan.VideoMbps:0.#} Mbps -> " +
                     $"{attempt.SizeBytes / 1048576.0:0.0} MB (limit {limit / 1048576.0:0.0} MB; kept " +
                     $"{attempt.MeasuredFps:0.##} fps of a planned {plan.Fps})");
            // The next attempt is worked out from the measured output size, not from the estimate.
            // The loop runs until a plan fits, or until the fit gives back something other than
            // another plan.
            var fit = ShareFit.NextAttempt(plan, attempt.SizeBytes);
            if (fit.Kind == ShareFitKind.CopyFits)
            {
                file = attempt;
                made = plan;
                break;
            }
            step = fit;
        }
        if (file is null)
        {
            // Once anything has been encoded, a CantFit means the re-encodes stayed too big, so it
            // is reported as a failure. Without an encode it only means the clip cannot fit, and
            // that is returned as an outcome.
            if (step.Kind == ShareFitKind.Failed ||
                (step.Kind == ShareFitKind.CantFit && encoded))
                return failed(ShareCopyError.StayedTooBig, ShareFitModel.StayedTooBigReasonNote, step.MaxSeconds);
            return original with { Outcome = ShareCopyOutcome.CantFit, MaxSeconds = step.MaxSeconds };
        }
        // Past here nothing is running and the file is whole on disk; check cancellation before
        // marking it finished.
        ct.ThrowIfCancellationRequested();
        // MarkFinished returning false means the finished file could not be published under the
        // cache key. The result is a failure, not a copy path.
        if (!cache.MarkFinished(key, name))
            return failed(ShareCopyError.Failed, Note.Of("reason|the copy could not be saved"), 0);
        state.Finished = true;

        string dest = cache.PathFor(key, name);
        // Any failure reading the published file's length falls back to the encoder's own size.
        long got = file.SizeBytes;
        // The length of the published file is preferred because it is what the user will share.
        // Any error while reading it keeps the encoder's figure.
        try { got = new FileInfo(dest).Length; }
        catch (Exception) { }
        return original with
        {
            Outcome = ShareCopyOutcome.UseCopy, Path = dest, Bytes = got, Plan = made,
            Label = made?.Label ?? ShareProbe.LabelFor(file.Width, file.Height, file.Fps), Seconds = file.Duration.TotalSeconds,
        };
        }
        finally
        {
            jobLease?.Dispose();
        }
    }

    private static ShareCopyResult GameRefusal(ShareCopyResult original, ShareFitTarget target) =>
        original with { Outcome = ShareCopyOutcome.Refused, ErrorKind = ShareCopyError.GameInFront,
            Error = ShareFitModel.GameRefusalNote(target).English };
    private static Note FileGone => Note.Of("reason|the clip's file is not there any more");
    private static Note Wrong => Note.Of("reason|something went wrong while making the copy");
    private static ShareCopyError ErrorKindOf(ShareTranscodeFailure kind) => kind switch
    {
        ShareTranscodeFailure.Unsupported => ShareCopyError.Unsupported,
        ShareTranscodeFailure.DecoderMissing => ShareCopyError.DecoderMissing,
        ShareTranscodeFailure.NoHardwareEncoder => ShareCopyError.NoHardwareEncoder,
        ShareTranscodeFailure.DiskFull => ShareCopyError.DiskFull,
        ShareTranscodeFailure.GpuLost => ShareCopyError.GpuLost,
        _ => ShareCopyError.Failed,
    };

    // ---------------- Sydalor sharing ----------------
    //
    // Where a bulk share's notice goes; without it the notice is a toast.
    internal Action<string, string>? BulkNoticeSink { get; set; }

    internal static string BulkNoTokenText => BulkNoTokenNote.Shown;
    internal static Note BulkNoTokenNote => Note.Of("Sign in with Sydalor under App → Sydalor to upload");

    // Tests substitute the files window.
    internal Func<IReadOnlyList<ShareFileItem>, bool, bool>? ShareFilesWindowOpener
    {
        get; set;
    }
    internal Func<string?>? SaveFolderPicker { get; set; }

    public bool OpenShareFilesWindow(IReadOnlyList<ShareFileItem> items, bool screenshots)
    {
        var opener = ShareFilesWindowOpener;
        if (opener is not null) return opener(items, screenshots);
        // A call from off the UI thread goes back through the dispatcher and re-enters this
        // method. The test opener above is called on whichever thread made the call.
        if (!_ui.CheckAccess())
            return _ui.Invoke(() => OpenShareFilesWindow(items, screenshots));
#pragma warning disable CA1416 // Windows-only
        try
        {
            TestGuard.CheckLaunch("the share files window");
            // Read before the previous window closes.
            bool gameFront = OverGame;
            var previous = _shareFilesWindow;
            // The slot is cleared before the old window closes, so that window's Closed handler
            // finds it no longer owns the slot and leaves it alone.
            _shareFilesWindow = null;
            if (previous is not null)
                try { previous.Close(); } catch (Exception ex) { Log.Warn("share files window: close: " + ex.Message); }
            var window = new ShareFilesWindow(items, screenshots);
            _shareFilesWindow = window;
            // Only the window that still owns the slot may clear it.
            window.Closed += (_, _) => { if (ReferenceEquals(_shareFilesWindow, window)) _shareFilesWindow = null; };
            try
            {
                // Over a game the window goes on the selected monitor; otherwise an ordinary Show().
                if (gameFront) window.ShowOverGame(SelectedMonitor, Settings.ToastPosition);
                else window.Show();
            }
            catch
            {
                // If Show fails, the slot is cleared only when this window still holds it. The
                // exception is then rethrown to the outer catch, which logs it and returns false.
                if (ReferenceEquals(_shareFilesWindow, window)) _shareFilesWindow = null;
                throw;
            }
            if (screenshots)
                SayT("Drag the screenshots where you want to share them");
            else
                SayT("Drag the clips where you want to share them");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("share files window", ex);
            return false;
        }
#pragma warning restore CA1416
    }

    /// <summary>
    /// Names the occurrences that will upload before any consent prompt comes up, then uploads
    /// them one at a time.
    /// </summary>
    public Task<BulkShareResult> ShareManyAsync(IReadOnlyList<ClipEntry> entries,
        Func<int, bool>? begin, Func<ClipEntry, IProgress<double>> progressFor, CancellationToken ct) =>
        RunBatchAsync(entries, screenshots: false, ConsentContext.ClipShare,
            linkOf: e => e.SydalorLink,
            refused: e => ShareRefusalFor(e.Size, e.Duration, Settings.SydalorPlus) is not null,
            inFlight: e => _uploads.ContainsKey(e),
            begin, progressFor,
            upload: (e, progress, release) => UploadClipStepAsync(e, progress, release), ct);

    /// <inheritdoc cref="ShareManyAsync"/>
    public Task<BulkShareResult> UploadShotsAsync(IReadOnlyList<ScreenshotEntry> entries,
        Func<int, bool>? begin, Func<ScreenshotEntry, IProgress<double>> progressFor, CancellationToken ct) =>
        RunBatchAsync(entries, screenshots: true, ConsentContext.ScreenshotUploadLibrary,
            linkOf: e => e.SydalorLink,
            refused: e => ShareRefusalFor(e.Size, 0, Settings.SydalorPlus) is not null,
            inFlight: _ => false, begin, progressFor,
            upload: (e, progress, release) => UploadShotStepAsync(e, progress, release), ct);

    /// <summary>One clip of a bulk run.</summary>
    private async Task<Step> UploadClipStepAsync(ClipEntry entry, IProgress<double>? progress, Action release)
    {
        if (await ShareAsync(entry, progress, false, ConsentContext.ClipShare,
                true, release, false, quiet: true))
            return new Step(StepKind.Uploaded, null);
        if (_cts.IsCancellationRequested) return new Step(StepKind.Stop, Note.Of("Clink is closing"));
        // A failed upload with no usable Sydalor token stops the run; a rejected token names
        // itself over the missing one.
        if (LastShareOutcome == ShareOutcome.Failed
            && (ShareTokenRejected || string.IsNullOrWhiteSpace(Settings.SydalorToken)))
            return new Step(StepKind.Stop,
                ShareTokenRejected ? ShareErrorNote ?? Note.Of("Sydalor rejected the token") : BulkNoTokenNote);
        return LastShareOutcome switch
        {
            ShareOutcome.Refused => new Step(StepKind.Refused, null),
            ShareOutcome.Declined => new Step(StepKind.Stop,
                ShareErrorNote ?? Note.Of("Not uploaded: sharing with Sydalor is not enabled")),
            _ => new Step(StepKind.Failed, ShareErrorNote),
        };
    }

    private async Task<Step> UploadShotStepAsync(ScreenshotEntry entry, IProgress<double>? progress, Action release)
    {
        Note? problem = null;
        // Before the call, never after: the counter is bumped only when a rejected request comes back.
        int rejectionsBefore = Screenshots.TokenRejections;
        if (await Screenshots.UploadAsync(entry, true, null,
                ConsentContext.ScreenshotUploadLibrary, true, progress, text => problem ??= text)
            && !string.IsNullOrEmpty(entry.SydalorLink))
            return new Step(StepKind.Uploaded, null);
        if (_cts.IsCancellationRequested) return new Step(StepKind.Stop, Note.Of("Clink is closing"));
        if (!Settings.CloudSharingEnabled) return new Step(StepKind.Stop, CloudOffNote);
        if (string.IsNullOrWhiteSpace(Settings.SydalorToken))
            return new Step(StepKind.Stop, BulkNoTokenNote);
        // A rejection stops the run only when the counter moved during this upload and the token
        // is still marked as rejected.
        if (Screenshots.TokenRejections != rejectionsBefore && Screenshots.SydalorTokenRejected)
            return new Step(StepKind.Stop, problem ?? Note.Of("Sydalor rejected the token"));
        return new Step(StepKind.Failed, problem);
    }

    /// <summary>
    /// The whole walk, shared: cloud off, no token and a refused consent end the run before the
    /// first item; consent is asked once up front, then one item at a time.
    /// </summary>
    private async Task<BulkShareResult> RunBatchAsync<T>(IReadOnlyList<T> items, bool screenshots,
        ConsentContext context,
        Func<T, string?> linkOf, Func<T, bool> refused, Func<T, bool> inFlight, Func<int, bool>? begin,
        Func<T, IProgress<double>> progressFor,
        Func<T, IProgress<double>?, Action, Task<Step>> upload, CancellationToken ct)
    {
        int total = items.Count;
        var links = new List<string>();
        // The reason is said, and is the result's error, so the bar shows why nothing went.
        BulkShareResult Declined(Note why, bool consent)
        {
            Say(why);
            return new(0, 0, total, links, 0, 0, 0, why.Shown, consent, false, null, 0, false);
        }
        // Cloud off, no token: no item has anything to say about it.
        if (!Settings.CloudSharingEnabled) return Declined(CloudOffNote, false);
        if (string.IsNullOrWhiteSpace(Settings.SydalorToken)) return Declined(BulkNoTokenNote, false);
        // Consent is asked for only when at least one item has no link yet and is not refused by
        // size. A batch that is already uploaded, or wholly refused, never prompts.
        bool needsUpload = items.Any(i => string.IsNullOrEmpty(linkOf(i)) && !refused(i));
        if (needsUpload && !await EnsureSydalorConsentAsync(context))
        {
            // Only a refused consent reaches here; it still says why.
            if (Settings.CloudSharingEnabled) SayT("Not uploaded: sharing with Sydalor is not enabled");
            else Say(CloudOffNote);
            // The consent flag is true only on this path, so the caller can tell a refused consent
            // apart from cloud being off or no token.
            return new BulkShareResult(0, 0, total, links, 0, 0, 0, null, true, false, null, 0, false);
        }

        var uploaded = 0;
        var already = 0;
        var refusedN = 0;
        var busy = 0;
        var failed = 0;
        Note? firstError = null;
        Note? stopError = null;
        var notTried = 0;
        var cancelled = false;
        // The release is made once, so it is the same object in every step.
        Action? release = null;
        for (var i = 0; i < total; i++)
        {
            if (ct.IsCancellationRequested || _cts.IsCancellationRequested) { cancelled = true; break; }
            T item = items[i];
            if (!string.IsNullOrEmpty(linkOf(item))) { links.Add(linkOf(item)!); already++; continue; }
            if (refused(item)) { refusedN++; continue; }
            var captured = inFlight(item);
            // An item already uploading elsewhere is not given a progress register of its own.
            if (!captured && begin is not null && !begin(i)) { busy++; continue; }
            Step step;
            // The same release delegate is created on the first upload and handed to every later
            // one. An item already uploading elsewhere gets a null progress.
            try { step = await upload(item, captured ? null : progressFor(item), release ??= () => begin?.Invoke(-1)); }
            catch (OperationCanceledException) { step = new Step(StepKind.Stop, Note.Of("Upload cancelled")); }
            catch (Exception ex)
            {
                Log.Error("bulk upload", ex);
                step = new Step(StepKind.Failed, Note.Verbatim(ex.Message));
            }
            // Uploaded is counted only when the item now has a link. A step that reports success
            // but leaves no link falls through to the failed branch.
            if (step.Kind == StepKind.Uploaded && !string.IsNullOrEmpty(linkOf(item))) { links.Add(linkOf(item)!); uploaded++; }
            else if (step.Kind == StepKind.Refused) refusedN++;
            else if (step.Kind == StepKind.Stop)
            {
                // Deliberate and global (the set is over): counted apart from failures.
                stopError = step.Error ?? Note.Of("bulk|Stopped");
                // Items after the one that stopped are counted as not tried. Example: with 10
                // items and a stop at index 3, 10 − 3 − 1 = 6.
                notTried = total - i - 1;
                if (failed == 0) { firstError = stopError; break; }
                break;   // a real error already explains the stop; do not overwrite it
            }
            else { failed++; firstError ??= step.Error; }
        }

        // When the app is closing, the result is returned without copying links, saying anything
        // or showing a notice. Both this result and the declined ones set the flag after the
        // consent flag.
        if (_cts.IsCancellationRequested) return new BulkShareResult(uploaded, already, total, links,
            refusedN, busy, failed, firstError?.Shown, false, true, stopError?.Shown, notTried, false);
        // The flag is true only when there were links and copying them to the clipboard failed. It
        // picks the "Links not copied" title.
        var notCopied = links.Count > 0 && !TryCopyToClipboard(BulkActions.JoinLinks(links));
        // Reported, not raised: the caller's tab is disposable.
        var result = new BulkShareResult(uploaded, already, total, links, refusedN, busy, failed,
            firstError?.Shown, false, cancelled, stopError?.Shown, notTried, notCopied);
        Note summaryNote = BulkActions.UploadSummaryNote(
            uploaded,
            already,
            total,
            refusedN,
            busy,
            failed,
            failed > 0 || stopError == null ? firstError : null,
            cancelled,
            screenshots,
            stopError,
            notTried,
            notCopied,
            uploaded + already == total);
        string summary = summaryNote.Shown;
        string title = notCopied ? L.T("Links not copied")
            : links.Count > 0 ? L.T("Links copied") : L.T("Nothing uploaded");
        Say(summaryNote);
        // A notice that cannot show is logged and swallowed, never thrown.
        if (BulkNoticeSink is { } sink) sink(title, summary);
        else
            try { Toasts.ShowNotice(title, summary); }
            catch (Exception ex) { Log.Warn("bulk upload: notice: " + ex.Message); }
        return result;
    }

    internal static string FolderGoneText => Clink.Services.Localization.L.T("The folder is no longer there");

    private static bool FolderStillThere(string folder)
    { try { return Directory.Exists(folder); } catch { return false; } }

    // The same conditions every producer refuses on (SaveCopy.TargetProblemNote).
    private Note? FolderProblem(string folder)
    {
        // check:untyped-user-error
        try { if (!Directory.Exists(folder)) return Note.Of("That folder is not there"); }
        catch (Exception) { return Note.Of("That folder is not there"); }
        // The check uses a probe path inside the chosen folder together with a temp source path,
        // so the producers' own rules decide whether the folder can be used.
        return SaveCopy.TargetProblemNote(Path.Combine(folder, ".clink-folder-check"),
            Path.Combine(Path.GetTempPath(), ".clink-folder-source"), Settings.ClipsFolder);
    }

    private string? PickSaveFolder(Window? owner)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Clink.Services.Localization.L.T("Save copies of the clips to"),
            InitialDirectory = SaveCopy.InitialFolder(Settings.SaveCopyFolder,
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
        };
        TestGuard.CheckLaunch("the save-copies folder dialog");
        // ShowDialog gives back a nullable bool. Only true returns the folder; cancel or close
        // returns null.
        return (owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true ? dialog.FolderName : null;
    }
}
