/*
 * Runs a Sydalor sign-in in the background. Start creates a Run with its own cancellation source
 * and hands it to RunAsync on the thread pool. RunAsync gets a code and approve page, opens the
 * browser and waits for approval, then CompleteAsync stores the token and reads the account. Each
 * background step acts only while _run still refers to its own Run, so Cancel, a new Start,
 * sign-out, a manual token or cloud sharing going off stop a run from publishing by taking it.
 * Changes to stored settings are made inside _onUi callbacks. A token that ends up unused is
 * revoked, and a failed revoke is published as a cleanup name for the user.
 */
using System.Diagnostics;

namespace Clink.Services;

/// <summary>
/// Runs one Sydalor sign-in at a time and owns the published SignInState. Every state change goes
/// through PublishLocked under _gate, and listeners are raised only after the lock is released.
/// </summary>
internal sealed class SydalorSignInSession
{
    readonly Settings _settings;
    readonly Action<Uri> _openBrowser;
    readonly Action _save;
    readonly Func<Action, Task> _onUi;
    /// <summary>
    /// The sign-in in progress, compared by reference; clearing or replacing it is what stops a run
    /// from publishing anything further.
    /// </summary>
    Run? _run;
    SignInState _state;
    /// <summary>
    /// Incremented by every PublishLocked under _gate, so each published state carries a larger
    /// Version than the one before.
    /// </summary>
    long _version;
    /// <summary>
    /// Approve page of the current Waiting run; cleared when a run is taken and by any Set that
    /// passes no page, so only a live page can be reopened.
    /// </summary>
    Uri? _approve;
    /// <summary>
    /// Set after the account was read for the stored token; MakeLocked reports it only while a
    /// connect-linked token is present.
    /// </summary>
    bool _verified;
    /// <summary>
    /// Reported by MakeLocked only when linked and not verified, so a later successful read hides
    /// it.
    /// </summary>
    bool _checkFailed;
    /// <summary>
    /// Cleanup name that every state built by MakeLocked keeps showing until DismissRemoteCleanup
    /// clears it.
    /// </summary>
    string? _cleanup;
    bool _cleanupGuess;
    /// <summary>
    /// Source of Run ids, incremented under _gate in Start, so the first run gets 1 and ids do not
    /// repeat within this instance.
    /// </summary>
    long _runIds;
    /// <summary>
    /// Linked source of the one RefreshAccountAsync in flight; null means none is running.
    /// </summary>
    CancellationTokenSource? _refresh;
    internal Func<Task>? BeforeCommit { get; set; }
    /// <summary>
    /// Invoked under _gate right after the token is written and before the stored value is compared
    /// with the one passed.
    /// </summary>
    internal Action? AfterStore { get; set; }
    readonly object _gate = new();
    /// <summary>
    /// Background tasks for WhenIdleAsync, guarded by locking the list itself rather than _gate.
    /// </summary>
    readonly List<Task> _work = [];

    internal Func<bool> IsDevInstance { get; set; } = () => AppController.IsDev;
    internal Func<bool> DevKeepsToken { get; set; } = () => AppController.DevToken;
    /// <summary>
    /// Timeout for each account refresh, 30 seconds unless replaced.
    /// </summary>
    internal TimeSpan RefreshLimitOverride { get; set; } = RefreshLimit;

    /// <summary>
    /// onUi must run the action and return a Task that finishes when it has run; without one,
    /// Inline runs it on the calling thread. _state is built from the current settings so Current
    /// is meaningful before any sign-in.
    /// </summary>
    public SydalorSignInSession(Settings settings, Action<Uri> openBrowser, Action save,
        Func<Action, Task>? onUi = null)
    {
        _settings = settings;
        _openBrowser = openBrowser;
        _save = save;
        _onUi = onUi ?? Inline;
        _state = RestingLocked();
    }

    /// <summary>
    /// Turns a thrown exception into a faulted Task, so awaiting _onUi fails the same way whether
    /// or not a UI dispatcher is supplied.
    /// </summary>
    static Task Inline(Action action)
    {
        try { action(); return Task.CompletedTask; }
        catch (Exception e) { return Task.FromException(e); }
    }

    public event Action<SignInState>? Changed;
    public event Action<SignInState>? Completed;
    public event Action<SignInState>? WelcomeNeeded;
    public event Action<string>? RemoteCleanupNeeded;

