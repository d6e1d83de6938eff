using System.Windows;
using Clink.Engine;
using Clink.Screenshots;
using Clink.Services.Localization;
using Clink.UI;
using Windows.Win32.Foundation;

namespace Clink.Services;

// The share entry points behind the library rows, the toasts, the trim editor and the share window:
// upload to Sydalor, the share window, a copy made to fit a size target, and saved copies.
internal sealed partial class AppController
{
    // Names of the fit jobs: one copy per clip, size limit, codec and fit version.
    private const string ShareCodec = "h264", FitVersion = "fit-v1";

    /// <summary>What the footer and the toast say once a copy for an upload starts.</summary>
    internal static string CopyingToastText => L.T("Making a copy that Sydalor accepts…");

    // Seams the tests set; the program leaves them null.
    internal Func<ClipEntry, bool>? ShareWindowOpener { get; set; }
    internal Func<ClipEntry, string?>? SaveTargetPicker { get; set; }
    internal Action<string, string>? UploadToastSink { get; set; }
    internal ShareCache? ShareCacheOverride { get; init; }
    internal Func<LUID?>? AdapterLuidOverride { get; set; }
    internal static Action<IProgress<ShareCopyProgress>>? ListenGapHook { get; set; }
    internal static Action<IProgress<ShareCopyProgress>>? ListeningDisposedHook { get; set; }

    private ShareCache Cache => ShareCacheOverride ?? ShareCache.Current;

    /// <summary>False where no copy can be made, such as under an administrator's account.</summary>
    internal bool ShareCopiesAvailable => Cache.IsAvailable;

    /// <summary>A game or a full-screen program is in front.</summary>
    private bool OverGame => GameOrFullScreenProbe();

    /// <summary>A copy is not encoded over a game unless the settings allow it: it takes the GPU.</summary>
    private bool ShareGameBlocks() => !Settings.ShareCopiesDuringGames && OverGame;

    /// <summary>The GPU of the recorded monitor, so the copy is encoded where the clip was.</summary>
    private LUID? ShareAdapterLuid() => AdapterLuidOverride is { } over ? over()
        : SelectedMonitor is { } m && Capabilities.TryGetAdapterLuid(m.Handle, out var luid, out _) ? luid : null;

    // ------------------------------------------------------------------ the share window

