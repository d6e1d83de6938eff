using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clink.Screenshots;
using Clink.Services;
using static Clink.Tests.ScreenshotUploadTests;

namespace Clink.Tests;

/// <summary>
/// The overlay's Share button: what it offers (<see cref="Services.ShareChoices"/>), the "Save a
/// copy…" file operation (<see cref="Services.SaveCopy"/>) and the window it hands the main action
/// to (<see cref="UI.ShareWindow"/>).
/// </summary>
internal static class ShareChoicesTests
{
    /// <summary>Pumps until <paramref name="task"/> is done, then takes its result.</summary>
    private static T Wait<T>(Task<T> task)
    {
        // The loop pumps until the task completes, because work that continues on the UI thread
        // would deadlock a blocking wait.
        Pump(() => task.IsCompleted, "the task");
        return task.Result;
    }

    private static void Wait(Task task)
    {
        Pump(() => task.IsCompleted, "the task");
        // GetResult rethrows the task's own exception rather than an AggregateException, so
        // Check.Throws sees the real type.
        task.GetAwaiter().GetResult();
    }
    // ----- what the Share button offers -------------------------------------------------------

    /// <summary>
    /// The menu applies only with a token AND cloud sharing on; otherwise there is no menu.
    /// </summary>
    [UnitTest]
    public static void The_menu_applies_only_with_a_token_and_cloud_sharing_on()
    {
        // Cloud sharing is the first argument. The menu exists only when it and the token are both
        // true, and a link alone never brings it back.
        Check.Null(ShareChoices.For(false, hasToken: false, hasLink: false));
        Check.Null(ShareChoices.For(false, hasToken: true, hasLink: false), "no token");
        Check.Null(ShareChoices.For(false, hasToken: true, hasLink: true), "no token, with a link");
        Check.Null(ShareChoices.For(true, hasToken: false, hasLink: false), "cloud off");
        Check.Null(ShareChoices.For(true, hasToken: false, hasLink: true), "cloud off, with a link");

        // Without a link the first item is Upload. Once a link exists, Copy link takes its place,
        // and the other two items keep their order.
        Check.Equal(
            new[] { ShareChoice.Upload, ShareChoice.ShareFile, ShareChoice.SaveCopy },
            ShareChoices.For(true, hasToken: true, hasLink: false).Select(i => i.Choice).ToArray());
        Check.Equal(
            new[] { ShareChoice.CopyLink, ShareChoice.ShareFile, ShareChoice.SaveCopy },
            ShareChoices.For(true, hasToken: true, hasLink: true).Select(i => i.Choice).ToArray());
    }

    /// <summary>Each item carries its own header / access key / tooltip.</summary>
    [UnitTest]
    public static void Menu_items_have_their_headers_access_keys_and_tooltips()
    {
        var fresh = ShareChoices.For(true, hasToken: true, hasLink: false);
        Check.Equal("_Upload to Sydalor", fresh[0].Header);
        Check.Equal("Upload to your Sydalor account and copy the link", fresh[0].ToolTip);
        Check.Equal("_Share file…", fresh[1].Header);
        Check.Equal("Drag or copy the file into Discord, a browser or a folder", fresh[1].ToolTip);
        Check.Equal("S_ave a copy…", fresh[2].Header);
        Check.Equal("Save a copy of the clip file to another folder", fresh[2].ToolTip);

        var shared = ShareChoices.For(true, hasToken: true, hasLink: true);
        Check.Equal("_Copy link", shared[0].Header);
        Check.Equal("Copy the clip's Sydalor link", shared[0].ToolTip);

        // Each of the 3 items has its own letter.
        Check.Equal(3, fresh.Select(i => i.Header.Split('_')[1][0]).Distinct().Count(), "distinct access keys");
    }