    public SignInState Current { get { lock (_gate) return _state; } }
    public bool IsRunning { get { lock (_gate) return _run is not null; } }

    /// <summary>
    /// Snapshots again after each wait because tracked work may have added more tasks meanwhile;
    /// failures are swallowed since only completion matters here.
    /// </summary>
    internal async Task WhenIdleAsync()
    {
        while (true)
        {
            Task[] pending;
            lock (_work) pending = _work.Where(t => !t.IsCompleted).ToArray();
            if (pending.Length == 0) return;
            try { await Task.WhenAll(pending).ConfigureAwait(false); }
            catch { }
        }
    }

    void Track(Task task)
    {
        lock (_work)
        {
            // Pruning on each add keeps the list to work that may still be pending.
            _work.RemoveAll(t => t.IsCompleted);
            _work.Add(task);
        }
    }

    /// <summary>
    /// Bounds each revoke call; a timeout ends up as a failed revoke.
    /// </summary>
    static readonly TimeSpan RevokeLimit = TimeSpan.FromSeconds(10);
    static readonly TimeSpan RefreshLimit = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Accepts only an absolute https address on the default port, with no user info, the one host
    /// compared case-insensitively, and the exact path /connect. The query is not checked, so the
    /// same page with a different port fails but one with a query passes.
    /// </summary>
    internal static bool IsApproveUri(Uri? uri)
        => uri is { IsAbsoluteUri: true } && uri.Scheme == Uri.UriSchemeHttps &&
           string.Equals(uri.Host, "sydalor.pics", StringComparison.OrdinalIgnoreCase) &&
           uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/connect";

