/*
 * Drives ScreenshotService through its capture, edit and history paths using small recording
 * classes in place of the screen, the overlay, the toasts and the editor. Make builds one service
 * over a temporary folder and a single 64 by 48 monitor. Pump runs dispatcher frames so the
 * service's async steps advance on the test thread until a condition holds. Each test then answers
 * the picker or editor at the point it reaches and checks the files written, the history entries,
 * the toast strings, the busy flag and how often the overlay was closed. Because every screen
 * pixel encodes its own coordinates, reading back a saved PNG shows which screen pixels and which
 * annotation strokes reached the file.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Clink.Native;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;
using Clink.Services;
using static System.Windows.Media.Colors;

namespace Clink.Tests;

/// <summary>
/// The service end to end, against a service that shows nothing: a source that
/// draws a small picture so the result can be checked pixel by pixel, the picker
/// that comes back when the test says so, and a toast that only records what was
/// said instead of putting a window up
/// </summary>
internal static class ScreenshotCaptureTests
{
    /// <summary>
    /// Turns each toast call into a short prefixed string in Shown, so a test can compare the whole
    /// toast sequence with a plain string array; the message text and the paused flag are dropped.
    /// </summary>
    private sealed class FakeToasts : IScreenshotToasts
    {
        /// <summary>
        /// Filled in call order; tests read its Count, its last element through [^1], or the whole
        /// array.
        /// </summary>
        public readonly List<string> Shown = [];

        public void ShowNotice(string title, string text, bool paused = false)
        {
            Shown.Add("notice: " + title);
        }

        public void ShowProblem(string title, string text)
        {
            Shown.Add("problem: " + title);
        }

        /// <summary>
        /// Keeps only the file name, so tests compare it with Path.GetFileName of the PNG they find
        /// in the folder.
        /// </summary>
        public void ShowScreenshot(ScreenshotEntry entry, ScreenshotToastState state)
        {
            Shown.Add("screenshot: " + Path.GetFileName(entry.Path));
        }

        /// <summary>
        /// The returned handle writes its outcome into the same Shown list; progress reports are
        /// ignored.
        /// </summary>
        public IScreenshotUploadToast ShowScreenshotUploading(ScreenshotEntry entry)
        {
            Shown.Add("uploading: " + Path.GetFileName(entry.Path));
            return new Handle(this);
        }

        /// <summary>
        /// The primary-constructor parameter is the owning FakeToasts, which is how upload outcomes
        /// land next to the other toasts.
        /// </summary>
        private sealed class Handle(FakeToasts t) : IScreenshotUploadToast
        {
            public Action? OnCancel { get; set; }

            public void Report(double fraction) { }

            public void Succeeded(string link, bool linkCopied)
            {
                // A copied link gets a " (copied)" suffix, so the two states give different
                // strings.
                t.Shown.Add("shared: " + link + (linkCopied ? " (copied)" : ""));
            }

            public void Failed() => t.Shown.Add("upload failed");

            public void Declined() => t.Shown.Add("upload declined");
        }
    }

    /// <summary>
    /// Paints a deterministic picture the size of the monitor it is asked for, counts every
    /// request, and can be told to throw or to paint solid black.
    /// </summary>
    private sealed class FakeSource : IScreenshotSource
    {
        /// <summary>
        /// Written with Interlocked and read with Volatile.Read, so the count stays consistent
        /// whichever thread calls Capture.
        /// </summary>
        private int _captures;
        public int Captures => Volatile.Read(ref _captures);
        /// <summary>
        /// When set, Capture throws this same instance instead of returning a picture.
        /// </summary>
        public Exception? Throw;
        /// <summary>
        /// Paints every pixel opaque black; the black-picture toast test uses it.
        /// </summary>
        public bool Black;

        public string Name => "fake";

        /// <summary>
        /// It is the only source Make passes to the service, and it accepts any monitor.
        /// </summary>
        public bool Handles(MonitorInfo monitor) => true;

        public FrozenMonitor Capture(MonitorInfo monitor)
        {
            // Counted before the throw check, so a failing copy still shows up as one capture.
            Interlocked.Increment(ref _captures);
            if (Throw != null)
            {
                throw Throw;
            }
            var img = new BgraImage(monitor.Width, monitor.Height);
            for (var y = 0; y < img.Height; y++)
            {
                for (var x = 0; x < img.Width; x++)
                {
                    if (Black)
                    {
                        img.SetPixel(x, y, 0, 0, 0, 255);
                    }
                    else
                    {
                        // Pixel (x, y) gets the channels x*4, y*4, 128 and 255. On the 64 by 48
                        // monitor the largest values are 63*4 = 252 and 47*4 = 188, so the byte
                        // casts never wrap and each position has its own first two channels. A
                        // saved pixel therefore maps back to its screen position: screen (5, 6)
                        // reads (20, 24, 128, 255).
                        img.SetPixel(x, y, (byte)(x * 4), (byte)(y * 4), 128, 255);
                    }
                }
            }
            // Wraps the picture together with the monitor it came from and this source's name.
            return new FrozenMonitor(monitor, img, Name);
        }
    }

    /// <summary>
    /// Answers PickAsync with a pending task that the test completes, records the token and edit
    /// setup it was given, and counts picks, cancels and closes.
    /// </summary>
    private sealed class FakePicker : IRegionPicker
    {
        /// <summary>
        /// Closes counts the service's calls to Close; several tests expect exactly one per
        /// overlay, whether the pick succeeded, was cancelled or failed.
        /// </summary>
        public int Picks, Cancels, Closes;
        public Exception? Throw;
        /// <summary>
        /// Holds the task of the latest pick and is never cleared, so the helpers also check
        /// Task.IsCompleted to tell a fresh pick from a finished one.
        /// </summary>
        public TaskCompletionSource<RegionPickResult?>? Pending;
        /// <summary>
        /// Kept so a test can check that a second trigger cancelled the token of the running pick.
        /// </summary>
        public CancellationToken Token;
        /// <summary>
        /// Non-null only when the service asked for editing inside the overlay; the mode tests read
        /// it to tell "before" from the other modes.
        /// </summary>
        public OverlayEditSetup? LastSetup;

        public Task<RegionPickResult?> PickAsync(FrozenDesktop desktop, bool loupe, CancellationToken ct,
            OverlayEditSetup? edit = null)
        {
            // Counted before any throw, so an overlay that fails to open still counts as one pick.
            Picks++;
            Token = ct;
            LastSetup = edit;
            if (Throw != null)
            {
                // Thrown synchronously rather than returned as a faulted task, which models an
                // overlay that cannot be created at all.
                throw Throw;
            }
            // A token already cancelled gets null at once, the same answer a user cancel gives.
            if (ct.IsCancellationRequested)
            {
                return Task.FromResult<RegionPickResult?>(null);
            }
            // RunContinuationsAsynchronously stops the service's continuation from running inside
            // the test's SetResult call. The test gets control back first, and Pump then drives
            // the rest.
            var tcs = new TaskCompletionSource<RegionPickResult?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling the token completes the pick with null; TrySetResult makes this a no-op
            // when the test has already answered.
            ct.Register(() => tcs.TrySetResult(null));
            Pending = tcs;
            return tcs.Task;
        }

        public void Cancel()
        {
            Cancels++;
            // Resolves the pending pick with null, the same result a cancelled token gives; with
            // no pick, or one already finished, nothing changes.
            Pending?.TrySetResult(null);
        }

        public void Close() => Closes++;
    }

    /// <summary>
    /// Groups one service with the objects it was built from and the folder it writes PNGs into.
    /// </summary>
    private sealed class Rig
    {
        public required ScreenshotService Service;
        public required Settings Settings;
        public required FakeToasts Toasts;
        public required FakePicker Picker;
        public required FakeSource Source;
        public required string Folder;

        /// <summary>
        /// Lists only .png files and gives an empty array while the folder does not exist yet, so
        /// "nothing saved" checks work before the first save creates it.
        /// </summary>
        public string[] Pngs =>
            Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.png") : Array.Empty<string>();
    }

    /// <summary>
    /// Records the request and counts opens and activations. While it is open it runs Script, which
    /// plays the user: calling SaveAsync stands for Save or Done, and returning stands for closing
    /// the window.
    /// </summary>
    private sealed class FakeEditor : IScreenshotEditor
    {
        public EditorRequest? Request;
        public int Opens, Activations;
        /// <summary>
        /// Public so a test can mark an editor as already open without going through EditAsync.
        /// </summary>
        public bool Open;
        public Func<EditorRequest, Task>? Script;
        /// <summary>
        /// Refuse and Throw model an editor that declines or fails; Throw is checked first, so it
        /// wins when both are set.
        /// </summary>
        public bool Refuse;
        public Exception? Throw;

        public bool IsOpen => Open;

        public void Activate() => Activations++;

        public async Task<bool> EditAsync(EditorRequest request)
        {
            if (Throw != null)
            {
                throw Throw;
            }
            // A refusal counts as bringing the open editor forward and returns false without
            // recording the request or counting an open.
            if (Refuse)
            {
                Activations++;
                return false;
            }
            Opens++;
            Request = request;
            // IsOpen is true exactly while the script runs; the finally resets it even when the
            // script throws.
            Open = true;
            try
            {
                if (Script != null)
                {
                    await Script(request);
                }
            }
            finally
            {
                Open = false;
            }
            // True means the editor was shown. The end of the script is the window closing,
            // whether or not anything was saved.
            return true;
        }
    }

    /// <summary>
    /// Builds one service over fresh settings whose folders point into dir, with a single monitor
    /// and an optional editor; without an editor the service gets null.
    /// </summary>
    private static Rig Make(TempDir dir, IScreenshotEditor? editor = null,
        string? game = null, bool recorded = false)
    {
        // DirOverride is set through the type, so it applies to every later use of Settings until
        // the next Make replaces it.
        Settings.DirOverride = dir.Path;
        // An empty JSON object gives the default settings, which the next lines adjust.
        var settings = Settings.FromJson("{}");
        settings.ClipsFolder = dir.File("clips");
        // Copying to the clipboard, uploading and the click sound are off, so a capture's effects
        // are limited to the PNG, the history and the recorded toasts.
        settings.ScreenshotCopyImage = false;
        settings.ScreenshotUpload = false;
        settings.ClickSound = false;
        var toasts = new FakeToasts();
        var picker = new FakePicker();
        var source = new FakeSource();
        // A 64 by 48 monitor at the origin, the same size MonitorPicture paints, so the crops of
        // Area and EditedPick fit on it.
        var monitor = new MonitorInfo(IntPtr.Zero, @"\\.\DISPLAY1", "", 0, 0, 64, 48, true, false, 80, 0, "");
        // The game callback returns the game argument, and the recorded-monitor callback returns
        // this monitor only when recorded is set. The file-naming test sets both.
        var service = new ScreenshotService(settings, toasts, picker, () => game,
            () => recorded ? monitor : null, new IScreenshotSource[] { source },
            () => new[] { monitor }, editor);
        // Folder comes from the service's own FolderFor, so Pngs looks exactly where the service
        // writes.
        return new Rig
        {
            Service = service, Settings = settings, Toasts = toasts, Picker = picker, Source = source,
            Folder = ScreenshotService.FolderFor(settings),
        };
    }

    /// <summary>Runs dispatcher frames until <paramref name="done"/>, with a deadline:
    /// a test can be left behind by an async void, where a plain wait would hang</summary>
    private static void Pump(Func<bool> done, string what, int timeoutMs = 10000)
    {
        // One deadline across all passes, not one per frame.
        var timer = Stopwatch.StartNew();
        while (!done())
        {
            if (timer.ElapsedMilliseconds > timeoutMs)
            {
                Check.Fail("timed out waiting for " + what);
            }
            // Each pass pushes a nested frame that a 10 ms Background timer ends. Work queued on
            // this dispatcher, including async continuations posted back to the thread, runs
            // before done is checked again.
            var frame = new DispatcherFrame();
            var t = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background,
                (_, _) => frame.Continue = false, Dispatcher.CurrentDispatcher);
            t.Start();
            Dispatcher.PushFrame(frame);
            // Stopped so this pass's timer cannot end a later frame.
            t.Stop();
        }
    }

    /// <summary>
    /// A 10 by 8 region at screen (5, 6), with no document and the last flag false. It is the plain
    /// answer to the overlay in the simple capture tests.
    /// </summary>
    private static readonly RegionPickResult Area =
        new(new RectI(5, 6, 10, 8), 0, PickOutcome.Drag, null, false);

    [UnitTest] public static void A_cancelled_capture_leaves_the_service_ready_and_saves_nothing()
    {
        using var dir = new TempDir();
        var rig = Make(dir);

        // Pump waits for either the overlay or an early end, so a capture that fails before the
        // overlay shows up as a failed check rather than a timeout.
        var task = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => rig.Picker.Picks == 1 || task.IsCompleted, "the overlay");
        // Busy is expected from the screen copy until the overlay is answered; by now the source
        // has been read exactly once.
        Check.True(rig.Service.IsBusy, "busy while the overlay is up");
        Check.Equal(1, rig.Source.Captures);
        // A null result is how the overlay reports a cancel.
        rig.Picker.Pending!.SetResult(null);
        Pump(() => task.IsCompleted, "the end of the capture");

        Check.True(task.IsCompletedSuccessfully);
        Check.False(rig.Service.IsBusy, "ready for the next one");
        // A cancelled pick still ends with exactly one Close call from the service.
        Check.Equal(1, rig.Picker.Closes, "the overlay is closed by the service");
        Check.Equal(0, rig.Pngs.Length);
        Check.Equal(0, rig.Toasts.Shown.Count);
    }

    [UnitTest] public static void A_second_trigger_while_the_overlay_is_up_cancels_it_and_never_captures()
    {
        using var dir = new TempDir();
        var rig = Make(dir);

        var first = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => rig.Picker.Picks == 1 || first.IsCompleted, "the overlay");

        // The second call must complete synchronously. It only cancels the running capture and
        // never copies the screen or opens a picker of its own.
        var second = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Cli);
        Check.True(second.IsCompletedSuccessfully, "the second trigger returns at once");
        Check.Equal(1, rig.Picker.Cancels, "it cancels the overlay");
        // Both routes are checked: the picker's Cancel and the token passed to PickAsync.
        Check.True(rig.Picker.Token.IsCancellationRequested, "and the pick's token");
        Pump(() => first.IsCompleted, "the cancelled capture");
        Check.True(first.IsCompletedSuccessfully);
        Check.False(rig.Service.IsBusy);
        Check.Equal(1, rig.Source.Captures, "no second copy of the screen");
        Check.Equal(1, rig.Picker.Picks, "no second overlay");
        Check.Equal(0, rig.Pngs.Length, "nothing saved");

        // and the service can go on afterwards
        var third = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        // Picks reaching 2 means a new pick has started, and Pending already holds its task, so
        // SetResult answers the new overlay and not the cancelled one.
        Pump(() => rig.Picker.Picks == 2 || third.IsCompleted, "the next overlay");
        rig.Picker.Pending!.SetResult(
            new RegionPickResult(new RectI(5, 6, 10, 8), 0, PickOutcome.Drag, null, false));
        Pump(() => third.IsCompleted, "the save");
        Check.True(third.IsCompletedSuccessfully);
        Check.Equal(2, rig.Picker.Closes, "closed after the commit too");
        Check.Equal(1, rig.Pngs.Length);
        // The saved PNG is the 10 by 8 crop, not the 64 by 48 monitor.
        Check.Equal((10, 8), PngFile.ReadSize(rig.Pngs[0])!.Value);
        // The screenshot toast is the only toast in the whole sequence; the cancelled capture
        // showed none.
        Check.Equal(new[] { "screenshot: " + Path.GetFileName(rig.Pngs[0]) }, rig.Toasts.Shown.ToArray());
    }

    [UnitTest] public static void A_trigger_during_the_tray_delay_cancels_before_the_screen_is_copied()
    {
        using var dir = new TempDir();
        var rig = Make(dir);

        var timer = Stopwatch.StartNew();
        // A Tray trigger is expected not to finish at once and not to read the screen yet: it
        // waits before copying.
        var tray = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Tray);
        Check.False(tray.IsCompleted);
        Check.Equal(0, rig.Source.Captures, "the tray menu fades out first");

        // A trigger during that wait ends it before any copy, so neither the source nor the picker
        // is touched.
        var second = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Check.True(second.IsCompletedSuccessfully, "the second trigger returns at once");
        Pump(() => tray.IsCompleted, "the cancelled tray capture");
        Check.Equal(0, rig.Source.Captures, "cancelled before the copy");
        Check.Equal(0, rig.Picker.Picks);
        Check.False(rig.Service.IsBusy);

        var next = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Tray);
        timer.Restart();
        Pump(() => rig.Picker.Picks == 1 || next.IsCompleted, "the tray capture");
        // The second tray capture must wait at least TrayDelay, less 30 ms, before the overlay
        // appears; the 30 ms lets a slightly early timer pass.
        Check.True(timer.ElapsedMilliseconds >=
            ScreenshotService.TrayDelay.TotalMilliseconds - 30,
            $"waited {timer.ElapsedMilliseconds} ms for the menu");
        Check.Equal(1, rig.Source.Captures);
        // Answering the pick with null ends the capture without a file.
        rig.Picker.Cancel();
        Pump(() => next.IsCompleted, "the end");
        Check.False(rig.Service.IsBusy);
    }

    [UnitTest] public static void A_failing_overlay_or_screen_copy_never_leaves_the_service_busy()
    {
        using var dir = new TempDir();

        // the overlay cannot be created
        var rig = Make(dir);
        // The picker throws before it returns a task, so the failure happens inside the capture
        // call itself.
        rig.Picker.Throw = new InvalidOperationException("the overlay could not be created");
        var task = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => task.IsCompleted, "the failed overlay");
        // An exception that is not a capture error is expected to fault the task, with the busy
        // flag cleared and Close still called once.
        Check.True(task.IsFaulted, "the error goes up to CaptureRegion, which reports it");
        Check.False(rig.Service.IsBusy);
        Check.Equal(1, rig.Picker.Closes, "and whatever was opened is closed");

        // the screen cannot be copied: no overlay, a problem toast, and the service
        // carries on
        var rig2 = Make(dir);
        // A ScreenshotCaptureException from the copy is handled inside the service: the task
        // succeeds, one problem toast is shown and no overlay opens.
        rig2.Source.Throw = new ScreenshotCaptureException("The screen could not be read");
        var task2 = rig2.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => task2.IsCompleted, "the failed copy");
        Check.True(task2.IsCompletedSuccessfully);
        Check.Equal(new[] { "problem: Screenshot not taken" }, rig2.Toasts.Shown.ToArray());
        Check.Equal(0, rig2.Picker.Picks, "no overlay over nothing");
        Check.Equal(0, rig2.Picker.Closes);
        Check.False(rig2.Service.IsBusy);

        // a plain exception deeper down than the usual capture errors: the trigger
        // faulted, the service still goes back to ready
        var rig3 = Make(dir);
        // Any other exception from the copy faults the task, and the next capture on the same rig
        // must still reach the overlay.
        rig3.Source.Throw = new InvalidOperationException("a bug");
        var task3 = rig3.Service.CaptureRegionAsync(ScreenshotTrigger.Cli);
        Pump(() => task3.IsCompleted, "the crashed copy");
        Check.True(task3.IsFaulted);
        Check.False(rig3.Service.IsBusy);
        // Cleared so the follow-up capture copies the screen normally.
        rig3.Source.Throw = null;
        var task4 = rig3.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => rig3.Picker.Picks == 1 || task4.IsCompleted, "the next overlay");
        Check.Equal(1, rig3.Picker.Picks);
        rig3.Picker.Cancel();
        Pump(() => task4.IsCompleted, "the end");
    }

    [UnitTest] public static void With_the_screenshot_tools_off_a_trigger_copies_nothing()
    {
        using var dir = new TempDir();
        var rig = Make(dir);
        // Switched off after Make, so the service must read the setting when a trigger arrives.
        rig.Settings.ScreenshotsEnabled = false;

        foreach (var trigger in new[]
        {
            ScreenshotTrigger.Hotkey, ScreenshotTrigger.Tray, ScreenshotTrigger.Cli,
        })
        {
            // Each trigger, Tray included, completes synchronously: no delay, no copy, only a
            // notice.
            Check.True(rig.Service.CaptureRegionAsync(trigger).IsCompletedSuccessfully, trigger + ": at once");
        }
        Check.Equal(0, rig.Source.Captures);
        Check.Equal(0, rig.Picker.Picks);
        // Filtered on the notice text, expecting one per trigger, three in all.
        Check.Equal(3, rig.Toasts.Shown.Count(s => s == "notice: Screenshots are off"));
        Check.False(rig.Service.IsBusy);
    }

    /// <summary>Starts one capture and answers the overlay with <see cref="Area"/></summary>
    private static void Capture(Rig rig)
    {
        var task = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        // Waits for a pick that is still open rather than any Pending, since the picker keeps the
        // task of an earlier pick; an early end of the capture also stops the wait.
        Pump(() => (rig.Picker.Pending != null && !rig.Picker.Pending.Task.IsCompleted)
            || task.IsCompleted, "the overlay");
        // TrySetResult rather than SetResult, so a pick the service has already ended does not
        // throw here.
        rig.Picker.Pending?.TrySetResult(Area);
        Pump(() => task.IsCompleted, "the end of the capture");
        Check.True(task.IsCompletedSuccessfully);
    }

    private static string Name(ScreenshotEntry? e) => e == null ? "" : Path.GetFileName(e.Path);

    [UnitTest] public static void Mode_after_opens_the_editor_on_the_crop_and_saves_nothing_until_Done()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);
        // In mode "after" the crop goes to the editor before anything is written.
        rig.Settings.ScreenshotMode = "after";

        // the editor asks about the file while it is open: the capture must not be
        // on disk yet, not even half written
        int pngsWhileOpen = -1, toastsWhileOpen = -1;
        // The script runs while the editor is open, so it samples the folder and the toasts at the
        // moment the user would be editing.
        editor.Script = _ =>
        {
            pngsWhileOpen = rig.Pngs.Length;
            toastsWhileOpen = rig.Toasts.Shown.Count;
            return Task.CompletedTask;    // closed with Discard
        };

        Capture(rig);

        Check.Equal(1, editor.Opens);
        Check.Equal(0, pngsWhileOpen, "nothing is written before Done");
        Check.Equal(0, toastsWhileOpen);
        var req = editor.Request!;
        Check.True(req.IsNewCapture, "a capture that is not saved yet");
        // The document's base is the 10 by 8 crop itself, not the monitor picture.
        Check.Equal((10, 8), (req.Document.Base.Width, req.Document.Base.Height), "the crop, composed");
        Check.Equal(req.Document.Base.Bounds, req.Document.Crop, "the whole picture is the crop");
        // Base pixel (0, 0) is screen pixel (5, 6): 5*4 = 20 and 6*4 = 24.
        Check.Equal((20, 24, 128, 255), req.Document.Base.GetPixel(0, 0), "the pixels of the area (5,6) of the screen");
        // By the time the capture ends there has been exactly one Close of the overlay.
        Check.Equal(1, rig.Picker.Closes, "the overlay is closed first");

        // Discard: the capture is not on disk and the service is ready again
        Check.Equal(0, rig.Pngs.Length, "Discard saves nothing");
        Check.Equal(0, rig.Toasts.Shown.Count);
        Check.False(rig.Service.IsBusy);
    }

    [UnitTest] public static void A_new_capture_whose_editor_fails_or_refuses_is_saved_as_it_is()
    {
        // Both failure modes run in turn, each with its own TempDir and rig.
        foreach (var refused in new[] { false, true })
        {
            using var dir = new TempDir();
            var editor = new FakeEditor();
            if (refused)
            {
                editor.Refuse = true;
            }
            else
            {
                // A throwing editor and a refusing one are both expected to fall back to saving
                // the crop unedited, with history and toast.
                editor.Throw = new InvalidOperationException("no window");
            }
            var rig = Make(dir, editor);
            rig.Settings.ScreenshotMode = "after";

            Capture(rig);

            var saved = refused ? "refused" : "threw";
            Check.Equal(1, rig.Pngs.Length, saved + ": the capture is saved");
            Check.Equal((10, 8), PngFile.ReadSize(rig.Pngs[0])!.Value, saved);
            // A new ScreenshotHistory over DefaultFile reads the file from disk, so the entry is
            // shown to be written, not only held by the service.
            Check.Equal(1, new ScreenshotHistory(ScreenshotHistory.DefaultFile).Entries.Count,
                saved + ": and in the history");
            Check.True(rig.Toasts.Shown.Any(s => s.StartsWith("screenshot: ")), saved + ": with its toast");
            Check.False(rig.Service.IsBusy);
        }
    }

    [UnitTest] public static void Done_saves_the_edited_picture_once_with_history_and_toast_and_Save_keeps_the_editor_open()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);
        rig.Settings.ScreenshotMode = "after";

        bool saved1 = false, saved2 = false;
        int pngsAfterSave = -1, toastsAfterSave = -1;
        // The script plays Save and then Done with the same picture; the last argument of
        // SaveAsync is false for Save and true for Done.
        editor.Script = async req =>
        {
            // A red outline at (1, 1), 6 by 5, with stroke 2. Exporter turns the edited document
            // into the image handed to SaveAsync.
            var edited = req.Document.Add(
                new RectOutline(0, new Rect(1, 1, 6, 5), Red, 2), out _);
            var image = Exporter.Export(edited);
            saved1 = await req.SaveAsync!(image, edited, false);    // Save: mid-work

            // Sampled between the two calls: after Save there should be one file and no toast yet.
            pngsAfterSave = rig.Pngs.Length;
            toastsAfterSave = rig.Toasts.Shown.Count;

            // Done: the same picture, and the editor closes
            saved2 = await req.SaveAsync(image, edited, true);
        };

        Capture(rig);

        Check.True(saved1 && saved2);
        Check.Equal(1, pngsAfterSave, "Save writes the file");
        Check.Equal(0, toastsAfterSave, "but the toast belongs to Done");
        // Done with the same content writes no second file, yet it still shows the single
        // screenshot toast.
        Check.Equal(1, rig.Pngs.Length, "Done after Save writes nothing again");
        Check.Equal(1, rig.Toasts.Shown.Count);
        Check.Equal("screenshot: " + Path.GetFileName(rig.Pngs[0]), rig.Toasts.Shown[0]);

        // the file holds the edit, and the capture around it
        Check.Equal((10, 8), PngFile.ReadSize(rig.Pngs[0])!.Value);
        var back = PngFile.Decode(rig.Pngs[0]);
        // Pixel (1, 1) is the outline's top-left corner. (0, 0, 255, 255) is Red in the picture's
        // channel order, blue first.
        Check.Equal((0, 0, 255, 255), back.GetPixel(1, 1), "the edit is in the file (the rectangle's top-left corner)");
        // Crop pixel (9, 7) is screen (14, 13): 14*4 = 56 and 13*4 = 52, so the pixels outside the
        // outline are the plain capture.
        Check.Equal((56, 52, 128, 255), back.GetPixel(9, 7), "and the rest is the capture (screen pixel 14,13)");

        // the last edit points at the saved file
        var svc = rig.Service;
        // LastEdit must point at the file Done saved; edit last starts from it.
        Check.NotNull(svc.LastEdit);
        Check.Equal(rig.Pngs[0], svc.LastEdit!.Path);
    }

    [UnitTest] public static void Save_then_edit_then_Save_is_still_one_png_with_the_new_pixels_and_one_history_entry()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);
        rig.Settings.ScreenshotMode = "after";
        // Holds the history time after the first Save, to compare with the entry left by the
        // second.
        var firstTime = default(DateTime);

        editor.Script = async req =>
        {
            // Same red outline as in the Save and Done test, saved mid-work.
            var one = req.Document.Add(
                new RectOutline(0, new Rect(1, 1, 6, 5), Red, 2), out _);
            await req.SaveAsync!(Exporter.Export(one), one, false);
            firstTime = new ScreenshotHistory(ScreenshotHistory.DefaultFile).Entries.Single().Created;

            await Task.Delay(30);    // so the second Save is a later file time

            // Builds on the first edit: a lime outline at (3, 3), so the second file must hold
            // both edits.
            var two = one.Add(
                new RectOutline(0, new Rect(3, 3, 4, 3), Lime, 2), out _);
            await req.SaveAsync!(Exporter.Export(two), two, false);
        };

        Capture(rig);

        // The second Save overwrites the first file instead of adding one.
        Check.Equal(1, rig.Pngs.Length, "the second Save replaces the file");
        var entries = new ScreenshotHistory(ScreenshotHistory.DefaultFile).Entries;
        Check.Equal(1, entries.Count, "one history entry");
        Check.Equal(rig.Pngs[0], entries[0].Path);
        // The surviving entry's time is at least that of the first save.
        Check.True(entries[0].Created >= firstTime, "with the time of the last save");
        Check.Equal(0, rig.Toasts.Shown.Count, "Save never toasts");

        var back = PngFile.Decode(rig.Pngs[0]);
        Check.Equal((0, 0, 255, 255), back.GetPixel(1, 1), "the first edit is in the file");
        // (0, 255, 0, 255) is Lime in the same channel order. Pixel (3, 3) is the lime outline's
        // corner and lies clear of the red strokes, so only the second edit can have turned it
        // green.
        Check.Equal((0, 255, 0, 255), back.GetPixel(3, 3), "and so is the second");
    }

    [UnitTest] public static void Discard_after_a_Save_keeps_the_file_and_shows_no_toast()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);
        rig.Settings.ScreenshotMode = "after";
        // The script saves mid-work and then returns, which ends the session without Done.
        editor.Script = async req =>
        {
            var edited = req.Document.Add(new RectOutline(0, new Rect(1, 1, 6, 5), Red, 2), out _);
            await req.SaveAsync!(Exporter.Export(edited), edited, false);
            // and closed with Discard: the capture is already on disk
        };

        Capture(rig);

        // The earlier Save already wrote the file and its history entry. Closing afterwards keeps
        // both and adds no toast.
        Check.Equal(1, rig.Pngs.Length, "the saved file stays");
        Check.Equal(0, rig.Toasts.Shown.Count, "no toast");
        Check.Equal(1, new ScreenshotHistory(ScreenshotHistory.DefaultFile).Entries.Count);
    }

    /// <summary>The history is plain JSON in the settings folder: an entry pointing
    /// anywhere else is not opened and is not probed</summary>
    [UnitTest] public static void
        A_tampered_history_entry_outside_every_recorded_folder_is_refused_and_a_network_path_is_never_touched()
    {
        using var dir = new TempDir();
        var rig = Make(dir, new FakeEditor());
        Directory.CreateDirectory(rig.Folder);
        // A file inside the service's own folder, the one place IsOpenableEntry should accept.
        var ours = Path.Combine(rig.Folder, "Screenshot 2026.png");
        File.WriteAllBytes(ours, new byte[] { 1 });
        // A sibling folder in the temp dir, outside every screenshots folder, holding a file the
        // history will point at.
        var elsewhere = dir.File("other");
        Directory.CreateDirectory(elsewhere);
        var planted = Path.Combine(elsewhere, "planted.png");
        File.WriteAllBytes(planted, new byte[] { 1 });

        // a UNC path while the screenshots are local: a network PNG in the history
        // must be as inert as a planted local one
        const string unc = @"\\clink-test-server.invalid\share\shots\a.png";
        // The history is written by hand: one entry for the planted file, one for a UNC path under
        // the reserved .invalid domain, which never resolves, and a root naming that share so the
        // network path looks recorded.
        File.WriteAllText(ScreenshotHistory.DefaultFile,
            "{ \"entries\": [ { \"path\": " + JsonSerializer.Serialize(planted) +
            ", \"created\": \"2026-01-01T00:00:00\" }, { \"path\": " + JsonSerializer.Serialize(unc) +
            ", \"created\": \"2026-01-01T00:00:00\" } ], \"roots\": [ " +
            JsonSerializer.Serialize(@"\\clink-test-server.invalid\share\shots") + " ] }");

        // reading it probes nothing - the connect attempt would show as seconds of
        // lag here
        var timer = Stopwatch.StartNew();
        // Loading is timed. The UNC entry must still be there afterwards, which the test takes as
        // proof that loading checked no path on the network.
        var loaded = new ScreenshotHistory(ScreenshotHistory.DefaultFile, rig.Folder);
        Check.True(loaded.Entries.Select(e => e.Path).Contains(unc),
            "the network entry is kept: it was not probed (a probe would have found nothing and dropped it)");
        Check.True(timer.ElapsedMilliseconds < 3000, $"and no server was waited for ({timer.ElapsedMilliseconds} ms)");

        // the screenshots folder passes, an entry's own folder does not
        Check.True(rig.Service.IsOpenableEntry(ours), "the screenshots folder");
        // Listing a file in the history does not make its folder a recorded folder.
        Check.False(rig.Service.IsOpenableEntry(planted), "an entry's own folder is not a recorded folder");
        // KnownFolders must not list the planted file's folder either, compared without regard to
        // case.
        Check.False(rig.Service.KnownFolders().Contains(elsewhere, StringComparer.OrdinalIgnoreCase));

        // and neither does a network path while the folder is local, although a root names it
        Check.False(rig.Service.IsOpenableEntry(unc),
            "a network path while the folder is local, although a root names it");
        // No known folder may start with two backslashes: the UNC root in the history is ignored
        // while the screenshots folder is local.
        Check.False(rig.Service.KnownFolders().Any(f => f.StartsWith(@"\\")), "not even as a known folder");
    }

    [UnitTest] public static void The_insert_picker_lists_only_openable_history_entries_and_never_the_file_being_edited()
    {
        using var dir = new TempDir();
        var rig = Make(dir, new FakeEditor());
        Directory.CreateDirectory(rig.Folder);
        var a = Path.Combine(rig.Folder, "a.png");
        var b = Path.Combine(rig.Folder, "b.png");      // the file edited: not offered
        var c = Path.Combine(rig.Folder, "c.png");
        foreach (var p in new[] { a, b, c })
        {
            File.WriteAllBytes(p, new byte[] { 1 });
        }
        var planted = dir.File("other");                // a folder outside the screenshots folders
        Directory.CreateDirectory(planted);
        var elsewhere = Path.Combine(planted, "planted.png");
        File.WriteAllBytes(elsewhere, new byte[] { 1 });
        const string unc = @"\\clink-test-server.invalid\share\shots\a.png";
        // Entries are written in the order a, planted, UNC, b, c; the expected result a then c
        // keeps that order after filtering.
        File.WriteAllText(ScreenshotHistory.DefaultFile,
            "{ \"entries\": [ " + string.Join(", ",
                new[] { a, elsewhere, unc, b, c }
                .Select(p => "{ \"path\": " + JsonSerializer.Serialize(p) + ", \"created\": \"2026-01-01T00:00:00\" }")) + " ], \"roots\": [ " +
            JsonSerializer.Serialize(@"\\clink-test-server.invalid\share\shots") + " ] }");

        var timer = Stopwatch.StartNew();
        // b is passed upper-cased, with a null and an empty item beside it, so the exclusion must
        // match paths without regard to case and get past items that name nothing.
        var (entries, folders) = rig.Service.RecentForPicker([b.ToUpperInvariant(), null!, ""]);

        // the screenshots folders only: no planted file, no network path, no file being inserted
        Check.Equal(new[] { a, c }, entries.Select(e => e.Path).ToArray(),
            "inside the screenshots folders only (no planted file, no network path), without the file being edited");
        // Exactly one folder is expected back.
        Check.Equal(1, folders.Count, "the file being edited is passed on to the picker");
        Check.True(timer.ElapsedMilliseconds < 3000, $"no server was waited for ({timer.ElapsedMilliseconds} ms)");
    }

    /// <summary>A refused open names what is open instead of failing silently, and the
    /// open editor is brought to the front, not opened again</summary>
    [UnitTest] public static void A_refused_editor_open_says_so_instead_of_opening_a_second_one()
    {
        using var dir = new TempDir();
        // This editor refuses every open.
        var editor = new FakeEditor { Refuse = true };
        var rig = Make(dir, editor);
        Directory.CreateDirectory(rig.Folder);
        var file = Path.Combine(rig.Folder, "Screenshot 2026.png");
        // A real 6 by 4 opaque PNG, so the file itself would open and only the editor's refusal
        // stops it.
        File.WriteAllBytes(file, PngFile.Encode(new BgraImage(6, 4).ForceOpaque().ToBitmapSource()));

        var task = rig.Service.EditFileAsync(file);
        Pump(() => task.IsCompleted, "refused");

        Check.Equal(0, editor.Opens);
        // The refusal counts as one activation of the open editor, and no new open.
        Check.Equal(1, editor.Activations, "the open one is brought forward");
        Check.Equal("notice: Editor already open", rig.Toasts.Shown[^1]);
    }

    /// <summary>A region picked while an editor is open is not lost: it is saved as
    /// it is, exactly as when there is no editor at all</summary>
    [UnitTest] public static void A_capture_made_while_an_editor_is_open_is_saved_as_it_is()
    {
        using var dir = new TempDir();
        // With Open set, IsOpen reports an editor already in use before the capture starts.
        var editor = new FakeEditor { Open = true };
        var rig = Make(dir, editor);
        rig.Settings.ScreenshotMode = "after";

        Capture(rig);

        // With the editor busy, the capture skips it and is saved directly, with one toast.
        Check.Equal(0, editor.Opens, "one editor at a time");
        Check.Equal(1, rig.Pngs.Length, "the capture is not lost");
        Check.Equal(1, rig.Toasts.Shown.Count);

        // A second rig with no editor at all, also in mode "after", saves its crop directly too.
        using var dir2 = new TempDir();
        var rig2 = Make(dir2);
        rig2.Settings.ScreenshotMode = "after";
        Capture(rig2);
        Check.Equal(1, rig2.Pngs.Length);
    }

    /// <summary>Edit the last screenshot reopens the live document (objects intact)
    /// and saving creates a new file plus its own history entry - the original file
    /// and its entry stay as they are</summary>
    [UnitTest] public static void
        Edit_last_reopens_the_live_document_and_saves_a_new_file_next_to_the_original()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);
        rig.Settings.ScreenshotMode = "after";
        DocumentState? firstDoc = null;
        // The first capture is finished with Done, leaving LastEdit holding the live document with
        // its red outline as an object.
        editor.Script = async req =>
        {
            firstDoc = req.Document.Add(new RectOutline(0, new Rect(1, 1, 6, 5), Red, 2), out _);
            await req.SaveAsync!(Exporter.Export(firstDoc), firstDoc, true);
        };
        Capture(rig);
        var file = rig.Pngs.Single();
        // The first file's bytes, kept to prove that the later save leaves them unchanged.
        var original = File.ReadAllBytes(file);

        DocumentState? reopened = null;
        var wasNew = true;
        editor.Script = async req =>
        {
            // Captured to compare by reference with the document saved by the first script.
            reopened = req.Document;
            wasNew = req.IsNewCapture;
            // A blue line from (0, 0) to (9, 7), corner to corner of the 10 by 8 picture.
            var two = req.Document.Add(
                new LineShape(0, new Point(0, 0), new Point(9, 7), Blue, 1, false), out _);
            await req.SaveAsync!(Exporter.Export(two), two, true);
        };
        var task = rig.Service.EditLastAsync();
        Pump(() => task.IsCompleted, "edit last");
        Check.True(task.IsCompletedSuccessfully);

        Check.Equal(2, editor.Opens);
        // The very same instance comes back, not a document rebuilt from the PNG.
        Check.True(ReferenceEquals(firstDoc, reopened), "the live document: its rectangle is still an object");
        Check.False(wasNew, "an edit of a saved picture");
        Check.Equal(2, rig.Pngs.Length, "saved as a new file");
        Check.True(File.Exists(file));
        Check.Equal(original, File.ReadAllBytes(file), "the original is untouched");
        var entries = new ScreenshotHistory(ScreenshotHistory.DefaultFile).Entries;
        Check.Equal(2, entries.Count);
        // Entries are newest first: index 0 is the new file, with EditedFrom naming the original,
        // and index 1 is the original, with none.
        Check.Equal(file, entries[0].EditedFrom, "the newest entry says what it was edited from");
        Check.Null(entries[1].EditedFrom);
        Check.Equal(2, rig.Toasts.Shown.Count);
    }

    /// <summary>After a restart the document behind the last capture is gone: the
    /// PNG is opened as it is (annotations are pixels now) and the document is rebuilt
    /// from that - the saved picture, not the original screen</summary>
    [UnitTest] public static void Edit_last_after_a_restart_opens_the_flattened_png()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);
        rig.Settings.ScreenshotMode = "after";
        editor.Script = async req =>
        {
            var edited = req.Document.Add(new RectOutline(0, new Rect(1, 1, 6, 5), Red, 2), out _);
            await req.SaveAsync!(Exporter.Export(edited), edited, true);
        };
        Capture(rig);
        var file = rig.Pngs.Single();

        // what a restart leaves behind
        rig.Service.LastEdit = null;
        // With LastEdit cleared, the only trace left is the history and the PNG on disk.
        EditorRequest? seen = null;
        editor.Script = r => { seen = r; return Task.CompletedTask; };
        var task = rig.Service.EditLastAsync();
        Pump(() => task.IsCompleted, "edit last");
        Check.NotNull(seen);
        // No vector objects: the red outline survives only as pixels.
        Check.Equal(0, seen!.Document.Vector.Count, "flattened: the rectangle is part of the pixels now");
        Check.Equal((10, 8), (seen.Document.Base.Width, seen.Document.Base.Height));
        // Pixel (1, 1) is red, the outline's corner as it was exported.
        Check.Equal((0, 0, 255, 255), seen.Document.Base.GetPixel(1, 1), "and the pixels are the saved ones");
        // The title is the file's name.
        Check.Equal(Path.GetFileName(file), seen.Title);
        Check.False(seen.IsNewCapture);

        // an edit saved again, then the file changed on disk behind the service
        editor.Script = async req =>
        {
            // This edit starts from the flattened PNG again, and Done sets LastEdit to the file it
            // saves.
            var edited = req.Document.Add(new RectOutline(0, new Rect(2, 2, 3, 3), Red, 2), out _);
            await req.SaveAsync!(Exporter.Export(edited), edited, true);
        };
        // Cleared again so this edit last also reopens from disk.
        rig.Service.LastEdit = null;
        task = rig.Service.EditLastAsync();
        Pump(() => task.IsCompleted, "second edit");
        Check.NotNull(rig.Service.LastEdit);
        // The file's write time is moved an hour ahead, so the file no longer matches the moment
        // it was saved; the next edit last must rebuild from the PNG, as the zero vector count
        // shows.
        File.SetLastWriteTimeUtc(rig.Service.LastEdit!.Path, DateTime.UtcNow.AddHours(1));

        seen = null;
        editor.Script = r => { seen = r; return Task.CompletedTask; };
        task = rig.Service.EditLastAsync();
        Pump(() => task.IsCompleted, "third edit");
        Check.Equal(0, seen!.Document.Vector.Count, "the file was touched: the PNG is what counts");
    }

    [UnitTest] public static void Edit_last_with_the_editor_open_brings_it_forward_and_with_nothing_to_edit_says_so()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);

        // Nothing has been captured on this rig yet, so there is nothing to edit.
        var none = rig.Service.EditLastAsync();
        Pump(() => none.IsCompleted, "no screenshot");
        Check.Equal(0, editor.Opens);
        Check.Equal(new[] { "notice: No screenshot to edit" }, rig.Toasts.Shown.ToArray());

        editor.Open = true;
        // With IsOpen true, the call completes synchronously and only brings the editor forward.
        Check.True(rig.Service.EditLastAsync().IsCompletedSuccessfully, "at once");
        Check.Equal(1, editor.Activations);
        Check.Equal(0, editor.Opens, "no second editor");
        editor.Open = false;

        // the screenshot tools off
        rig.Settings.ScreenshotsEnabled = false;
        // The tools-off check runs before anything else, so no editor opens.
        Check.True(rig.Service.EditLastAsync().IsCompletedSuccessfully);
        Check.Equal(0, editor.Opens);
        Check.Equal("notice: Screenshots are off", rig.Toasts.Shown[^1]);

        // no editor at all
        var noEditor = Make(dir);
        // Reuses the same TempDir with a service built without an editor.
        Check.True(noEditor.Service.EditLastAsync().IsCompletedSuccessfully);
        Check.Equal("notice: Editor not available", noEditor.Toasts.Shown[^1]);
    }

    /// <summary>A PNG given on the command line opens from anywhere, a history entry
    /// only from a screenshots folder. Anything else is refused at once with a toast
    /// that says why</summary>
    [UnitTest] public static void
        A_png_given_on_the_command_line_opens_from_anywhere_and_a_history_entry_only_from_a_screenshots_folder()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);

        DocumentState? seen = null;
        editor.Script = r => { seen = r.Document; return Task.CompletedTask; };

        // a PNG from anywhere: the explicit command line reads it and opens it,
        // titled by the file name
        var elsewhere = dir.File("elsewhere.png");
        // A 6 by 4 opaque PNG outside every screenshots folder.
        File.WriteAllBytes(elsewhere, PngFile.Encode(new BgraImage(6, 4).ForceOpaque().ToBitmapSource()));
        // fromCommandLine lifts the folder rule: a file the user named directly opens from
        // anywhere.
        var task = rig.Service.EditFileAsync(elsewhere, fromCommandLine: true);
        Pump(() => task.IsCompleted, "explicit file");
        Check.NotNull(seen);
        Check.Equal((6, 4), (seen!.Base.Width, seen.Base.Height));
        Check.Equal("elsewhere.png", editor.Request!.Title);

        // but not a history path pointing outside the screenshots folders
        seen = null;
        // The same path without the flag is treated like a history entry and refused, because it
        // lies outside the folders.
        task = rig.Service.EditFileAsync(elsewhere);
        Pump(() => task.IsCompleted, "history file outside the folders");
        Check.Null(seen);
        Check.Equal("problem: Screenshot not opened", rig.Toasts.Shown[^1]);

        // the command line only accepts a .png, and one that is a PNG, and one that exists
        var txt = dir.File("notes.txt");
        File.WriteAllText(txt, "hello");
        var fake = dir.File("fake.png");
        File.WriteAllText(fake, "this is not a png");
        // Four refusals: a wrong extension, a bare relative name, text content behind a .png name,
        // and a missing file. Each must add exactly one problem toast.
        foreach (var refused in new[] { txt, @"shot.png", fake, dir.File("missing.png") })
        {
            var before = rig.Toasts.Shown.Count;
            task = rig.Service.EditFileAsync(refused, fromCommandLine: true);
            Pump(() => task.IsCompleted, "refused " + refused);
            Check.Null(seen);
            Check.Equal(before + 1, rig.Toasts.Shown.Count, $"'{refused}' says why");
            Check.Equal("problem: Screenshot not opened", rig.Toasts.Shown[^1]);
        }
        // Across all of these, only the first file reached the editor.
        Check.Equal(1, editor.Opens);

        // in our folder it opens too
        Directory.CreateDirectory(rig.Folder);
        // A copy of the same picture inside the service's folder opens without the command-line
        // flag.
        var ours = Path.Combine(rig.Folder, "Screenshot 2026.png");
        File.Copy(elsewhere, ours);
        task = rig.Service.EditFileAsync(ours);
        Pump(() => task.IsCompleted, "folder file");
        Check.NotNull(seen);
        Check.Equal("Screenshot 2026.png", editor.Request!.Title);
    }

    /// <summary>The command line asking for the last screenshot, and for a given file,
    /// and the keyboard binding that says so</summary>
    [UnitTest] public static void The_command_line_asks_for_the_last_screenshot_or_a_given_png()
    {
        // CommandFromArgs turns the process arguments into the command string used by the running
        // app.
        Check.Equal("screenshot-edit-last",
            AppController.CommandFromArgs(["--screenshot-edit-last"]),
            "the exact switch");
        // The switch is found after unrelated arguments, and in upper case.
        Check.Equal("screenshot-edit-last",
            AppController.CommandFromArgs(["--dev", "x", "--SCREENSHOT-EDIT-LAST"]),
            "switches are case-insensitive, like the others");
        Check.Equal("screenshot",
            AppController.CommandFromArgs(["--screenshot"]),
            "the plain one is as before");
        // An extra trailing letter is not accepted as a prefix match.
        Check.Null(AppController.CommandFromArgs(["--screenshot-edit-lastt"]),
            "only the exact switch");

        // a path: edit that file. The switch is case-insensitive, the path is not changed,
        // and it is made absolute where it was typed
        var path = Path.GetFullPath(@"C:\pics\my shot.png");
        // The expected string is built with GetFullPath, so it matches the absolute form the
        // method must produce.
        Check.Equal("screenshot-edit " + path,
            AppController.CommandFromArgs(["--screenshot-edit", path]));
        Check.Equal("screenshot-edit " + Path.GetFullPath(@"rel.png"),
            AppController.CommandFromArgs(["--SCREENSHOT-EDIT", "rel.png"]),
            "made absolute where it was typed");
        // The path is taken from the argument right after the switch; arguments before and after
        // it are ignored.
        Check.Equal("screenshot-edit " + path,
            AppController.CommandFromArgs(["--dev", @"D:\d", "--screenshot-edit", path, "--minimized"]));

        // nothing to edit
        Check.Null(AppController.CommandFromArgs(["--screenshot-edit"]), "no path");
        // An argument starting with two dashes is a switch, so the edit switch is left with no
        // path and gives null.
        Check.Null(AppController.CommandFromArgs(["--screenshot-edit", "--minimized"]),
            "a switch is not a path");

        // the file after the pipe: the path is given back as it was written
        Check.Equal(@"C:\Pics\A b.PNG",
            AppController.EditPathOf(@"screenshot-edit C:\Pics\A b.PNG"),
            "the pipe keeps the case and the spaces");
        // The command word matches in any case, and the quotes around the path are removed.
        Check.Equal(@"C:\p.png",
            AppController.EditPathOf(@"SCREENSHOT-EDIT ""C:\p.png"""));
        Check.Null(AppController.EditPathOf("screenshot-edit"));
        Check.Null(AppController.EditPathOf("screenshot-edit-last"), "that one has no path");
        Check.Null(AppController.EditPathOf("screenshot"));
        // Only spaces after the command word count as no path.
        Check.Null(AppController.EditPathOf("screenshot-edit   "));

        // and it is never replayed on a restart (update)
        Check.Equal(0, AppController.RestartArguments(
            ["--screenshot-edit", @"C:\a.png", "--screenshot-edit-last", "--minimized"]).Count(a => a != "--show"),
            "a command is for one start only");

        // The edit-last command string maps to its own hotkey command.
        Check.Equal(AppController.HotkeyCommand.ScreenshotEditLast,
            AppController.CommandFor("screenshot-edit-last"));
        // A binding of Shift with key code 44 to the edit-last action gives this label.
        Check.Equal("Shift+PrintScreen",
            AppController.ScreenshotEditHotkeyLabelFor([new HotkeyAction
            {
                Keys = new HotkeyBinding { Shift = true, Vk = 44 },
                Action = "screenshot-edit-last",
            }]));
        // A binding with key code 0 has no key, so there is no label.
        Check.Null(AppController.ScreenshotEditHotkeyLabelFor([new HotkeyAction
        {
            Keys = new HotkeyBinding { Vk = 0 },
            Action = "screenshot-edit-last",
        }]));
    }

    /// <summary>The picture the fake source draws for the whole monitor</summary>
    private static BgraImage MonitorPicture()
    {
        // The same formula FakeSource uses on the 64 by 48 monitor, so a document built from it
        // matches what a capture would contain.
        var img = new BgraImage(64, 48);
        for (var y = 0; y < 48; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                img.SetPixel(x, y, (byte)(x * 4), (byte)(y * 4), 128, 255);
            }
        }
        return img;
    }

    /// <summary>A pick edited on the screen: a crop at (10,10) and a rectangle that
    /// starts above and left of it</summary>
    private static RegionPickResult EditedPick()
    {
        // A 20 by 16 crop at screen (10, 10).
        var crop = new RectI(10, 10, 20, 16);
        // The outline spans screen 5 to 25 on each axis, which in crop coordinates is -5 to 15.
        // Its top and left edges fall outside the crop, while its right and bottom edges at 15 lie
        // inside.
        var doc = DocumentState.Create(MonitorPicture()).WithCrop(crop)
            .Add(new RectOutline(0, new Rect(5, 5, 20, 20), Red, 2), out _);
        // The result carries the document and has the last flag false.
        return new RegionPickResult(crop, 0, PickOutcome.Drag, doc, false);
    }

    /// <summary>Starts one capture and answers the overlay with <paramref name="result"/></summary>
    private static Task CaptureWith(Rig rig, RegionPickResult? result)
    {
        // Returns the task so a caller can check how it ended; a null result stands for a
        // cancelled overlay.
        var task = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        // The same wait for a still-open pick as in Capture, needed when a rig is reused after an
        // earlier pick.
        Pump(() => (rig.Picker.Pending != null && !rig.Picker.Pending.Task.IsCompleted)
            || task.IsCompleted, "the overlay");
        rig.Picker.Pending?.TrySetResult(result);
        Pump(() => task.IsCompleted, "the end of the capture");
        return task;
    }

    [UnitTest] public static void Mode_before_asks_the_picker_to_edit_and_the_other_modes_do_not()
    {
        // "bogus" is expected to behave like the modes that do not edit in the overlay.
        foreach (var (mode, edits) in new[]
        {
            ("none", false), ("after", false), ("before", true), ("bogus", false),
        })
        {
            using var dir = new TempDir();
            var rig = Make(dir, new FakeEditor());
            rig.Settings.ScreenshotMode = mode;
            // A null answer ends each run without saving; only LastSetup matters here.
            CaptureWith(rig, null);
            Check.Equal(edits, rig.Picker.LastSetup != null, mode);
            if (edits)
            {
                Check.NotNull(rig.Picker.LastSetup!.PersistOptions, "the tool options are kept");
            }
        }
    }

    [UnitTest] public static void Mode_before_saves_one_png_cropped_with_the_annotations_outside_the_crop_clipped()
    {
        using var dir = new TempDir();
        var rig = Make(dir);
        rig.Settings.ScreenshotMode = "before";
        var pick = EditedPick();

        Check.True(CaptureWith(rig, pick).IsCompletedSuccessfully);
        Check.False(rig.Service.IsBusy);
        Check.Equal(1, rig.Picker.Closes, "the overlay is closed by the service");
        Check.Equal(1, rig.Pngs.Length, "exactly one file");
        // The file has the crop's size, 20 by 16, not the monitor's 64 by 48.
        Check.Equal((20, 16), PngFile.ReadSize(rig.Pngs[0])!.Value, "the crop, not the monitor");

        var back = PngFile.Decode(rig.Pngs[0]);
        // Crop pixel (14, 7) lies on the outline's right edge, which sits at 15 in crop
        // coordinates with stroke 2.
        Check.Equal((0, 0, 255, 255), back.GetPixel(14, 7), "the part of the annotation inside the crop is in the file");
        // Pixel (5, 15) is the bottom row, on the outline's bottom edge.
        Check.Equal((0, 0, 255, 255), back.GetPixel(5, 15), "and the bottom edge");
        // Crop (0, 0) is screen (10, 10): 10*4 = 40 on both axes.
        Check.Equal((40, 40, 128, 255), back.GetPixel(0, 0),
            "the crop's corner is the screen's (10,10), untouched: the top and left edges are outside the crop");
        // The row stops at 14, where the right stroke begins; each pixel before it equals screen
        // (10 + x, 10).
        for (var x = 0; x < 14; x++)
        {
            Check.Equal((40 + x * 4, 40, 128, 255), back.GetPixel(x, 0), "the top row is the plain capture");
        }
        // The column stops at 14 for the bottom stroke; each pixel above it equals screen (10, 10
        // + y).
        for (var y = 0; y < 14; y++)
        {
            Check.Equal((40, 40 + y * 4, 128, 255), back.GetPixel(0, y), "and so is the left column");
        }

        Check.Equal(1, new ScreenshotHistory(ScreenshotHistory.DefaultFile).Entries.Count, "one history entry");
        Check.Equal(new[] { "screenshot: " + Path.GetFileName(rig.Pngs[0]) }, rig.Toasts.Shown.ToArray());

        // edit last gets the cropped document, its objects moved with the crop
        Check.NotNull(rig.Service.LastEdit);
        // LastEdit keeps the document, already cropped, not the monitor picture it was made from.
        var doc = rig.Service.LastEdit!.Document;
        Check.Equal((20, 16), (doc.Base.Width, doc.Base.Height), "edit last keeps the crop, not the whole monitor picture");
        Check.Equal(new RectI(0, 0, 20, 16), doc.Crop);
        // Raster and vector objects together keep their count through the crop.
        Check.Equal(pick.Document!.Raster.Count + pick.Document.Vector.Count, doc.Raster.Count + doc.Vector.Count,
            "with its objects");
        // The outline moved by the crop's offset of 10: (5, 5) becomes (-5, -5), with its size
        // unchanged.
        Check.Equal(new Rect(-5, -5, 20, 20), ((RectOutline)doc.Vector[0]).R, "moved with the crop");
        Check.Equal(rig.Pngs[0], rig.Service.LastEdit.Path);
    }

    [UnitTest] public static void Mode_before_saves_a_black_picture_with_the_black_toast_instead_of_the_normal_one()
    {
        using var dir = new TempDir();
        var rig = Make(dir);
        rig.Settings.ScreenshotMode = "before";
        // Every pixel is black, so the saved crop is all black.
        rig.Source.Black = true;

        CaptureWith(rig, EditedPick());

        Check.Equal(1, rig.Pngs.Length, "saved all the same");
        // The black-picture problem toast replaces the screenshot toast; it is not shown in
        // addition to it.
        Check.Equal(new[] { "problem: Screenshot is black" }, rig.Toasts.Shown.ToArray());
    }

    [UnitTest] public static void A_pick_with_a_document_is_saved_even_when_the_mode_reads_none_by_then()
    {
        using var dir = new TempDir();
        var rig = Make(dir);
        rig.Settings.ScreenshotMode = "before";

        var task = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => rig.Picker.Pending != null || task.IsCompleted, "the overlay");
        // The mode changes while the overlay is up. The answer carries a document, and it must
        // still be saved as edited.
        rig.Settings.ScreenshotMode = "none";
        rig.Picker.Pending!.SetResult(EditedPick());
        Pump(() => task.IsCompleted, "the end of the capture");

        Check.Equal(1, rig.Pngs.Length);
        var back = PngFile.Decode(rig.Pngs[0]);
        Check.Equal((0, 0, 255, 255), back.GetPixel(14, 7), "the edited document, annotation included");
        Check.NotNull(rig.Service.LastEdit);

        // a pick over several monitors still goes to the editor window
        using var dir2 = new TempDir();
        // A second rig, with an editor, for a pick spanning monitors.
        var editor = new FakeEditor();
        var span = Make(dir2, editor);
        span.Settings.ScreenshotMode = "before";
        var task2 = span.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => span.Picker.Pending != null || task2.IsCompleted, "the overlay");
        span.Settings.ScreenshotMode = "none";
        // The last flag set, with no document: a pick over several monitors.
        span.Picker.Pending!.SetResult(
            new RegionPickResult(new RectI(5, 6, 10, 8), 0, PickOutcome.Drag, null, true));
        Pump(() => task2.IsCompleted, "the end of the capture");
        Check.Equal(1, editor.Opens);
    }

    [UnitTest] public static void
        Mode_before_names_the_file_after_the_game_when_the_crop_is_on_the_recorded_monitor_and_edit_last_reopens_the_edit()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        // The game name and the recorded monitor are both set, and the crop lies on that monitor,
        // so the file name must start with the game.
        var rig = Make(dir, editor, "Some Game", recorded: true);
        rig.Settings.ScreenshotMode = "before";

        CaptureWith(rig, EditedPick());

        Check.Equal(1, rig.Pngs.Length);
        Check.True(Path.GetFileName(rig.Pngs[0]).StartsWith("Some Game "),
            "game hint: " + Path.GetFileName(rig.Pngs[0]));
        // Editing happened in the overlay, so the editor window stays shut.
        Check.Equal(0, editor.Opens, "no editor window for editing on the screen");

        DocumentState? reopened = null;
        editor.Script = r => { reopened = r.Document; return Task.CompletedTask; };
        var last = rig.Service.EditLastAsync();
        Pump(() => last.IsCompleted, "edit last");
        // Edit last hands over the live document itself, with its outline still an object.
        Check.True(ReferenceEquals(rig.Service.LastEdit!.Document, reopened), "the objects are still editable");
        Check.Equal(1, reopened!.Vector.Count);
        // The chosen crop is the whole picture now, 20 by 16 at the origin.
        Check.Equal(new RectI(0, 0, 20, 16), reopened.Crop, "the crop that was chosen is the whole picture now");
    }

    [UnitTest] public static void Mode_before_over_several_monitors_opens_the_editor_window_with_the_hint()
    {
        using var dir = new TempDir();
        var editor = new FakeEditor();
        var rig = Make(dir, editor);
        rig.Settings.ScreenshotMode = "before";

        var pngsWhileOpen = -1;
        editor.Script = _ =>
        {
            pngsWhileOpen = rig.Pngs.Length;
            return Task.CompletedTask;
        };

        // A pick spanning monitors, with no document: it goes to the editor window rather than
        // being saved.
        CaptureWith(rig, new RegionPickResult(new RectI(5, 6, 10, 8), 0, PickOutcome.Drag, null, true));

        Check.Equal(1, editor.Opens);
        // The request carries SpanHint, which tells the user why the editor opened.
        Check.Equal(ScreenshotService.SpanHint, editor.Request!.Hint);
        Check.True(ScreenshotService.SpanHint.StartsWith("Selection spanned monitors"));
        Check.Equal((10, 8), (editor.Request.Document.Base.Width, editor.Request.Document.Base.Height),
            "the composed crop");
        Check.True(editor.Request.IsNewCapture);
        Check.Equal(0, pngsWhileOpen, "nothing is saved before Done");
        Check.Equal(1, rig.Picker.Closes);
        Check.Equal(0, rig.Pngs.Length, "Discard saves nothing");

        // mode after gives no hint
        using var dir2 = new TempDir();
        // Mode "after" reaches the editor through the normal path and carries no hint.
        var editor2 = new FakeEditor();
        var after = Make(dir2, editor2);
        after.Settings.ScreenshotMode = "after";
        Capture(after);
        Check.Null(editor2.Request!.Hint);

        // without an editor the crop is saved as it is
        using var dir3 = new TempDir();
        // Without an editor, the spanning pick is saved as the plain crop.
        var plain = Make(dir3);
        plain.Settings.ScreenshotMode = "before";
        CaptureWith(plain, new RegionPickResult(new RectI(5, 6, 10, 8), 0, PickOutcome.Drag, null, true));
        Check.Equal(1, plain.Pngs.Length);
        Check.Equal((10, 8), PngFile.ReadSize(plain.Pngs[0])!.Value);
    }

    [UnitTest] public static void Mode_before_without_a_document_saves_the_plain_crop_and_a_cancel_saves_nothing()
    {
        using var dir = new TempDir();
        var rig = Make(dir);
        rig.Settings.ScreenshotMode = "before";

        // Area carries no document, so mode "before" saves the plain 10 by 8 crop.
        CaptureWith(rig, Area);
        Check.Equal(1, rig.Pngs.Length);
        Check.Equal((10, 8), PngFile.ReadSize(rig.Pngs[0])!.Value);

        using var dir2 = new TempDir();
        var cancelled = Make(dir2);
        cancelled.Settings.ScreenshotMode = "before";
        // A cancel in mode "before" saves nothing, shows nothing and leaves LastEdit unset.
        Check.True(CaptureWith(cancelled, null).IsCompletedSuccessfully);
        Check.Equal(0, cancelled.Pngs.Length);
        Check.Equal(0, cancelled.Toasts.Shown.Count);
        Check.Equal(1, cancelled.Picker.Closes);
        Check.False(cancelled.Service.IsBusy);
        Check.Null(cancelled.Service.LastEdit);
    }

    [UnitTest] public static void Mode_before_failing_in_the_overlay_leaves_the_service_ready_and_the_overlay_closed()
    {
        using var dir = new TempDir();
        var rig = Make(dir);
        rig.Settings.ScreenshotMode = "before";

        var task = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => rig.Picker.Pending != null || task.IsCompleted, "the overlay");
        // Unlike the earlier overlay failure, this one faults the pending task instead of throwing
        // from PickAsync.
        rig.Picker.Pending!.SetException(new InvalidOperationException("the editor could not start"));
        Pump(() => task.IsCompleted, "the failed capture");

        Check.True(task.IsFaulted, "the error goes up to CaptureRegion, which reports it");
        Check.False(rig.Service.IsBusy);
        Check.Equal(1, rig.Picker.Closes, "the overlay is closed");
        Check.Equal(0, rig.Pngs.Length);

        // a document whose crop is empty cannot be saved: a problem toast, the service ready
        var empty = new RegionPickResult(new RectI(0, 0, 1, 1), 0, PickOutcome.Drag,
            DocumentState.Create(MonitorPicture()) with { Crop = RectI.Empty }, false);
        // The rig is reused: the faulted task is complete, so CaptureWith waits for the new pick
        // before answering it with a document whose crop is empty.
        CaptureWith(rig, empty);
        Check.False(rig.Service.IsBusy);
        Check.Equal(0, rig.Pngs.Length);
        Check.Equal(new[] { "problem: Screenshot not saved" }, rig.Toasts.Shown.ToArray());

        // and the next capture goes through
        CaptureWith(rig, EditedPick());
        // After both failures, a normal edited pick on the same rig saves its one file.
        Check.Equal(1, rig.Pngs.Length);
    }
}