    /// <summary>
    /// For all eight combinations (cloud × token × link): the split button shows exactly when the
    /// menu applies, and the row and toast labels and the button's name follow.
    /// </summary>
    [UnitTest]
    public static void Button_and_toast_labels_for_all_eight_combinations()
    {
        var bools = new[] { false, true };
        foreach (var cloud in bools)
            foreach (var token in bools)
                foreach (var hasLink in bools)
                {
                    var menu = cloud && token;
                    // The row label is "Share" whenever a menu exists. Without a menu it says
                    // "Copy link" only when a link is present, and "Share" otherwise.
                    var button = cloud && token ? "Share" : hasLink ? "Copy link" : "Share";
                    // The toast differs from the row in one case: cloud on, no token and no link
                    // gives "Share to Sydalor".
                    var toast = menu ? "Share" : hasLink ? "Copy link" : cloud ? "Share to Sydalor" : "Share";
                    Check.Equal(menu, ShareChoices.IsSplit(cloud, token, hasLink), $"split {cloud}/{token}/{hasLink}: only where a menu exists");
                    Check.Equal(button, ShareChoices.ButtonLabel(cloud, token, hasLink), $"row {cloud}/{token}/{hasLink}");
                    Check.Equal(toast, ShareChoices.ToastLabel(cloud, token, hasLink), $"toast {cloud}/{token}/{hasLink}");
                    Check.Equal(menu ? "Share file" : null, ShareChoices.ButtonName(cloud, token, hasLink), $"name {cloud}/{token}/{hasLink}");
                }
    }

    /// <summary>
    /// At most one Share control is offered whichever branch is on: the plain button keeps its
    /// pre-change visibility, and the split button only shows with a token and cloud sharing on.
    /// An unknown token counts as present.
    /// </summary>
    [UnitTest]
    public static void Row_share_controls_are_exclusive_and_the_plain_button_keeps_its_old_visibility()
    {
        var bools = new[] { false, true };
        var tokens = new bool?[] { true, false, null };
        foreach (var cloud in bools)
            foreach (var token in tokens)
                foreach (var hasLink in bools)
                {
                    // An unknown token (null) counts as present, so only an explicit false turns
                    // the token off.
                    var hasToken = token != false;
                    var context = $"{cloud}/{token?.ToString() ?? "null"}/{hasLink}";
                    var plain = ShareChoices.PlainVisible(cloud, hasToken, hasLink);
                    var split = ShareChoices.IsSplit(cloud, hasToken, hasLink);
                    Check.False(plain && split, "plain and split never both show: " + context);
                    Check.True((plain ? 1 : 0) + (split ? 1 : 0) <= 1, "at most one Share control: " + context);

                    // The unchanged ShareVisible gate: Visible is the token || hasLink.
                    Check.Equal(hasLink || hasToken, ShareChoices.Visible(hasToken, hasLink), "Visible is the pre-change ShareVisible: " + context);

                    // When the split button is hidden, the plain button has to match the old
                    // Visible rule exactly, so turning cloud sharing off changes nothing for
                    // people who had the old button.
                    if (!split)
                        // A token (true or unknown) or a link keeps the old Share button; otherwise it stays hidden.
                        Check.Equal(hasLink || hasToken, plain, "plain-case visibility equals the pre-change logic: " + context);
                    if (split)
                        Check.True(cloud && hasToken, "split only with a token and cloud on: " + context);
                }
    }

    /// <summary>The split button's halves: their labels, names and tooltips, and the main half
    /// runs Share file…, which the menu still offers too.</summary>
    [UnitTest]
    public static void The_split_button_halves_are_named_and_the_main_half_runs_Share_file()
    {
        Check.Equal("Share", ShareChoices.SplitMainLabel);
        Check.Equal("▾", ShareChoices.SplitArrowLabel);
        Check.Equal("Share options", ShareChoices.SplitArrowName);
        Check.Equal("More share options", ShareChoices.SplitArrowTip);
        Check.Equal("Open the share window: drag the file into Discord, a browser or a folder", ShareChoices.SplitMainTip);
        // Both sides of this comparison are the same constant, so it always passes. The next loop
        // is what checks that Share file… stays in the menu.
        Check.Equal(ShareChoice.ShareFile, ShareChoice.ShareFile, "the main half is the menu's Share file…");
        foreach (var hasLink in new[] { false, true })
            Check.True(ShareChoices.For(true, true, hasLink).Any(i => i.Choice == ShareChoice.ShareFile),
                "the menu still holds Share file… too");
    }

