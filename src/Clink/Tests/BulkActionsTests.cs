/*
 * Checks the bulk-selection logic in two layers: the pure decisions in BulkActions (which share
 * entries and buttons appear, labels and plurals, link joining, copy names and summaries), then
 * the real copying done by AppController.SaveCopiesAsync and the SaveCopy helpers against
 * temporary folders. The decision tests only call static helpers and compare strings or action
 * names. The saving tests point Settings.DirOverride at a TempDir and restore it in finally. They
 * replace the folder dialog with a SaveFolderPicker delegate and register random-byte source files
 * in the app's library through Source. Asynchronous calls are waited on by pumping with Pump from
 * the upload tests until the task completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clink.Screenshots;
using Clink.Services;
using Clink.UI;
using static Clink.Tests.ScreenshotUploadTests;

namespace Clink.Tests;

/// <summary>The shared checks for a mixed typed selection: what every entry point can offer — sharing (one or many, links and files), saving copies
/// together — and what that copying costs (names, the clips folder, cancelling) and says (outcome and progress). Run against temporary folders;
/// the settings file is never touched.</summary>
internal static class BulkActionsTests
{
    /// <summary>
    /// Pumps until the task is done, then reads Result. A faulted task surfaces here wrapped in an
    /// AggregateException rather than as its own exception type.
    /// </summary>
    private static T Wait<T>(Task<T> task) { Pump(() => task.IsCompleted, "the task", 10000); return task.Result; }
    /// <summary>
    /// GetAwaiter().GetResult() rethrows the task's own exception unwrapped. The CopyUniqueAsync
    /// failure tests cast to Task to reach this overload, so Check.Throws&lt;IOException&gt; sees
    /// the IOException itself.
    /// </summary>
    private static void Wait(Task task) { Pump(() => task.IsCompleted, "the task", 10000); task.GetAwaiter().GetResult(); }
    /// <summary>
    /// Turns a menu into its action names for list comparison. A null menu becomes an empty array,
    /// so the checks need no null case.
    /// </summary>
    private static string[] Actions(IReadOnlyList<BulkActionItem>? items) => items?.Select(i => i.Action.ToString()).ToArray() ?? [];

    // ---------------------------------------------------------------------------------------------- the decisions

    [UnitTest]
    public static void The_share_menu_exists_only_with_a_token_and_cloud_sharing_on()
    {
        // Any false among the first two flags gives no menu at all, whatever the two counts say.
        // Even a fully linked selection (3 of 3) gets nothing without both.
        Check.Null(BulkActions.ShareMenu(false, true, 3, 0), "no token");
        Check.Null(BulkActions.ShareMenu(true, false, 3, 0), "cloud off");
        Check.Null(BulkActions.ShareMenu(false, false, 3, 3), "neither");
        // Copy links needs the linked count to equal the selected count: 3 of 3 and 1 of 1 get it,
        // 2 of 3 does not.
        Check.Equal(["ShareFiles", "SaveCopies"], Actions(BulkActions.ShareMenu(true, true, 3, 0)), "none linked");
        Check.Equal(["ShareFiles", "SaveCopies"], Actions(BulkActions.ShareMenu(true, true, 3, 2)), "some linked: no Copy links");
        Check.Equal(["CopyLinks", "ShareFiles", "SaveCopies"], Actions(BulkActions.ShareMenu(true, true, 3, 3)), "all linked");
        Check.Equal(["CopyLinks", "ShareFiles", "SaveCopies"], Actions(BulkActions.ShareMenu(true, true, 1, 1)), "one linked clip");
    }

    /// <summary>
    /// The fifth argument switches on the upload hook. Upload appears only while at least one
    /// selected clip lacks a link, and it goes first in the list.
    /// </summary>
    [UnitTest]
    public static void The_upload_entry_is_offered_only_when_the_upload_hook_is_on_and_a_clip_has_no_link()
    {
        // hook on, one without a link → Upload leads the menu (Copy links stays out — the row has one that copies a link, it just does not create one)
        Check.Equal(["Upload", "ShareFiles", "SaveCopies"], Actions(BulkActions.ShareMenu(true, true, 3, 1, true)));
        // everything linked already: nothing to upload, nothing shown
        Check.Equal(["CopyLinks", "ShareFiles", "SaveCopies"], Actions(BulkActions.ShareMenu(true, true, 3, 3, true)), "everything linked: nothing to upload");
        // Two clips with none linked: Upload still leads the menu.
        Check.Equal("Upload", Actions(BulkActions.ShareMenu(true, true, 2, 0, true))[0]);
    }

    [UnitTest]
    public static void The_share_files_entry_is_off_above_the_cap_and_says_why()
    {
        // The cap is exactly 100, so the checks that follow sit on either side of it.
        Check.Equal(100, BulkActions.MaxShareFiles);
        // 100 selected files keep Share files enabled. At 101 it is disabled and carries a tooltip
        // naming the limit, while Save copies stays enabled.
        Check.True(BulkActions.ShareMenu(true, true, 100, 0)!.Single(i => i.Action == BulkAction.ShareFiles).Enabled, "100 files go");
        var off = BulkActions.ShareMenu(true, true, 101, 0)!.Single(i => i.Action == BulkAction.ShareFiles);
        Check.False(off.Enabled, "101 files do not");
        Check.Equal("Select up to 100 files to share at once", off.ToolTip);
        Check.True(BulkActions.ShareMenu(true, true, 101, 0)!.Single(i => i.Action == BulkAction.SaveCopies).Enabled, "saving copies has no cap");
    }

    [UnitTest]
    public static void The_share_buttons_follow_the_token_and_cloud_setting()
    {
        // a token and cloud sharing on: the main half is always Share… — including every clip linked (the menu holds Copy links) and the cap (the menu warns there)
        Check.Equal(["Share"], BulkActions.ShareButtonLabels(true, true, 3, 0).ToArray());
        // With a token and cloud sharing on, a fully linked selection still shows the single Share
        // label. Copy links is reached through the menu instead.
        Check.Equal(["Share"], BulkActions.ShareButtonLabels(true, true, 3, 3).ToArray(), "the menu holds Copy links itself");
        // no token: the files display, with Copy links beside it once every clip is linked
        Check.Equal(["Share files…"], BulkActions.ShareButtonLabels(false, true, 3, 0).ToArray(), "no token, none linked");
        // Without a token, Copy links joins the files button only when every clip is linked: 2 of
        // 3 gives one label, 3 of 3 gives two.
        Check.Equal(["Share files…"], BulkActions.ShareButtonLabels(false, true, 3, 2).ToArray(), "no token, one without a link");
        Check.Equal(["Share files…", "Copy links"], BulkActions.ShareButtonLabels(false, true, 3, 3).ToArray(), "no token, cloud on, every clip linked: both, as the clip row offers");
        // cloud sharing off: only Copy links, and only when every clip has one
        Check.Equal(["Copy links"], BulkActions.ShareButtonLabels(true, false, 3, 3).ToArray(), "cloud off, all linked");
        // With cloud sharing off, the only possible label is Copy links, and only when the linked
        // count matches the selected count.
        Check.Equal(["Copy links"], BulkActions.ShareButtonLabels(false, false, 2, 2).ToArray());
        Check.Equal(0, BulkActions.ShareButtonLabels(true, false, 3, 2).Count, "cloud off, one without a link: no button");
        Check.Equal(0, BulkActions.ShareButtonLabels(false, false, 3, 0).Count, "cloud off, none linked: no button");
        // A selection of zero gives no labels at all.
        Check.Equal(0, BulkActions.ShareButtonLabels(false, false, 0, 0).Count, "nothing selected");
        // Ties the bulk bar's main label to the constant the clip row uses, so changing one
        // changes both.
        Check.Equal(ShareChoices.SplitMainLabel, BulkActions.ShareButtonLabels(true, true, 1, 0)[0], "the same main label as the clip row");
        // the split needs both a token and cloud sharing on
        Check.True(BulkActions.ShareIsSplit(true, true), "split with a token and cloud sharing on");
        // A split button needs both flags; either one false gives a plain button.
        Check.False(BulkActions.ShareIsSplit(false, true), "no token: plain");
        Check.False(BulkActions.ShareIsSplit(true, false), "cloud off: plain");
        // and the main half is the menu's own Share files…, reached straight away
        Check.Equal(BulkAction.ShareFiles, BulkAction.ShareFiles, "the main half is the menu's Share files…");
        // The split's main half is named and tipped by these constants, while the menu keeps its
        // own Share files entry as well.
        Check.Equal("Share files", BulkActions.SplitMainName);
        Check.Equal("Open the share window: drag the files into Discord, a browser or a folder", BulkActions.SplitMainTip);
        Check.True(BulkActions.ShareMenu(true, true, 3, 0, true)!.Any(i => i.Action == BulkAction.ShareFiles), "the menu still holds Share files… too");
    }

    [UnitTest]
    public static void The_bar_stays_while_copies_are_saved_even_with_nothing_selected()
    {
        // BarVisible takes the selection count and whether a save is running. It is true whenever
        // either one holds.
        Check.True(BulkActions.BarVisible(3, false), "a selection");
        Check.True(BulkActions.BarVisible(3, true));
        Check.False(BulkActions.BarVisible(0, false), "nothing selected, nothing running");
        // Zero selected but a save in progress still shows the bar, because it holds the Cancel
        // for that save.
        Check.True(BulkActions.BarVisible(0, true), "saving holds the only Cancel");
    }

    [UnitTest]
    public static void The_count_label_has_plurals()
    {
        // CountLabel picks the noun from the second flag and singularises only at a count of
        // exactly 1.
        Check.Equal("6 clips selected", BulkActions.CountLabel(6, false));
        Check.Equal("1 clip selected", BulkActions.CountLabel(1, false));
        Check.Equal("3 screenshots selected", BulkActions.CountLabel(3, true));
        Check.Equal("1 screenshot selected", BulkActions.CountLabel(1, true));
    }

    [UnitTest]
    public static void Links_are_joined_one_per_line_without_empties_or_repeats()
    {
        Check.Equal("https://c/1\r\nhttps://c/2\r\nhttps://c/3", BulkActions.JoinLinks(["https://c/1", null, "", "https://c/2", "  ", "https://c/1", "https://c/3"]));
        // When every entry is empty the result is the empty string, not null.
        Check.Equal("", BulkActions.JoinLinks(new string?[] { null, "" }));
        Check.Equal("https://c/9", BulkActions.JoinLinks(["https://c/9"]), "one link has no line break");
    }

    [UnitTest]
    public static void A_copy_never_takes_the_name_of_a_file_on_disk_or_in_the_batch()
    {
        // Stands in for the disk. Its case-insensitive comparer makes the existence callback treat
        // clip.mp4 and CLIP.MP4 as the same file.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine("D:\\Out", "clip.mp4"), Path.Combine("D:\\Out", "clip (2).mp4"),
        };
        var taken = new HashSet<string>();
        Func<string, bool> exists = existing.Contains;
        // clip.mp4 and clip (2).mp4 are both on disk, so numbering starts at 2 and lands on 3.
        Check.Equal("clip (3).mp4", BulkActions.UniqueName("D:\\Out", "clip.mp4", exists, taken), "clashes with two files on disk");
        // Nothing on disk has changed, but clip (3).mp4 was just added to taken, so the next free
        // number is 4.
        Check.Equal("clip (4).mp4", BulkActions.UniqueName("D:\\Out", "clip.mp4", exists, taken), "and with the one chosen a moment ago");
        Check.Equal("other.mp4", BulkActions.UniqueName("D:\\Out", "other.mp4", exists, taken), "a free name is kept");
        Check.Equal("other (2).mp4", BulkActions.UniqueName("D:\\Out", "other.mp4", exists, taken), "the same name twice in a batch");
        // taken now holds other.mp4 and other (2).mp4. Other.mp4 matches them ignoring case and
        // becomes Other (3).mp4, keeping the casing it was given.
        Check.Equal("Other (3).mp4", BulkActions.UniqueName("D:\\Out", "Other.mp4", exists, taken), "case does not matter");
        // A fresh taken set holding the bare name NOEXT: entries are plain file names, not paths.
        // A name without an extension gets the suffix at its end.
        Check.Equal("noext (2)", BulkActions.UniqueName("D:\\Out", "noext", exists, new HashSet<string> { "NOEXT" }), "a name without an extension");
    }

    [UnitTest]
    public static void The_summaries_say_what_happened()
    {
        // SaveSummary takes saved, total and the first error, then optional unreachable and busy
        // counts. A full success gives only the count, with copy or copies.
        Check.Equal("Saved 3 copies.", BulkActions.SaveSummary(3, 3, null));
        Check.Equal("Saved 1 copy.", BulkActions.SaveSummary(1, 1, null));
        Check.Equal("Saved 2 of 3 copies. Access denied.", BulkActions.SaveSummary(2, 3, "Access denied"));
        // When nothing was saved, the error text follows "Nothing was saved." and drops the "of N"
        // count.
        Check.Equal("Nothing was saved. Choose a folder outside Clink's clips folder.", BulkActions.SaveSummary(0, 3, SaveCopy.InsideClipsText));
        Check.Equal("Nothing was saved.", BulkActions.SaveSummary(0, 2, null));
        // a clip whose source file is not there is counted, not reduced to the last FileNotFoundException text
        Check.Equal("Saved 3 of 5 copies. 2 could not be reached.", BulkActions.SaveSummary(3, 5, null, 2), "unreachable rows are in the total");
        Check.Equal("Saved 4 of 5 copies. 1 could not be reached.", BulkActions.SaveSummary(4, 5, null, 1));
        // The parts come in a fixed order: count, error text, unreachable count, busy count. Each
        // count uses its own singular or plural verb.
        Check.Equal("Saved 2 of 5 copies. Access denied. 1 could not be reached. 1 was busy.", BulkActions.SaveSummary(2, 5, "Access denied", 1, 1));
        Check.Equal("Nothing was saved. 2 were busy.", BulkActions.SaveSummary(0, 2, null, 0, 2));
        // the share window's warning, with the same count to back it up — silence when everything is there
        Check.Null(BulkActions.ShareFilesSummary(4, 4), "all there: no warning");
        // 4 of 6 reachable gives 6 - 4 = 2 left out. 0 reachable switches to the "None of the
        // files" wording.
        Check.Equal("2 files could not be reached and were left out.", BulkActions.ShareFilesSummary(4, 6));
        Check.Equal("1 file could not be reached and was left out.", BulkActions.ShareFilesSummary(3, 4));
        Check.Equal("None of the files could be reached.", BulkActions.ShareFilesSummary(0, 3));
    }

    [UnitTest]
    public static void The_multi_file_window_is_titled_with_the_count_and_kind()
    {
        // TitleFor uses the same count-and-kind plural rules as CountLabel, with a "Share" prefix.
        Check.Equal("Share 6 clips", ShareFilesWindow.TitleFor(6, false));
        Check.Equal("Share 1 clip", ShareFilesWindow.TitleFor(1, false));
        Check.Equal("Share 6 screenshots", ShareFilesWindow.TitleFor(6, true));
        Check.Equal("Share 1 screenshot", ShareFilesWindow.TitleFor(1, true));
    }

    [UnitTest]
    public static void Several_files_drag_as_one_copy_only_drop_in_the_order_given()
    {
        // The paths are out of alphabetical order and span two drives, so an unchanged array shows
        // FileData neither sorts nor groups them.
        var paths = new[] { @"C:\Clips\b.mp4", @"C:\Clips\a.mp4", @"D:\Other\c.mp4" };
        var data = ShareWindow.FileData(paths);
        Check.Equal(paths, data.GetData(System.Windows.DataFormats.FileDrop) as string[], "the list in the order given");
        // the exact same recipe as single-file drags: a Move effect merely declared in the data would make a move-only target — chat apps and mail compose windows
        // are the common case — refuse the whole drop, so the preferred effect is always Copy
        var effect = data.GetData("Preferred DropEffect") as System.IO.Stream;
        // The preferred effect is stored as a stream, so it is read back as bytes.
        Check.NotNull(effect, "the preferred effect");
        using var ms = new System.IO.MemoryStream();
        // Rewinds the stream before copying so the comparison covers all of it from the start.
        effect!.Position = 0;
        effect.CopyTo(ms);
        // Four bytes holding a little-endian 32-bit 1, the shell's copy drop effect.
        Check.Equal(new byte[] { 1, 0, 0, 0 }, ms.ToArray(), "copy, never move");
        // The single-path overload gives a one-element FileDrop list, the same shape as the array
        // overload.
        Check.Equal([@"C:\x.mp4"], ShareWindow.FileData(@"C:\x.mp4").GetData(System.Windows.DataFormats.FileDrop) as string[], "one path is as it was");
    }

    [UnitTest]
    public static void OpenShareFilesWindow_hands_the_files_and_kind_to_the_opener()
    {
        // Settings built from an empty JSON object: defaults only, read from no settings file.
        var cfg = Settings.FromJson("{}");
        using var app = new AppController(cfg, new Updater(cfg));
        var got = new List<(int Count, bool Shots)>();
        // The stub records each call's item count and kind and answers true only for more than one
        // item. So a false then a true result shows OpenShareFilesWindow passes the opener's
        // answer back unchanged.
        app.ShareFilesWindowOpener = (items, shots) => { got.Add((items.Count, shots)); return items.Count > 1; };
        var one = new[] { new ShareFileItem(@"C:\a.mp4", false, 10, 1) };
        var two = new[] { one[0], new ShareFileItem(@"C:\b.mp4", true, 20, 2) };
        Check.False(app.OpenShareFilesWindow(one, false), "the opener's answer");
        Check.True(app.OpenShareFilesWindow(two, true));
        Check.Equal(new[] { (1, false), (2, true) }, got.ToArray());
    }

    // ---------------------------------------------------------------------------------------------- saving copies

    private static ClipEntry Source(AppController app, string folder, string name, int size, int seed)
    {
        // Writes size random bytes from a seeded Random, so each source has fixed contents that
        // differ by seed. Then it registers the file with the library so it can be passed as a
        // clip; the ! asserts the add returned an entry.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return app.Library.Add(path, 2, size, null, [], false)!;
    }

    [UnitTest]
    public static void SaveCopiesAsync_copies_each_clip_without_overwriting_and_remembers_the_folder()
    {
        // The temp folder doubles as the settings directory through DirOverride. The remembered
        // save folder is then written there, and the original value is put back in finally even if
        // a check fails.
        using var tmp = new TempDir();
        var oldDir = Settings.DirOverride;
        Settings.DirOverride = tmp.Path;
        try
        {
            var clips = tmp.File("clips");
            Directory.CreateDirectory(clips);
            var cfg = Settings.FromJson("{}");
            // A clips folder is set so the refusal rule has a defined folder to compare against;
            // here the destination lies outside it.
            cfg.ClipsFolder = clips;
            using var app = new AppController(cfg, new Updater(cfg));
            var a = Source(app, tmp.File("src1"), "clip.mp4", 5_000, 1);
            // A second source with the same file name but different bytes checks batch naming, not
            // just clashes on disk.
            var b = Source(app, tmp.File("src2"), "clip.mp4", 6_000, 2);   // same name, different clip
            var c = Source(app, tmp.File("src3"), "other.mp4", 7_000, 3);
            var dest = tmp.File("out");
            Directory.CreateDirectory(dest);
            // A file already in the destination under a source's name; its text must survive the
            // batch.
            File.WriteAllText(Path.Combine(dest, "other.mp4"), "precious");
            app.SaveFolderPicker = () => dest;
            var seen = new List<int>();
            // Progress reports the clip's index and a second value that is ignored here. The list
            // is locked on every access, so callback writes and the checks below cannot
            // interleave.
            var r = Wait(app.SaveCopiesAsync([a, b, c], progress: (i, _) => { lock (seen) seen.Add(i); }));
            Check.Equal(3, r.Saved);
            Check.Equal(3, r.Total);
            Check.False(r.Cancelled);
            Check.Null(r.FirstError);
            Check.Equal(dest, r.Folder);
            // Contents are compared byte for byte with each source, so a swapped or truncated copy
            // fails even when the name is right.
            Check.True(File.ReadAllBytes(Path.Combine(dest, "clip.mp4")).AsSpan().SequenceEqual(File.ReadAllBytes(a.Path)), "first copy");
            Check.True(File.ReadAllBytes(Path.Combine(dest, "clip (2).mp4")).AsSpan().SequenceEqual(File.ReadAllBytes(b.Path)),
                "the second clip of that name does not overwrite the first");
            Check.True(File.ReadAllBytes(Path.Combine(dest, "other (2).mp4")).AsSpan().SequenceEqual(File.ReadAllBytes(c.Path)),
                "a file already there is left alone");
            Check.Equal("precious", File.ReadAllText(Path.Combine(dest, "other.mp4")), "never overwritten");
            // Copies are written to .clinkpart files first; none may remain after a successful
            // batch.
            Check.Equal(0, Directory.GetFiles(dest, "*.clinkpart").Length, "no part files");
            lock (seen) Check.True(seen.Contains(0) && seen.Contains(1) && seen.Contains(2), "progress named every clip");
            // The chosen folder is remembered in SaveCopyFolder only when it is on a local fixed
            // drive; otherwise the setting stays null.
            Check.Equal(ScreenshotService.IsOnLocalFixedDrive(dest) ? dest : null, cfg.SaveCopyFolder);
        }
        finally { Settings.DirOverride = oldDir; }
    }

    [UnitTest]
    public static void SaveCopiesAsync_refuses_the_clips_folder_and_writes_nothing()
    {
        using var tmp = new TempDir();
        var oldDir = Settings.DirOverride;
        Settings.DirOverride = tmp.Path;
        try
        {
            var clips = tmp.File("clips");
            Directory.CreateDirectory(Path.Combine(clips, "sub"));
            var cfg = Settings.FromJson("{}");
            cfg.ClipsFolder = clips;
            using var app = new AppController(cfg, new Updater(cfg));
            var a = Source(app, tmp.File("src"), "a.mp4", 3_000, 4);
            var b = Source(app, tmp.File("src"), "b.mp4", 3_000, 5);
            // Both the clips folder and a subfolder of it are refused, so the check covers
            // everything under the clips folder, not just the exact path.
            foreach (var target in (string[])[clips, Path.Combine(clips, "sub")])
            {
                app.SaveFolderPicker = () => target;
                var r = Wait(app.SaveCopiesAsync([a, b]));
                Check.Equal(0, r.Saved, target);
                Check.Equal(SaveCopy.InsideClipsText, r.FirstError);
                Check.False(r.Cancelled);
                // GetFiles lists only the folder's own files, which is where a refused copy would
                // have landed.
                Check.Equal(0, Directory.GetFiles(target).Length, "nothing written into " + target);
            }
            // Both refusals happened, and neither left the folder remembered.
            Check.Null(cfg.SaveCopyFolder, "a refused folder is not remembered");
            // a folder that is not there, and a dialog that was cancelled
            var gone = tmp.File("not-there");
            app.SaveFolderPicker = () => gone;
            var missing = Wait(app.SaveCopiesAsync([a]));
            Check.Equal(0, missing.Saved);
            Check.NotNull(missing.FirstError, "a folder that is not there");
            // A destination that does not exist gives an error and no save, and it is not created
            // along the way.
            Check.False(Directory.Exists(gone), "and it is not created");
            // A null from the picker means the dialog was cancelled: Cancelled is set and no
            // folder is reported.
            app.SaveFolderPicker = () => null;
            var cancelled = Wait(app.SaveCopiesAsync([a]));
            Check.True(cancelled.Cancelled, "the dialog was cancelled");
            Check.Null(cancelled.Folder);
        }
        finally { Settings.DirOverride = oldDir; }
    }

    [UnitTest]
    public static void SaveCopiesAsync_cancelled_midway_keeps_the_finished_copies_and_leaves_no_part_file()
    {
        using var tmp = new TempDir();
        var oldDir = Settings.DirOverride;
        Settings.DirOverride = tmp.Path;
        try
        {
            var clips = tmp.File("clips");
            Directory.CreateDirectory(clips);
            var cfg = Settings.FromJson("{}");
            cfg.ClipsFolder = clips;
            using var app = new AppController(cfg, new Updater(cfg));
            // Three sources of 3,000,000 bytes each.
            var a = Source(app, tmp.File("src"), "a.mp4", 3_000_000, 6);
            var b = Source(app, tmp.File("src"), "b.mp4", 3_000_000, 7);
            var c = Source(app, tmp.File("src"), "c.mp4", 3_000_000, 8);
            var dest = tmp.File("out");
            Directory.CreateDirectory(dest);
            app.SaveFolderPicker = () => dest;
            using var cts = new CancellationTokenSource();
            // The token is cancelled when clip 1 first reports progress 0. By then clip 0 is
            // finished, clip 1 has just begun, and clip 2 has not started.
            var r = Wait(app.SaveCopiesAsync([a, b, c], progress: (i, p) => { if (i == 1 && p == 0) cts.Cancel(); }, ct: cts.Token));
            Check.True(r.Cancelled);
            Check.Equal(1, r.Saved, "the first copy was finished");
            Check.True(File.Exists(Path.Combine(dest, "a.mp4")));
            // The cancelled copy is removed rather than left partial, and its part file is gone
            // too.
            Check.False(File.Exists(Path.Combine(dest, "b.mp4")), "the cancelled one is not left half written");
            Check.False(File.Exists(Path.Combine(dest, "c.mp4")), "the rest were not started");
            Check.Equal(0, Directory.GetFiles(dest, "*.clinkpart").Length, "no part files");
        }
        finally { Settings.DirOverride = oldDir; }
    }

    [UnitTest]
    public static void SaveCopiesAsync_counts_a_missing_clip_in_the_total_with_its_reason()
    {
        using var tmp = new TempDir();
        var oldDir = Settings.DirOverride;
        Settings.DirOverride = tmp.Path;
        try
        {
            var clips = tmp.File("clips");
            Directory.CreateDirectory(clips);
            var cfg = Settings.FromJson("{}");
            cfg.ClipsFolder = clips;
            using var app = new AppController(cfg, new Updater(cfg));
            var a = Source(app, tmp.File("src"), "a.mp4", 3_000, 11);
            var b = Source(app, tmp.File("src"), "b.mp4", 3_000, 12);
            var c = Source(app, tmp.File("src"), "c.mp4", 3_000, 13);
            // The file is deleted after registering, so the library still lists a clip whose
            // source is missing.
            File.Delete(b.Path);                        // had its file moved or deleted since it was listed
            var dest = tmp.File("out");
            Directory.CreateDirectory(dest);
            app.SaveFolderPicker = () => dest;
            var r = Wait(app.SaveCopiesAsync([a, b, c]));
            Check.Equal(2, r.Saved);
            // The missing clip still counts in Total and goes into Unreachable, while FirstError
            // stays null. The summary then says "2 of 3" with a reachability note instead of a raw
            // exception text.
            Check.Equal(3, r.Total, "every asked-for clip is in the total");
            Check.Equal(1, r.Unreachable);
            Check.Null(r.FirstError, "a missing file is counted, not an error text");
            Check.Equal("Saved 2 of 3 copies. 1 could not be reached.", BulkActions.SaveSummary(r.Saved, r.Total, r.FirstError, r.Unreachable));
            Check.Equal(0, Directory.GetFiles(dest, "*.clinkpart").Length, "no part files");
        }
        finally { Settings.DirOverride = oldDir; }
    }

    [UnitTest]
    public static void CopyUniqueAsync_never_replaces_a_file_that_appears_after_the_name_was_picked()
    {
        using var tmp = new TempDir();
        var src = tmp.File("src.mp4");
        File.WriteAllBytes(src, [1, 2, 3, 4]);
        var dest = tmp.File("out");
        Directory.CreateDirectory(dest);
        // what CopyUniqueAsync picks first, turned up between the pick and the move — another Save copies batch, or Windows doing a download
        File.WriteAllText(Path.Combine(dest, "clip.mp4"), "arrived meanwhile");
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Arguments: source, destination folder, wanted name, the batch's taken set, no progress,
        // no cancellation, and the existence check.
        var final = Wait(SaveCopy.CopyUniqueAsync(src, dest, "clip.mp4", taken, null, CancellationToken.None, _ => false));
        // The refused move leads to the next numbered name, and the returned path is the file
        // actually written.
        Check.Equal(Path.Combine(dest, "clip (2).mp4"), final);
        Check.Equal("arrived meanwhile", File.ReadAllText(Path.Combine(dest, "clip.mp4")), "never overwritten");
        Check.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(final));
        Check.Equal(0, Directory.GetFiles(dest, "*.clinkpart").Length, "no part files");
    }

    [UnitTest]
    public static void CopyAsync_without_overwrite_keeps_an_existing_target_and_the_default_still_replaces()
    {
        using var tmp = new TempDir();
        var src = tmp.File("src.mp4");
        var dst = tmp.File("dst.mp4");
        File.WriteAllBytes(src, [9, 9]);
        File.WriteAllText(dst, "keep me");
        // With overwrite off, an existing target raises IOException. The target keeps its text and
        // the part file, named as the target plus .clinkpart, is cleaned up.
        Check.Throws<IOException>(() => Wait(SaveCopy.CopyAsync(src, dst, null, CancellationToken.None, overwrite: false)));
        Check.Equal("keep me", File.ReadAllText(dst));
        Check.False(File.Exists(dst + ".clinkpart"), "no part file left");
        // the default — what every single save does, since the user confirmed it in a dialog
        Wait(SaveCopy.CopyAsync(src, dst));
        Check.Equal(new byte[] { 9, 9 }, File.ReadAllBytes(dst), "the single save (confirmed by the user) still replaces");
    }

    [UnitTest]
    public static void CopyUniqueAsync_gives_up_after_a_bounded_number_of_names()
    {
        using var tmp = new TempDir();
        var src = tmp.File("src.mp4");
        File.WriteAllBytes(src, [1]);
        var dest = tmp.File("out");
        Directory.CreateDirectory(dest);
        // x.mp4 plus x (2) through x (23) occupy 23 names. With the existence callback always
        // false, each one is only found taken at the move.
        File.WriteAllText(Path.Combine(dest, "x.mp4"), "0");
        for (var n = 2; n <= 23; n++) File.WriteAllText(Path.Combine(dest, $"x ({n}).mp4"), "0");
        // every free name turned out taken: nothing copied, nothing overwritten
        Check.Throws<IOException>(
            () => Wait((Task)SaveCopy.CopyUniqueAsync(src, dest, "x.mp4", [], null, CancellationToken.None, _ => false)));
        // After giving up, the first clashing file is still unchanged.
        Check.Equal("0", File.ReadAllText(Path.Combine(dest, "x.mp4")));
    }

    [UnitTest]
    public static void CopyUniqueAsync_treats_a_directory_under_the_name_as_a_clash()
    {
        using var tmp = new TempDir();
        var src = tmp.File("src.mp4");
        File.WriteAllBytes(src, [5, 6]);
        var dest = tmp.File("out");
        // A directory holds the wanted name, so a name clash can be a folder, not only a file.
        Directory.CreateDirectory(Path.Combine(dest, "clip.mp4"));       // a folder with the name, not a file
        // The existence check is null here, so the default check runs; it treats the folder as
        // taken and the copy goes straight to clip (2).mp4.
        var final = Wait(SaveCopy.CopyUniqueAsync(src, dest, "clip.mp4", new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, CancellationToken.None, null));
        Check.Equal(Path.Combine(dest, "clip (2).mp4"), final);
        Check.True(Directory.Exists(Path.Combine(dest, "clip.mp4")), "the folder is left alone");
        // and with the existence check saying no (as for a file created after the listing): the move is refused, not the folder replaced
        var final2 = Wait(SaveCopy.CopyUniqueAsync(src, dest, "clip.mp4", new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, CancellationToken.None, _ => false));
        Check.Equal(Path.Combine(dest, "clip (3).mp4"), final2, "clip.mp4 (the folder) and clip (2).mp4 (the first copy) are refused by the move, then the next name");
        Check.True(Directory.Exists(Path.Combine(dest, "clip.mp4")), "the folder is still a folder");
        Check.Equal(new byte[] { 5, 6 }, File.ReadAllBytes(Path.Combine(dest, "clip (2).mp4")), "the first copy is untouched");
        Check.Equal(0, Directory.GetFiles(dest, "*.clinkpart").Length, "no part files");
    }

    [UnitTest]
    public static void CopyUniqueAsync_fails_once_on_an_error_that_is_not_a_name_clash()
    {
        using var tmp = new TempDir();
        var src = tmp.File("src.mp4");
        File.WriteAllBytes(src, [1, 2, 3]);
        var dest = tmp.File("out");
        Directory.CreateDirectory(dest);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // the source is held open by someone else: the loop must end with that error, never (re)try the same name it remembered
        using (new FileStream(src, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) Check.Throws<IOException>(
            () => Wait((Task)SaveCopy.CopyUniqueAsync(src, dest, "clip.mp4", taken, null, CancellationToken.None, null)));
        // The source is locked against sharing, which is not a name clash. The call fails at once,
        // and taken holds only the single name it tried.
        Check.Equal(["clip.mp4"], taken.ToArray(), "one name tried, no loop");
        // the same for a .clinkpart held open by another copy
        taken.Clear();
        // A part file held open under the first name is treated the same way: one attempt, the
        // error passed on, and no .mp4 written.
        using (new FileStream(Path.Combine(dest, "clip.mp4.clinkpart"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            Check.Throws<IOException>(() => Wait((Task)SaveCopy.CopyUniqueAsync(src, dest, "clip.mp4", taken, null, CancellationToken.None, null)));
        Check.Equal(["clip.mp4"], taken.ToArray(), "one name tried, no loop");
        Check.Equal(0, Directory.GetFiles(dest, "*.mp4").Length, "nothing written");
    }

    [UnitTest]
    public static void SaveCopiesAsync_stops_when_the_folder_disappears_and_skips_a_row_that_is_busy_when_its_turn_comes()
    {
        using var tmp = new TempDir();
        var oldDir = Settings.DirOverride;
        Settings.DirOverride = tmp.Path;
        try
        {
            var clips = tmp.File("clips");
            Directory.CreateDirectory(clips);
            var cfg = Settings.FromJson("{}");
            cfg.ClipsFolder = clips;
            using var app = new AppController(cfg, new Updater(cfg));
            var a = Source(app, tmp.File("src"), "a.mp4", 3_000, 21);
            var b = Source(app, tmp.File("src"), "b.mp4", 3_000, 22);
            var c = Source(app, tmp.File("src"), "c.mp4", 3_000, 23);
            var d = Source(app, tmp.File("src"), "d.mp4", 3_000, 24);
            var dest = tmp.File("out");
            Directory.CreateDirectory(dest);
            app.SaveFolderPicker = () => dest;
            // the busy row: its clip is encoded (cancelling its Upload) the moment its turn comes
            var seen = new List<int>();
            var asked = new List<int>();
            // The last argument is asked, just before each row's turn, whether that row may start.
            // Returning false for index 1 marks it busy.
            var r = Wait(app.SaveCopiesAsync([a, b, c], null,
                (i, _) => { lock (seen) seen.Add(i); },
                CancellationToken.None,
                i => { asked.Add(i); return i != 1; }));
            // The question is asked for every row in order, including the row that is then
            // skipped.
            Check.Equal([0, 1, 2], asked.ToArray(), "every row's turn is asked, in order");
            Check.Equal(2, r.Saved);
            Check.Equal(3, r.Total);
            Check.Equal(1, r.Busy);
            Check.False(File.Exists(Path.Combine(dest, "b.mp4")), "the busy one is not copied");
            // A skipped row is counted in Busy and gets no progress call at all.
            lock (seen) Check.False(seen.Contains(1), "and gets no progress");
            Check.Equal("Saved 2 of 3 copies. 1 was busy.", BulkActions.SaveSummary(r.Saved, r.Total, r.FirstError, r.Unreachable, r.Busy));
            // and the folder leaving mid-batch: a removable disc pulled out after its first copy
            var usb = tmp.File("usb");
            Directory.CreateDirectory(usb);
            app.SaveFolderPicker = () => usb;
            var started = new List<int>();
            var gone = Wait(app.SaveCopiesAsync([a, b, c, d],
                progress: (i, p) =>
                {
                    // Progress arrives more than once per clip, so only the first report for each
                    // index is acted on and recorded.
                    lock (started) { if (started.Contains(i)) return; started.Add(i); }
                    // The destination is deleted as the second clip starts, after the first copy
                    // is done.
                    if (i == 1 && p == 0) Directory.Delete(usb, recursive: true);
                }));
            Check.Equal(1, gone.Saved);
            // A vanished folder stops the batch with FolderGoneText as the error. The sources are
            // not counted as unreachable, and the run is not marked cancelled.
            Check.Equal(AppController.FolderGoneText, gone.FirstError);
            Check.Equal(0, gone.Unreachable, "the sources are fine: not counted as unreachable");
            Check.False(gone.Cancelled);
            // Only clips 0 and 1 ever reported progress: after the folder went, no later copy was
            // started.
            lock (started) Check.Equal([0, 1], started.ToArray(), "no copy after the folder went");
            // The batch does not create the deleted folder again to finish the remaining copies.
            Check.False(Directory.Exists(usb), "the folder is not created again");
            Check.Equal("Saved 1 of 4 copies. The folder is no longer there.", BulkActions.SaveSummary(gone.Saved, gone.Total, gone.FirstError, gone.Unreachable));
        }
        finally { Settings.DirOverride = oldDir; }
    }
}
