using System.Windows;
using System.Windows.Threading;
using Clink.Native;
using Clink.Screenshots;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>
/// The "a clip was saved" toasts: small windows at a screen corner that say a clip was saved (and
/// roughly how long / how big) and, after a moment, fade out. Several at once stack from the
/// configured corner inward.
/// </summary>
internal sealed class Toasts : IScreenshotToasts
{
    private const int Margin = 16;  // gap from the work-area edge (logical at 100%)
    private const int Gap = 8;      // gap between stacked toasts

    private readonly Settings _settings;
    private readonly Func<MonitorInfo> _monitor;
    private readonly Dispatcher _ui;
    private ClipEntry? _lastClip;     // what we last toasted for a clip save…
    private DateTime _lastClipAt;     // …and when, so a key-repeat / double report doesn't pop two
    private readonly List<ToastWindow> _open = new();   // toasts currently on screen, oldest first

    /// <summary>How many times <see cref="Layout"/> has been queued — lets the tests pin down
    /// that closing a toast relays the stack out (a stale or hidden toast left in it would strand
    /// a live one at the anchor corner).</summary>
    internal int RelayoutRequests { get; private set; }

    /// <summary>Test hook: a fake that gets every toast instead of a window opening.</summary>
    internal static Action<ToastWindow>? ShowOverride { get; set; }

    public Toasts(Settings settings, Func<MonitorInfo> monitor)
    {
        _settings = settings;
        _monitor = monitor;
        // This captures the dispatcher of the constructing thread, so the object must be created
        // on the UI thread that owns the toast windows.
        _ui = Dispatcher.CurrentDispatcher;
    }

    public void ShowClipSaved(ClipEntry entry) => Post(() =>
    {
        if (!_settings.ToastClip.Enabled) return;
        // A back-to-back "clip saved" (a double report from the watcher, a key-repeat) shouldn't stack a pair.
        if (ReferenceEquals(entry, _lastClip) && DateTime.UtcNow - _lastClipAt < TimeSpan.FromSeconds(3)) return;
        // This records the clip and the time for the 3-second duplicate check above. The check
        // compares by reference, so a new entry object for the same file still shows.
        _lastClip = entry; _lastClipAt = DateTime.UtcNow;

        Add(new ToastWindow(this, "clip", entry, null,
                            L.T("Clip saved"), ClipSubtitle(entry),
                            Duration(_settings.ToastClip), dismissOnClick: false));
    });

    /// <summary>The clip is shared and the link is on the clipboard.</summary>
    public void ShowShared(ClipEntry entry, string link) => Post(() =>
    {
        if (!_settings.ToastShared.Enabled) return;
        Add(new ToastWindow(this, "shared", entry, link,
                            L.T("Shared · link copied"), link,
                            Duration(_settings.ToastShared), dismissOnClick: false));
    });

    /// <summary>Says the recording buffer started, and for which game.</summary>
    public void ShowRecordingStarted(string game) => Post(() =>
    {
        if (!_settings.ToastRecording.Enabled) return;
        Add(new ToastWindow(this, "recording", null, null,
                            L.T("Recording started"), game,
                            Duration(_settings.ToastRecording), dismissOnClick: false));
    });

    public void ShowRecordStarted(string text) => Post(() =>
    {
        if (!_settings.ToastRecording.Enabled) return;
        Add(new ToastWindow(this, "record", null, null,
                            L.T("Recording started"), text,
                            Duration(_settings.ToastRecording), dismissOnClick: false));
    });

    public void ShowRecordSaved(string text) => Post(() =>
    {
        if (!_settings.ToastRecording.Enabled) return;
        Add(new ToastWindow(this, "recorded", null, null,
                            L.T("Recording saved"), text,
                            Duration(_settings.ToastRecording), dismissOnClick: false));
    });

    /// <summary>
    /// A notice worth surfacing regardless of the toast settings: unlike the recording toasts above,
    /// this isn't gated by the "Recording" toast setting.
    /// <paramref name="paused"/> picks the "paused" variant instead of the plain "info" one.
    /// </summary>
    public void ShowNotice(string title, string text, bool paused = false) => Post(() =>
    {
        // Unlike the others, this has no Enabled check. It only borrows the recording toast's
        // duration.
        Add(new ToastWindow(this, paused ? "paused" : "info", null, null,
                            title, text,
                            Duration(_settings.ToastRecording), dismissOnClick: false));
    });