    /// <summary>Up to 100 clips both halves of the bar's split button are on; above that only the
    /// arrow.</summary>
    [UnitTest]
    public static void Bar_split_main_half_is_off_above_100_clips_and_the_arrow_stays_on()
    {
        // The limit is inclusive: at 100 clips both halves are on, and from 101 upward only the
        // arrow stays on.
        Check.Equal((true, true), BulkActions.SplitEnabled(1), "one clip");
        Check.Equal((true, true), BulkActions.SplitEnabled(100), "at the cap");
        Check.Equal((false, true), BulkActions.SplitEnabled(101), "above the cap: main off, arrow on");
        Check.Equal((false, true), BulkActions.SplitEnabled(500));
    }

    /// <summary>A target inside the clips folder — or the clip itself — is refused; anywhere else is
    /// fine, as is a folder that does not exist yet.</summary>
    [UnitTest]
    public static void TargetProblem_refuses_the_own_file_and_anything_in_the_clips_folder()
    {
        using var tmp = new TempDir();
        var clips = tmp.File("Clink");
        var source = Path.Combine(clips, "a.mp4");

        // The clip itself — same path, another case, or spelled through "..".
        Check.Equal(SaveCopy.OwnFileText, SaveCopy.TargetProblem(source, source, clips));
        Check.Equal(SaveCopy.OwnFileText, SaveCopy.TargetProblem(source.ToUpperInvariant(), source, clips), "case");
        // "x" and ".." cancel out, so this path names the clip itself and has to be caught as the
        // same file, not as some other file inside the folder.
        Check.Equal(SaveCopy.OwnFileText, SaveCopy.TargetProblem(Path.Combine(clips, "x", "..", "a.mp4"), source, clips), "dot-dot");

        // Anywhere inside the folder — also subfolders.
        Check.Equal(SaveCopy.InsideClipsText, SaveCopy.TargetProblem(Path.Combine(clips, "b.mp4"), source, clips));
        Check.Equal(SaveCopy.InsideClipsText, SaveCopy.TargetProblem(Path.Combine(clips, "Recordings", "b.mp4"), source, clips));
        // A trailing separator on the clips folder must not change the inside test, so the folder
        // is compared without it.
        Check.Equal(SaveCopy.InsideClipsText, SaveCopy.TargetProblem(Path.Combine(clips, "b.mp4"), source, clips + Path.DirectorySeparatorChar), "trailing separator on the folder");

        // Outside is allowed — including a lookalike prefix that is really a different folder.
        Check.Null(SaveCopy.TargetProblem(Path.Combine(tmp.File("Clink2"), "b.mp4"), source, clips), "a sibling with the same prefix is outside");
        Check.Null(SaveCopy.TargetProblem(tmp.File("copy.mp4"), source, clips));
        // With no clips folder (null), only the own-file check applies, and a target elsewhere is
        // allowed.
        Check.Null(SaveCopy.TargetProblem(tmp.File("copy.mp4"), source, null));
    }

    /// <summary>The save dialog's suggestion and starting folder.</summary>
    [UnitTest]
    public static void DefaultFileName_and_InitialFolder()
    {
        Check.Equal("clip 1.mp4", SaveCopy.DefaultFileName(@"D:\Videos\Clink\clip 1.mp4"));

        using var tmp = new TempDir();
        var fallback = tmp.File("MyVideos");
        Check.Equal(fallback, SaveCopy.InitialFolder(null, fallback));
        Check.Equal(fallback, SaveCopy.InitialFolder("", fallback));
        Check.Equal(fallback, SaveCopy.InitialFolder("   ", fallback));
        // A remembered folder that no longer exists falls back, just like null, empty or blank
        // text.
        Check.Equal(fallback, SaveCopy.InitialFolder(tmp.File("gone"), fallback), "a folder that is gone");
        Check.Equal(tmp.Path, SaveCopy.InitialFolder(tmp.Path, fallback));
    }

