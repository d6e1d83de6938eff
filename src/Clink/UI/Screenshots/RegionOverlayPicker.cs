/*
 * Runs a screen region pick as a session of overlay windows, one per frozen monitor, all sharing
 * one RegionSelection whose Changed, Committed and Cancelled events drive the outcome. PickAsync
 * closes any earlier session, starts a new one and returns a task that completes with the picked
 * region, with null on cancel, or with an exception if editing fails. Selection events,
 * display-setting changes, token cancellation and a five-second idle watchdog are all handled on
 * the WPF dispatcher. There, the _done and _closed flags keep the task settled and the windows
 * closed at most once. When an edit setup is given, a commit can switch the focused window into
 * editing, and the edit state may defer closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Clink.Native;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;
using Clink.Services.Localization;
using Microsoft.Win32;
using Windows.Win32;

namespace Clink.UI.Screenshots;

/// <summary>
/// The drag overlay over the frozen screen: one window per monitor
/// and coordination between them.
///
/// The points live in <see cref="RegionSelection"/>, shared by all the windows.
/// The picture comes from each monitor's frozen shot.
/// </summary>
internal sealed class RegionOverlayPicker : IRegionPicker
{
    /// <summary>
    /// The running session, replaced by each PickAsync and cleared by Close, so Cancel reaches only
    /// the latest one.
    /// </summary>
    private Session? _session;

    /// <summary>Shows a notice (title, text), such as the one after an idle cancel.</summary>
    private readonly Action<string, string>? _notice;

    /// <summary>How long the selection may go without input.</summary>
    internal static readonly TimeSpan IdleTimeout = OverlayEditState.SelectingIdleTimeout;

    public RegionOverlayPicker(Action<string, string>? notice = null) => _notice = notice;

    public Task<RegionPickResult?> PickAsync(FrozenDesktop desktop, bool loupe, CancellationToken ct,
        OverlayEditSetup? edit = null)
    {
        // An already cancelled token returns null without closing the earlier session or creating
        // any window.
        if (ct.IsCancellationRequested) return Task.FromResult<RegionPickResult?>(null);
        // Tears down the previous session first; its task then completes with null through
        // CloseWindows, unless it was already settled or the edit state defers the close.
        Close();
        var session = new Session(desktop, loupe, edit, _notice);
        _session = session;
        return session.Start(ct);
    }

    public void Cancel() => _session?.Cancel();

    public void Close()
    {
        // The field is cleared before closing, so later Cancel calls do nothing even when the
        // session defers its close.
        var s = _session;
        _session = null;
        s?.CloseWindows();
    }

    /// <summary>The notice text after the idle timeout, with the limit in whole minutes.</summary>
    internal static string IdleCancelledText(TimeSpan limit) =>
        L.Plural("Screenshot cancelled after {count} minutes without input",
            (long)Math.Round(limit.TotalMinutes, MidpointRounding.AwayFromZero));

    // ---------------- the session ----------------

    private sealed class Session
    {
        private readonly Action<string, string>? _notice;
        private readonly FrozenDesktop _desktop;
        private readonly bool _loupe;
        private readonly RegionSelection _selection;
        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not run inline inside Finish or
        /// CloseWindows while they are still updating the flags.
        /// </summary>
        private readonly TaskCompletionSource<RegionPickResult?> _tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Captured at construction, so a Session can only be built while Application.Current
        /// exists; every event handler below posts back to this dispatcher.
        /// </summary>
        private readonly Dispatcher _dispatcher = System.Windows.Application.Current.Dispatcher;
        private readonly List<RegionOverlayWindow> _windows = [];
        private EventHandler? _displayChanged;
        private DispatcherTimer? _watchdog;
        private CancellationTokenRegistration _ctRegistration;
        private readonly OverlayEditSetup? _editSetup;
        private readonly OverlayEditState _state;
        /// <summary>
        /// Set once the task is settled.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Set once the windows are closed; kept apart from _done because a finished pick can leave
        /// its windows open (Finish with close: false).
        /// </summary>
        private bool _closed;

        public Session(FrozenDesktop desktop, bool loupe, OverlayEditSetup? edit, Action<string, string>? notice = null)
        {
            _notice = notice;
            _desktop = desktop;
            _loupe = loupe;
            _editSetup = edit;
            // Bounds keep the order of _desktop.Monitors, so index i names the same monitor in the
            // selection, the edit state and _windows.
            _selection = new RegionSelection(desktop.Monitors.Select(m => m.Bounds).ToList());
            _state = new OverlayEditState(_selection.Monitors, edit is not null);
        }

        public Task<RegionPickResult?> Start(CancellationToken ct)
        {
            // The monitor the cursor is on gets the keyboard focus.
            var sel = _selection;
            var start = 0;
            // If the cursor can't be read, or the lookup gives a negative index, the first monitor
            // takes focus: an index of -1 becomes 0 through Math.Max.
            if (TryGetCursor(out var cx, out var cy))
                start = Math.Max(0, SelectionMath.MonitorIndexAt(cx, cy, sel.Monitors));

            // Every selection change counts as input for the idle watchdog.
            sel.Changed += _state.NoteInput;
            // Commit and cancel are posted with BeginInvoke, so they run later on the dispatcher
            // and not inside the selection's own event raise.
            sel.Committed += r => _dispatcher.BeginInvoke(() => OnSelectionCommitted(r));
            sel.Cancelled += () => _dispatcher.BeginInvoke(() => Finish(null, close: true));

            // A mode switch or an added monitor ends the pick.
            _displayChanged = (_, _) => _dispatcher.BeginInvoke(OnDisplayChanged);
            SystemEvents.DisplaySettingsChanged += _displayChanged;

            // An outside cancellation is handled on the dispatcher.
            _ctRegistration = ct.Register(() => _dispatcher.BeginInvoke(Cancel));

            // Polls every five seconds at Background priority; it is started only after all
            // windows are shown.
            _watchdog = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background,
                (_, _) => CheckIdle(), _dispatcher);
            try
            {
                for (var i = 0; i < _desktop.Monitors.Count; i++)
                {
                    var window = new RegionOverlayWindow(_desktop.Monitors[i], i, sel, _loupe, i == start, ForceClose);
                    window.Closed += (_, _) =>
                    {
                        // A window closed while the drag is still open cancels the whole pick
                        // through the shared selection.
                        if (!sel.Finished) { sel.Cancel(); return; }
                        // While editing, closing any window ends the session, subject to the edit
                        // state's deferral.
                        if (_state.IsEditing && !_done && !_closed)
                        {
                            ForceClose();
                            return;
                        }
                        // After a commit with an edit setup, a window close before the edit state
                        // has ended also force-closes.
                        if (!_done && !_closed && !_state.IsEnded && _editSetup is not null)
                            ForceClose();
                    };
                    window.InsertEnded = ForceClose;
                    _windows.Add(window);
                }

                // The focused window is shown last and takes the keyboard.
                foreach (var w in _windows.Where(w => !w.WantsKeyboard))
                {
                    using var q = Clink.Services.QuietMode.CreatingOverlay();
                    w.Show();
                }
                var first = _windows[start];
                using (Clink.Services.QuietMode.CreatingOverlay()) first.Show();
                first.TakeKeyboard();

                // Place the crosshair at the current cursor position, without sounds.
                if (TryGetCursor(out var mx, out var my)) sel.MoveCursor(mx, my);
                // Reached only if every window was shown, so the watchdog never polls a half-built
                // session.
                _watchdog.Start();
            }
            catch (Exception ex)
            {
                // On failure the task is settled with null and the windows are closed, and the
                // exception is still rethrown, so PickAsync throws instead of returning the task.
                Log.Error("screenshot: overlay", ex);
                Finish(null, close: true);
                throw;
            }
            return _tcs.Task;
        }

        private void OnSelectionCommitted(RectI r)
        {
            // A commit posted after the session has ended is ignored.
            if (_done || _closed) return;
            var monitor = SelectionMath.MonitorIndexOf(r, _selection.Monitors);
            // The edit state picks the phase. Done and SpansMonitors settle at once and leave the
            // windows open for the caller to close. Editing hands off to the focused window, and
            // any other phase cancels.
            switch (_state.SelectionCommitted(r))
            {
                case OverlayPhase.Done:
                    Finish(new RegionPickResult(r, monitor, _selection.Outcome, null), close: false);
                    break;
                case OverlayPhase.SpansMonitors:
                    Finish(new RegionPickResult(r, monitor, _selection.Outcome, null, SpansMonitors: true),
                        close: false);
                    break;
                case OverlayPhase.Editing:
                    try
                    {
                        var focus = _state.MonitorIndex;
                        // Clicks on the other monitors' windows give the keyboard back to the
                        // editing window for as long as editing lasts.
                        for (var i = 0; i < _windows.Count; i++)
                            if (i != focus)
                                _windows[i].InertClick = () =>
                                {
                                    if (_state.IsEditing && !_closed) _windows[focus].TakeKeyboard();
                                };
                        // Callbacks: finished document, cancel, input that resets the idle clock,
                        // and failure.
                        _windows[focus].BeginEditing(_state, _editSetup!, OnEditDone, Cancel,
                            () => _state.NoteInput(), FailEditing);
                    }
                    catch (Exception ex)
                    {
                        FailEditing(ex);
                    }
                    break;
                default:
                    Finish(null, close: true);
                    break;
            }
        }

        private void OnEditDone(DocumentState doc)
        {
            if (_done) return;
            _state.SetCrop(doc.Crop);
            // If Confirm refuses, editing continues and the task stays pending.
            if (!_state.Confirm()) return;
            // The result is the crop, together with the edited document.
            Finish(new RegionPickResult(_state.CropVirtual, _state.MonitorIndex, _selection.Outcome, doc), close: false);
        }

        private void FailEditing(Exception ex)
        {
            Log.Error("screenshot: overlay editing", ex);
            _state.Cancel();
            // A failure settles the task with the exception only if nothing settled it first; the
            // windows close either way.
            if (!_done)
            {
                _done = true;
                StopWatching();
                _tcs.TrySetException(ex);
            }
            CloseWindows();
        }

        public void Cancel()
        {
            // Before a commit, cancelling goes through the selection so that its Cancelled event
            // drives Finish; after a commit it closes directly.
            if (!_selection.Finished)
            {
                _selection.Cancel();
                return;
            }
            ForceClose();
        }

        /// <summary>
        /// Closes the overlay unless the edit state defers the close.
        /// </summary>
        private void ForceClose()
        {
            if (_state.TryDeferClose()) return;
            Finish(null, close: true);
        }

        private void Finish(RegionPickResult? result, bool close)
        {
            if (!_done)
            {
                _done = true;
                // Only a null result cancels the edit state; a real result leaves it as it is.
                if (result is null) _state.Cancel();
                StopWatching();
                _tcs.TrySetResult(result);
            }
            if (close) CloseWindows();
        }

        private void StopWatching()
        {
            if (_displayChanged is not null)
            {
                SystemEvents.DisplaySettingsChanged -= _displayChanged;
                _displayChanged = null;
            }
            _watchdog?.Stop();
            // Once disposed, a later cancellation of the token no longer posts Cancel.
            _ctRegistration.Dispose();
        }

        public void CloseWindows()
        {
            if (_closed) return;
            // A deferred close leaves _closed false, so a later call can still close.
            if (_state.TryDeferClose()) return;
            _closed = true;
            foreach (var w in _windows.ToList())
            {
                // One window failing to close does not stop the others from closing.
                try { w.Close(); }
                catch (Exception ex) { Log.Warn("screenshot: overlay close: " + ex.Message); }
            }
            // A path that closes without going through Finish.
            if (!_done)
            {
                _done = true;
                StopWatching();
                _tcs.TrySetResult(null);
            }
            // Memory is compacted at Background priority only when a monitor was chosen and the
            // phase did not reach Done.
            if (_state.MonitorIndex >= 0 && _state.Phase != OverlayPhase.Done)
                _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)ScreenshotService.CompactMemory);
        }

        // ---------- display changes / idle ----------

        private void OnDisplayChanged()
        {
            // After a plain commit without editing, display changes are ignored.
            if (_done || (_selection.Finished && !_state.IsEditing)) return;
            List<RectI> now;
            try { now = Monitors.Enumerate().Select(m => new RectI(m.Left, m.Top, m.Width, m.Height)).ToList(); }
            catch (Exception ex)
            {
                Log.Warn("screenshot: monitors after a display change: " + ex.Message);
                now = []; // different from the old one: cancel
            }
            // A settings change that leaves the monitor rectangles as they were keeps the overlay
            // open.
            if (SelectionMath.SameLayout(_selection.Monitors, now))
            {
                Log.Info("screenshot: display settings changed, the monitors did not: the overlay stays");
                return;
            }
            Log.Info("screenshot: the monitor layout changed: cancelled");
            Cancel();
        }

        private void CheckIdle()
        {
            // The timer stops itself once the task is settled.
            if (_done) { _watchdog?.Stop(); return; }
            var limit = _state.IdleLimit;
            if (!_state.IsIdle(limit)) return;
            var editing = _state.IsEditing;
            // The ":0" format rounds the limit to whole minutes in the log.
            Log.Info($"screenshot: no input for {limit.TotalMinutes:0} minutes: cancelled");
            // The notice is shown only when the idle cancel happens during editing; a failing
            // notice is logged and does not stop the cancel.
            if (editing)
                try
                {
                    _notice?.Invoke(L.T("Screenshot cancelled"), IdleCancelledText(limit));
                }
                catch (Exception e)
                {
                    Log.Warn("screenshot: idle notice: " + e.Message);
                }
            Cancel();
        }
    }

    private static bool TryGetCursor(out int x, out int y)
    {
        // When the position can't be read, both coordinates are 0 and callers skip their
        // cursor-based step.
        if (PInvoke.GetCursorPos(out var p)) { x = p.X; y = p.Y; return true; }
        x = y = 0;
        return false;
    }
}
