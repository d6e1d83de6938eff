/*
 * Unit tests for the library pane. First they check LibraryView's pure decisions: which feature
 * and level open, when the switch, trimmed chip and Upload button show, which items each level
 * lists, and the counts and labels. Then they test the screenshot side behind the pane.
 * ScreenshotListModel gets injected delegates that record which paths they see and on which thread
 * they run. ScreenshotHistory is tested on temp files for Remove, Changed and persistence.
 * ScreenshotService.DeleteAsync and UploadAsync run through a rig from ScreenshotUploadTests, with
 * a substitute recycler and drive-type query, and the dispatcher is pumped until each task
 * completes. Some tests change static state, ScreenshotService.DriveTypeOf or
 * Settings.DirOverride, for their run.
 */
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;
using Clink.Services;
using Clink.UI;
using System.Text.Json;

namespace Clink.Tests;

/// <summary>
/// The gallery pane: which saved feature opens on which level, the feature switch
/// (and its fallback when one of the two is off), the screenshot row, and the
/// concrete screenshot feed under every filter.
/// </summary>
internal static class LibraryViewTests
{
    /// <summary>
    /// Minimal item for the generic level model: Local means a file exists, Shared means the item
    /// has a link, and Trim marks a trimmed clip. The three flags are independent, so one item can
    /// be any mix.
    /// </summary>
    private sealed record Item(string Name, bool Local, bool Shared, bool Trim);
    /// <summary>
    /// Fixed table covering each level mix. a, b and c are local; b, d and e are shared; b, c and e
    /// are trimmed. From this, Local lists a, b, c and Shared lists b, d, e. The trimmed filter
    /// leaves b, c and b, e.
    /// </summary>
    private static readonly Item[] Clips =
    [
        new("a", true, false, false),
        new("b", true, true,  true),
        new("c", true, false, true),
        new("d", false, true, false),
        new("e", false, true, true),
    ];

    /// <summary>
    /// Keeps the order Pick returns, so the expectations below also check ordering, not just
    /// membership.
    /// </summary>
    private static string[] Names(IEnumerable<Item> items) => [.. items.Select(i => i.Name)];

    /// <summary>
    /// Binds LibraryView.Pick to the Clips table and the record's three flags, so each check only
    /// varies the level and the trimmed filter.
    /// </summary>
    private static List<Item> Pick(LibraryLevel level, bool trimmed) =>
        LibraryView.Pick(Clips, level, trimmed, i => i.Local, i => i.Shared, i => i.Trim);

    /// <summary>
    /// The tests read Resolve's last two arguments as "clips on" and "screenshots on". With both
    /// true, only the saved strings decide the result.
    /// </summary>
    [UnitTest]
    public static void The_pane_opens_on_the_saved_feature_and_level_and_defaults_to_clips_local()
    {
        // nothing saved yet: Clips · Local, whatever is on
        Check.Equal((LibraryFeature.Clips, LibraryLevel.Local), LibraryView.Resolve(null, null, true, true));
        // An unknown feature name and an empty level both fall back to the same default as null,
        // not to an error or a half-parsed pair.
        Check.Equal((LibraryFeature.Clips, LibraryLevel.Local), LibraryView.Resolve("garbage", "", true, true));
        // what was saved is what opens
        Check.Equal((LibraryFeature.Screenshots, LibraryLevel.Shared),
            LibraryView.Resolve("screenshots", "shared", true, true));
        // The saved feature is trimmed and matched without regard to case. " Screenshots " and
        // "SHARED" resolve like their lower-case forms.
        Check.Equal((LibraryFeature.Screenshots, LibraryLevel.Shared),
            LibraryView.Resolve(" Screenshots ", "SHARED", true, true), "case and spaces do not matter");
        Check.Equal((LibraryFeature.Clips, LibraryLevel.Shared), LibraryView.Resolve("clips", "shared", true, true));
        // the saved names are what settings.json holds
        var settings = Settings.FromJson("{}");
        // An empty JSON object yields the lower-case default names. These are the same strings
        // Resolve accepts, so a fresh settings file opens Clips · Local.
        Check.Equal("clips", settings.LibraryFeature);
        Check.Equal("local", settings.LibraryLevel);
    }

    /// <summary>
    /// The tests expect that a feature that is off cannot be the one shown. Fallback keeps the
    /// requested feature only when it is on; otherwise it switches to the other one.
    /// </summary>
    [UnitTest]
    public static void A_feature_that_is_off_falls_back_to_the_one_that_is_on()
    {
        // Clips is the saved one, screenshots are off: those are shown, no switch
        Check.Equal(LibraryFeature.Screenshots, LibraryView.Resolve("clips", "local", false, true).Feature,
            "clips off: the saved clips side shows screenshots");
        // The saved feature is screenshots, but its flag (the fourth argument) is false, so Clips
        // is shown.
        Check.Equal(LibraryFeature.Clips, LibraryView.Resolve("screenshots", "local", true, false).Feature,
            "screenshots off: clips");
        Check.Equal(LibraryFeature.Screenshots, LibraryView.Resolve("screenshots", "local", true, true).Feature,
            "both on: the saved one");
        // and the default falls back too
        Check.Equal(LibraryFeature.Screenshots, LibraryView.Fallback(LibraryFeature.Clips, false, true));
        Check.Equal(LibraryFeature.Clips,       LibraryView.Fallback(LibraryFeature.Screenshots, true, false));
        // With both features on, the requested feature comes back unchanged.
        Check.Equal(LibraryFeature.Clips,       LibraryView.Fallback(LibraryFeature.Clips, true, true), "a choice that can stay, stays");

        // the whole pane shows with either one on; the switch only between two
        Check.True(LibraryView.ShowLibrary(true, false) && LibraryView.ShowLibrary(false, true) && LibraryView.ShowLibrary(true, true));
        Check.False(LibraryView.ShowLibrary(false, false));
        // The switch needs both features on. With exactly one on, that feature is implied and the
        // top row is not shown.
        Check.True(LibraryView.ShowFeatureSwitch(true, true), "a choice between two");
        Check.False(LibraryView.ShowFeatureSwitch(true, false), "one feature on: implied, no top row");
        Check.False(LibraryView.ShowFeatureSwitch(false, true));
    }