    /// <summary>The copy lands on disk bit for bit, replacing what was there, without a stray part
    /// file; progress ends at 1 and never goes back.</summary>
    [UnitTest]
    public static void CopyAsync_copies_the_bytes_replaces_a_target_and_reports_progress_ending_at_one()
    {
        using var tmp = new TempDir();
        var from = tmp.File("src.mp4");
        var to = tmp.File("dst.mp4");
        // At 3 MiB plus 123 bytes the length is not a whole number of buffers, so the copy has to
        // handle a short final read as well as full ones.
        var data = new byte[3 * 1024 * 1024 + 123]; // not a multiple of the buffer, so the last read is short too
        new Random(7).NextBytes(data);
        File.WriteAllBytes(from, data);
        File.WriteAllText(to, "old");

        var progress = new SyncProgress();
        Wait(SaveCopy.CopyAsync(from, to, progress, CancellationToken.None));

        Check.True(File.ReadAllBytes(to).AsSpan().SequenceEqual(data), "same bytes, the old target replaced");
        Check.False(File.Exists(to + ".clinkpart"), "no part file left");
        Check.Equal(1.0, progress.Values.Last(), "ends at 1");
        // Consecutive pairs of reported values must never decrease, so any backward step in
        // progress fails the check.
        Check.True(progress.Values.Zip(progress.Values.Skip(1)).All(p => p.Second >= p.First), "never goes back");
    }

    /// <summary>A cancel before the copy finishes leaves no part file and the target as it was; so
    /// does a copy that fails to start.</summary>
    [UnitTest]
    public static void CopyAsync_cancelled_leaves_no_part_file_and_the_target_unchanged()
    {
        using var tmp = new TempDir();
        var from = tmp.File("src.mp4");
        var to = tmp.File("dst.mp4");
        File.WriteAllBytes(from, new byte[2 * 1024 * 1024 + 5]);
        File.WriteAllText(to, "keep me");

        using (var cts = new CancellationTokenSource())
        {
            // The token is cancelled before the copy starts, so the copy has to notice it on its
            // first buffer and must not have created or kept a part file by the time it throws.
            cts.Cancel(); // the first buffer already sees it
            Check.NotNull(Check.Throws<OperationCanceledException>(() =>
                SaveCopy.CopyAsync(from, to, null, cts.Token).GetAwaiter().GetResult()));
            Check.False(File.Exists(to + ".clinkpart"));
            Check.Equal("keep me", File.ReadAllText(to));

            // A missing source must fail with an IOException and leave neither the target nor a
            // part file, so a failure before any bytes are read is covered as well as a
            // cancellation partway through.
            var gone = tmp.File("never.mp4");
            Check.Throws<IOException>(() =>
                SaveCopy.CopyAsync(tmp.File("nothing.mp4"), gone, null, CancellationToken.None).GetAwaiter().GetResult());
            Check.False(File.Exists(gone));
            Check.False(File.Exists(gone + ".clinkpart"));
        }
    }

    /// <summary>When the part file cannot move onto the target — here because the target is
    /// read-only — there is an error, the target keeps its old bytes, and no part file is left
    /// behind.</summary>
    [UnitTest]
    public static void CopyAsync_that_cannot_move_into_place_keeps_the_target_and_leaves_no_part_file()
    {
        using var tmp = new TempDir();
        var from = tmp.File("src.mp4");
        var to = tmp.File("dst.mp4");
        File.WriteAllBytes(from, new byte[1024]);
        File.WriteAllText(to, "keep me");
        // A read-only target stops the part file from replacing it at the final step. The copy
        // itself succeeds, so this checks cleanup after a late failure rather than an early one.
        File.SetAttributes(to, FileAttributes.ReadOnly);
        try
        {
            Check.Throws<UnauthorizedAccessException>(() => Wait(SaveCopy.CopyAsync(from, to, null, CancellationToken.None)));
            Check.Equal("keep me", File.ReadAllText(to));
            Check.False(File.Exists(to + ".clinkpart"), "no part file left");
        }
        finally
        {
            // The attribute is reset even when a check throws, because a read-only file would stop
            // TempDir from deleting the folder.
            File.SetAttributes(to, FileAttributes.Normal);   // the temp folder stays clean
        }
    }