    /// <summary>
    /// Hands the address to the shell only after IsApproveUri accepts it; any process object
    /// returned is disposed immediately.
    /// </summary>
    internal static void OpenInBrowser(Uri uri)
    {
        if (!IsApproveUri(uri))
        {
            Log.Warn("sydalor sign-in: refused to open an address that is not the approve page");
            return;
        }

        var psi = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
        TestGuard.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Repeats the address check before calling the injected opener, and logs only the exception
    /// type so a failing opener does not reach the caller.
    /// </summary>
    void Open(Uri uri)
    {
        if (!IsApproveUri(uri)) return;

        try { _openBrowser(uri); }
        catch (Exception e) { Log.Warn($"sydalor sign-in: the browser did not open ({e.GetType().Name})"); }
    }

    public bool OpenApprovePageAgain()
    {
        Uri? uri;
        // Returns false unless the state is Waiting and an approve page is remembered; the browser
        // opens outside the lock.
        lock (_gate) uri = _state.Status == SignInStatus.Waiting ? _approve : null;
        if (uri is null) return false;
        Open(uri);
        return true;
    }

    // the browser opens for whichever start the user handed us; if that one has been
    // stopped or retried since the Task was queued, this one must not open in its place
    async Task OpenIfCurrentAsync(Run run)
    {
        try
        {
            await _onUi(() =>
            {
                Uri? uri;
                lock (_gate)
                    uri = _run == run && _state.Status == SignInStatus.Waiting ? _approve : null;
                // Open is called after the lock is released, so a slow browser launch does not
                // hold _gate.
                if (uri is not null) Open(uri);
            }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A failure here is only logged; the run goes on waiting for approval.
            Log.Warn($"sydalor sign-in: the browser was not opened ({e.GetType().Name})");
        }
    }

    public void Start(string tokenName)
    {
        SignInState first;
        Run? stopped = null;
        Run? run = null;
        lock (_gate)
        {
            // Refusals are checked in order: cloud sharing off, then a test instance without a
            // kept token, then an account already linked, so the first that applies names the
            // failure.
            SignInFailure? refuse = null;
            string? message = null;
            if (!_settings.CloudSharingEnabled)
            {
                refuse = SignInFailure.CloudSharingOff;
                message = ConsentGate.CloudOffText;
            }
            else if (IsDevInstance() && !DevKeepsToken())
            {
                refuse = SignInFailure.DevInstanceNeedsToken;
                message = "Not available in a test instance without --dev-token";
            }
            else if (LinkedLocked())
            {
                refuse = SignInFailure.AlreadySignedIn;
                message = "Already signed in to Sydalor - sign out first to use another account";
            }

            if (refuse is { } failure)
            {
                // A committed run has already stored its token and is left to finish reading the
                // account; only an uncommitted one is stopped.
                if (_run is { Committed: false }) stopped = TakeRunLocked();
                _approve = null;
                Log.Info($"sydalor sign-in: refused ({failure})");
                first = PublishLocked(MakeLocked(SignInStatus.Failed, failure: failure, message: message));
            }
            else
            {
                // Any existing run is taken, committed or not, and cancelled after the lock is
                // released.
                stopped = TakeRunLocked();
                var name = SydalorConnect.SanitizeTokenName(tokenName);
                // A test instance adds the "-dev" suffix to the sanitized name, which is saved
                // into settings before any request is made.
                if (IsDevInstance()) name = SydalorConnect.WithSuffix(name, "-dev");
                _settings.SydalorTokenName = name;
                // The Id is later stamped into the resting state so CompleteAsync can tell its own
                // SignedIn from a later one.
                _run = run = new Run(name, ++_runIds);
                first = PublishLocked(MakeLocked(SignInStatus.Starting));
            }
        }

        // Listeners see Starting before the run is queued, so the run's Waiting cannot be raised
        // ahead of it.
        CancelRun(stopped);
        if (run is not null) Save();
        Raise(first);
        if (run is not null) Track(Task.Run(() => RunAsync(run)));
    }

    async Task RunAsync(Run run)
    {
        // A run taken by Cancel, a new Start, sign-out or similar is cancelled through this token;
        // whoever took it has already published the state, so the cancelled paths below publish
        // nothing.
        var ct = run.Cts.Token;
        try
        {
            ConnectResult result;
            try
            {
                var start = await SydalorConnect.StartAsync(Environment.MachineName, run.Name, ct).ConfigureAwait(false);
                // The run may have been stopped while StartAsync was finishing; this keeps Waiting
                // from being published for it.
                ct.ThrowIfCancellationRequested();
                // A page that fails IsApproveUri ends the run as Unexpected without opening
                // anything.
                if (!IsApproveUri(start.ApproveUrl))
                {
                    EndBadly(run, SignInFailure.Unexpected, "Sydalor sent an unexpected answer");
                    return;
                }

                // Set returns false once the run is no longer current, and the run then stops
                // without waiting for approval.
                if (!Set(run, () => MakeLocked(SignInStatus.Waiting, code: start.Code, approve: start.ApproveUrl), start.ApproveUrl)) return;
                await OpenIfCurrentAsync(run).ConfigureAwait(false);
                // The callback flips Retrying on the Waiting state; SetRetrying ignores it once
                // this run is no longer current.
                result = await SydalorConnect.WaitAsync(start, ct,
                    retrying => SetRetrying(run, retrying)).ConfigureAwait(false);
                await CompleteAsync(run, result).ConfigureAwait(false);
            }
            catch (ConnectException e) when (e.Failure == ConnectFailure.Cancelled)
            { /* stopped by the user; Cancel or a new sign-in reported this */ }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { /* stopped by the user, or by the app */ }
            catch (ConnectException e)
            { EndBadly(run, Map(e.Failure), e.Message); }
            catch (Exception e)
            {
                // Only the exception type is logged, and the user sees a generic message.
                Log.Warn($"sydalor sign-in: unexpected {e.GetType().Name}");
                EndBadly(run, SignInFailure.Unexpected, "Something went wrong signing in");
            }
        }
        finally
        {
            // whatever happened, a stuck row is worse than a resting one
            Set(run, RestingLocked, end: true);
        }
    }

    /// <summary>
    /// Anything not listed maps to Unexpected; Cancelled is caught before Map is reached in
    /// RunAsync.
    /// </summary>
    static SignInFailure Map(ConnectFailure failure) => failure switch
    {
        ConnectFailure.Unsupported => SignInFailure.Unsupported,
        ConnectFailure.RateLimited => SignInFailure.RateLimited,
        ConnectFailure.Expired => SignInFailure.Expired,
        ConnectFailure.Denied => SignInFailure.Denied,
        ConnectFailure.Network => SignInFailure.Network,
        _ => SignInFailure.Unexpected,
    };

    /// <summary>
    /// After Committed the token is already stored, so a late failure shows the resting SignedIn
    /// state instead of Failed; end clears _run either way.
    /// </summary>
    void EndBadly(Run run, SignInFailure failure, string message)
        => Set(run, () => run.Committed
            ? RestingLocked()
            : MakeLocked(SignInStatus.Failed, failure: failure, message: message), end: true);

    void SetRetrying(Run run, bool retrying)
    {
        SignInState next;
        lock (_gate)
        {
            // A value equal to the current one publishes nothing, so repeated reports of the same
            // flag raise no extra changes.
            if (_run != run || _state.Status != SignInStatus.Waiting || _state.Retrying == retrying) return;
            next = PublishLocked(_state with { Retrying = retrying });
        }
        Raise(next);
    }

    /// <summary>
    /// The guard used by RunAsync and CompleteAsync: nothing happens when the run is not current.
    /// make is called under the lock so it reads settings consistently. Because approve defaults to
    /// null, every call that passes no page clears the remembered one. With end set, _run is
    /// cleared, so the finally in RunAsync does nothing after a normal completion, since _run is
    /// already null by then.
    /// </summary>
    bool Set(Run run, Func<SignInState> make, Uri? approve = null, bool end = false)
    {
        SignInState next;
        lock (_gate)
        {
            if (_run != run) return false;
            if (end) _run = null;
            _approve = approve;
            next = PublishLocked(make());
        }
        Raise(next);
        return true;
    }

    async Task CompleteAsync(Run run, ConnectResult result)
    {
        // A failing hook is logged and the commit still goes ahead.
        if (BeforeCommit is { } beforeCommit)
        {
            try
            {
                await beforeCommit().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warn($"sydalor sign-in: test hook failed ({e.GetType().Name})");
            }
        }

        // everything the window shows changes in one step on the UI thread, so none of it
        // is read while this Task is still moving. A sign-in that was stopped at the very
        // end is not stored at all, rather than being stored and the store undone.
        var stored = false;
        // Set when the stored token read back differs from the one passed; the two flags together
        // decide between CouldNotSave and a quiet resting state below.
        var unsavable = false;
        try
        {
            await _onUi(() =>
            {
                SignInState? done;
                lock (_gate)
                {
                    // the user may have picked another account, or switched cloud sharing
                    // off, while the token was in flight; keeping a token nothing is using
                    // is the bug these guards exist for
                    if (_run != run || run.Cts.IsCancellationRequested || !_settings.CloudSharingEnabled) return;
                    // The previous values of these three fields are kept for the restore below.
                    var oldProtected = _settings.SydalorTokenProtected;
                    var oldAccountName = _settings.SydalorAccountName;
                    var oldLinked = _settings.SydalorLinkedViaConnect;
                    _settings.SetSydalorToken(result.Token, result.Username, true);
                    try { AfterStore?.Invoke(); } catch { /* the listener carries on regardless */ }
                    // A setter that cannot protect the token leaves SydalorToken different from the
                    // one passed. The previous fields are restored and the new token is revoked.
                    if (!string.Equals(_settings.SydalorToken, result.Token, StringComparison.Ordinal))
                    {
                        _settings.SydalorTokenProtected = oldProtected;
                        _settings.SydalorAccountName = oldAccountName;
                        _settings.SydalorLinkedViaConnect = oldLinked;
                        unsavable = true;
                        return;
                    }
                    // Committed makes Cancel and a refused Start leave this run alone, and makes
                    // EndBadly show resting instead of Failed.
                    run.Committed = true;
                    _verified = false;
                    _checkFailed = false;
                    stored = true;
                    // Starting is shown again while the account is read.
                    done = PublishLocked(MakeLocked(SignInStatus.Starting));
                }
                Save();
                Raise(done);
            }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Once stored is set the token stays, so a later failure in the callback is not logged
            // here.
            if (!stored)
                Log.Warn($"sydalor sign-in: the token could not be handed to the UI thread ({e.GetType().Name})");
        }

        if (!stored)
        {
            // Not stored and not unsavable covers a run stopped or replaced, sharing switched off,
            // or the UI call failing before the store.
            if (!unsavable)
                Log.Info("sydalor sign-in: approved after it was stopped; not stored, revoking");
            if (unsavable)
            {
                Log.Warn("sydalor sign-in: the token could not be protected for storage; revoking");
                // Persists the restored fields before the failure is shown.
                Save();
                Set(run, () => MakeLocked(SignInStatus.Failed, failure: SignInFailure.CouldNotSave,
                    message: "Couldn't save the sign-in on this PC."), end: true);
            }
            else
            {
                Set(run, RestingLocked, end: true);
            }
            // The revoke is awaited only after the state is published; if it fails, run.Name
            // becomes the cleanup name.
            await RevokeOrFlagAsync(result.Token, run.Name).ConfigureAwait(false);
            return;
        }

        if (RestIfStoppedOrSharingOff(run)) return;

        SydalorAccount? account = null;
        bool checkFailed = false;
        // Cancellation returns without publishing because whoever cancelled a committed run took
        // it and published already; an OperationCanceledException is left to propagate to
        // RunAsync, which ignores it.
        try { account = await SydalorConnect.GetAccountAsync(result.Token, run.Cts.Token).ConfigureAwait(false); }
        catch (ConnectException e) when (e.Failure == ConnectFailure.Cancelled)
        { return; }
        catch (ConnectException)
        { checkFailed = true; Log.Warn("sydalor sign-in: signed in, but the account could not be read; token kept"); }
        catch (Exception e) when (e is not OperationCanceledException)
        { checkFailed = true; Log.Warn($"sydalor sign-in: signed in, but reading the account failed ({e.GetType().Name}); token kept"); }

        SignInState? done = null;
        await _onUi(() =>
        {
            lock (_gate)
            {
                // The run was taken meanwhile, and that caller has already published its own
                // state.
                if (_run != run) return;
                _run = null;
                _approve = null;
                // The token may have been replaced or removed since it was stored, and account
                // details are applied only to the same token with sharing still on.
                var stillStored = string.Equals(_settings.SydalorToken, result.Token, StringComparison.Ordinal);
                if (stillStored && account is not null && _settings.CloudSharingEnabled)
                {
                    // A name already remembered is kept here, whereas RefreshAccountAsync
                    // overwrites it.
                    if (string.IsNullOrWhiteSpace(_settings.SydalorAccountName)) _settings.SydalorAccountName = account.Username;
                    _settings.SydalorPlus = account.Plus;
                    _verified = true;
                    _checkFailed = false;
                }
                else if (stillStored && checkFailed)
                    _checkFailed = true;
                // A state with RunId set to this run's Id lets the check below recognise it as
                // this run's result.
                done = PublishLocked(RestingLocked() with { RunId = run.Id });
            }
            Save();
            Raise(done!);
        }).ConfigureAwait(false);

        // done stays null when the run was taken before the callback ran, and Completed is not
        // fired unless the result was SignedIn.
        if (done is not { Status: SignInStatus.SignedIn }) return;
        bool greet, ran;
        lock (_gate)
        {
            // A later publish by RestingLocked or MakeLocked carries RunId 0, so a sign-out after
            // this run sets ran to false; a refresh keeps the RunId and still counts.
            ran = _state.Status == SignInStatus.SignedIn && _state.RunId == done.RunId
                && _settings.CloudSharingEnabled;
            greet = !_settings.SydalorWelcomeShown;
        }
        if (!ran) return;

        // Both events are raised outside the lock, and Fire logs listener failures.
        Fire(Completed, done);
        if (greet) Fire(WelcomeNeeded, done);
    }

    /// <summary>
    /// Returns true when the caller must stop, either because the run was taken, which publishes
    /// nothing, or because sharing is off, which ends the run as resting.
    /// </summary>
    bool RestIfStoppedOrSharingOff(Run run)
    {
        SignInState next;
        lock (_gate)
        {
            if (_run != run) return true;
            if (_settings.CloudSharingEnabled) return false;
            // with cloud sharing off nothing at all is asked of Sydalor, not even reading the account
            _run = null;
            _approve = null;
            _verified = false;
            _checkFailed = false;
            next = PublishLocked(RestingLocked());
        }
        Raise(next);
        return true;
    }

    /// <summary>
    /// Three outcomes: true when revoked, whatever RevokeSelfAsync returns otherwise, and false on
    /// any exception, including the RevokeLimit timeout.
    /// </summary>
    static async Task<bool?> RevokeAsync(string token)
    {
        try
        {
            using var cts = new CancellationTokenSource(RevokeLimit);
            return await SydalorConnect.RevokeSelfAsync(token, cts.Token).ConfigureAwait(false);
        }
        catch (ConnectException) { return false; }
        catch (Exception e) { Log.Warn($"sydalor sign-in: revoke failed ({e.GetType().Name})"); return false; }
    }

    // a connection that could not be removed from the website has to be doable by hand;
    // remembering the name lets the window say exactly which one to remove
    async Task<bool?> RevokeOrFlagAsync(string token, string? name)
    {
        var revoked = await RevokeAsync(token).ConfigureAwait(false);
        // Only a confirmed revoke skips the flag; null counts as not revoked.
        if (revoked != true) FlagCleanup(name);
        return revoked;
    }

    void FlagCleanup(string? name)
    {
        // A blank name is replaced with the default token name and marked as a guess, so the
        // window can say the name may not match.
        var unknown = string.IsNullOrWhiteSpace(name);
        var shown = unknown ? SydalorConnect.DefaultTokenName() : name!;
        SignInState next;
        lock (_gate)
        {
            _cleanup = shown;
            _cleanupGuess = unknown;
            // Built with a with-expression, so every other part of the current state is unchanged.
            next = PublishLocked(_state with { RemoteCleanupName = shown, RemoteCleanupGuess = unknown });
        }
        Log.Info("sydalor sign-in: a connection could not be removed on Sydalor; the user is asked to remove it there");
        Raise(next);
        Fire(RemoteCleanupNeeded, shown);
    }

    public void DismissRemoteCleanup()
    {
        SignInState next;
        lock (_gate)
        {
            // Nothing flagged means nothing is published and Version does not change.
            if (_cleanup is null) return;
            _cleanup = null;
            _cleanupGuess = false;
            next = PublishLocked(_state with { RemoteCleanupName = null, RemoteCleanupGuess = false });
        }
        Raise(next);
    }

    void CancelRefresh()
    {
        CancellationTokenSource? cts;
        // Clearing _refresh first makes the refresh's own UI step see that it was taken and apply
        // nothing; Cancel runs outside the lock, and a source already disposed by Finish is
        // ignored.
        lock (_gate) { cts = _refresh; _refresh = null; }
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    // Returns true only when the remembered account name was actually replaced; the token
    // is kept on a timeout or a network failure.
    public async Task<bool> RefreshAccountAsync(CancellationToken ct)
    {
        CancellationTokenSource cts;
        string token;
        lock (_gate)
        {
            // Only one refresh runs at a time, and none runs during a sign-in. Each of these cases
            // returns false without contacting Sydalor.
            if (_run is not null || _refresh is not null || !LinkedLocked() || !_settings.CloudSharingEnabled) return false;
            if (IsDevInstance() && !DevKeepsToken()) return false;
            token = _settings.SydalorToken!;
            // Linked to the caller's token and stored so CancelRefresh and the UI step below can
            // tell whether this refresh is still current.
            cts = _refresh = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }

        bool checkFailed = false;
        SydalorAccount? account = null;
        try
        {
            // A timeout cancels cts but not ct and leaves _refresh unchanged, so neither filter
            // below matches; it lands in a later catch and counts as a failed check, with the
            // token kept.
            cts.CancelAfter(RefreshLimitOverride);
            account = await SydalorConnect.GetAccountAsync(token, cts.Token).ConfigureAwait(false);
        }
        catch (ConnectException e) when (e.Failure == ConnectFailure.Cancelled && (ct.IsCancellationRequested || RefreshTaken(cts)))
        { return Finish(cts); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || RefreshTaken(cts))
        { return Finish(cts); }
        catch (ConnectException)
        { checkFailed = true; Log.Warn("sydalor: the startup account check failed; token kept"); }
        catch (Exception e)
        { checkFailed = true; Log.Warn($"sydalor: the startup account check failed ({e.GetType().Name}); token kept"); }

        var applied = false;
        try
        {
            await _onUi(() =>
            {
                SignInState? next;
                lock (_gate)
                {
                    // a sharing sign-in or another refresh may have run while the request
                    // was out; neither takes a name over or marks the connection verified
                    // without noticing, and a linking that switched accounts means this
                    // one is no longer the connection described here
                    if (_refresh != cts) return;
                    // Cleared here so another refresh may start even before Finish runs.
                    _refresh = null;
                    // A run in progress, lost link, sharing off or a different stored token means
                    // this result no longer describes the stored connection, and nothing is
                    // applied.
                    if (_run is not null || !LinkedLocked() || !_settings.CloudSharingEnabled
                        || !string.Equals(_settings.SydalorToken, token, StringComparison.Ordinal)) return;
                    if (account is not null)
                    {
                        _settings.SydalorAccountName = account.Username;
                        _settings.SydalorPlus = account.Plus;
                        _verified = true;
                        _checkFailed = false;
                        applied = true;
                    }
                    else if (checkFailed)
                        _checkFailed = true;
                    // A Failed state is rebuilt with the same failure and message so the error
                    // stays visible while the account fields update; the RunId is carried over for
                    // CompleteAsync's check.
                    var display = _state.Status == SignInStatus.Failed
                        ? MakeLocked(SignInStatus.Failed, failure: _state.Failure, message: _state.Message)
                        : RestingLocked();
                    next = PublishLocked(display with { RunId = _state.RunId });
                }
                Save();
                Raise(next);
            }).ConfigureAwait(false);
        }
        catch (Exception e)
        { Log.Warn($"sydalor: the startup account check could not be applied ({e.GetType().Name})"); }
        // Finish runs after every path that reaches the UI step and disposes cts.
        return Finish(cts, applied);
    }

    bool RefreshTaken(CancellationTokenSource cts)
    {
        // True once CancelRefresh or the UI step has cleared or replaced _refresh.
        lock (_gate) return _refresh != cts;
    }

    bool Finish(CancellationTokenSource cts, bool applied = false)
    {
        // Cleared only if it is still this refresh's source, so a newer refresh is left in place.
        lock (_gate) if (_refresh == cts) _refresh = null;
        cts.Dispose();
        return applied;
    }

    public void Cancel()
    {
        Run? run;
        SignInState next;
        lock (_gate)
        {
            // Nothing happens when idle or once the token is stored; a committed run is stopped
            // only by the other calls that take the run.
            if (_run is null || _run.Committed) return;
            run = TakeRunLocked();
            next = PublishLocked(RestingLocked());
        }
        CancelRun(run);
        Raise(next);
    }

    // cloud sharing going off stops whatever is still waiting, so nothing can store a token
    // after the user turned sharing off
    public void StopForCloudSharingOff()
    {
        Run? run;
        SignInState next;
        lock (_gate)
        {
            // Publishes a resting state even when nothing was running, and takes a committed run
            // as well as a waiting one.
            run = TakeRunLocked();
            _verified = false;
            _checkFailed = false;
            next = PublishLocked(RestingLocked());
        }
        CancelRun(run);
        CancelRefresh();
        Raise(next);
    }

    public void SaveManualToken(string? token)
    {
        // Blank input becomes null, which removes the token; anything else is trimmed first.
        token = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        Run? run;
        bool wasLinked;
        SignInState next;
        string? oldToken;
        string? oldName;
        lock (_gate)
        {
            run = TakeRunLocked();
            oldToken = _settings.SydalorToken;
            // Captured before any change, so the revoke below applies to the connection that was
            // replaced.
            wasLinked = _settings.SydalorLinkedViaConnect && !string.IsNullOrWhiteSpace(oldToken);
            oldName = _settings.SydalorTokenName;
            // Entering the same token again leaves it stored; the run is still stopped and
            // verification cleared.
            if (!string.Equals(oldToken, token, StringComparison.Ordinal))
                _settings.SetSydalorToken(token, null, false);
            _verified = false;
            _checkFailed = false;
            next = PublishLocked(RestingLocked());
        }
        CancelRun(run);
        CancelRefresh();

        Save();
        Raise(next);
        // Only a connect-linked token that changed is revoked, in the background and tracked for
        // WhenIdleAsync.
        if (wasLinked && !string.Equals(oldToken, token, StringComparison.Ordinal))
            Track(Task.Run(() => RevokeOrFlagAsync(oldToken!, oldName)));
    }

    public void Shutdown()
    {
        Run? run;
        SignInState? next = null;
        lock (_gate)
        {
            run = TakeRunLocked();
            // A state is published only when a run was taken; the settings are not saved here.
            if (run is not null) next = PublishLocked(RestingLocked());
        }
        CancelRun(run);
        CancelRefresh();
        if (next is not null) Raise(next);
    }

    Run? TakeRunLocked()
    {
        // Callers cancel the returned run after releasing _gate.
        var run = _run;
        _run = null;
        _approve = null;
        return run;
    }

    static void CancelRun(Run? run)
    {
        if (run is null) return;
        try { run.Cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// For example, with _version at 4 the stored state gets Version 5.
    /// </summary>
    SignInState PublishLocked(SignInState next) => _state = next with { Version = ++_version };

    /// <summary>
    /// Linked means stored through a connect sign-in and non-blank; a manual token is not linked.
    /// </summary>
    bool LinkedLocked() => _settings.SydalorLinkedViaConnect && !string.IsNullOrWhiteSpace(_settings.SydalorToken);

    // anything a call site does not set resets to the resting value through here rather
    // than leaking through from before
    SignInState MakeLocked(SignInStatus status, string? code = null, Uri? approve = null,
        SignInFailure? failure = null, string? message = null)
    {
        var settings = _settings;
        var tokenPresent = !string.IsNullOrWhiteSpace(settings.SydalorToken);
        var linkedPresent = tokenPresent && settings.SydalorLinkedViaConnect;
        // Version and RunId start at 0 and Retrying at false, so PublishLocked and callers set
        // them; account fields appear only while linked, with a missing name shown as empty.
        return new SignInState(status, 0, code, approve, false, tokenPresent, linkedPresent,
            linkedPresent ? settings.SydalorAccountName ?? "" : null,
            linkedPresent && settings.SydalorPlus,
            linkedPresent && _verified,
            failure, message,
            _cleanup, _cleanup is not null && _cleanupGuess,
            0,
            linkedPresent && !_verified && _checkFailed);
    }

    /// <summary>
    /// A manual token alone yields SignedOut.
    /// </summary>
    SignInState RestingLocked()
        => MakeLocked(LinkedLocked() ? SignInStatus.SignedIn : SignInStatus.SignedOut);

    public async Task<SignOutResult> SignOutAsync()
    {
        Run? run;
        string? token;
        bool linked;
        string? name;
        SignInState next;
        lock (_gate)
        {
            // The token is cleared locally and the state published before any request, so the
            // sign-out shows at once even if the revoke is slow or fails.
            run = TakeRunLocked();
            token = _settings.SydalorToken;
            linked = _settings.SydalorLinkedViaConnect;
            name = _settings.SydalorTokenName;
            if (!string.IsNullOrWhiteSpace(token)) _settings.SetSydalorToken(null, null, false);
            _verified = false;
            _checkFailed = false;
            next = PublishLocked(RestingLocked());
        }
        CancelRun(run);
        CancelRefresh();
        Save();
        Raise(next);

        // Without a token nothing is revoked; a manual token returns Manual and is not revoked
        // either.
        if (string.IsNullOrWhiteSpace(token)) return SignOutResult.NotSignedIn;
        if (!linked) return SignOutResult.Manual;
        // A null from the revoke means the site offers no self-revoke, and the user is pointed to
        // the website.
        return await RevokeOrFlagAsync(token, name).ConfigureAwait(false) switch
        {
            true => SignOutResult.Revoked,
            null => SignOutResult.NotSupportedDisconnectOnWebsite,
            false => SignOutResult.FailedButSignedOutLocally,
        };
    }

    void Save()
    {
        // A failed save is logged with its message and the state is still raised.
        try { _save(); }
        catch (Exception e) { Log.Warn($"sydalor sign-in: settings not saved: {e.Message}"); }
    }

    void Raise(SignInState state) => Fire(Changed, state);

    static void Fire<T>(Action<T>? handler, T value)
    {
        // Listener exceptions are logged and do not reach the session.
        try { handler?.Invoke(value); }
        catch (Exception e) { Log.Warn($"sydalor sign-in: a listener failed: {e.Message}"); }
    }

    /// <summary>
    /// Committed is set under _gate inside the UI callback once the token is stored.
    /// </summary>
    private sealed class Run(string name, long id)
    {
        public readonly string Name = name;
        public bool Committed;
        public readonly long Id = id;
        public readonly CancellationTokenSource Cts = new();
    }
}
