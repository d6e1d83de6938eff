namespace Clink.Tests;

using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Clink.Services;
using Clink.UI;

/// <summary>
/// The trim editor's "Save & share" split button: it is split only with a token and cloud
/// sharing on, and each of its choices runs on the saved trim, only after the save. Once a trim
/// has been saved, every share action after it reuses that file: a cancelled copy, a declined
/// consent or a failed upload must not make the next share trim the same selection a second time.
///
/// Shots: trim-split-{theme}.
/// </summary>
static class TrimShareSplitTests {

    // The editor's minimum window size.
    const double MinWidth = 720;
    const double MinHeight = 560;

    // Free width the button row must leave at the minimum width.
    const double RequiredSlack = 8;


    [UnitTest]
    public static void Save_and_share_is_split_only_with_a_token_and_cloud_sharing_on() {
        Check.True(ShareChoices.TrimSplit(hasToken: true, cloudSharing: true), "token + cloud on: split");
        Check.False(ShareChoices.TrimSplit(hasToken: false, cloudSharing: true),
            "no token: plain button (it opens the share window)");
        Check.False(ShareChoices.TrimSplit(hasToken: true, cloudSharing: false),
            "cloud off: no split (the button is hidden)");
        Check.False(ShareChoices.TrimSplit(hasToken: false, cloudSharing: false), "neither");

        // The editor's split switch and the general split rule agree in every state.
        foreach (bool token in (bool[])[false, true])
        foreach (bool cloud in (bool[])[false, true]) {
            // watchOnDisk is false here. This checks that the editor's split switch matches the
            // general rule in all four token and cloud combinations.
            Check.Equal(ShareChoices.IsSplit(token, cloud, watchOnDisk: false),
                ShareChoices.TrimSplit(token, cloud), $"token {token}, cloud {cloud}");
        }

        // The menu holds exactly the editor's three choices, in order, and every label says
        // the trim is saved first.
        Check.Null(ShareChoices.ForTrim(hasToken: false, cloudSharing: true));
        Check.Null(ShareChoices.ForTrim(hasToken: true, cloudSharing: false));
        var choices = ShareChoices.ForTrim(hasToken: true, cloudSharing: true)!;
        Check.Equal([ShareChoice.Upload, ShareChoice.ShareFile, ShareChoice.SaveCopy],
            choices.Select(i => i.Choice).ToArray());
        Check.True(choices.All(i => i.Header.StartsWith("Save & ")),
            "every label says the trim is saved first");
    }

    [UnitTest]
    public static void The_buttons_follow_the_gate_in_each_state() {
        foreach (var (token, cloud) in (ValueTuple<bool, bool>[])[
                (false, false), (false, true), (true, false), (true, true)]) {
            using var rig = new Rig(token, cloud);
            using var win = new Win(rig.Entry);
            var w = win.Window;
            w.UpdateShareButtons();
            bool split = token && cloud;
            Check.Equal(split, w.SaveShareSplit.Visibility == Visibility.Visible,
                $"split visible (token {token}, cloud {cloud})");
            // The plain button shows only when cloud sharing is on but there is no token. With
            // cloud sharing off, neither button shows.
            Check.Equal(cloud && !split, w.SaveShareButton.Visibility == Visibility.Visible,
                $"plain visible (token {token}, cloud {cloud})");
            Check.Equal("Save & share", (string)w.SaveShareMain.Content);
            Check.Equal("Save & share", (string)w.SaveShareButton.Content);
        }
    }

    /// <summary>
    /// Each of the three controls must be enabled again after every outcome that leaves the window
    /// open.
    /// </summary>
    static bool Enabled(TrimWindow w) =>
        w.SaveShareMain.IsEnabled && w.SaveShareArrow.IsEnabled && w.SaveButton.IsEnabled;

