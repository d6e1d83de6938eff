using System.Diagnostics;
using Clink.Screenshots.Imaging;
using Clink.Services.Localization;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Ms is the time taken by the compose alone, from the worker thread, not including delivery.
/// </summary>
internal sealed record ComposeResult(BgraImage Image, RectI Dirty, long Version, double Ms);

/// <summary>
/// The compose queue: runs <see cref="RasterComposer.Compose"/> off the UI thread and hands the result back on it.
/// </summary>
/// <remarks>
/// At most one compose runs at a time; requests arriving meanwhile only replace the queued state and its version, and once the running compose has delivered, the newest state is composed next.
/// <br/>
/// When a request changes a <see cref="SpotlightBox"/>'s radius or gradient against the last started state, the compose waits for <see cref="LevelsDebounceMs"/> (default 120 ms) of quiet; every such request pushes the deadline out again.
/// <br/>
/// Sharpening is not part of the compose: once the queue is idle and the composer holds a <see cref="RasterComposer.PendingSharpen"/> request, the sharpened picture is prepared as a job of its own after <see cref="SharpenDebounceMs"/> (default 60 ms), and the state is then composed once more.
/// <br/>
/// A failed compose is retried once; a second failure in a row drops the queued state until the next request. <see cref="Failed"/> reports both with a notice, <see cref="Recovered"/> the next successful delivery after it.
/// The first failure of a streak is logged completely, later ones at most every <see cref="ErrorLogIntervalMs"/> ms (default 5 s) with the number of failures not logged since the last line.
/// </remarks>
internal sealed class ComposeQueue
{
    private readonly RasterComposer _composer;
    private readonly Action<Action> _post;
    private readonly object _gate = new();
    /// <summary>
    /// Starts set because a new queue has nothing running; Shutdown waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _idle = new(true);
    private DocumentState? _latest;
    private DocumentState? _lastStarted;
    private long _version;
    private long _startedVersion;
    private bool _running;
    private bool _computing;
    private bool _closed;
    private bool _force;
    private bool _latestInteractive;
    private bool _staleShown;
    private bool _fullDirtyPending;
    private int _failuresInARow;
    private bool _failureShown;
    private long _lastErrorLogged;
    private bool _streakLogged;
    private int _suppressedLines;
    private long _notBefore;
    private Timer? _timer;
    private Timer? _sharpenTimer;
    private int _inFlight;
    private int _firstLogged;

    /// <summary>For tests only: run compositions inline. Production sets this false (the default).</summary>
    public bool Synchronous { get; set; }

    public event Action<ComposeResult>? Completed;

    /// <summary>Raised after a failed compose with a short sentence fit for a status line: <see cref="RetryingNotice"/> on the first failure, <see cref="GaveUpNotice"/> when the retry failed too.</summary>
    public event Action<string>? Failed;

    /// <summary>The sentence the editor shows after a failed compose, while the automatic retry is under way.</summary>
    public static string RetryingNotice => L.T("Preview failed — retrying");

    /// <summary>The sentence the editor shows once the queue has gone back to idle after a failure.</summary>
    public static string GaveUpNotice => L.T("Preview failed — it is tried again with the next change (the reason is in the log)");

    /// <summary>Called when a successfully composed result is delivered after a failure streak — the editor then clears the failure notice.</summary>
    public event Action? Recovered;

    /// <summary>How long the queue waits, once idle, before preparing a pending sharpened picture. Settable for tests.</summary>
    public int SharpenDebounceMs { get; set; } = 60;

    /// <summary>How long a queued state waits when its spotlight levels changed, so that the pictures a level needs between two events are built for the one shown rather than once for each event (the levels debounce). Settable for tests; 0 disables it.</summary>
    public int LevelsDebounceMs { get; set; } = 120;

    /// <summary>How often a running failure streak is written to the log once the first failure has been.</summary>
    public int ErrorLogIntervalMs { get; set; } = 5000;

