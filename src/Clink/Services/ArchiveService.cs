using System.Globalization;
using System.Runtime.InteropServices;
using Clink.Services.Localization;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

namespace Clink.Services;

/// <summary>
/// Moves clips off this machine into the archive folder (another drive or a share): by hand from
/// the Archive window, and automatically by the age and size rules while the switch is on. A move
/// is copy, check, delete, remember: the clip is copied as a .clinkpart, the copy is checked
/// against the clip, the clip is deleted only through <see cref="DeleteGuard"/> while the complete
/// copy is held open, and only then does the library point at the archive.
/// </summary>
internal sealed class ArchiveService : IDisposable
{
    private const long GB = 1024L * 1024 * 1024;
    private const string PartSuffix = ".clinkpart";

    /// <summary>A clip written to this recently may still be being written: it waits for a later run.</summary>
    public const int MinAgeSeconds = 30;

    private static readonly TimeSpan Period = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SoonAfterManual = TimeSpan.FromMinutes(1);

    private readonly Settings _settings;
    private readonly ClipLibrary _library;
    private readonly SemaphoreSlim _run = new(1, 1);
    private readonly object _gate = new();
    private Timer? _timer;
    private CancellationTokenSource? _automatic;
    private string? _lastResult;

    public ArchiveService(Settings settings, ClipLibrary library)
    {
        _settings = settings;
        _library = library;
    }

    /// <summary>The status line changed (a run ended, the settings were looked at again).</summary>
    public event Action? Changed;

    /// <summary>When the next automatic pass is due.</summary>
    public DateTime NextAutomaticPassUtc { get; private set; } = DateTime.MaxValue;

    // ---- hints ----

    public static Note FullPathHintNote => Note.Of("Use a full path such as D:\\Clips or \\\\nas\\clips");
    public static string FullPathHint => FullPathHintNote.Shown;

    // ---- folders ----