    [UnitTest]
    public static void Each_menu_choice_runs_on_the_saved_trim_and_only_after_it_is_saved() {
        // For each menu choice: a failed save runs nothing, and after a good save the choice
        // runs once on the saved TRIM - not the original. Upload goes through the editor's own
        // consent flow (declined here).
        foreach (var choice in (ShareChoice[])[ShareChoice.Upload, ShareChoice.ShareFile, ShareChoice.SaveCopy]) {
            using var rig = new Rig(token: true, cloud: true);
            using var win = new Win(rig.Entry);
            var w = win.Window;
            var opened = new List<(string Path, bool Exists, bool Trim)>();
            string target = Path.Combine(rig.Dir.File("elsewhere"), "copy.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var offline = new Offline();
            // Every upload request hits this handler and fails, so no network is touched. The
            // finally block clears the override so later tests are not affected.
            SydalorClient.HttpOverride = new HttpClient(offline);
            try {
                rig.App.ShareWindowOpener = e => {
                    opened.Add((e.Path, File.Exists(e.Path), e.IsTrim));
                    return true;
                };
                rig.App.SaveTargetPicker = e => {
                    opened.Add((e.Path, File.Exists(e.Path), e.IsTrim));
                    return target;
                };
                rig.App.ConsentPromptOverride = _ =>
                    Task.FromResult(new ConsentAnswer(ConsentChoice.NotNow, false));

                // A FAILED save first (a selection too short to trim): the choice is not run,
                // nothing is uploaded and no file is left.
                w.Timeline.SelectionStart = 2;
                // A 0.02 s selection is too short to trim, so the save fails before any share step
                // can run.
                w.Timeline.SelectionEnd = 2.02;
                // The failed save must leave both halves and Save trimmed enabled again, so the
                // user can retry.
                Wait(w.SaveAsync(share: true, choice));
                Check.Equal(0, opened.Count, $"{choice}: not run after a failed save");
                Check.Equal(0, offline.Requests, $"{choice}: nothing uploaded after a failed save");
                Check.Equal(0, rig.TrimsOnDisk(), $"{choice}: a failed save leaves no file");
                Check.True(Enabled(w), $"{choice}: halves enabled again after a failure");

                // Now a GOOD trim: it is saved first, and the choice runs on the saved TRIM.
                w.Timeline.SelectionStart = 1;
                w.Timeline.SelectionEnd = 4;
                Wait(w.SaveAsync(share: true, choice));
                Check.Equal(1, rig.TrimsOnDisk(), $"{choice}: the saved trim is there");
                if (choice == ShareChoice.Upload) {
                    Check.Contains(w.StatusText.Text, "not shared",
                        "Upload went through ShareAsync (declined here)");
                    // The declined consent never reaches the share window or the picker, so the
                    // opened list is not checked for Upload.
                    continue;
                }
                Check.Equal(1, opened.Count, $"{choice}: run once after the save");
                Check.True(opened[0].Exists && opened[0].Trim && opened[0].Path.EndsWith("(trim).mp4"),
                    $"{choice}: on the new trim file, not the source");
            } finally {
                SydalorClient.HttpOverride = null;
            }
        }
    }

    [UnitTest]
    public static void A_cancelled_picker_keeps_the_trim_and_choosing_again_copies_it_without_trimming_again() {
        // A cancelled copy destination keeps the saved trim. A second choice reaches the picker
        // again and COPIES the file that now exists - no second trim, no second "(trim)" file.
        using var rig = new Rig(token: true, cloud: true);
        using var win = new Win(rig.Entry);
        var w = win.Window;
        w.Timeline.SelectionStart = 1;
        w.Timeline.SelectionEnd = 4;
        string target = Path.Combine(rig.Dir.File("elsewhere"), "copy.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Returning null simulates Cancel in the file dialog.
        rig.App.SaveTargetPicker = _ => null;        // the user hits Cancel on the dialog
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.Equal(1, rig.TrimsOnDisk(), "the trim is saved");
        Check.False(File.Exists(target), "no copy");
        Check.True(Enabled(w), "halves enabled again");
        Check.Contains(w.StatusText.Text, "no copy saved. Choose again to share it.");

        string? picked = null;
        rig.App.SaveTargetPicker = e => { picked = e.Path; return target; };
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.True(File.Exists(target), "the copy is written");
        Check.True(picked != null && picked.EndsWith("source (trim).mp4"),
            "the copy was taken from the first trim: " + picked);
        Check.Equal(1, rig.TrimsOnDisk(), "no second trim");
    }

    [UnitTest]
    public static void Any_share_action_reuses_the_saved_trim_after_a_failure_or_a_refusal() {
        // Every share action after a saved trim uses THAT trim. A declined share window, a
        // picker that throws, a refused copy destination, a declined upload and a failed upload
        // all keep the editor open on the same file - never a second trim.
        using var rig = new Rig(token: true, cloud: true);
        using var win = new Win(rig.Entry);
        var w = win.Window;
        w.Timeline.SelectionStart = 1;
        w.Timeline.SelectionEnd = 4;
        var opened = new List<string>();
        bool opens = false;                          // the first link attempt is declined
        rig.App.ShareWindowOpener = e => { opened.Add(e.Path); return opens; };

        // The share window is declined: the editor STAYS over the saved trim.
        Wait(w.SaveAsync(share: true, ShareChoice.ShareFile));
        Check.Equal(1, rig.TrimsOnDisk());
        Check.True(Enabled(w));
        Check.Contains(w.StatusText.Text, "Choose again to share it.");

        // The dialog itself throws: the editor stays, no second trim.
        rig.App.SaveTargetPicker = _ => throw new InvalidOperationException("the dialog blew up");
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.True(Enabled(w), "enabled again after the picker threw");
        Check.Contains(w.StatusText.Text, "Choose again to share it.");
        Check.Equal(1, rig.TrimsOnDisk(), "no second trim");

        // A copy destination that is refused: the editor stays, still the FIRST trim.
        rig.App.SaveTargetPicker = _ => Path.Combine(rig.Dir.File("clips"), "copy.mp4");
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.True(Enabled(w));
        Check.Equal(1, rig.TrimsOnDisk(), "no second trim after a refusal");

        // A declined upload reports through ShareAsync on the saved trim and closes nothing.
        rig.App.ConsentPromptOverride = _ =>
            Task.FromResult(new ConsentAnswer(ConsentChoice.NotNow, false));
        Wait(w.SaveAsync(share: true));
        Check.Contains(w.StatusText.Text, "not shared. Choose again to share it.");
        Check.Equal(1, rig.TrimsOnDisk(), "the declined upload did not trim again");

        // An upload that fails: consent is given and the request fails. The editor STAYS over
        // the saved trim and the retry reuses it.
        var offline = new Offline();
        SydalorClient.HttpOverride = new HttpClient(offline);
        try {
            rig.App.ConsentPromptOverride = _ =>
                Task.FromResult(new ConsentAnswer(ConsentChoice.Enable, false));
            Wait(w.SaveAsync(share: true));
            // Run twice: the second attempt must reuse the file the first one saved.
            Wait(w.SaveAsync(share: true));
            Check.Equal(2, offline.Requests, "both attempts reached the upload");
            Check.True(Enabled(w), "enabled after a failed upload");
            Check.Contains(w.StatusText.Text, "Choose again to retry.");
            Check.Equal(1, rig.TrimsOnDisk(), "the upload retry did not trim again");
        } finally {
            SydalorClient.HttpOverride = null;
        }

        // A share window that opens completes the editor's work: it shared the one saved trim
        // and closes.
        opens = true;
        Wait(w.SaveAsync(share: true, ShareChoice.ShareFile));
        Check.Equal(1, rig.TrimsOnDisk(), "still one trim");
        // The list has at least two entries, the declined attempt and the final one, and both must
        // name the same file.
        Check.True(opened.Count >= 2 && opened.All(p => p == opened[0]) &&
                   opened[0].EndsWith("source (trim).mp4"), "every attempt shared the one saved trim");
        Check.True(win.Closed, "a completed choice closes the window");
    }

    [UnitTest]
    public static void Changing_the_selection_makes_the_next_share_trim_again_and_Save_trimmed_always_saves_anew() {
        // Reusing the trim is about the SAME selection: moving the selection clears the share
        // memory, so the next share trims a new file. And "Save trimmed" is an EXPLICIT save:
        // it gives the memory up wherever it is, and the file count grows on every run.
        using var rig = new Rig(token: true, cloud: true);
        using var win = new Win(rig.Entry);
        var w = win.Window;
        w.Timeline.SelectionStart = 1;
        w.Timeline.SelectionEnd = 4;
        var picked = new List<string>();
        rig.App.SaveTargetPicker = e => { picked.Add(Path.GetFileName(e.Path)); return null; };
        // Every picker here returns null, so each run counts as a cancel and leaves the share
        // memory as it was.
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));           // source (trim).mp4
        Check.Equal(1, rig.TrimsOnDisk());

        // A different selection end: the next share trims it afresh (no overwrite).
        w.Timeline.SelectionEnd = 3.5;
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.Equal(2, rig.TrimsOnDisk(), "a new selection is trimmed again");

        // The SAME selection again does not trim again.
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.Equal(2, rig.TrimsOnDisk());

        // A new IN point is a new selection too.
        w.Timeline.SelectionStart = 1.5;
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.Equal(3, rig.TrimsOnDisk(), "a new in point is trimmed again");

        // Save trimmed always saves - and forgets, so the share trims again after it.
        Wait(w.SaveAsync(share: false));
        Check.Equal(4, rig.TrimsOnDisk(), "Save trimmed is an explicit save");
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        // Run 4 took "trim 4", so this share's fresh trim is "trim 5".
        Check.Equal(5, rig.TrimsOnDisk(), "after Save trimmed the memory was gone: the share trims again");

        // Runs 2 and 3 list the same name because the unchanged selection reused the file. "trim
        // 4" does not appear here, because it came from Save trimmed, which opens no picker.
        Check.Equal(["source (trim).mp4", "source (trim 2).mp4", "source (trim 2).mp4",
            "source (trim 3).mp4", "source (trim 5).mp4"], picked.ToArray());
    }