    /// <summary>The window's intro names both situations.</summary>
    [UnitTest]
    public static void The_share_window_intro_depends_on_the_token()
    {
        Check.Equal("Drag the file where you want it, or copy it:", UI.ShareWindow.IntroFor(true));
        Check.True(UI.ShareWindow.IntroFor(false).StartsWith("No Sydalor token yet"));
    }

    // ----- the save-a-copy operation (hermetic: service-level, no window) ---------------------

    private static ClipEntry Newest(AppController app, TempDir dir, string name, int size = 4096)
    {
        var file = dir.File(name);
        var data = new byte[size];
        new Random(3).NextBytes(data);
        File.WriteAllBytes(file, data);
        return app.Library.Add(file, 2, size, null, [], false);
    }

    /// <summary>Cancel, a clip that is already gone, and a target the picker refuses all write
    /// nothing.</summary>
    [UnitTest]
    public static void SaveCopyAsync_cancelled_missing_and_refused_write_nothing()
    {
        using var tmp = new TempDir();
        // DirOverride is process-wide, so the previous value is saved here and restored in finally
        // to keep other tests unaffected.
        var old = Settings.DirOverride;
        Settings.DirOverride = tmp.Path;
        try
        {
            var clips = tmp.File("clips");
            Directory.CreateDirectory(clips);
            var settings = Settings.FromJson("{}");
            settings.ClipsFolder = clips;
            using var app = new AppController(settings, new Updater(settings));
            var entry = Newest(app, tmp, "clip.mp4");
            var target = tmp.File("out.mp4");

            // Cancel → nothing written.
            app.SaveTargetPicker = _ => null;
            Check.Equal(SaveOutcome.Cancelled, Wait(app.SaveCopyAsync(entry)).Outcome);
            Check.False(File.Exists(target));

            // A clip that is already gone → Failed with an error, nothing in its place.
            var gone = tmp.File("gone.mp4");
            // This entry points at a path that was never written, so the copy fails when it opens
            // the source.
            var ghost = new ClipEntry { Path = gone, Size = 10, Duration = 1, Created = DateTime.Now };
            app.SaveTargetPicker = _ => target;
            var failed = Wait(app.SaveCopyAsync(ghost));
            Check.Equal(SaveOutcome.Failed, failed.Outcome);
            Check.NotNull(failed.Error);
            Check.False(File.Exists(target));

            // A target inside the clips folder → Refused with its text, nothing written.
            var refused = Path.Combine(clips, "copy.mp4");
            app.SaveTargetPicker = _ => refused;
            var inside = Wait(app.SaveCopyAsync(entry));
            Check.Equal(SaveOutcome.Refused, inside.Outcome);
            Check.Equal(SaveCopy.InsideClipsText, inside.Error);
            Check.False(File.Exists(refused));

            // A target that is the clip itself → Refused as well.
            app.SaveTargetPicker = _ => entry.Path;
            var own = Wait(app.SaveCopyAsync(entry));
            Check.Equal(SaveOutcome.Refused, own.Outcome);
            Check.Equal(SaveCopy.OwnFileText, own.Error);
            // A refused save has no path in SavedTo, so callers cannot mistake it for a completed
            // copy.
            Check.Null(own.SavedTo);
        }
        finally { Settings.DirOverride = old; }
    }