    /// <summary>"Uploading to Sydalor…" while a clip's being uploaded.</summary>
    public void ShowUploading(ClipEntry entry, string? title = null) => Post(() =>
    {
        if (!_settings.ToastShared.Enabled) return;
        Add(new ToastWindow(this, "info", entry, null,
                            title ?? L.T("Uploading to Sydalor…"), ClipSubtitle(entry),
                            Duration(_settings.ToastShared), dismissOnClick: false));
    });

    /// <summary>"Screenshot saved" once a shot's on disk — with the upload offer when the state allows it.</summary>
    public void ShowScreenshot(ScreenshotEntry entry, ScreenshotToastState state) => Post(() =>
    {
        if (!_settings.ToastScreenshot.Enabled) return;
        Add(new ToastWindow(this, "screenshot", null, null, L.T("Screenshot saved"),
                            ScreenshotService.Subtitle(entry, state), Duration(_settings.ToastScreenshot),
                            dismissOnClick: false, shot: entry, offerUpload: state.CanUpload));
    });

    /// <summary>The toast for a screenshot being uploaded: its cancel handler cancels the upload,
    /// and it shows success or the failure once it's done.</summary>
    public IScreenshotUploadToast ShowScreenshotUploading(ScreenshotEntry entry)
    {
        var toast = new UploadToast(this, entry);
        // The handle is returned right away. Attach is posted before any Report or result call
        // from the worker, so those run after it. If toasts are disabled, _window stays null and
        // those calls do nothing.
        Post(toast.Attach);
        return toast;
    }

    /// <summary>An actionable problem: "can't record this", "the browser isn't installed".</summary>
    public void ShowProblem(string title, string text) => Post(() =>
    {
        // A problem toast stays up at least 8 s. A 5 s shared setting gives 8 s, and a 12 s
        // setting stays 12 s.
        var duration = TimeSpan.FromSeconds(Math.Max(8, Duration(_settings.ToastShared).TotalSeconds));
        Add(new ToastWindow(this, "problem", null, null, title, text, duration, dismissOnClick: false));
    });

    /// <summary>
    /// A heads-up about the recording border, with two ways out: one silences it for good, the
    /// other opens the setting.
    /// </summary>
    public void ShowBorderNotice(string title, string text, Action dontShowAgain, Action openSetting)
        => Post(() =>
        {
            // The border notice stays up at least 10 s, so there is time to pick one of its two
            // actions.
            var duration = TimeSpan.FromSeconds(Math.Max(10, Duration(_settings.ToastRecording).TotalSeconds));
            Add(new ToastWindow(this, "border", null, null, title, text, duration,
                                dismissOnClick: false)
            {
                DontShowAction = dontShowAgain,
                OpenSettingAction = openSetting,
            });
        });

    /// <summary>Called when a toast closes: the ones left slide together over to fill the anchor corner.</summary>
    internal void Relayout() { RelayoutRequests++; Post(Layout); }

    public void Preview(string kind) => Post(() =>
    {
        // The fake clip is 90 s and 190,000,000 bytes, so the subtitle shows realistic length and
        // size.
        var game = QuietMode.SampleToastGame(AppController.DemoGame);
        var fake = new ClipEntry { Path = game + " 2026-10-20 21-04-11.mp4", Game = game,
                                   Duration = 90, Size = 190_000_000, Created = DateTime.Now };
        // A null or unknown kind previews the clip toast. Previews close on click, unlike the real
        // toasts.
        switch ((kind ?? "clip").Trim().ToLowerInvariant())
        {
            case "shared":
                Add(new ToastWindow(this, "shared", fake, "https://share.example/v/example",
                                    L.T("Shared · link copied"), "https://share.example/v/example",
                                    Duration(_settings.ToastShared), dismissOnClick: true)); break;
            case "recording":
                Add(new ToastWindow(this, "recording", null, null,
                                    L.T("Recording started"), game,
                                    Duration(_settings.ToastRecording), dismissOnClick: true)); break;
            case "screenshot":
                var shot = new ScreenshotEntry { Path = "Screenshot 2026-10-20 21-04-11.png", Width = 2560, Height = 1440,
                                                 Size = 1_200_000, Created = DateTime.Now };
                Add(new ToastWindow(this, "screenshot", null, null, L.T("Screenshot saved"),
                                    ScreenshotService.Subtitle(shot, new ScreenshotToastState(AccountSignedIn: true)),
                                    Duration(_settings.ToastScreenshot), dismissOnClick: true,
                                    shot: shot, offerUpload: true)); break;
            default:
                Add(new ToastWindow(this, "clip", fake, null,
                                    L.T("Clip saved"), ClipSubtitle(fake),
                                    Duration(_settings.ToastClip), dismissOnClick: true)); break;
        }
    });