    /// <summary>A path without case, a trailing separator or the long-path prefix, so two spellings compare equal.</summary>
    private static string Norm(string path)
    {
        string p = path.Trim().Replace('/', '\\');
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) p = @"\\" + p[8..];
        else if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        p = p.TrimEnd('\\');
        return p.Length == 2 && p[1] == ':' ? p + "\\" : p;
    }

    private static string DirOf(string path)
    {
        int at = path.LastIndexOfAny(['\\', '/']);
        return at < 0 ? "" : path[..at];
    }

    public static bool IsSameFolder(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

    public static string FormatBytes(long bytes) => L.Bytes(bytes);

    // ---- which clips ----

    /// <summary>
    /// The clips a run takes, oldest first: every local clip lying directly in the clips folder for
    /// All; for Due, those older than <paramref name="days"/> and, while the folder is over
    /// <paramref name="gb"/>, the oldest until it no longer is (a rule of 0 or less is off). A clip
    /// whose size is negative (its file is gone) is skipped.
    /// </summary>
    public static List<ClipEntry> SelectCandidates(IEnumerable<ClipEntry> entries, string clipsFolder, ArchiveScope scope,
        int days, double gb, long localBytes, DateTime now, Func<ClipEntry, long> sizeOf)
    {
        var local = entries
            .Where(e => !e.IsArchived && !string.IsNullOrEmpty(e.Path) && IsSameFolder(DirOf(e.Path), clipsFolder))
            .OrderBy(e => e.Created)
            .ToList();
        var picked = new List<ClipEntry>();
        bool byAge = days > 0 && days < 36500;
        bool bySize = gb > 0 && double.IsFinite(gb);
        double limit = bySize ? gb * GB : double.MaxValue;
        double remaining = localBytes;
        foreach (var e in local)
        {
            long size = sizeOf(e);
            if (size < 0) continue;
            bool take = scope == ArchiveScope.All
                || (byAge && (now - e.Created).TotalDays > days)
                || (bySize && remaining > limit);
            if (!take) continue;
            picked.Add(e);
            remaining -= size;
        }
        return picked;
    }

    private static long SizeOf(ClipEntry e)
    {
        try { return new FileInfo(e.Path).Length; }
        catch (Exception) { return -1; }
    }

    /// <summary>The clips a run takes now, leaving out those that <paramref name="stayed"/> in this run: they still count in the folder's size.</summary>
    private List<ClipEntry> Candidates(ArchiveScope scope, ISet<string>? stayed = null)
    {
        string folder = _settings.ClipsFolder;
        var entries = _library.Entries;
        long localBytes = entries.Where(e => !e.IsArchived && IsSameFolder(DirOf(e.Path), folder))
            .Select(SizeOf).Where(s => s > 0).Sum();
        return SelectCandidates(stayed is null ? entries : entries.Where(e => !stayed.Contains(e.Path)), folder, scope,
            _settings.ArchiveAfterDays, _settings.ArchiveWhenLocalExceedsGB, localBytes, DateTime.Now, SizeOf);
    }

    public ArchivePreview Preview()
    {
        var due = Candidates(ArchiveScope.Due);
        var all = Candidates(ArchiveScope.All);
        return new ArchivePreview(due.Count, due.Sum(SizeOf), all.Count, all.Sum(SizeOf));
    }

    // ---- status ----

    /// <summary>The archive folder is set and there.</summary>
    public bool IsReachable => Settings.IsFullPath(_settings.ArchivePath) && Directory.Exists(_settings.ArchivePath);

    private bool HasRule => _settings.ArchiveAfterDays > 0
        || (_settings.ArchiveWhenLocalExceedsGB > 0 && double.IsFinite(_settings.ArchiveWhenLocalExceedsGB));

    /// <summary>The idle status line and whether it is a warning.</summary>
    public (string Text, bool Warn) ReadStatus()
    {
        bool located = !string.IsNullOrWhiteSpace(_settings.ArchivePath);
        if (!_settings.ArchiveEnabled)
            return (located ? L.T("Automatic moves off · Archive now… moves clips by hand") : L.T("Archive off"), false);
        if (!located) return (L.T("Automatic moves on, but there is no archive location"), true);
        if (!HasRule) return (L.T("Automatic moves on, but no rule says when"), true);
        if (!IsReachable) return (L.T("The archive location can't be reached"), true);
        return (_lastResult ?? L.T("Automatic moves on"), false);
    }

    public string Status => ReadStatus().Text;

    /// <summary>Looks at the settings again (after a change in the options) and tells the UI.</summary>
    public void Reevaluate()
    {
        if (_timer is not null) ScheduleAutomatic(Period);
        Changed?.Invoke();
    }

    // ---- the automatic pass ----

    public void Start()
    {
        lock (_gate)
        {
            _timer ??= new Timer(_ => RunAutomaticOnce(), null, Timeout.Infinite, Timeout.Infinite);
            ScheduleAutomatic(SoonAfterManual);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            _automatic?.Cancel();
            NextAutomaticPassUtc = DateTime.MaxValue;
        }
    }

    public void Dispose() => Stop();

    /// <summary>A clip was saved: the size rule may now be due.</summary>
    public void NotifyClipSaved()
    {
        if (_settings.ArchiveEnabled && _settings.ArchiveWhenLocalExceedsGB > 0) ScheduleAutomatic(SoonAfterManual);
    }

    public void ScheduleAutomaticNow()
    {
        lock (_gate)
        {
            _timer ??= new Timer(_ => RunAutomaticOnce(), null, Timeout.Infinite, Timeout.Infinite);
            ScheduleAutomatic(TimeSpan.Zero);
        }
    }

    private void ScheduleAutomatic(TimeSpan after)
    {
        lock (_gate)
        {
            NextAutomaticPassUtc = DateTime.UtcNow + after;
            _timer?.Change(after, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>One automatic pass: the clips due by the rules, at the gentle pace, only while the switch is on.</summary>
    public void RunAutomaticOnce()
    {
        try
        {
            if (!_settings.ArchiveEnabled || !HasRule || !IsReachable) return;
            if (!_run.Wait(0)) return;
            using var cts = new CancellationTokenSource();
            lock (_gate) _automatic = cts;
            try
            {
                var result = Move(ArchiveScope.DueByRules, () => true, null, cts.Token);
                if (result.Moved > 0)
                    _lastResult = L.Plural("{count} clips archived", result.Moved);
                Changed?.Invoke();
            }
            finally
            {
                lock (_gate) _automatic = null;
                _run.Release();
            }
        }
        catch (Exception ex)
        {
            Log.Error("archive: automatic pass", ex);
        }
        finally
        {
            if (_timer is not null && NextAutomaticPassUtc <= DateTime.UtcNow) ScheduleAutomatic(Period);
        }
    }

    // ---- the manual run ----

    public Task<ArchiveRunResult> RunManualAsync(ArchiveScope scope, bool throttle, IProgress<ArchiveProgress>? progress,
        CancellationToken ct) => RunManualAsync(scope, () => throttle, progress, ct);

    /// <summary>
    /// A run the user asked for: an automatic pass in the way gives way (and runs again soon after).
    /// <paramref name="throttle"/> is asked before every chunk whether to go at the gentle pace.
    /// </summary>
    public async Task<ArchiveRunResult> RunManualAsync(ArchiveScope scope, Func<bool> throttle, IProgress<ArchiveProgress>? progress,
        CancellationToken ct)
    {
        if (LocationProblem() is { } problem)
            return new ArchiveRunResult(0, 0, 0, 0, 0, 0, problem.Shown, false);
        if (ct.IsCancellationRequested) return new ArchiveRunResult(0, 0, 0, 0, 0, 0, null, true);
        bool gaveWay = false;
        lock (_gate)
        {
            if (_automatic is { } auto) { auto.Cancel(); gaveWay = true; }
        }
        await _run.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => Move(scope, throttle, progress, ct), CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _run.Release();
            if (gaveWay || _timer is not null) ScheduleAutomatic(SoonAfterManual);
            Changed?.Invoke();
        }
    }

    /// <summary>Why no run can go to the archive location now, or null.</summary>
    private ArchiveProblem? LocationProblem()
    {
        string? path = _settings.ArchivePath;
        if (string.IsNullOrWhiteSpace(path)) return ArchiveProblem.Of("no archive location is set").AsSetting();
        if (!Settings.IsFullPath(path)) return ArchiveProblem.Of("{path} is not a full path", ("path", path)).AsSetting();
        if (IsSameFolder(path, _settings.ClipsFolder))
            return ArchiveProblem.Of("The archive location is the clips folder itself").AsSetting();
        if (!Directory.Exists(path)) return ArchiveProblem.Of("The archive location can't be reached: {path}", ("path", path));
        return AliasCheck(path, _settings.ClipsFolder);
    }

    /// <summary>
    /// Whether the archive is the clips folder under another name (a junction, a mapped share): a
    /// probe file written in one is looked for in the other, and removed again either way.
    /// </summary>
    public static ArchiveProblem? AliasCheck(string archive, string clips)
    {
        if (!Directory.Exists(archive) || !Directory.Exists(clips)) return null;
        string name = ".clink-alias-" + Guid.NewGuid().ToString("N");
        string probe = Path.Combine(archive, name);
        try
        {
            File.WriteAllBytes(probe, []);
            if (File.Exists(Path.Combine(clips, name)))
                return ArchiveProblem.Of("The archive location is the clips folder under another name").AsSetting();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ArchiveProblem.Of("Clink can't write to the archive location: {reason}", ("reason", ex.Message));
        }
        finally
        {
            try { File.Delete(probe); } catch (Exception) { }
        }
    }

    /// <summary>The Test button: whether clips can be moved to <paramref name="path"/>, what to say, and whether it is a settings problem.</summary>
    public Task<(bool Ok, string Report, bool Setting)> TestAsync(string? path) => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(path) || !Settings.IsFullPath(path))
            return (false, FullPathHint, true);
        if (IsSameFolder(path, _settings.ClipsFolder))
            return (false, L.T("The archive location is the clips folder itself"), true);
        if (!Directory.Exists(path)) return (false, L.T("The archive location can't be reached: {path}", ("path", path)), false);
        if (AliasCheck(path, _settings.ClipsFolder) is { } alias) return (false, alias.Shown, alias.Setting);
        return (true, L.T("Clips can be moved there"), false);
    });

    // ---- one run ----

    private ArchiveRunResult Move(ArchiveScope scope, Func<bool> throttle, IProgress<ArchiveProgress>? progress, CancellationToken ct)
    {
        var rules = scope == ArchiveScope.DueByRules ? ArchiveScope.Due : scope;
        var picked = Candidates(rules);
        var stayed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string archive = _settings.ArchivePath!;
        int moved = 0, inUse = 0, tooNew = 0, failed = 0, movedBefore = 0;
        long bytes = 0;
        string? problem = null;
        for (int i = 0; ; i++)
        {
            if (i > 0 && moved == movedBefore)
            {
                // The clip before stayed (open, too new, refused) and still counts in the folder's
                // size: the rules choose again without it, so the size rule takes the next clip.
                stayed.Add(picked[i - 1].Path);
                picked = [.. picked.Take(i), .. Candidates(rules, stayed)];
            }
            if (i >= picked.Count) break;
            movedBefore = moved;
            if (ct.IsCancellationRequested)
                return new ArchiveRunResult(picked.Count, moved, inUse, tooNew, failed, bytes, problem, true);
            var entry = picked[i];
            string name = entry.Path[(entry.Path.LastIndexOfAny(['\\', '/']) + 1)..];
            progress?.Report(new ArchiveProgress(i + 1, picked.Count, name, 0));
            var info = new FileInfo(entry.Path);
            switch (Judge(info, DateTime.UtcNow))
            {
                case FileVerdict.TooNew: tooNew++; continue;
                case FileVerdict.Link: failed++; problem ??= L.T("{file} is a link; it is left alone", ("file", name)); continue;
                case FileVerdict.Gone: continue;
            }
            string target = Path.Combine(archive, name);
            try
            {
                var outcome = MoveOne(entry, info, target, throttle, p => progress?.Report(new ArchiveProgress(i + 1, picked.Count, name, p)), ct);
                switch (outcome.Result)
                {
                    case GuardResult.Ready: moved++; bytes += info.Length; break;
                    case GuardResult.InUse or GuardResult.Changed: inUse++; break;
                    default: failed++; problem ??= outcome.Problem?.Shown; break;
                }
                progress?.Report(new ArchiveProgress(i + 1, picked.Count, name, 100));
            }
            catch (OperationCanceledException)
            {
                return new ArchiveRunResult(picked.Count, moved, inUse, tooNew, failed, bytes, problem, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                problem ??= ex is UnauthorizedAccessException
                    ? L.T("{file} may not be read: access denied", ("file", name))
                    : UserText.Of(ex);
                Log.Warn($"archive: {name}: {ex.Message}");
            }
        }
        return new ArchiveRunResult(picked.Count, moved, inUse, tooNew, failed, bytes, problem, false);
    }

    private (GuardResult Result, ArchiveProblem? Problem) MoveOne(ClipEntry entry, FileInfo info, string target,
        Func<bool> throttle, Action<int> percent, CancellationToken ct)
    {
        long length = info.Length;
        DateTime written = info.LastWriteTimeUtc;
        // A copy an earlier run left complete is adopted; a different file of that name is never
        // overwritten: the clip takes the first free name with " (2)", " (3)"... before the extension.
        bool adopted = false;
        string folder = Path.GetDirectoryName(target)!, stem = Path.GetFileNameWithoutExtension(target), ext = Path.GetExtension(target);
        for (int n = 2; File.Exists(target); n++)
        {
            if (new FileInfo(target).Length == length && SameBytes(info.FullName, target)) { adopted = true; break; }
            target = Path.Combine(folder, $"{stem} ({n}){ext}");
        }
        string part = target + PartSuffix;
        if (!adopted)
        {
            try
            {
                TestGuard.Check(part);
                using (var source = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var copy = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[1 << 19];
                    long done = 0;
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        copy.Write(buffer, 0, n);
                        done += n;
                        percent(length == 0 ? 100 : (int)(done * 100 / length));
                        bool gentle;
                        try { gentle = throttle(); } catch (Exception) { gentle = true; }
                        if (gentle) Thread.Sleep(5);
                    }
                    copy.Flush(flushToDisk: true);
                }
                info.Refresh();
                switch (CheckCopy(new FileInfo(part).Length, length, info.Length, info.LastWriteTimeUtc, written))
                {
                    case CopyCheck.SourceChanged: File.Delete(part); return (GuardResult.Changed, null);
                    case CopyCheck.Short: File.Delete(part); return (GuardResult.CopyDiffers, ArchiveProblem.Of("The copy of {file} came out short", ("file", info.Name)));
                }
                File.Move(part, target);
            }
            catch (IOException) when (!File.Exists(part) || TryDelete(part))
            {
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                return (GuardResult.InUse, null);
            }
            catch (OperationCanceledException)
            {
                TryDelete(part);
                throw;
            }
        }
        using var guard = DeleteGuard.OpenCore(info.FullName, target, length, written, out var result, out var problem);
        if (guard is null) return (result, problem);
        ArchiveProblem? deleteProblem = null;
        var move = _library.MoveToArchive(entry, info.FullName, target, () => guard.DeleteCore(out result, out deleteProblem));
        return move switch
        {
            ArchiveMove.Moved => (GuardResult.Ready, null),
            ArchiveMove.NotInLibrary => (GuardResult.Gone, null),
            _ => (result, deleteProblem),
        };
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
        return true;
    }

    private static bool SameBytes(string a, string b)
    {
        using var x = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var y = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.Read);
        var bx = new byte[1 << 16];
        var by = new byte[1 << 16];
        while (true)
        {
            int n = x.ReadAtLeast(bx, bx.Length, throwOnEndOfStream: false);
            int m = y.ReadAtLeast(by, by.Length, throwOnEndOfStream: false);
            if (n != m || !bx.AsSpan(0, n).SequenceEqual(by.AsSpan(0, m))) return false;
            if (n == 0) return true;
        }
    }

    // ---- the checks ----

    internal enum CopyCheck { Good, Short, SourceChanged }

    /// <summary>A clip that changed while it was copied is retried later; otherwise a copy of another length is short.</summary>
    internal static CopyCheck CheckCopy(long copyLength, long copiedLength, long sourceLengthNow, DateTime sourceWrittenNow, DateTime sourceWrittenThen)
    {
        if (sourceLengthNow != copiedLength || sourceWrittenNow != sourceWrittenThen) return CopyCheck.SourceChanged;
        return copyLength == copiedLength ? CopyCheck.Good : CopyCheck.Short;
    }

    internal enum FileVerdict { Movable, TooNew, Link, Gone }

    /// <summary>A link (symbolic, junction) is never moved or deleted through; a clip written in the last <see cref="MinAgeSeconds"/> is too new.</summary>
    internal static FileVerdict Judge(FileInfo file, DateTime nowUtc)
    {
        if (IsLink(file)) return FileVerdict.Link;
        if (!file.Exists) return FileVerdict.Gone;
        return (nowUtc - file.LastWriteTimeUtc).TotalSeconds < MinAgeSeconds ? FileVerdict.TooNew : FileVerdict.Movable;
    }

    internal static bool IsLink(FileSystemInfo file)
    {
        try
        {
            file.Refresh();
            return file.LinkTarget is not null || (file.Exists || Directory.Exists(file.FullName))
                && (File.GetAttributes(file.FullName) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception) { return false; }
    }

    internal enum GuardResult { Ready, CopyMissing, CopyDiffers, Changed, InUse, Denied, SameFile, Gone }

    /// <summary>
    /// Holds the archive copy open (so nothing can change or remove it) and the clip open, with the
    /// right to delete it, sharing nothing but delete, having checked that the copy is complete and
    /// distinct and that the clip is still the file that was copied; only then may the clip be
    /// deleted, through this guard's handle.
    /// </summary>
    internal sealed class DeleteGuard : IDisposable
    {
        private readonly FileStream _copy;
        private readonly SafeFileHandle _clip;
        private readonly string _clipPath;

        private DeleteGuard(FileStream copy, SafeFileHandle clip, string clipPath)
        {
            _copy = copy;
            _clip = clip;
            _clipPath = clipPath;
        }

        internal static unsafe DeleteGuard? OpenCore(string clip, string copy, long length, DateTime lastWriteUtc,
            out GuardResult result, out ArchiveProblem? problem)
        {
            problem = null;
            string name = Path.GetFileName(clip);
            if (string.Equals(Path.GetFullPath(clip), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
            {
                result = GuardResult.SameFile;
                problem = ArchiveProblem.Of("{file} is its own archive copy", ("file", name));
                return null;
            }
            FileStream? copyStream = null;
            try
            {
                if (!File.Exists(copy))
                {
                    result = GuardResult.CopyMissing;
                    problem = ArchiveProblem.Of("The archive copy of {file} is missing", ("file", name));
                    return null;
                }
                copyStream = new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (copyStream.Length != length)
                {
                    problem = ArchiveProblem.Of("The archive copy of {file} is not complete: {copy} of {length} bytes",
                        ("file", name), ("copy", copyStream.Length), ("length", length));
                    copyStream.Dispose();
                    result = GuardResult.CopyDiffers;
                    return null;
                }
                var info = new FileInfo(clip);
                if (!info.Exists)
                {
                    copyStream.Dispose();
                    result = GuardResult.Gone;
                    return null;
                }
                if ((info.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    copyStream.Dispose();
                    result = GuardResult.Denied;
                    problem = ArchiveProblem.Of("Clink cannot delete the local clip {file}: access denied", ("file", name));
                    return null;
                }
                if (info.Length != length || info.LastWriteTimeUtc != lastWriteUtc)
                {
                    copyStream.Dispose();
                    result = GuardResult.Changed;
                    return null;
                }
                HANDLE opened;
                fixed (char* path = clip)
                    opened = PInvoke.CreateFile(path, PInvoke.GENERIC_READ | PInvoke.DELETE, FILE_SHARE_MODE.FILE_SHARE_DELETE, null,
                        FILE_CREATION_DISPOSITION.OPEN_EXISTING, FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL, default);
                int error = Marshal.GetLastPInvokeError();
                var clipHandle = new SafeFileHandle((nint)opened.Value, ownsHandle: true);
                if (clipHandle.IsInvalid)
                {
                    copyStream.Dispose();
                    if (error == (int)WIN32_ERROR.ERROR_ACCESS_DENIED)
                    {
                        result = GuardResult.Denied;
                        problem = ArchiveProblem.Of("Clink cannot delete the local clip {file}: access denied", ("file", name));
                    }
                    else result = GuardResult.InUse;
                    return null;
                }
                result = GuardResult.Ready;
                return new DeleteGuard(copyStream, clipHandle, clip);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                copyStream?.Dispose();
                result = ex is UnauthorizedAccessException ? GuardResult.Denied : GuardResult.InUse;
                return null;
            }
        }

        /// <summary>
        /// Deletes the clip while both are held, through the handle that was checked: a file a trim's
        /// "Replace the original" put under the clip's name meanwhile is not the one deleted. False
        /// with the reason when Windows refuses.
        /// </summary>
        internal unsafe bool DeleteCore(out GuardResult result, out ArchiveProblem? problem)
        {
            problem = null;
            TestGuard.Check(_clipPath);
            var disposition = new FILE_DISPOSITION_INFO { DeleteFile = true };
            if (PInvoke.SetFileInformationByHandle(new HANDLE(_clip.DangerousGetHandle()), FILE_INFO_BY_HANDLE_CLASS.FileDispositionInfo,
                    &disposition, (uint)sizeof(FILE_DISPOSITION_INFO)))
            {
                // The file goes when its last handle closes: the guard's, closed here, so it is gone
                // before the library points at the archive.
                _clip.Dispose();
                result = GuardResult.Ready;
                return true;
            }
            int error = Marshal.GetLastPInvokeError();
            result = error == (int)WIN32_ERROR.ERROR_ACCESS_DENIED ? GuardResult.Denied : GuardResult.InUse;
            problem = ArchiveProblem.Of("{file} could not be deleted: {reason}", ("file", Path.GetFileName(_clipPath)),
                ("reason", Marshal.GetPInvokeErrorMessage(error)));
            return false;
        }

        public void Dispose()
        {
            _clip.Dispose();
            _copy.Dispose();
        }
    }
}