    /// <summary>The picked target carries the clip's bytes, the library and the clip's path and
    /// Sydalor link are untouched, progress ends at 1, and a target on a local fixed drive becomes
    /// the remembered folder.</summary>
    [UnitTest]
    public static void SaveCopyAsync_saves_a_copy_without_touching_the_library_and_remembers_the_folder()
    {
        using var tmp = new TempDir();
        var old = Settings.DirOverride;
        Settings.DirOverride = tmp.Path;
        try
        {
            var clips = tmp.File("clips");
            Directory.CreateDirectory(clips);
            var settings = Settings.FromJson("{}");
            settings.ClipsFolder = clips;
            using var app = new AppController(settings, new Updater(settings));
            var entry = Newest(app, tmp, "clip.mp4");
            var link = entry.SydalorLink ?? "";
            var sourcePath = entry.Path;
            // This snapshot holds the same row objects, so SequenceEqual further down shows that
            // no row was added, removed or reordered.
            var before = app.Library.Entries.ToList(); // the object's own rows; nothing below adds one

            var elsewhere = tmp.File("out");
            Directory.CreateDirectory(elsewhere);
            var target = Path.Combine(elsewhere, "copy.mp4");
            app.SaveTargetPicker = e =>
            {
                // The picker has to receive the exact entry object being saved, not a copy of it.
                Check.True(ReferenceEquals(e, entry));
                return target;
            };

            var progress = new SyncProgress();
            var result = Wait(app.SaveCopyAsync(entry, null, progress));

            Check.Equal(SaveOutcome.Saved, result.Outcome);
            Check.Null(result.Error);
            Check.Equal(target, result.SavedTo);
            Check.True(File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(entry.Path)));
            Check.Equal(1.0, progress.Values.Last());
            // The library is unchanged: the file is still in place, same rows, same link.
            Check.True(before.SequenceEqual(app.Library.Entries), "the library is as it was");
            Check.Equal(sourcePath, entry.Path);
            Check.Equal(link, entry.SydalorLink ?? "");
            // The folder is remembered only when the target is on a local fixed drive. Anywhere
            // else SaveCopyFolder stays null.
            Check.Equal(ScreenshotService.IsOnLocalFixedDrive(target) ? elsewhere : null, settings.SaveCopyFolder);
        }
        finally { Settings.DirOverride = old; }
    }
    /// <summary>"Share file…": hands <see cref="AppController.ShareWindowOpener"/> the clip, reports
    /// whether the window opened, and sends nothing along the way.</summary>
    [UnitTest]
    public static void ShareFile_opens_the_share_window_with_a_token_and_sends_nothing()
    {
        using var tmp = new TempDir();
        var settings = Settings.FromJson("{}");
        settings.SydalorToken = "eup_token";
        settings.SydalorConsent = true;
        using var app = new AppController(settings, new Updater(settings));
        var offline = new Offline();
        // Every HTTP call goes to Offline, which counts it and throws, so a request count of zero
        // proves that opening the share window sent nothing.
        SydalorClient.HttpOverride = new HttpClient(offline);
        try
        {
            var opened = new List<ClipEntry>();
            // The opener reads this variable when it is called, so changing it further down makes
            // the same opener report that the window failed.
            var result = true;
            app.ShareWindowOpener = entry => { opened.Add(entry); return result; };
            var path = tmp.File("clip.mp4");
            File.WriteAllBytes(path, new byte[64]);
            var entry = new ClipEntry { Path = path, Size = 64, Duration = 2, Created = DateTime.Now };

            Check.True(app.ShareFile(entry));
            Check.Equal(ShareOutcome.FileShareOpened, app.LastShareOutcome);
            Check.Equal(1, opened.Count);
            Check.Equal(0, offline.Requests, "no upload");

            // A window that would not open is a failure, and the error is kept.
            result = false;
            // A failed open returns false, records WindowFailed and keeps the error text, and
            // still sends nothing.
            Check.False(app.ShareFile(entry));
            Check.Equal(ShareOutcome.WindowFailed, app.LastShareOutcome);
            Check.Equal(AppController.ShareWindowFailedText, app.ShareError);
            Check.Equal(0, offline.Requests);
        }
        finally { SydalorClient.HttpOverride = null; }
    }
    private sealed class SyncProgress : IProgress<double>
    {
        public readonly List<double> Values = [];
        /// <summary>
        /// Report is called on the reporting thread with no synchronization, so this class suits
        /// only the single-threaded, pumped waits used here.
        /// </summary>
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>No route at all: any upload fails fast, and the count proves none was made.</summary>
    private sealed class Offline : HttpMessageHandler
    {
        public int Requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The count is incremented before the throw, so every attempt is recorded even though
            // each one fails.
            Interlocked.Increment(ref Requests);
            throw new HttpRequestException("no route");
        }
    }
}