    public void CloseAll() => Post(() =>
    {
        // Dismiss the list's own copy: the Closed handler removes the toast from _open and
        // relays the stack out (Layout) when the removal changes its length.
        foreach (var w in _open.ToList()) w.Dismiss();
        _open.Clear();   // anything already on its way out drops off the list the same way
    });

    /// <summary>Closes every open toast of the given kind.</summary>
    public void CloseKind(string kind) => Post(() =>
    {
        // The matches are copied first, since a toast that closes at once removes itself from
        // _open during the loop.
        foreach (var w in _open.Where(x => x.Kind == kind).ToList()) w.Dismiss();
    });

    private void Post(Action a)
    {
        // On the UI thread this runs inline, so the toast is up before the call returns. From
        // other threads it is queued and runs in posting order.
        if (_ui.CheckAccess()) a();
        else _ui.BeginInvoke(a);
    }

    /// <summary>
    /// Every duration is kept within 1 to 30 seconds. A setting of 0 gives 1 s, and 45 gives 30 s.
    /// </summary>
    private static TimeSpan Duration(ToastSetting s) => TimeSpan.FromSeconds(Math.Clamp(s.Seconds, 1, 30));

    internal static string ClipSubtitle(ClipEntry e)
    {
        var parts = new List<(string Key, object? Value)> { ("length", Capabilities.FormatClipLength(e.Duration)), ("size", Capabilities.FormatBytes(e.Size)) };
        // The game name is isolated so a right-to-left name doesn't reorder the length and size
        // around it. With no game, the shorter pattern is used.
        return string.IsNullOrEmpty(e.Game) ? L.T("{length} · {size}", parts.ToArray()) : L.T("{game} · {length} · {size}", parts.Append(("game", L.Isolate(e.Game))).ToArray());
    }

    private void Add(ToastWindow t)
    {
        if (TestGuard.Active)
        {
            // With a hook set, the toast goes to the hook and is never added to _open or laid out.
            if (ShowOverride is { } mock) { mock(t); return; }   // a test's hook wins even here
            TestGuard.CheckLaunch($"a toast: {t.Kind} {t.TitleText.Text}");
        }
        // Layout runs only when the toast was still in the list. A toast already dropped by
        // CloseAll's Clear closes without moving the others.
        _open.Add(t); t.Closed += (_, _) => { if (_open.Remove(t)) Layout(); };
        // The toast is kept invisible until Layout has placed it, so it never shows at the default
        // spot. UpdateLayout gives it its real size before Layout measures it.
        t.Opacity = 0; t.Show();                 // off-screen size/position are whatever — Layout places and fades it in
        t.UpdateLayout(); Layout(); t.FadeIn(); t.StartTimer();
    }

    /// <summary>Dismiss a toast, ignoring any failure.</summary>
    internal void Dismiss(ToastWindow t) { try { t.Dismiss(); } catch { } }