    [UnitTest]
    public static void The_trimmed_chip_belongs_to_the_clips_side_only()
    {
        // The chip is offered only for Clips, because screenshots have no trimmed state.
        Check.True(LibraryView.ShowTrimmedChip(LibraryFeature.Clips));
        Check.False(LibraryView.ShowTrimmedChip(LibraryFeature.Screenshots));
        // carrying a chip left on over from clips does not empty out the screenshot list
        Check.True(LibraryView.TrimmedOnly(LibraryFeature.Clips, true));
        Check.False(LibraryView.TrimmedOnly(LibraryFeature.Clips, false));
        Check.False(LibraryView.TrimmedOnly(LibraryFeature.Screenshots, true), "a chip left on does not filter the screenshots");
    }

    /// <summary>
    /// Local and Shared overlap rather than partition: b is in both. The trimmed filter is applied
    /// after the level choice, the same way for either level.
    /// </summary>
    [UnitTest]
    public static void A_level_lists_its_items_and_the_trimmed_filter_narrows_either_level()
    {
        // Local: the item exists as a file — regardless of whether it made a link
        Check.Equal(["a", "b", "c"], Names(Pick(LibraryLevel.Local, trimmed: false)), "local: the files that are there");
        // Shared: every item with a link, even though the file is gone
        Check.Equal(["b", "d", "e"], Names(Pick(LibraryLevel.Shared, trimmed: false)), "shared: the links, even without the file");
        // the trimmed chips — clips only, and they narrow either level the same
        Check.Equal(["b", "c"], Names(Pick(LibraryLevel.Local, trimmed: true)), "local, trimmed only");
        // Shared trimmed: of b, d and e only b and e are trimmed, so d drops out. The file-less e
        // stays because Shared does not depend on a file.
        Check.Equal(["b", "e"], Names(Pick(LibraryLevel.Shared, trimmed: true)), "shared, trimmed only");
        // the numbers the two-button row shows
        Check.Equal((3, 3), LibraryView.Counts(Clips, trimmed: false, i => i.Local, i => i.Shared, i => i.Trim));
        // With the filter on, the counts drop to (2, 2), so the button numbers match what each
        // level would list.
        Check.Equal((2, 2), LibraryView.Counts(Clips, trimmed: true,  i => i.Local, i => i.Shared, i => i.Trim), "the counts follow the filter");
        // An empty source gives (0, 0), not an error. Counts is generic, so the item type is
        // spelled out for the empty collection.
        Check.Equal((0, 0), LibraryView.Counts<Item>([], trimmed: false, i => i.Local, i => i.Shared, i => i.Trim));
        // the button label: "Local 12", "Shared" when there is nothing to count
        Check.Equal("Local 12", LibraryView.Label("Local", 12));
        // A zero count leaves just the name, so an empty level shows no "0".
        Check.Equal("Shared", LibraryView.Label("Shared", 0), "no number for an empty level");
    }

    [UnitTest]
    public static void The_empty_list_says_what_goes_there()
    {
        // EmptyText takes the feature, level, trimmed filter and a final nullable argument. For
        // screenshots on Local the full sentence is checked, including the key that takes a
        // screenshot.
        Check.Equal("No screenshots yet — press PrintScreen",
            LibraryView.EmptyText(LibraryFeature.Screenshots, LibraryLevel.Local, false, null));
        Check.Equal("No shared screenshots",
            LibraryView.EmptyText(LibraryFeature.Screenshots, LibraryLevel.Shared, false, null));
        // For clips only a fragment is checked. The trimmed flag switches the Local wording from
        // "No clips yet" to "No trimmed clips".
        Check.Contains(LibraryView.EmptyText(LibraryFeature.Clips, LibraryLevel.Local, false, null), "No clips yet");
        Check.Contains(LibraryView.EmptyText(LibraryFeature.Clips, LibraryLevel.Local, true, null), "No trimmed clips");
        Check.Contains(LibraryView.EmptyText(LibraryFeature.Clips, LibraryLevel.Shared, false, null), "Nothing shared");
    }

    [UnitTest]
    public static void Upload_shows_only_with_cloud_sharing_on_a_file_and_no_link()
    {
        // Upload is shown only when all three hold: cloud sharing on, a local file, and no link
        // yet. Each case below turns off exactly one of them.
        Check.True(LibraryView.UploadVisible(cloudSharing: true,  hasLink: false, hasFile: true));
        Check.False(LibraryView.UploadVisible(cloudSharing: false, hasLink: false, hasFile: true), "cloud off: no Upload");
        // An item that already has a link offers Copy link in place of Upload, so Upload stays
        // hidden even though the file is there.
        Check.False(LibraryView.UploadVisible(cloudSharing: true,  hasLink: true,  hasFile: true), "it has a link: Copy link instead");
        Check.False(LibraryView.UploadVisible(cloudSharing: true,  hasLink: false, hasFile: false), "nothing to upload");
    }

    // --- the screenshot row and the concrete screenshot feed -------------------

    private static ScreenshotEntry Shot(string path, int minutes = 0, string? game = null, string? link = null,
        int w = 0, int h = 0, long size = 0) =>
        new() { Path = path, Created = new DateTime(2026, 10, 25, 14, 3, 0).AddMinutes(-minutes),
                Game = game, SydalorLink = link, Width = w, Height = h, Size = size };

    [UnitTest]
    public static void A_screenshot_row_has_a_title_and_a_meta_line()
    {
        // the title is the game's name, or the app's own name
        Check.Equal("Screenshot", ScreenshotRow.TitleFor(Shot(@"C:\s\a.png")));
        // A whitespace-only game name is treated like no name.
        Check.Equal("Screenshot", ScreenshotRow.TitleFor(Shot(@"C:\s\a.png", game: "  ")));
        // A real game name is used as the title as it is.
        Check.Equal("Overwatch", ScreenshotRow.TitleFor(Shot(@"C:\s\a.png", game: "Overwatch")));
        // the meta line: "1920×1080 · 412 KB · Oct 25, 14:03"
        var entry = Shot(@"C:\s\a.png", size: 412_000);
        // The expected time text is built with the same format string from the entry's own Created
        // value, so the check does not depend on a hard-coded clock.
        var when = entry.Created.ToString("MMM d, HH:mm");
        // The byte text comes from Capabilities.FormatBytes rather than a literal, so the test
        // follows whatever units that helper prints. The parts are joined with " · ".
        Check.Equal($"1920×1080 · {Capabilities.FormatBytes(412_000)} · {when}",
            ScreenshotRow.MetaFor(entry, 1920, 1080));
        // Zero width and height drop the dimension part and its separator. The line then starts at
        // the byte size.
        Check.Equal($"{Capabilities.FormatBytes(412_000)} · {when}", ScreenshotRow.MetaFor(entry, 0, 0),
            "an unknown size is left out");
        // built from an item: the meta names a file that is gone
        var row = new ScreenshotRow(new ScreenshotItem(entry, Exists: true, Width: 1280, Height: 720));
        Check.Equal("Screenshot", row.Title);
        Check.True(row.Meta.StartsWith("1280×720 · "), row.Meta);
        // This item has a link but Exists is false. It models a shared screenshot whose file was
        // removed.
        var gone = new ScreenshotRow(new ScreenshotItem(Shot(@"C:\s\b.png",
            link: "https://v.shots.example/x.png"), Exists: false, Width: 0, Height: 0));
        // When Exists is false the meta line ends with a deleted-file note. HasLocalFile follows
        // Exists, and HasLink follows the entry's link, independently of each other.
        Check.True(gone.Meta.EndsWith("· file deleted"), gone.Meta);
        Check.False(gone.HasLocalFile);
        Check.True(gone.HasLink);
    }