    [UnitTest]
    public static void With_Replace_original_the_copy_is_taken_from_the_replaced_file_and_a_retry_does_not_trim_again() {
        // "Replace original": the editor trims the clip's OWN file, not a new one. The copy the
        // menu offers must then be taken from the entry as it NOW describes - otherwise a second
        // copy would be cut out of the already-trimmed file, silently losing more footage - and
        // a copy that comes back refused must not trim the file a second time on the retry.
        using var rig = new Rig(token: true, cloud: true);
        using var win = new Win(rig.Entry);
        var w = win.Window;
        string source = rig.Entry.Path;
        long original = new FileInfo(source).Length;
        // This link belongs to the old content. Trimming in place must clear it.
        rig.Entry.SydalorLink = "https://sydalor.example/old";            // the old content's link
        w.Timeline.SelectionStart = 1;
        w.Timeline.SelectionEnd = 4;
        w.ReplaceCheck.IsChecked = true;

        string target = Path.Combine(rig.Dir.File("elsewhere"), "copy.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var got = new List<ClipEntry>();
        rig.App.SaveTargetPicker = e => { got.Add(e); return null; };   // the dialog comes back empty
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.True(got.Count == 1 && got[0] == rig.Entry, "the copy is of the (replaced) clip itself");
        Check.True(rig.Entry.SydalorLink == null, "the link of the old content is cleared");
        // The selection runs from 1 to 4, so the trimmed entry should last about 3 s.
        Check.Near(3, rig.Entry.Duration, 0.01, "the entry describes the trimmed file");
        long afterTrim = new FileInfo(source).Length;
        Check.True(afterTrim != original, "the original was replaced by the shorter file");

        // A trim made IN PLACE leaves no separate file.
        Check.Equal(0, rig.TrimsOnDisk(), "no separate trim file: it took the original's name");

        // The retry's copy comes from that same, now-trimmed file, and it is not trimmed again
        // (the editor started over on the replaced file, so the selection is the whole of it).
        Check.True(Enabled(w), "enabled again");
        // The editor reopens on the replaced file with Replace original unchecked.
        Check.False(w.ReplaceCheck.IsChecked == true, "the editor started over on the replaced file");
        Check.Contains(w.StatusText.Text, "no copy saved. Choose again to share it.");
        rig.App.SaveTargetPicker = e => { got.Add(e); return target; }; // the retry picks a copy destination
        Wait(w.SaveAsync(share: true, ShareChoice.SaveCopy));
        Check.Equal(2, got.Count);
        Check.True(got[1] == rig.Entry);
        // The file is the same length as after the first trim, so the retry did not trim the file
        // again.
        Check.Equal(afterTrim, new FileInfo(source).Length, "the replaced file was not trimmed again");
        Check.Equal(afterTrim, new FileInfo(target).Length, "the copy is the replaced file");
        Check.Equal(0, rig.TrimsOnDisk(), "and still no extra trim file");
    }

    // ---- Geometry -------------------------------------------------------------------

    /// <summary>
    /// The editor window measured and arranged at the given size, with its share buttons updated.
    /// </summary>
    internal static (TrimWindow Window, FrameworkElement Root) LayOutSplit(
            TrimWindow window, double width = MinWidth, double height = MinHeight) {
        // Update the buttons before measuring, so the split or plain button is already shown and
        // the layout reflects it.
        window.UpdateShareButtons();
        var root = (FrameworkElement)window.Content;
        root.Measure(new System.Windows.Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        // Run one layout pass, so ActualWidth and TranslatePoint give final values before anything
        // is read.
        root.UpdateLayout();
        return (window, root);
    }

    [UnitTest]
    public static void The_split_button_fits_the_trim_windows_button_row_at_minimum_width_with_slack_and_no_overlap() {
        using var rig = new Rig(token: true, cloud: true);
        using var win = new Win(rig.Entry);
        var (w, root) = LayOutSplit(win.Window);
        Check.True(w.SaveShareSplit.Visibility == Visibility.Visible &&
                   w.SaveShareButton.Visibility != Visibility.Visible, "split state");

        // This is the control's X offset within the arranged root, so controls in different panels
        // can be compared.
        double Left(FrameworkElement e) => e.TranslatePoint(new System.Windows.Point(0, 0), root).X;
        double Right(FrameworkElement e) => Left(e) + e.ActualWidth;
        // This is the bar's inner width. The row's desired width must leave at least RequiredSlack
        // (8 px) of it unused.
        double contentWidth = w.BottomBar.ActualWidth - w.BottomBar.Padding.Left - w.BottomBar.Padding.Right;

        Check.True(w.SaveButtons.DesiredSize.Width <= contentWidth - RequiredSlack,
            $"the button row needs {w.SaveButtons.DesiredSize.Width:0.0} of {contentWidth:0.0} px");
        // The arrow's right edge is the window width minus 1 and minus the bar's right padding.
        // For example, 720 - 1 - padding 8 gives 711. The 0.6 tolerance absorbs layout rounding.
        Check.Near(MinWidth - 1 - w.BottomBar.Padding.Right, Right(w.SaveShareArrow), 0.6,
            "the arrow ends at the bar's right content edge");
        Check.True(Right(w.ReplaceCheck) <= Left(w.SaveButton) + 0.01,
            "Replace original ends before Save trimmed");
        Check.True(Right(w.SaveButton) <= Left(w.SaveShareMain) + 0.01,
            "Save trimmed ends before Save & share");
        Check.Near(Right(w.SaveShareMain), Left(w.SaveShareArrow), 0.6, "the two halves touch");
        Check.True(Right(w.StatusText) <= Left(w.ReplaceCheck) + 0.01,
            "the status line ends before the buttons");
        Check.True(w.SaveShareMain.ActualWidth > 0 && w.SaveShareArrow.ActualWidth > 0,
            "both halves have a size");
    }


    /// <summary>One shot per theme, the editor wide enough for its labels.</summary>
    internal static void Shots(string folder, string theme) {
        using var rig = new Rig(token: true, cloud: true);
        using var win = new Win(rig.Entry);
        // 940 × 720 is wide enough that no label is clipped in the screenshot.
        var (_, root) = LayOutSplit(win.Window, width: 940, height: 720);    // wide enough for the labels
        ToastShareLayoutTests.SaveShot(root, folder, $"trim-split-{theme}");
    }


    // ---- Helpers --------------------------------------------------------------------

    /// <summary>
    /// The save is not instant: pump the test thread's dispatcher until it has finished, then
    /// surface its outcome.
    /// </summary>
    static void Wait(Task task) {
        // The save continues on this thread's dispatcher, so blocking on the task without pumping
        // would never let it finish. GetResult then rethrows any exception from the save, so the
        // test sees it.
        ScreenshotUploadTests.Pump(() => task.IsCompleted, "the save");
        task.GetAwaiter().GetResult();
    }


    /// <summary>An HTTP stand-in that only counts attempts, so an upload can fail with no network.</summary>
    sealed class Offline : HttpMessageHandler {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            // Count before throwing, so every attempt is recorded even though each one fails.
            // Interlocked keeps the count right if the client calls in from another thread.
            Interlocked.Increment(ref Requests);
            throw new HttpRequestException("no route");
        }
    }

    /// <summary>
    /// The editor window, closed when the test ends unless it already closed itself.
    /// </summary>
    internal sealed class Win : IDisposable {
        public readonly TrimWindow Window;
        public bool Closed { get; private set; }

        public Win(ClipEntry entry) {
            // Window.Close raises Closed; Dispose checks the flag so it does not close a window
            // the editor already closed itself.
            Window = new TrimWindow(entry, true);
            Window.Closed += (_, _) => Closed = true;
        }

        public void Dispose() {
            try {
                if (!Closed) Window.Close();
            } catch (Exception ex) { Log.Warn("test window close: " + ex.Message); }
        }
    }

    /// <summary>A temp folder wired into the app singleton - the editor saves a real trim file in it.</summary>
    internal sealed class Rig : IDisposable {
        public readonly AppController App;
        public readonly ClipEntry Entry;
        public readonly TempDir Dir = new();
        readonly string? _override = Settings.DirOverride;
        /// <summary>
        /// This starts empty so that TrimsOnDisk and Dispose still have a value if the constructor
        /// throws early.
        /// </summary>
        readonly string _clips = "";
        /// <summary>
        /// Capture the current singleton before the AppController constructor below replaces it, so
        /// Dispose can put it back. The property is read through reflection, and Dispose invokes
        /// its non-public setter.
        /// </summary>
        readonly AppController? _previous = typeof(AppController).GetProperty("Instance")!.GetValue(null) as AppController;

        /// <summary>
        /// <paramref name="token"/> sets a fake Sydalor token, <paramref name="cloud"/> the
        /// cloud-sharing flag - what decides whether the editor shows "Save &amp; share" split
        /// or plain "Save &amp; share".
        /// </summary>
        public Rig(bool token, bool cloud) {
            // On any failure part-way through, Dispose undoes whatever was already set up (the
            // settings directory, the temp folder and the singleton), and then the exception is
            // rethrown. App may still be null at that point, so Dispose uses App?.
            try {
            Settings.DirOverride = Dir.Path;
            _clips = Dir.File("clips");
            Directory.CreateDirectory(_clips);
            var s = Settings.FromJson("{}");
            s.ClipsFolder = _clips;
            s.CloudSharingEnabled = cloud;
            if (token) s.SydalorToken = "eup_token";
            App = new AppController(s, new Updater(s));

            string path = Path.Combine(_clips, "source.mp4");
            // The synthetic clip is 6 s long, which matches the duration registered with the
            // library.
            SyntheticClip.Write(path, 6);
            Entry = App.Library.Add(path, 6, new FileInfo(path).Length);
            } catch { Dispose(); throw; }
        }

        /// <summary>The trim files in the clips folder.</summary>
        public int TrimsOnDisk() => Directory.GetFiles(_clips, "*(trim*).mp4").Length;

        public void Dispose() {
            try {
                App?.Dispose();
                // Flush after App.Dispose, so any saves that disposal queues also run before the
                // temp folder is deleted.
                FlushQueuedSaves();
            } catch (Exception ex) { Log.Warn("test rig dispose: " + ex.Message); } finally {
                // Restore the singleton the constructor found, in the finally block so it happens
                // even when dispose throws. Otherwise an AppController disposed here would stay
                // reachable as Instance for the tests that run after this one.
                typeof(AppController).GetProperty("Instance")!.GetSetMethod(true)!.Invoke(null, [_previous]);
                Settings.DirOverride = _override;
                Dir.Dispose();
            }
        }

        /// <summary>
        /// Lets the work queued on the dispatcher run before the rig goes, so nothing is left
        /// pending behind the test.
        /// </summary>
        static void FlushQueuedSaves() {
            bool idle = false;
            // ApplicationIdle is below every normal priority, so this flag is set only after all
            // work queued ahead of it has run. The pump then waits at most 5000 ms for that.
            Dispatcher.CurrentDispatcher.BeginInvoke(() => idle = true, DispatcherPriority.ApplicationIdle);
            ScreenshotUploadTests.Pump(() => idle, "queued saves", timeoutMs: 5000);
        }
    }
}