    /// <summary>Opens the share window on the clip; nothing is uploaded.</summary>
    public bool ShareFile(ClipEntry entry)
    {
        bool opened;
        try
        {
            if (ShareWindowOpener is { } opener) opened = opener(entry);
            else if (_shareWindows.FirstOrDefault(w => string.Equals(w.Entry.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) is { } open)
            {
                // One window per clip: sharing it again brings that one forward, without taking the focus from a game.
                open.BringForward(activate: !OverGame);
                opened = true;
            }
            else
            {
                TestGuard.CheckLaunch("the share window");
                var window = new ShareWindow(entry);
                _shareWindows.Add(window);
                window.Closed += (_, _) => _shareWindows.Remove(window);
                if (OverGame) window.ShowOverGame(SelectedMonitor, Settings.ToastPosition);
                else window.Show();
                opened = true;
            }
        }
        catch (Exception ex) { Log.Error("share window", ex); opened = false; }
        LastShareOutcome = opened ? ShareOutcome.FileShareOpened : ShareOutcome.WindowFailed;
        _shareError = opened ? null : Note.Of("Could not open the share window");
        return opened;
    }

    // ------------------------------------------------------------------ copies that fit a size target

    /// <summary>Makes (or joins the making of) the copy of the clip that fits <paramref name="target"/>.
    /// A clip already under the limit is its own answer. Progress goes to <paramref name="progress"/>
    /// until the ask is left (<see cref="LeaveShareAsk"/>) or the copy is done.</summary>
    internal Task<ShareCopyResult> MakeShareCopyAsync(ClipEntry entry, ShareFitTarget target,
        IProgress<ShareCopyProgress>? progress = null, CancellationToken ct = default) => AskAsync(entry, target, progress, ct, make: true)!;

    /// <summary>The copy already made or being made for <paramref name="target"/>; null when there is none.</summary>
    internal Task<ShareCopyResult?> FindShareCopyAsync(ClipEntry entry, ShareFitTarget target,
        IProgress<ShareCopyProgress>? progress = null, CancellationToken ct = default) => AskAsync(entry, target, progress, ct, make: false);

    /// <summary>A panel gives up its ask: its progress stops and its hold on the copy is let go.</summary>
    internal static void LeaveShareAsk(Task pending)
    {
        if (s_shareAsks.TryGetValue(pending, out var ask)) ask.Leave();
    }

    private Task<ShareCopyResult?> AskAsync(ClipEntry entry, ShareFitTarget target,
        IProgress<ShareCopyProgress>? progress, CancellationToken ct, bool make)
    {
        var ask = new ShareAsk(progress ?? new Progress<ShareCopyProgress>());
        var task = AnswerAsync(entry, target, ask, ct, make);
        s_shareAsks.AddOrUpdate(task, ask);
        return task;
    }

    private async Task<ShareCopyResult?> AnswerAsync(ClipEntry entry, ShareFitTarget target, ShareAsk ask,
        CancellationToken ct, bool make)
    {
        await Task.Yield();
        try
        {
            // A clip that is gone is answered as such, with the library's size, by Make and Find alike.
            bool there = File.Exists(entry.Path);
            long size = there ? new FileInfo(entry.Path).Length : entry.Size;
            var original = new ShareCopyResult(ShareCopyOutcome.UseOriginal, entry.Path, size) { OriginalBytes = size };
            if (!there) return FailedCopy(original, ShareCopyError.FileMissing, FileGone, 0);
            if (size <= target.LimitBytes) return original;
            var cache = Cache;
            // Where no copy can be made, both say why at once, before anything is looked at.
            if (cache.Unavailable() is { } refused) return UnavailableCopy(original, refused);
            string key = ShareCache.KeyFor(entry.Path, target.LimitBytes, ShareCodec, FitVersion);
            string name = Path.GetFileName(entry.Path);
            bool toldWaiting = false;
            while (true)
            {
                ShareJob? job;
                bool dying;
                lock (_shareJobs)
                {
                    dying = _shareJobs.TryGetValue(key, out job) && job.Cts.IsCancellationRequested;
                    if (job is null && make)
                    {
                        job = new ShareJob(key, _cts.Token);
                        _shareJobs[key] = job;
                        var state = new ShareJobState();
                        var started = job;
                        job.Task = Task.Run(() => RunShareJobAsync(started, cache, state, entry, size, target, original));
                    }
                }
                if (dying)
                {
                    // A job that is being cancelled is nothing to show or join: a new one waits until
                    // it has cleaned up, so it never writes over what that job is still deleting.
                    if (!make) return null;
                    if (!toldWaiting) { toldWaiting = true; ask.Say(new ShareCopyProgress(ShareCopyStage.Waiting, 0, null)); }
                    try { await job!.Task!.WaitAsync(ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return original with { Outcome = ShareCopyOutcome.Cancelled }; }
                    continue;
                }
                if (job is null)
                {
                    // Nothing running: a copy finished earlier is the answer, else there is none.
                    if (!make && ReusableCopy(cache, key, name, original) is { } kept) return Held(kept);
                    return null;
                }
                ask.Listen(job);
                ShareCopyResult result;
                // A cancel on any asker's token ends the job for every asker of it; the job answers Cancelled.
                using (ct.Register(job.Cancel)) result = await job.Task!;
                // The copy is held for this asker until it disposes the result or leaves the ask.
                return result.Outcome == ShareCopyOutcome.UseCopy ? Held(result) : result;
            }

            ShareCopyResult Held(ShareCopyResult copy)
            {
                var lease = cache.MarkInUse(key, out _);
                ask.Hold(lease);
                return copy with { Lease = lease };
            }
        }
        finally { ask.Done(); }
    }

    private async Task<ShareCopyResult> RunShareJobAsync(ShareJob job, ShareCache cache, ShareJobState state,
        ClipEntry entry, long size, ShareFitTarget target, ShareCopyResult original)
    {
        ShareCopyResult Failed(ShareCopyError kind, Note? why, int maxSeconds) => FailedCopy(original, kind, why, maxSeconds);
        string name = Path.GetFileName(entry.Path);
        try
        {
            return await ShareCopyCoreAsync(job, cache, state, entry.Path, entry.Duration, size, target, original, Failed);
        }
        catch (OperationCanceledException) { return original with { Outcome = ShareCopyOutcome.Cancelled }; }
        catch (ClipFileGoneException) { return Failed(ShareCopyError.FileMissing, FileGone, 0); }
        catch (ShareCacheUnavailableException ex) { return UnavailableCopy(original, ex); }
        catch (ShareTranscodeException ex)
        {
            Log.Warn($"share copy of {name} failed ({ex.Kind}): {ex.Message}");
            return Failed(ErrorKindOf(ex.Kind), ex.Reason, 0);
        }
        catch (Exception ex) { Log.Error("share copy", ex); return Failed(ShareCopyError.Failed, Wrong, 0); }
        finally
        {
            // A copy that did not finish leaves no part file behind.
            if (!state.Finished && state.Part is { } part) try { File.Delete(part); } catch (Exception ex) { Log.Warn("share copy: " + ex.Message); }
            if (state.HoldsGate) _shareGate.Release();
            lock (_shareJobs) if (_shareJobs.TryGetValue(job.Key, out var now) && ReferenceEquals(now, job)) _shareJobs.Remove(job.Key);
        }
    }

    private static ShareCopyResult FailedCopy(ShareCopyResult original, ShareCopyError kind, Note? why, int maxSeconds) => original with
    {
        Outcome = ShareCopyOutcome.Failed, ErrorKind = kind, ErrorNote = why, Error = why?.English, MaxSeconds = maxSeconds,
    };

    /// <summary>The original, with the reason the cache gave for making no copy.</summary>
    private static ShareCopyResult UnavailableCopy(ShareCopyResult original, ShareCacheUnavailableException why) =>
        original with { ErrorKind = ShareCopyError.CacheUnavailable, Error = why.Message, Unavailable = why.Why };

    /// <summary>The finished copy already in the cache, if any, with its length and label read from the copy.</summary>
    private ShareCopyResult? ReusableCopy(ShareCache cache, string key, string name, ShareCopyResult original)
    {
        string path = cache.PathFor(key, name);
        if (!File.Exists(path)) return null;
        var probe = ShareTranscoderImpl.Probe(path, Settings.KeyframeSeconds);
        return original with { Outcome = ShareCopyOutcome.UseCopy, Path = path, Bytes = new FileInfo(path).Length, Reused = true,
            Seconds = probe.DurationSeconds, Label = probe.Label };
    }

    // ------------------------------------------------------------------ upload to Sydalor

    /// <summary>
    /// Uploads the clip to Sydalor and puts the link on the clipboard. A clip over the plan's limits
    /// is sent as a copy that fits, where copies can be made. Without a Sydalor token the share
    /// window opens instead; consent is asked where it was not given yet. A refusal or failure is always
    /// said; <paramref name="showResult"/> says a success too; <paramref name="quiet"/> shows no toast, writes no clipboard and opens no
    /// window; <paramref name="release"/> runs when this ask joins an upload already running, which
    /// needs no slot of the caller's; <paramref name="protectLocalShare"/> lets a copy that fits go in
    /// place of a clip over the limits; <paramref name="afterCopy"/> hears a reason that only came
    /// once the copy was under way.
    /// </summary>
    public async Task<bool> ShareAsync(ClipEntry entry, IProgress<double>? progress = null, bool consentAlreadyGranted = false,
        ConsentContext consentContext = ConsentContext.ClipShare, bool showResult = true, Action? release = null,
        bool protectLocalShare = true, Action<string>? afterCopy = null, bool quiet = false)
    {
        _refusal = null; _shareError = null; RefusalKind = ShareRefusalKind.None; ShareTokenRejected = false;
        var final = ShareOutcome.None;
        // Only the hotkey's share has no row, toast or window of its own to show its progress: it alone toasts.
        bool toasts = !quiet && consentContext == ConsentContext.ShareLast;
        bool Done(ShareOutcome outcome, Note? error = null)
        {
            LastShareOutcome = final = outcome;
            if (error is not null) { _shareError = error; Say(error); }
            return outcome is ShareOutcome.Uploaded or ShareOutcome.LinkCopied;
        }
        bool UploadFailed(Exception ex)
        {
            // The notice says what failed; the share error is the reason alone, which the clip row, the
            // toast, the trim editor and a bulk summary each put in a sentence of their own.
            Done(ShareOutcome.Failed, Note.Of("Upload failed: {error}", ("error", UserText.NoteOf(ex))));
            _shareError = UserText.NoteOf(ex);
            return false;
        }
        async Task<bool> JoinAsync(Task<ShareOutcome> running)
        {
            // The clip is on its way already: this ask joins that upload instead of sending it twice.
            lock (_uploads) if (_uploads.TryGetValue(entry, out var u)) _uploads[entry] = (u.Task, true);
            SayT("Already uploading to Sydalor…");
            if (toasts) Toast(entry, L.T("Already uploading to Sydalor…"));
            release?.Invoke();
            // The refusal or error of that upload stays as it said it.
            return Done(await running);
        }
        if (!string.IsNullOrEmpty(entry.SydalorLink))
        {
            // Already uploaded: the link is all there is to share.
            if (!quiet) TryCopyToClipboard(entry.SydalorLink);
            return Done(ShareOutcome.LinkCopied);
        }
        if (!Settings.CloudSharingEnabled) return Done(ShareOutcome.Declined, CloudOffNote);
        Task<ShareOutcome>? running;
        lock (_uploads) running = _uploads.TryGetValue(entry, out var u) ? u.Task : null;
        if (running is not null) return await JoinAsync(running);
        if (!File.Exists(entry.Path)) return Done(ShareOutcome.Failed, Note.Of(Gone));
        if (string.IsNullOrWhiteSpace(Settings.SydalorToken))
        {
            // Nothing to agree to yet: the share window offers the file itself. A quiet share opens nothing.
            if (quiet) return Done(ShareOutcome.Failed, BulkNoTokenNote);
            ShareFile(entry);
            return Done(LastShareOutcome);
        }
        // consentAlreadyGranted spares no prompt the gate would ask: the gate reads the consent live.
        if (!Settings.SydalorConsent && consentContext == ConsentContext.ShareLast && OverGame)
            // No dialog over a game; the hotkey says where to give the consent.
            return Done(ShareOutcome.Failed, Note.Of("Sharing needs your OK once — open Clink and press Share"));
        if (!await EnsureSydalorConsentAsync(consentContext)) return Done(ShareOutcome.Declined);

        var finished = new TaskCompletionSource<ShareOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_uploads)
        {
            running = _uploads.TryGetValue(entry, out var u) ? u.Task : null;
            // From here the clip counts as uploading, its copy included: a second ask joins it and the
            // deleter sees it busy.
            if (running is null) _uploads[entry] = (finished.Task, false);
        }
        if (running is not null) return await JoinAsync(running);
        // Turning cloud sharing off cancels the copy and the upload through this.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        lock (_uploadCancels) _uploadCancels.Add(cancel);
        string token = Settings.SydalorToken;
        bool plus = Settings.SydalorPlus;
        bool toasted = false;
        FitOutcome? fit = null;
        try
        {
            var reports = new CopyReports(this, entry, progress, () =>
            {
                toasted = true;
                Say(Note.Verbatim(CopyingToastText));
                if (toasts) Toast(entry, CopyingToastText);
            });
            fit = await FitForSydalorAsync(entry, plus, protectLocalShare, reports, cancel.Token);
            if (fit.Refusal is { } refusal)
            {
                _refusal = refusal;
                RefusalKind = fit.Kind;
                if (toasted) afterCopy?.Invoke(refusal.Shown);
                return Done(ShareOutcome.Refused, fit.Notice ?? refusal);
            }
            // The copy took a while: what the share was asked under must still hold.
            if (toasted && ChangedDuringCopy(token, plus) is { } changed)
            {
                afterCopy?.Invoke(changed.Shown);
                return Done(ShareOutcome.Declined, changed);
            }

            // The title on Sydalor is the game, else the clip's own name.
            string title = entry.Game ?? Path.GetFileNameWithoutExtension(entry.Path);
            var done = await Task.Run(() => SydalorClient.UploadAsync(token, fit.Path, title, progress, cancel.Token));
            // The result is the clip's, not the copy's.
            entry.SydalorLink = done.Link;
            entry.SydalorPageUrl = done.PageUrl;
            entry.SydalorId = done.Id;
            try { Library.Update(entry); } catch (Exception ex) { Log.Warn("share: library: " + ex.Message); }
            if (!quiet)
            {
                bool copied = TryCopyToClipboard(done.Link);
                if (showResult) SayT(copied ? "Uploaded · link copied" : "Uploaded · the link could not be copied");
                if (showResult && Settings.ToastShared.Enabled) Toasts.ShowShared(entry, done.Link);
            }
            return Done(ShareOutcome.Uploaded);
        }
        catch (OperationCanceledException)
        {
            // Turning cloud sharing off is no failure: the share says sharing is off.
            if (!Settings.CloudSharingEnabled) return Done(ShareOutcome.Declined, CloudOffNote);
            return Done(ShareOutcome.Failed, Note.Of("Upload cancelled"));
        }
        catch (SydalorHttpException ex)
        {
            ShareTokenRejected = SydalorClient.IsTokenRejection(ex.StatusCode, ex.ErrorText);
            return UploadFailed(ex);
        }
        catch (Exception ex)
        {
            Log.Error("share", ex);
            return UploadFailed(ex);
        }
        finally
        {
            fit?.Copy.Dispose();
            lock (_uploadCancels) _uploadCancels.Remove(cancel);
            cancel.Dispose();
            lock (_uploads) _uploads.Remove(entry);
            finished.TrySetResult(final);
        }
    }

    /// <summary>What to upload for the clip under the plan's limits: the clip, or a copy that fits;
    /// else the refusal, with the notice the footer says when it differs.</summary>
    private async Task<FitOutcome> FitForSydalorAsync(ClipEntry entry, bool plus, bool makeCopy, CopyReports reports,
        CancellationToken ct)
    {
        var target = ShareFitModel.ForSydalor(plus);
        var original = new ShareCopyResult(ShareCopyOutcome.UseOriginal, entry.Path, entry.Size) { OriginalBytes = entry.Size };
        FitOutcome OverLimit(long size, double seconds) => new(entry.Path, OverLimitNote(plus),
            ShareRefusalNoteFor(size, seconds, plus), original, ShareRefusalKind.OverLimit);
        if (!ShareSizeOver(entry.Size, plus))
            return ShareLengthRefusalFor(entry.Duration, plus) is null ? new FitOutcome(entry.Path, null, null, original)
                : OverLimit(entry.Size, entry.Duration);
        // A folder-scanned clip has no length yet: it is read before a copy is made of a clip too long for any.
        double seconds = entry.Duration;
        if (seconds <= 0 && makeCopy && ShareCopiesAvailable)
        {
            try { seconds = await Task.Run(() => ShareTranscoderImpl.Probe(entry.Path, Settings.KeyframeSeconds).DurationSeconds, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Warn("share: length: " + ex.Message); }
        }
        if (!makeCopy || ShareLengthRefusalFor(seconds, plus) is not null) return OverLimit(entry.Size, seconds);

        ShareCopyResult copy;
        try { copy = await MakeShareCopyAsync(entry, target, reports, ct); }
        finally { reports.Close(); lock (_sharePhases) _sharePhases.Remove(entry.Path); }
        switch (copy.Outcome)
        {
            case ShareCopyOutcome.Cancelled:
                copy.Dispose();
                throw new OperationCanceledException(ct);
            case ShareCopyOutcome.UseCopy when ShareSizeOver(copy.Bytes, plus):
                // What Sydalor gets is the file on disk, whatever the encoder measured.
                return new FitOutcome(copy.Path, ShareFitModel.StayedTooBigNote(target, copy.OriginalBytes, 0), null, copy,
                    ShareRefusalKind.SmallerCopy);
            case ShareCopyOutcome.UseCopy when ShareLengthRefusalFor(copy.Seconds, plus) is not null:
                return OverLimit(entry.Size, copy.Seconds) with { Copy = copy };
            case ShareCopyOutcome.UseCopy:
            case ShareCopyOutcome.UseOriginal when copy.Error is null:
                return new FitOutcome(copy.Path, null, null, copy);
            default:
                // No copy to send: the window's own words for why, a game in front as a phrase.
                var why = ShareFitModel.TextNote(ShareFitModel.StateFor(copy), target, copy.OriginalBytes, seconds);
                return new FitOutcome(entry.Path, why, null, copy,
                    copy.ErrorKind == ShareCopyError.GameInFront ? ShareRefusalKind.Phrase : ShareRefusalKind.SmallerCopy);
        }
    }

    /// <summary>Why a copy made for an upload must not go up: the sign-in, the plan, the consent or cloud
    /// sharing changed while it was made; null when nothing did.</summary>
    private Note? ChangedDuringCopy(string token, bool plus)
    {
        if (!Settings.CloudSharingEnabled) return CloudOffNote;
        if (!Settings.SydalorConsent) return Note.Of("Not shared: sharing with Sydalor is not enabled");
        if (Settings.SydalorToken != token) return Note.Of("Not shared: the Sydalor sign-in changed while the copy was made");
        if (Settings.SydalorPlus != plus) return Note.Of("Not shared: your Sydalor plan changed while the copy was made. Share it again");
        return null;
    }

    private void Toast(ClipEntry entry, string text)
    {
        if (UploadToastSink is { } sink) sink(Path.GetFileName(entry.Path), text);
        else Toasts.ShowUploading(entry, text);
    }

    // ------------------------------------------------------------------ saved copies

    /// <summary>Saves a copy of the clip where the user picks; the library is left as it is.</summary>
    internal async Task<SaveResult> SaveCopyAsync(ClipEntry entry, Window? owner = null, IProgress<double>? progress = null)
    {
        string? target = SaveTargetPicker is { } picker ? picker(entry) : PickSaveTarget(entry, owner);
        if (target is null) return new SaveResult(SaveOutcome.Cancelled, null!, null);
        if (SaveCopy.TargetProblemNote(target, entry.Path, Settings.ClipsFolder) is { } problem)
            return new SaveResult(SaveOutcome.Refused, null!, problem.Shown);
        var save = SaveCopy.CopyAsync(entry.Path, target, progress, _cts.Token);
        lock (_saves) _saves.Add(save);
        try { await save; }
        catch (Exception ex)
        {
            Log.Warn("save copy: " + ex.Message);
            return new SaveResult(SaveOutcome.Failed, null!, ex.Message);
        }
        finally { lock (_saves) _saves.Remove(save); }
        RememberSaveFolder(Path.GetDirectoryName(target));
        return new SaveResult(SaveOutcome.Saved, target, null);
    }

    /// <summary>Saves copies of the clips into one picked folder, numbering names that are taken.</summary>
    internal async Task<BulkSaveResult> SaveCopiesAsync(IReadOnlyList<ClipEntry> entries, Window? owner = null,
        Action<int, double>? progress = null, CancellationToken ct = default, Func<int, bool>? begin = null)
    {
        string? folder = SaveFolderPicker is { } picker ? picker() : PickSaveFolder(owner);
        if (folder is null) return new BulkSaveResult(0, entries.Count, null!, null!, true);
        if (FolderProblem(folder) is { } problem) return new BulkSaveResult(0, entries.Count, folder, problem.Shown, false);
        int saved = 0, busy = 0, unreachable = 0;
        string? firstError = null;
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entries.Count; i++)
        {
            if (ct.IsCancellationRequested) return new BulkSaveResult(saved, entries.Count, folder, firstError!, true, unreachable, busy);
            if (begin is not null && !begin(i)) { busy++; continue; }
            var entry = entries[i];
            // A clip whose file is gone is counted, not made the batch's error text.
            if (!File.Exists(entry.Path)) { unreachable++; continue; }
            int index = i;
            try
            {
                // The clip's start is told before its part file is opened.
                progress?.Invoke(index, 0);
                string to;
                try
                {
                    to = await SaveCopy.CopyUniqueAsync(entry.Path, folder, Path.GetFileName(entry.Path), taken,
                        new DirectProgress(p => progress?.Invoke(index, p)), ct);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && !FolderStillThere(folder))
                {
                    throw new FolderGoneException(ex);
                }
                taken.Add(Path.GetFileName(to));
                saved++;
            }
            catch (OperationCanceledException) { return new BulkSaveResult(saved, entries.Count, folder, firstError!, true, unreachable, busy); }
            catch (FolderGoneException ex)
            {
                // The rest would fail the same way (a drive pulled out): the batch stops here.
                Log.Warn("save copies: " + ex.Message);
                return new BulkSaveResult(saved, entries.Count, folder, firstError ?? FolderGoneText, false, unreachable, busy);
            }
            catch (Exception ex)
            {
                Log.Warn("save copies: " + ex.Message);
                firstError ??= ex.Message;
            }
        }
        if (saved > 0) RememberSaveFolder(folder);
        return new BulkSaveResult(saved, entries.Count, folder, firstError!, false, unreachable, busy);
    }

    // Only a folder on a local fixed drive is offered again next time.
    private void RememberSaveFolder(string? folder)
    {
        if (folder is null || !ScreenshotService.IsOnLocalFixedDrive(folder)) return;
        Settings.SaveCopyFolder = folder;
        try { Settings.Save(); } catch (Exception ex) { Log.Warn("settings: " + ex.Message); }
    }

    private string? PickSaveTarget(ClipEntry entry, Window? owner)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("Save a copy"),
            FileName = SaveCopy.DefaultFileName(entry.Path),
            InitialDirectory = SaveCopy.InitialFolder(Settings.SaveCopyFolder,
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            Filter = L.T("Video") + " (*" + Path.GetExtension(entry.Path) + ")|*" + Path.GetExtension(entry.Path),
        };
        TestGuard.CheckLaunch("the save-a-copy dialog");
        return (owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true ? dialog.FileName : null;
    }

    // ------------------------------------------------------------------ recordings in parts

    /// <summary>Starts the next part of a recording that ended without the user asking, unless a
    /// stop or another start came in meanwhile (the generations say so).</summary>
    private async void ContinueRecordingAsync(int recordingGen, int runGen, bool now, TimeSpan pause)
    {
        if (!now) await Task.Delay(pause == TimeSpan.Zero ? TimeSpan.FromSeconds(1) : pause);
        var deadline = DateTime.UtcNow + ContinueWindow;
        // The engine may be restarting: wait for it, within the window.
        while (!Engine.IsRunning && DateTime.UtcNow < deadline && !_disposed && !_exiting)
            await Task.Delay(250);
        if (_disposed || _exiting || !_wantRecording || Volatile.Read(ref _recordingGen) != recordingGen || Engine.IsRecording) return;
        if (!Engine.IsRunning)
        {
            _wantRecording = false;
            SayT("Recording stopped: the recorder did not come back");
            RaiseStateChanged();
            return;
        }
        if (runGen != _engineRunGen) Log.Info("recording: the next part records on a restarted engine");
        var failure = TryStartRecording();
        if (failure is not null)
        {
            _wantRecording = false;
            Say(failure);
            NotifyProblem(L.T("Recording stopped"), failure.Shown);
        }
        else { _autoPart = true; _partRunGen = _engineRunGen; }
        RaiseStateChanged();
    }
}