    /// <summary>
    /// The four items cover each mix of file present or missing and link present or missing. The
    /// minutes offsets make the history order newest first.
    /// </summary>
    [UnitTest]
    public static void Screenshots_are_local_when_the_file_is_there_and_shared_when_they_have_a_link()
    {
        // the concrete screenshot feed through the generic level model
        var items = new[]
        {
            new ScreenshotItem(Shot(@"C:\s\new.png"), Exists: true,  Width: 10, Height: 10),
            new ScreenshotItem(Shot(@"C:\s\shared.png", minutes: 1, link: "https://v.shots.example/1.png"), Exists: true, Width: 10, Height: 10),
            new ScreenshotItem(Shot(@"C:\s\missing.png", minutes: 2), Exists: false, Width: 10, Height: 10),
            new ScreenshotItem(Shot(@"C:\s\sharedgone.png", minutes: 3, link: "https://v.shots.example/2.png"), Exists: false, Width: 10, Height: 10),
        };
        // Reduces each picked item to its file name so the expectations stay short. Pick keeps the
        // input order.
        string[] P(LibraryLevel l) => [.. ScreenshotListModel.Pick(items, l).Select(i => Path.GetFileName(i.Entry.Path))];
        // Local keeps only items whose file exists, whether or not they have a link. missing.png
        // and sharedgone.png drop out.
        Check.Equal(["new.png", "shared.png"], P(LibraryLevel.Local), "newest first (the history's order); the missing file is excluded");
        // Shared keeps only items with a link, with or without a file. sharedgone.png appears here
        // while absent from Local.
        Check.Equal(["shared.png", "sharedgone.png"], P(LibraryLevel.Shared), "a shared one is listed by its link even without the file");
        // The trimmed selector always returns false and the filter is off, so the counts are just
        // the two level sizes, (2, 2).
        Check.Equal((2, 2), LibraryView.Counts(items, false, ScreenshotListModel.IsLocal, ScreenshotListModel.IsShared, _ => false));
    }

    [UnitTest]
    public static void The_screenshot_list_reads_the_history_and_the_files_on_a_worker_never_on_the_calling_thread()
    {
        // The test thread's id. Every recorded call is later compared against it.
        var caller = Environment.CurrentManagedThreadId;
        // A concurrent queue, because the delegates may run on worker threads at the same time as
        // the test reads the queue.
        var calls = new System.Collections.Concurrent.ConcurrentQueue<(string Op, int Thread)>();
        // a.png already has dimensions and a size; b.png has neither; gone.png will report as
        // missing. Each one takes a different route through LoadAsync.
        var entries = new List<ScreenshotEntry>
        {
            Shot(@"C:\s\a.png", size: 5, w: 40, h: 30),
            Shot(@"C:\s\b.png"),
            Shot(@"C:\s\gone.png"),
        };
        // The constructor arguments are, in order: a history reader, a file-exists check, a
        // PNG-size reader and a thumbnail decoder. Each records its operation and thread before
        // answering. Only paths ending in gone.png report as missing, every size read returns
        // 640×480, and every thumbnail is null.
        var model = new ScreenshotListModel(
            () => { calls.Enqueue(("history", Environment.CurrentManagedThreadId)); return entries; },
            p => { calls.Enqueue(($"exists {Path.GetFileName(p)}", Environment.CurrentManagedThreadId)); return !p.EndsWith("gone.png"); },
            p => { calls.Enqueue(($"size {Path.GetFileName(p)}", Environment.CurrentManagedThreadId)); return (640, 480); },
            p => { calls.Enqueue(($"thumbnail {Path.GetFileName(p)}", Environment.CurrentManagedThreadId)); return null; });

        // Construction alone must not invoke any delegate. All reading is deferred to the async
        // calls.
        Check.Equal(0, calls.Count, "making the model reads nothing");
        var task = model.LoadAsync();
        // Waits at most five seconds so a stuck load fails the check rather than hanging the run.
        Check.True(task.Wait(5000));
        var items = task.Result;
        Check.Equal<string[]>(["a.png", "b.png", "gone.png"], [.. items.Select(i => Path.GetFileName(i.Entry.Path))]);
        Check.Equal<bool[]>([true, true, false], [.. items.Select(i => i.Exists)]);
        // a.png keeps 40×30 from its history entry, and the 640×480 the size reader would give is
        // not used.
        Check.Equal((40, 30), (items[0].Width, items[0].Height), "the history's size is used");
        // b.png has no stored dimensions and its file exists, so the size reader supplies 640×480.
        Check.Equal((640, 480), (items[1].Width, items[1].Height), "an entry without one is read from the PNG header");
        // For a missing file the size reader is not called, and the dimensions stay 0×0.
        Check.Equal((0, 0), (items[2].Width, items[2].Height), "no header read for a file that is gone");

        var thumbTask = model.ThumbnailAsync(@"C:\s\a.png");
        Check.True(thumbTask.Wait(5000));
        Check.Null(thumbTask.Result);
        // Six calls: 1 history read, 3 exists checks, 1 size read (only b.png, since a.png has
        // stored dimensions and gone.png has no file), and 1 thumbnail. LoadAsync itself decodes
        // no thumbnails.
        Check.Equal(6, calls.Count, "history, 3 file checks, 1 header read (the other two have a size or no file), 1 thumbnail");
        // Every recorded call must have a thread id different from the caller's. The failure
        // message lists any operation that ran on the calling thread.
        Check.True(calls.All(c => c.Thread != caller), "everything ran on a worker: " +
            string.Join(", ", calls.Where(c => c.Thread == caller).Select(c => c.Op)));
    }