    public int Started { get; private set; }
    public int Delivered { get; private set; }
    /// <summary>Completed results that no longer corresponded to the queue's state and were not delivered.</summary>
    public int Dropped { get; private set; }
    public int MaxInFlight { get; private set; }
    public int SharpenJobs { get; private set; }
    public int SharpenFailures { get; private set; }
    public int Failures { get; private set; }
    /// <summary>Failure lines written to the log; the failures not written (<see cref="ErrorsSuppressed"/>) are counted in the line that follows them.</summary>
    public int ErrorsLogged { get; private set; }
    public int ErrorsSuppressed { get; private set; }
    public double LastMs { get; private set; }
    /// <summary>The version of the newest state handed to <see cref="Request"/>.</summary>
    public long LatestVersion { get { lock (_gate) return _version; } }

    /// <summary>The composer whose caches this queue drives.</summary>
    public RasterComposer Composer => _composer;

    /// <summary>True while a compose or the sharpening job runs, or a newer state is queued.</summary>
    public bool Busy { get { lock (_gate) return _running || _latest != null && (_version != _startedVersion || _force); } }

    public ComposeQueue(RasterComposer composer, Action<Action> post)
    {
        _composer = composer;
        _post = post;
    }

    /// <remarks>
    /// A state with the same input as the queued one (<see cref="SameInput"/>) is not queued again, unless <paramref name="force"/> is set, or what is shown is stale while nothing is being edited by hand and nothing runs.
    /// <br/>
    /// <paramref name="force"/> recomposes a state the caller knows is unchanged; <paramref name="interactive"/> says whether the caller edits the picture by hand.
    /// </remarks>
    public void Request(DocumentState state, bool force = false, bool interactive = false)
    {
        int notBefore = 0;
        lock (_gate)
        {
            if (_closed) return;
            // Same input as the queued state: only the caller's mode is taken over.
            if (!force && _latest != null && SameInput(_latest, state))
            {
                // Unless what is shown is stale and nothing is edited or running: then the state is composed again.
                _latestInteractive = interactive;
                // While the user edits by hand or a compose is running, a repeated state is
                // dropped; only an idle, stale display forces a new compose.
                if (interactive || !_staleShown || _running) return;
                force = true; // the shown picture is stale: work it off
            }
            // The levels debounce compares against the last started state. Only in asynchronous mode: the tests drive the loop themselves.
            if (!Synchronous && NeedsLevelRebuild(_lastStarted, state))
                notBefore = LevelsDebounceMs;
            _latest = state;
            _latestInteractive = interactive;
            // Every accepted request raises the version, so a compose that is running when the
            // request arrives delivers nothing: Deliver only shows results whose version is still
            // current.
            _version++;
            // OR-ed in, so a force from a state that was replaced before it started still carries
            // over to its successor.
            _force |= force;
            // The window is measured from the newest request — every change pushes its own deadline out again.
            _notBefore = notBefore > 0 ? Stopwatch.GetTimestamp() + (long)(notBefore * (Stopwatch.Frequency / 1000.0)) : 0;
        }
        // Called outside the lock because Kick runs the job inline in synchronous mode, and the
        // job takes the lock.
        Kick(notBefore);
    }

    /// <summary>
    /// Requests a state that must be recomposed in full: the next compose marks all of the composer's caches dirty before it runs.
    /// The marking is part of the request, not of the compose: queued states are coalesced, and the mark must survive when its state is superseded.
    /// </summary>
    /// <remarks>
    /// <paramref name="interactive"/> has the same meaning as in <see cref="Request"/>: whether the caller edits the picture by hand.
    /// </remarks>
    public void RequestFull(DocumentState state, bool interactive = false)
    {
        // Set before Request, so the flag goes with whichever state starts next, even when that
        // state replaces this one.
        lock (_gate) _fullDirtyPending = true;
        Request(state, force: true, interactive: interactive);
    }

    /// <summary>
    /// Whether two states produce the same picture and may share one compose: the same base image, the same raster objects and the same adjustments.
    /// </summary>
    internal static bool SameInput(DocumentState a, DocumentState b)
        => ReferenceEquals(a.Base, b.Base)
        && (ReferenceEquals(a.Raster, b.Raster) || a.Raster.SequenceEqual(b.Raster))
        && a.Adjust.Equals(b.Adjust);