    /// <summary>
    /// Stack the toasts from the anchor corner inward, each at its own size, with the margin and gap
    /// scaled to the monitor. The positions are re-queried after every move, so it settles in one or
    /// two passes.
    /// </summary>
    private void Layout()
    {
        // An empty list must return here, because the pass below reads toasts[0] for the scale.
        if (_open.Count == 0) return;
        var area = ScreenPlacement.WorkAreaOf(_monitor());
        var pos = (_settings.ToastPosition ?? "bottom-right").Trim().ToLowerInvariant();
        // A position that neither starts with top/bottom nor ends with left/right is centred on
        // that axis. An unset position means bottom-right.
        bool top = pos.StartsWith("top"), bottom = pos.StartsWith("bottom");
        bool left = pos.EndsWith("left"), right = pos.EndsWith("right");
        // Reversed so the newest toast sits at the anchor corner and older ones are pushed inward.
        // _open itself stays oldest first.
        var toasts = _open.Reverse<ToastWindow>().ToList();
        // Re-measure up to twice. A move can land a toast on a different scale, which changes its
        // size and the scaled margin. The second pass settles that, and it is skipped when nothing
        // moved.
        for (int pass = 0; pass < 2; pass++)
        {
            var sizes = toasts.Select(t => ScreenPlacement.SizeOf(t)).ToList();
            // Margins and Gaps are logical at 100% (16 / 8 DIP), scaled to this monitor.
            var scale = ScreenPlacement.ScaleOf(toasts[0]);
            int margin = (int)Math.Round(Margin * scale), gap = (int)Math.Round(Gap * scale);
            int total = sizes.Sum(s => s.H) + gap * (sizes.Count - 1);
            // From the bottom, y is the lower edge and each toast is placed above it. From the
            // top, y is the upper edge. Otherwise the whole stack, gaps included, is centred
            // vertically.
            int y = top ? area.top + margin : bottom ? area.bottom - margin : (area.top + area.bottom - total) / 2;
            bool moved = false;
            for (int i = 0; i < toasts.Count; i++)
            {
                var (w, h) = sizes[i];
                int x = left ? area.left + margin : right ? area.right - margin - w : (area.left + area.right - w) / 2;
                int ny = bottom ? y - h : y;
                // Move reports whether the position changed, which decides whether another pass is
                // needed.
                moved |= ScreenPlacement.Move(toasts[i], x, ny);
                // The next toast starts one gap beyond this one, upward when anchored at the
                // bottom and downward otherwise.
                y = bottom ? ny - gap : (ny + h + gap);
            }
            if (!moved) break;
        }
    }
    /// <summary>
    /// The screenshot-upload feedback, driven from <see cref="ScreenshotService"/>'s worker: the
    /// toast shows the upload, its progress, then the link or the failure. <see cref="OnCancel"/>
    /// is called when the toast's cancel handler runs.
    /// </summary>
    private sealed class UploadToast : IScreenshotUploadToast
    {
        private readonly Toasts _owner;
        private readonly ScreenshotEntry _entry;
        private ToastWindow? _window;
        public Action? OnCancel { get; set; }
        public UploadToast(Toasts owner, ScreenshotEntry entry) { _owner = owner; _entry = entry; }

        /// <summary>
        /// Takes over the screenshot toast that's already up (matched by file path) rather than
        /// opening a second one, so the upload runs on the same toast. (If that toast's gone, the
        /// upload gets its own.)
        /// </summary>
        public void Attach()
        {
            if (!_owner._settings.ToastScreenshot.Enabled) return;
            // This picks the newest toast on screen for the same file, compared without case. A
            // toast already being dismissed is skipped, because it will vanish under the upload.
            _window = _owner._open.LastOrDefault(w => !w.IsDismissed && w.Shot != null
                && string.Equals(w.Shot.Path, _entry.Path, StringComparison.OrdinalIgnoreCase));
            if (_window == null)
            {
                // Here the state is default because the upload has already begun, so no upload
                // offer is shown.
                _window = new ToastWindow(_owner, "screenshot", null, null, L.T("Screenshot saved"),
                                          ScreenshotService.Subtitle(_entry, default), Duration(_owner._settings.ToastScreenshot),
                                          dismissOnClick: false, shot: _entry);
                _owner.Add(_window);
            }
            // OnCancel is read when the cancel runs, not now, so it can be assigned after Attach.
            _window.CancelHandler = () => OnCancel?.Invoke();
            _window.BeginUpload();
        }
        public void Report(double fraction) => _owner.Post(() => _window?.SetUploadProgress(fraction));
        public void Succeeded(string link, bool linkCopied) => _owner.Post(() => _window?.UploadSucceeded(link, linkCopied));
        public void Failed() => _owner.Post(() => _window?.UploadFailed());
        public void Declined() => _owner.Post(() => _window?.UploadDeclined());
    }
}