    [UnitTest]
    public static void A_real_png_gets_a_small_frozen_thumbnail_and_its_size_from_the_header()
    {
        // A real 400×200 PNG is written through the WPF encoder, so header reading and decoding
        // run against an actual file rather than stubs.
        using var dir = new TempDir();
        var png = dir.File("t.png");
        var bmp = new System.Windows.Media.Imaging.WriteableBitmap(400, 200, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using (var fs = File.Create(png)) enc.Save(fs);

        // Only the history delegate is supplied. The entry has a size but no dimensions, and with
        // null thumbnails and sizes the test expects the model to read the real file.
        var model = new ScreenshotListModel(
            () => [new ScreenshotEntry { Path = png, Size = new FileInfo(png).Length }],
            thumbnails: null, sizes: null);
        var items = model.LoadAsync().Result;
        // 400×200 can only come from the PNG itself, since the entry gives no dimensions.
        Check.Equal((400, 200), (items[0].Width, items[0].Height));
        var thumb = model.ThumbnailAsync(png).Result;
        Check.NotNull(thumb);
        // The thumbnail is 176 pixels wide from a 400-pixel source. IsFrozen is required so the
        // bitmap can be handed from the decoding thread to the UI.
        Check.Equal(176, thumb!.PixelWidth);
        Check.True(thumb.IsFrozen);
    }

    [UnitTest]
    public static void Remove_takes_the_entry_out_writes_the_file_and_raises_Changed()
    {
        using var dir = new TempDir();
        var file = dir.File("screenshots.json");
        var a = dir.File("a.png");
        var b = dir.File("b.png");
        // Both files exist on disk. The expectations depend on the history keeping these entries
        // across the save and the reload.
        File.WriteAllBytes(a, new byte[4]);
        File.WriteAllBytes(b, new byte[4]);
        var history = new ScreenshotHistory(file);
        var changed = 0;
        // Counts every Changed raise. Each add, remove and update below is checked against this
        // counter.
        history.Changed += () => changed++;

        history.Add(new ScreenshotEntry { Path = a });
        history.Add(new ScreenshotEntry { Path = b });
        // Each Add saves and raises Changed once, so two adds give 2.
        Check.Equal(2, changed, "a save raises it");

        // The path is upper-cased, yet Remove still finds the entry and returns true. Path
        // matching ignores case.
        Check.True(history.Remove(a.ToUpperInvariant()), "case-insensitive, like the rest of the history");
        Check.Equal(3, changed);
        Check.Equal<string[]>([b], [.. history.Entries.Select(e => e.Path)]);
        // A second history opened on the same file sees only b.png, so Remove wrote the file
        // before returning.
        Check.Equal<string[]>([b], [.. new ScreenshotHistory(file).Entries.Select(e => e.Path)], "persisted");

        // Removing a path that is no longer present returns false and does not raise Changed. The
        // count stays at 3.
        Check.False(history.Remove(a), "no such entry");
        Check.Equal(3, changed, "nothing changed: nothing raised");

        // a link recorded raises it too
        history.Update(history.Entries[0], sydalorLink: true);
        Check.Equal(4, changed, "a link recorded raises it too");
    }

    [UnitTest]
    public static void Changed_is_raised_outside_the_history_lock()
    {
        using var dir = new TempDir();
        var file = dir.File("a.png");
        File.WriteAllBytes(file, new byte[4]);
        var history = new ScreenshotHistory(dir.File("screenshots.json"));
        IReadOnlyList<ScreenshotEntry>? seen = null;
        // The handler reads Entries on another thread and blocks until it finishes. If Changed
        // were raised while the history held a lock that Entries also needs, the worker would wait
        // on the caller and the caller on the worker, and the test would hang. seen therefore also
        // shows the state after the change.
        history.Changed += () => seen = Task.Run(() => history.Entries).Result;
        history.Add(new ScreenshotEntry { Path = file });
        // After the add, the handler already sees the new entry. Changed fires after the list is
        // updated.
        Check.Equal(1, seen?.Count);
        history.Remove(file);
        // After the remove, the handler sees an empty list.
        Check.Equal(0, seen?.Count);
    }

    /// <summary>Pump the dispatcher while a task runs elsewhere — the delete's
    /// <c>await</c> continuation is posted to it and would never run in a
    /// <c>Wait()</c>ing test, and the upload's progress reports go the same way.</summary>
    private static void Pump(Task t) => ScreenshotUploadTests.Pump(() => t.IsCompleted, "the task");

    /// <summary>The volume's drive type, and a way back — the answer that decides
    /// whether Delete may touch a file at all.</summary>
    private static IDisposable Drive(uint type)
    {
        // DriveTypeOf is a static delegate shared by every test, so the previous one is saved
        // before being replaced.
        var old = ScreenshotService.DriveTypeOf;
        // Every path now reports the given type, whatever the real volume is.
        ScreenshotService.DriveTypeOf = _ => type;
        // Disposing the returned object puts the saved delegate back. The using blocks in the
        // tests rely on this to keep one test's drive answer out of the next.
        return new Restore(() => ScreenshotService.DriveTypeOf = old);
    }

    [UnitTest]
    public static void Delete_sends_the_file_to_the_recycler_and_the_entry_leaves_the_history()
    {
        using var drive = Drive(3); // a local fixed drive: the only kind Delete may touch
        using var dir = new TempDir();
        // The rig and Capture come from the upload tests. The test expects exactly one history
        // entry whose file exists afterwards.
        var rig = ScreenshotUploadTests.Make(dir);
        ScreenshotUploadTests.Capture(rig);
        var entry = rig.Service.HistoryEntries.Single();
        Check.True(File.Exists(entry.Path));

        var recycled = new List<string>();
        // -1 is a sentinel, so a recycler that is never called cannot look like it received the
        // 1234 owner.
        nint seenOwner = -1;
        // The substitute recycler records the path and the owner handle, then deletes the file
        // itself, standing in for the shell's Recycle Bin move.
        rig.Service.Recycler = (p, o) => { recycled.Add(p); seenOwner = o; File.Delete(p); };
        // An edit document is recorded for the same path. After the delete LastEdit is expected to
        // be null, because a file that no longer exists cannot back an editor session.
        rig.Service.LastEdit = new LastEditInfo(DocumentState.Create(new BgraImage(4, 4)), entry.Path, DateTime.UtcNow);
        var raised = 0;
        // Interlocked is used because HistoryChanged may be raised from a thread other than the
        // test's.
        rig.Service.HistoryChanged += () => Interlocked.Increment(ref raised);

        var task = rig.Service.DeleteAsync(entry, ownerWindow: 1234);
        Pump(task);
        Check.Equal(ScreenshotDeleteResult.Deleted, task.Result);
        // The recycler receives the full path of the entry. The file is removed only by that
        // delegate.
        Check.Equal([Path.GetFullPath(entry.Path)], recycled.ToArray(), "recycled (by full path), not deleted by Clink");
        Check.Equal(1234, seenOwner, "the pane's window is the shell's owner");
        Check.Equal(0, rig.Service.HistoryEntries.Count, "the entry is gone");
        // At least one raise is required, not exactly one, so extra notifications during the
        // delete do not fail the test.
        Check.True(raised >= 1, "the list is told");
        Check.Null(rig.Service.LastEdit, "the live document of the deleted file was dropped");
    }

    [UnitTest]
    public static void Delete_only_recycles_a_file_on_a_local_fixed_drive()
    {
        using var dir = new TempDir();
        var rig = ScreenshotUploadTests.Make(dir);
        ScreenshotUploadTests.Capture(rig);
        var entry = rig.Service.HistoryEntries.Single();
        var recycled = new List<string>();
        // The same entry and recycler are used across the loop and the later success check, so
        // recycled must stay empty until the drive type 3 step.
        rig.Service.Recycler = (p, _) => { recycled.Add(p); File.Delete(p); };

        // everything that is not a local disk says no, without a call and without
        // touching the file or the entry
        foreach (uint type in new uint[] { 0, 1, 2, 4, 5 })
        {
            // The drive answer is restored at the end of each pass, before the next type is set.
            using var drive = Drive(type);
            var task = rig.Service.DeleteAsync(entry);
            Pump(task);
            Check.Equal(ScreenshotDeleteResult.Refused, task.Result, $"drive type {type}");
            Check.Equal(0, recycled.Count, $"the recycler is not called, drive type {type}");
            Check.True(File.Exists(entry.Path));
            Check.Equal(1, rig.Service.HistoryEntries.Count);
        }

        // network and device paths are refused from the path alone
        Check.False(ScreenshotService.IsOnLocalFixedDrive(@"\\host\share\a.png"), "a network path");
        Check.False(ScreenshotService.IsOnLocalFixedDrive(@"\\?\C:\a.png"), "a device path");
        // With type 3 in force, a plain drive-letter path passes. The same entry that was refused
        // above is now recycled, one call with its path.
        using (Drive(3))
        {
            Check.True(ScreenshotService.IsOnLocalFixedDrive(@"C:\a.png"));
            var task = rig.Service.DeleteAsync(entry);
            Pump(task);
            Check.Equal(ScreenshotDeleteResult.Deleted, task.Result);
            Check.Equal([entry.Path], recycled.ToArray());
        }

        // the text between the tooltip / the confirmation and the pane
        Check.Equal("Delete is only available for screenshots on a local fixed drive",
            ScreenshotRow.DeleteProblemText(ScreenshotDeleteResult.Refused, false));
        Check.Contains(ScreenshotRow.DeleteProblemText(ScreenshotDeleteResult.Failed, true),
            "could not be moved to the Recycle Bin");
        Check.Contains(ScreenshotRow.DeleteProblemText(ScreenshotDeleteResult.ListNotUpdated, true),
            "list could not be updated");
        Check.Contains(ScreenshotRow.DeleteProblemText(ScreenshotDeleteResult.EditorOpen, true),
            "close the editor first");
        // The confirmation names only the file name, not the full path, and warns that the shell
        // confirms again before a permanent delete.
        var confirm = ScreenshotRow.ConfirmText(new ScreenshotEntry { Path = @"C:\s\a.png" }, true);
        Check.Contains(confirm, "Move 'a.png' to the Recycle Bin?");
        Check.Contains(confirm, "Windows asks again before anything is deleted for good");
    }

    [UnitTest]
    public static void A_network_entry_is_refused_without_the_disk_being_looked_at()
    {
        // the path check comes first: a UNC path is refused without the drive query,
        // which would be a network round trip, and the recycler is not called
        using var drive = Drive(3);
        using var dir = new TempDir();
        var rig = ScreenshotUploadTests.Make(dir);
        var recycled = new List<string>();
        rig.Service.Recycler = (p, _) => recycled.Add(p);
        // The host name does not resolve, so any real attempt to reach it would be slow. The time
        // limit below catches that.
        var task = rig.Service.DeleteAsync(new ScreenshotEntry { Path = @"\\clink-test-no-such-host\share\x.png" });
        // The timer covers pumping until completion. The 2000 ms limit is far below a network
        // lookup of an unknown host.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Pump(task);
        Check.Equal(ScreenshotDeleteResult.Refused, task.Result);
        Check.Equal(0, recycled.Count);
        Check.True(sw.ElapsedMilliseconds < 2000, $"no network access: {sw.ElapsedMilliseconds} ms");
    }

    [UnitTest]
    public static void Deleting_a_shared_screenshot_recycles_the_file_but_keeps_the_entry_and_its_link()
    {
        using var drive = Drive(3);
        using var dir = new TempDir();
        var rig = ScreenshotUploadTests.Make(dir);
        ScreenshotUploadTests.Capture(rig);
        var entry = rig.Service.HistoryEntries.Single();
        // The link is set on the live entry object. DeleteAsync sees it without a separate history
        // update.
        entry.SydalorLink = "https://v.shots.example/x.png";
        rig.Service.Recycler = (p, _) => File.Delete(p);

        var task = rig.Service.DeleteAsync(entry);
        Pump(task);
        // The result is Deleted and the file is gone, yet the history still holds one entry,
        // because the link keeps it.
        Check.Equal(ScreenshotDeleteResult.Deleted, task.Result);
        Check.False(File.Exists(entry.Path));
        var kept = rig.Service.HistoryEntries.Single();
        Check.Equal("https://v.shots.example/x.png", kept.SydalorLink, "the entry stays for its link (Copy link / Open page)");
        // Exists is false for the kept entry, which hides Delete and shows Remove in its place.
        var row = new ScreenshotRow(new ScreenshotItem(kept, false, 0, 0));
        Check.False(row.DeleteVisible);
        Check.True(row.RemoveVisible, "Remove from list takes the place of Delete");
        // Without its file the entry is not listed under Local, even though it is still in the
        // history.
        Check.Equal(0, ScreenshotListModel.Pick(new[] { new ScreenshotItem(kept, false, 0, 0) }, LibraryLevel.Local).Count,
            "not listed under Local without its file");

        // Remove delists without touching the disk
        var task2 = rig.Service.DeleteAsync(kept);
        Pump(task2);
        Check.Equal(ScreenshotDeleteResult.Deleted, task2.Result);
        Check.Equal(0, rig.Service.HistoryEntries.Count);
    }

    [UnitTest]
    public static void The_history_keeps_an_entry_with_a_link_when_its_file_is_gone()
    {
        using var dir = new TempDir();
        var file = dir.File("screenshots.json");
        var history = new ScreenshotHistory(file);
        // Neither file exists on disk. The only difference between the two entries is the link.
        history.Add(new ScreenshotEntry { Path = dir.File("shared-gone.png"), SydalorLink = "https://v.shots.example/a.png" });
        history.Add(new ScreenshotEntry { Path = dir.File("plain-gone.png") });
        // Reloading from the saved file keeps only the entry with a link. An entry with neither a
        // file nor a link is dropped on load.
        var reloaded = new ScreenshotHistory(file);
        // a link is the only record of an upload; without it the entry is pointless
        Check.Equal<string[]>(["shared-gone.png"], [.. reloaded.Entries.Select(e => Path.GetFileName(e.Path))],
            "the one with a link is kept, the other is dropped");
    }

    [UnitTest]
    public static void A_row_that_is_uploading_or_deleting_offers_neither_delete_nor_upload_and_an_overwritten_file_drops_its_thumbnail()
    {
        // A fresh row with an existing file offers Delete. Each busy flag is then set and cleared
        // in turn.
        var row = new ScreenshotRow(new ScreenshotItem(Shot(@"C:\s\a.png", size: 10), true, 4, 4));
        Check.True(row.DeleteVisible);
        row.IsUploading = true;
        // While an upload runs, the file is held open, so Delete is hidden.
        Check.False(row.DeleteVisible, "no delete while it uploads (the file is held open)");
        row.IsUploading = false;
        // Deleting hides both Delete and Upload, so a second action cannot start on the same row.
        row.IsDeleting = true;
        Check.False(row.DeleteVisible);
        Check.False(row.UploadVisible);
        row.IsDeleting = false;

        // the file was overwritten under the same name with different bytes: the
        // decode of the old file must not be shown
        row.Thumbnail = new System.Windows.Media.Imaging.WriteableBitmap(2, 2, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null);
        row.ThumbnailRequested = true;
        // An item with the same path and size counts as the same file, so the picture and the flag
        // stay.
        row.Update(new ScreenshotItem(Shot(@"C:\s\a.png", size: 10), true, 4, 4)); // the same file
        Check.NotNull(row.Thumbnail, "same file: the picture stays");
        // Only the size changes, from 10 to 99. The row treats that as a different file under the
        // same name: the picture is cleared and the request flag is reset.
        row.Update(new ScreenshotItem(Shot(@"C:\s\a.png", size: 99), true, 4, 4)); // another file under that name
        Check.Null(row.Thumbnail, "another file under the same name: the old picture does not stay up");
        Check.False(row.ThumbnailRequested, "and it is asked for again");
    }

    [UnitTest]
    public static void The_list_never_touches_a_path_that_is_not_a_png_in_a_screenshots_folder()
    {
        // Records each operation with its full path, so the final check shows exactly which
        // entries reached the delegates.
        var calls = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var entries = new List<ScreenshotEntry>
        {
            Shot(@"\\clink-test-no-such-host\share\a.png"), // a network path: no File.Exists on it, ever
            Shot(@"\\?\UNC\host\share\b.png"),              // any other kind of path
            Shot(@"C:\elsewhere\c.png"),                    // outside the screenshot folders
            Shot(@"C:\s\notes.txt"),                        // not a PNG
            Shot(@"C:\s\ok.png"),                           // the one legitimate item
        };
        // The folders delegate limits the model to C:\s. Every check, size read and decode is
        // recorded, and each answer would let any path through.
        var model = new ScreenshotListModel(
            () => entries,
            p => { calls.Enqueue($"exists {p}"); return true; },
            p => { calls.Enqueue($"size {p}"); return (1, 1); },
            p => { calls.Enqueue($"decode {p}"); return null; },
            folders: () => [@"C:\s"]);
        // Only ok.png survives the path rule. The others are filtered before any delegate sees
        // them, even though the exists check would have said true.
        var items = model.LoadAsync().Result;
        Check.Equal<string[]>([@"C:\s\ok.png"], [.. items.Select(i => i.Entry.Path)],
            "only the entry the path rule allows is listed");
        // Exactly two calls, both for ok.png: one exists check and one size read. Nothing runs for
        // the rejected paths, and LoadAsync decodes no thumbnail.
        Check.Equal([$@"exists C:\s\ok.png", @"size C:\s\ok.png"], calls.ToArray(),
            "no file check, header read or thumbnail for the others");
    }

    [UnitTest]
    public static void A_row_upload_only_takes_a_png_inside_the_screenshots_folders()
    {
        using var dir = new TempDir();
        var rig = ScreenshotUploadTests.Make(dir);
        // outside.png sits in the temp root, which the test treats as outside the screenshot
        // folders. EntryFor places its files inside them.
        var outside = dir.File("outside.png");
        File.WriteAllBytes(outside, new byte[100]);
        var notPng = ScreenshotUploadTests.EntryFor(dir, "notes.txt", 100).Path;
        var ok = ScreenshotUploadTests.EntryFor(dir, "inside.png", 100);

        // Each bad entry fails for one reason: outside the folders, not a PNG, or a network path.
        // UploadAsync returns false for each without calling the uploader.
        foreach (var bad in new[] { new ScreenshotEntry { Path = outside, Size = 100 },
                                    new ScreenshotEntry { Path = notPng, Size = 100 },
                                    new ScreenshotEntry { Path = @"\\clink-test-no-such-host\s\x.png", Size = 100 } })
        {
            var t = rig.Service.UploadAsync(bad, manual: true);
            Pump(t);
            Check.False(t.Result, bad.Path);
        }
        Check.Equal(0, rig.Calls.Count, "the uploader was never called");

        // The PNG inside the folders uploads, and the uploader is called exactly once.
        var okTask = rig.Service.UploadAsync(ok, manual: true);
        Pump(okTask);
        Check.True(okTask.Result);
        Check.Equal(1, rig.Calls.Count);
        // The library upload context is also expected to offer automatic upload through the
        // consent gate.
        Check.True(ConsentGate.OffersAutoUpload(ConsentContext.ScreenshotUploadLibrary));
    }

    [UnitTest]
    public static void A_recycler_that_fails_keeps_the_file_and_the_entry()
    {
        using var drive = Drive(3);
        using var dir = new TempDir();
        var rig = ScreenshotUploadTests.Make(dir);
        ScreenshotUploadTests.Capture(rig);
        var entry = rig.Service.HistoryEntries.Single();
        // The recycler fails with an IOException. The expected result is Failed, with the file and
        // the entry both left as they were.
        rig.Service.Recycler = (_, _) => throw new IOException("the Recycle Bin is not available");

        var task = rig.Service.DeleteAsync(entry);
        Pump(task);
        Check.Equal(ScreenshotDeleteResult.Failed, task.Result);
        Check.True(File.Exists(entry.Path), "the file stays");
        Check.Equal(1, rig.Service.HistoryEntries.Count, "and the entry");
    }

    [UnitTest]
    public static void An_entry_whose_file_is_gone_is_just_removed_and_a_file_outside_the_screenshot_folders_is_never_touched()
    {
        using var local = new TempDir();
        using var other = new TempDir();
        // Points the settings directory at the temp folder, so ScreenshotHistory.DefaultFile and
        // the screenshot folder resolve inside it.
        Settings.DirOverride = local.Path;
        var outside = other.File("not-a-screenshot.png");
        File.WriteAllBytes(outside, new byte[4]);
        // a path that was a screenshot but is gone: no call, no error
        var gone = Path.Combine(local.Path, "clips", "Screenshots", "gone.png");
        // The history file is written by hand with one entry that points into the other temp
        // directory. The path goes through JsonSerializer so its backslashes are escaped.
        File.WriteAllText(ScreenshotHistory.DefaultFile,
            "{ \"Entries\": [ { \"Path\": " + JsonSerializer.Serialize(outside) + " } ] }");
        var rig = ScreenshotUploadTests.Make(local);
        var recycled = new List<string>();
        rig.Service.Recycler = (p, _) => recycled.Add(p);
        var entry = rig.Service.HistoryEntries.Single(e => e.Path == outside);

        var wrong = rig.Service.DeleteAsync(entry);
        Pump(wrong);
        // The file is outside the screenshot folders, so DeleteAsync refuses it. The file and the
        // entry stay.
        Check.Equal(ScreenshotDeleteResult.Refused, wrong.Result, "not in a screenshots folder");
        Check.Equal(0, recycled.Count);
        Check.True(File.Exists(outside));
        Check.True(rig.Service.HistoryEntries.Any(e => e.Path == outside), "still listed");

        var g = new ScreenshotEntry { Path = gone };
        // The path is in the screenshot folder but has no file, so the result is Deleted without a
        // recycler call.
        var missing = rig.Service.DeleteAsync(g);
        Pump(missing);
        Check.Equal(ScreenshotDeleteResult.Deleted, missing.Result);
        Check.Equal(0, recycled.Count, "nothing to recycle");
    }

    [UnitTest]
    public static void An_entry_whose_path_is_a_directory_is_removed_from_the_list_and_the_disk_is_left_alone()
    {
        using var drive = Drive(3);
        using var dir = new TempDir();
        var rig = ScreenshotUploadTests.Make(dir);
        ScreenshotUploadTests.Capture(rig);
        var entry = rig.Service.HistoryEntries.Single();
        // the entry's path is a directory (a decoy), not a screenshot
        var decoy = Path.Combine(Path.GetDirectoryName(entry.Path)!, "looks-like-a-shot.png");
        // A directory named like a PNG next to the captured screenshot, with a file inside it to
        // show whether it was touched.
        Directory.CreateDirectory(decoy);
        File.WriteAllText(Path.Combine(decoy, "inside.txt"), "keep");
        var recycled = new List<string>();
        rig.Service.Recycler = (p, _) => recycled.Add(p);

        var task = rig.Service.DeleteAsync(new ScreenshotEntry { Path = decoy });
        Pump(task);
        // With default arguments, a directory at the entry's path counts as no file: the entry is
        // removed as if by Remove from list. The recycler is not called and the directory's
        // contents survive.
        Check.Equal(ScreenshotDeleteResult.Deleted, task.Result, "the entry goes (Remove from list)");
        Check.Equal(0, recycled.Count, "the recycler is never called for it");
        Check.True(File.Exists(Path.Combine(decoy, "inside.txt")), "and the directory is untouched");
        Check.True(File.Exists(entry.Path), "other screenshots too");
    }

    [UnitTest]
    public static void A_bulk_delete_of_an_entry_whose_file_is_gone_keeps_the_entry_and_its_link()
    {
        // Saves the static settings directory and restores it in finally, so a failed check cannot
        // leave another value for later tests.
        var oldOverride = Settings.DirOverride;
        try
        {
            using var drive = Drive(3);
            using var dir = new TempDir();
            var rig = ScreenshotUploadTests.Make(dir);
            ScreenshotUploadTests.Capture(rig);
            var entry = rig.Service.HistoryEntries.Single();
            entry.SydalorLink = "https://v.shots.example/gone.png";
            var recycled = new List<string>();
            rig.Service.Recycler = (p, _) => { recycled.Add(p); File.Delete(p); };
            // The file is deleted before DeleteAsync runs, so the bulk path finds nothing to
            // recycle.
            File.Delete(entry.Path);

            // The tests call waitForEditor: true the bulk delete. Here it reports FileGone, not
            // Deleted, and keeps the entry and its link.
            var task = rig.Service.DeleteAsync(entry, waitForEditor: true);
            Pump(task);
            Check.Equal(ScreenshotDeleteResult.FileGone, task.Result, "not Deleted: nothing was deleted");
            Check.Equal(0, recycled.Count);
            var kept = rig.Service.HistoryEntries.Single();
            Check.Equal("https://v.shots.example/gone.png", kept.SydalorLink, "the Sydalor link record stays");
            // The row's message for FileGone and the bulk delete's skip text for NoFile are the
            // same constant, so both paths say the same thing.
            Check.Equal(ScreenshotRow.NoFileText, ScreenshotRow.DeleteProblemText(ScreenshotDeleteResult.FileGone, true));
            Check.Equal(ScreenshotRow.NoFileText, ClipDeleter.ShotSkipText(ClipDeleter.ShotSkip.NoFile),
                "the same text as a row left out before the confirmation");

            // without a link the bulk delete still keeps the entry
            kept.SydalorLink = null;
            var removeTask = rig.Service.DeleteAsync(kept, waitForEditor: true);
            Pump(removeTask);
            Check.Equal(ScreenshotDeleteResult.FileGone, removeTask.Result);
            Check.Equal(1, rig.Service.HistoryEntries.Count, "the entry stays");
            // and the leftover can still be removed afterwards
            var removeAgain = rig.Service.DeleteAsync(kept, waitForEditor: false);
            Pump(removeAgain);
            Check.Equal(ScreenshotDeleteResult.Deleted, removeAgain.Result);
            Check.Equal(0, rig.Service.HistoryEntries.Count);
        }
        finally
        {
            Settings.DirOverride = oldOverride;
        }
    }

    [UnitTest]
    public static void A_bulk_delete_with_a_directory_at_the_path_keeps_the_entry_and_leaves_the_disk_alone()
    {
        // Same save-and-restore of the static settings directory as in the test above.
        var oldOverride = Settings.DirOverride;
        try
        {
            using var drive = Drive(3);
            using var dir = new TempDir();
            var rig = ScreenshotUploadTests.Make(dir);
            ScreenshotUploadTests.Capture(rig);
            var entry = rig.Service.HistoryEntries.Single();
            entry.SydalorLink = "https://v.shots.example/dir.png";
            File.Delete(entry.Path);
            // The file is swapped for a directory at the same path, with content inside it, to
            // check that the bulk path leaves it alone.
            Directory.CreateDirectory(entry.Path); // the path is a directory now (a decoy)
            File.WriteAllText(Path.Combine(entry.Path, "inside.txt"), "keep");
            var recycled = new List<string>();
            rig.Service.Recycler = (p, _) => recycled.Add(p);

            var task = rig.Service.DeleteAsync(entry, waitForEditor: true);
            Pump(task);
            // On the bulk path a directory is reported like a missing file. The result is
            // FileGone, the entry and its link stay, and the directory's contents remain.
            Check.Equal(ScreenshotDeleteResult.FileGone, task.Result);
            Check.Equal(0, recycled.Count, "the recycler is never called for it");
            Check.Equal(1, rig.Service.HistoryEntries.Count, "the entry stays");
            Check.Equal("https://v.shots.example/dir.png", rig.Service.HistoryEntries.Single().SydalorLink);
            Check.True(File.Exists(Path.Combine(entry.Path, "inside.txt")), "and the directory is untouched");
        }
        finally
        {
            Settings.DirOverride = oldOverride;
        }
    }

    [UnitTest]
    public static void A_thumbnail_decoded_for_the_old_file_is_not_shown_after_the_file_changed()
    {
        // a file that was overwritten while a decode ran must not put the old
        // image under the updated row
        var row = new ScreenshotRow(new ScreenshotItem(Shot(@"C:\s\a.png", size: 10), true, 4, 4));
        // The same bitmap is offered more than once below. Only the version token decides whether
        // TrySetThumbnail accepts it.
        var bmp = new System.Windows.Media.Imaging.WriteableBitmap(2, 2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);

        // a list refresh that left the file unchanged keeps the version, so a
        // decode begun for that version is still shown
        var version = row.ThumbnailVersion;
        row.Update(new ScreenshotItem(Shot(@"C:\s\a.png", size: 10), true, 4, 4));
        // The refresh left the path and size unchanged, so the version still matches and the
        // picture is accepted.
        Check.True(row.TrySetThumbnail(bmp, version), "an update that left the file alone keeps the decode valid");

        row.Thumbnail = null;
        // The picture is cleared and a new token is taken before the change, so the next result
        // depends only on the version check.
        version = row.ThumbnailVersion;
        row.Update(new ScreenshotItem(Shot(@"C:\s\a.png", size: 99), true, 4, 4)); // file changed in place
        // The size changed, so Update advanced the version. A result tagged with the earlier token
        // is rejected and the row stays empty.
        Check.False(row.TrySetThumbnail(bmp, version), "the stale picture is dropped");
        Check.Null(row.Thumbnail);
        // Tagged with the current version, the same bitmap is accepted. Only stale tokens are
        // refused.
        Check.True(row.TrySetThumbnail(bmp, row.ThumbnailVersion), "a decode of the new file is shown");
    }

    // --- settings ---------------------------------------------------------------

    [UnitTest]
    public static void The_library_choice_is_saved_normalised_labelled_and_importable()
    {
        // The stored feature "Screenshots" is normalised to lower case on load. The level is
        // already lower case.
        var settings = Settings.FromJson("{ \"LibraryFeature\": \"Screenshots\", \"LibraryLevel\": \"shared\" }");
        Check.Equal("screenshots", settings.LibraryFeature);
        Check.Equal("shared", settings.LibraryLevel);
        // anything else is the default; nothing opens on a level that does not exist
        var bogus = Settings.FromJson("{ \"LibraryFeature\": \"elsewhere\", \"LibraryLevel\": null }");
        Check.Equal("clips", bogus.LibraryFeature);
        Check.Equal("local", bogus.LibraryLevel);
        // Serialising and reading back keeps the normalised pair.
        var json = settings.ToJson();
        var back = Settings.FromJson(json);
        Check.Equal(("screenshots", "shared"), (back.LibraryFeature, back.LibraryLevel), "round trip");
        // labelled, and importable
        Check.True(SettingsImport.HasLabelOrIsVolatile(nameof(Settings.LibraryFeature)));
        Check.True(SettingsImport.HasLabelOrIsVolatile(nameof(Settings.LibraryLevel)));
        Check.False(SettingsImport.IsOwnKey(nameof(Settings.LibraryFeature)), "importable");
        Check.False(SettingsImport.IsOwnKey(nameof(Settings.LibraryLevel)), "importable");
    }

    /// <summary>
    /// Runs the given action on Dispose. Drive uses it to restore the drive-type delegate at the
    /// end of a using block.
    /// </summary>
    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