    /// <summary>
    /// True when <paramref name="next"/> moves a <see cref="SpotlightBox"/> away from the blur radius or gradient the composed state was built with — the change that makes the compose wait in its levels debounce, instead of building the level pictures for the intermediate states.
    /// </summary>
    /// <remarks>
    /// The very first state of a composer has nothing composed yet (<paramref name="composed"/> null): it does not wait. 
    /// Boxes that do not exist in the composed state are ignored.
    /// </remarks>
    internal static bool NeedsLevelRebuild(DocumentState? composed, DocumentState next)
    {
        if (composed == null) return false;
        foreach (var o in next.Raster)
        {
            if (o is not SpotlightBox sp) continue;
            // Boxes are matched by Id, so a box that was moved or changed keeps its match; the
            // first object with that Id counts.
            if (composed.Raster.FirstOrDefault(x => x.Id == sp.Id) is not SpotlightBox old) continue;
            if (old.Radius != sp.Radius || old.Gradient != sp.Gradient) return true;
        }
        return false;
    }

    private void Kick(int delay)
    {
        Action? job;
        lock (_gate)
        {
            // While a compose runs, nothing starts; Deliver calls Kick again once it has finished.
            if (_closed || _running) return;
            if (delay > 0)
            {
                // The newest state waits out the quiet window of its debounce — Request pushed the window out when it arrived.
                _timer ??= new Timer(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
                // A single timer serves all requests; Change moves its deadline and does not add a
                // second pending call.
                _timer.Change(delay, Timeout.Infinite);
                return;
            }
            job = StartLocked();
        }
        Run(job);
    }

    private void Run(Action? job)
    {
        if (job == null) return;
        // In synchronous mode the job, its delivery and any follow-up compose all run on the
        // caller's thread before Request returns.
        if (Synchronous) job();
        else _ = Task.Run(job);
        // A failure inside the job is handled there; the task is not awaited anywhere.
    }

    private void OnTimer()
    {
        Action? job = null;
        lock (_gate)
        {
            if (_closed || _running) return;
            // Timer callbacks can come late or after a newer request, so the deadline is read
            // again under the lock.
            long wait = _notBefore - Stopwatch.GetTimestamp();
            if (wait > 0) // a change was newer when the timer fired — keep waiting out the quiet window
            {
                // Ticks are turned into milliseconds with at least 1, because a wait of 0 would
                // fire at once without waiting.
                _timer?.Change((int)Math.Max(1, wait * 1000 / Stopwatch.Frequency), Timeout.Infinite);
                return;
            }
            job = StartLocked();
        }
        Run(job);
    }

    private Action? StartLocked()
    {
        // Nothing new is queued and no force is set: the queue stays idle.
        if (_latest == null || _version == _startedVersion && !_force) return null;
        _running = true;
        _force = false;
        var state = _latest;
        var version = _version;
        bool interactive = _latestInteractive;
        bool full = _fullDirtyPending;
        // Taken and cleared together with the state, so a later state will not mark the caches
        // dirty a second time.
        _fullDirtyPending = false;
        // From here on Busy and WaitIdle count this version as handled, even before it is
        // delivered.
        _startedVersion = version;
        _lastStarted = state;
        Started++;
        _idle.Reset();
        return () => Job(state, version, interactive, full);
    }

    private void Job(DocumentState state, long version, bool interactive, bool full)
    {
        BgraImage? image = null;
        Exception? error = null;
        bool stale = false;
        var sw = Stopwatch.GetTimestamp();
        // _computing is separate from _running: it covers only the worker part, so WaitIdle does
        // not return while the job is still working.
        lock (_gate) _computing = true;
        int inFlight = Interlocked.Increment(ref _inFlight);
        lock (_gate) MaxInFlight = Math.Max(MaxInFlight, inFlight);
        try
        {
            // The composer's settings are written without the lock; this relies on only one
            // compose or sharpen job running at a time (_running).
            _composer.Interactive = interactive;
            if (full) _composer.MarkAllDirty();
            image = _composer.Compose(state);
            stale = _composer.HasStaleOutput;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally { Interlocked.Decrement(ref _inFlight); }
        // The time is measured even on a failure, so LastMs always describes the last attempt.
        double ms = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
        lock (_gate) { _computing = false; LastMs = ms; }
        _idle.Set(); // the UI-thread flush may run before the delivery posted below
        if (error != null) LogFailure(error);
        else if (ms >= 100 || Interlocked.Exchange(ref _firstLogged, 1) == 0)
            Log.Info($"screenshot editor: compose v{version} {state.Base.Width}x{state.Base.Height}, {state.Raster.Count} raster object(s), {ms:0} ms ({_composer.LastRecomputed} op(s) applied{(_composer.PendingSharpen != null ? ", sharpen pending" : "")}{(stale ? ", stale spotlight levels" : "")})");
        // Deliver runs on the UI thread through _post, which is where the event subscribers expect
        // to be called.
        if (Synchronous) Deliver(version, image, ms, error, stale);
        else _post(() => Deliver(version, image, ms, error, stale));
    }

    private void Deliver(long version, BgraImage? image, double ms, Exception? error, bool stale)
    {
        bool current;
        // A result is current only if no request raised the version while it was being composed.
        lock (_gate) current = !_closed && version == _version;
        if (current && image != null) // image is null on a compose failure: nothing to show
        {
            try
            {
                // The dirty area is taken only for results that are delivered; a dropped result
                // leaves it growing for the next delivery.
                RectI dirty = _composer.TakeDirty();
                Delivered++;
                Completed?.Invoke(new ComposeResult(image, dirty, version, ms));
            }
            catch (Exception ex)
            {
                // A failure in a subscriber; the bookkeeping below must still run (the queue went idle).
                Log.Error("screenshot editor: showing the composite", ex);
            }
        }
        else if (image != null) Dropped++; // a newer state is queued: the field keeps the last shown state

        string? noticeChange = null;
        bool recover = false;
        bool more;
        lock (_gate)
        {
            _running = false;
            if (error != null)
            {
                Failures++;
                // A failure of an outdated state does not count toward the streak; the newer state
                // is composed next regardless.
                if (current)
                {
                    _failuresInARow++;
                    // With _latest null, StartLocked starts nothing until the next Request sets a
                    // new state.
                    if (_failuresInARow == 1) { _force = true; noticeChange = RetryingNotice; } // retry, and tell about it for a moment
                    else { _latest = null; noticeChange = GaveUpNotice; } // repeated failure: stop, and let the next actual change start over
                }
            }
            else
            {
                _failuresInARow = 0;
                // A success ends the streak, so the next failure is logged in full again.
                _streakLogged = false;
                if (current)
                {
                    _staleShown = stale;
                    if (_failureShown && image != null) { _failureShown = false; recover = true; }
                }
                // A current result with stale spotlight levels is composed again, unless the user is editing by hand.
                if (stale && current && !_latestInteractive) _force = true;
            }
            // Decided under the same lock that cleared _running, so a Request arriving in between
            // either sees the queue idle and starts its own compose, or is picked up here.
            more = !_closed && _latest != null && (_version != _startedVersion || _force);
            // The sharpened picture is its own job, armed for the version this compose delivered; a change meanwhile cancels it.
            if (!_closed && !more && _composer.PendingSharpen is { } && !Synchronous)
                ArmSharpen(version);
        }
        if (recover) // a successful delivery after a reported failure
        {
            try { Recovered?.Invoke(); }
            catch (Exception ex) { Log.Warn("screenshot editor: reporting a recovered compose: " + ex.Message); }
        }
        if (noticeChange != null)
        {
            // Set before the event, so a subscriber that triggers a successful compose still gets
            // Recovered raised.
            lock (_gate) _failureShown = true;
            try { Failed?.Invoke(noticeChange); }
            catch (Exception ex) { Log.Warn("screenshot editor: reporting a failed compose: " + ex.Message); }
        }
        if (more && !Synchronous)
        {
            // A state arrived during this compose — possibly one that still waits out its debounce. Its deadline was set on the Request.
            long wait;
            lock (_gate) wait = _notBefore - Stopwatch.GetTimestamp();
            // A state still within its debounce window is started only when the window ends, not
            // as soon as the previous compose has finished.
            if (wait > 0) Kick((int)Math.Max(1, wait * 1000 / Stopwatch.Frequency));
            else Kick(0);
        }
        else if (more) Kick(0);
    }

    private void LogFailure(Exception ex)
    {
        // The first failure of a streak is logged completely; of the rest, a line goes out at most every ErrorLogIntervalMs, with the number of failures since the last one written.
        bool full;
        int suppressed = 0;
        lock (_gate)
        {
            full = !_streakLogged;
            // Only failures after the first of a streak are rate limited; the first one always
            // goes out, even shortly after the previous streak.
            if (!full && Stopwatch.GetElapsedTime(_lastErrorLogged).TotalMilliseconds < ErrorLogIntervalMs)
            {
                _suppressedLines++;
                ErrorsSuppressed++;
                return;
            }
            // The line reports how many failures were skipped since the previous line, then the
            // count starts again from zero.
            suppressed = _suppressedLines;
            _suppressedLines = 0;
            _streakLogged = true;
            _lastErrorLogged = Stopwatch.GetTimestamp();
            ErrorsLogged++;
        }
        if (full)
            // One complete rendition per failure streak, outside the lock.
            Log.Error("screenshot editor: compose (its caches were dropped)", ex);
        else
            Log.Error(
                $"screenshot editor: compose failed again ({suppressed} similar failure(s) not logged since the last line): {ex.GetType().Name}: {ex.Message}");
    }

    private void ArmSharpen(long version)
    {
        // Arming again replaces the earlier timer, so only the newest delivered version is ever
        // sharpened.
        _sharpenTimer?.Dispose();
        _sharpenTimer = new Timer(_ => OnSharpenTimer(version), null, SharpenDebounceMs, Timeout.Infinite);
    }

    private void OnSharpenTimer(long armedAt)
    {
        lock (_gate)
        {
            // Any request, compose or close since the timer was armed cancels the job; the version
            // check compares with the version stored when it was armed.
            if (_closed || _running || _version != armedAt || _composer.PendingSharpen == null) return;
            _running = true;
            _idle.Reset(); // the kept current state may be asked for during the job — must not read as idle
            SharpenJobs++;
        }
        _ = Task.Run(() =>
        {
            var sw = Stopwatch.GetTimestamp();
            lock (_gate) _computing = true;
            bool ok = false;
            // On success the composer holds the sharpened picture; the forced compose afterwards
            // is what puts it on screen.
            try { ok = _composer.PrepareSharpened(); }
            catch (Exception ex)
            {
                // Sharpening is a convenience over a finished picture: a failure costs the user the sharpening for these values, never the picture.
                lock (_gate) SharpenFailures++;
                Log.Warn("screenshot editor: sharpening failed; the picture is shown without it for these values: " + ex.Message);
            }
            double ms = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
            lock (_gate) _computing = false;
            _idle.Set(); // the UI-thread flush may run before the delivery posted below
            if (ms >= 100) Log.Info($"screenshot editor: sharpen {ms:0} ms");
            _post(() =>
            {
                bool more;
                lock (_gate)
                {
                    _running = false;
                    // The state has not changed, so it must be forced, or StartLocked would
                    // consider it already done.
                    if (ok) _force = true;
                    // A stale result is composed again when nothing is being edited by hand.
                    if (_staleShown && !_latestInteractive) _force = true;
                    more = !_closed && _latest != null && (_force || _version != _startedVersion);
                }
                if (more) Kick(0); // the current state, queued while the sharpening ran
            });
        });
    }

    /// <summary>Stops scheduling, abandons pending changes and waits (bounded) for a running compose. Later Request calls are ignored.</summary>
    public void Shutdown()
    {
        lock (_gate)
        {
            _closed = true;
            _timer?.Dispose();
            _sharpenTimer?.Dispose();
            // Timers that already fired can still run their callbacks; those check _closed and
            // return.
            _timer = _sharpenTimer = null;
        }
        // The wait has a limit, so a compose that hangs cannot hold up shutdown for more than 15
        // s; delivery posted afterwards sees _closed and is not shown.
        _idle.Wait(TimeSpan.FromSeconds(15));
    }

    /// <summary>Waits (bounded) until the queue has nothing pending or running, including the sharpening pass. True if idle; used by tests.</summary>
    public bool WaitIdle(int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            bool idleNow;
            lock (_gate)
            {
                // A pending sharpen counts as work until the queue is closed, because after close
                // its timer can no longer run it.
                idleNow = !_running && !_computing
                    && (_latest == null || _version == _startedVersion && !_force)
                    && (_composer.PendingSharpen == null || _closed);
            }
            if (idleNow) return true;
            // Polls rather than waiting on _idle, since _idle does not cover queued states or a
            // pending sharpen.
            Thread.Sleep(5);
        }
        return false;
    }
}
