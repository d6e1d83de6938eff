/*
 * Exercises the screenshot pipeline end to end through unit tests that call the naming, saving,
 * history, clipboard, open-rule and hotkey code and compare the results with fixed expectations.
 * Most tests build their own pictures with the Picture helper, save them under a TempDir that is
 * removed on dispose, and read back what landed on disk or in the history file. The fixed time
 * When keeps every expected file name deterministic. The busy-clipboard test coordinates a second
 * thread with two events so the clipboard is held while Copy runs. The settings and hotkey tests
 * work on in-memory Settings objects built from JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Clink.Native;
using Clink.Screenshots;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;
using Windows.Win32;
using static Windows.Win32.PInvoke;

namespace Clink.Tests;

/// <summary>
/// The screenshot path: the file and its name, the PNG on disk, the clipboard, the remembered list, the toasts,
/// the commands and the settings. These tests write under temporary folders and one test holds the real clipboard.
/// </summary>
internal static class ScreenshotServiceTests
{
    /// <summary>
    /// A fixed moment so every expected name can be written out literally: it formats as 2026-10-24
    /// 21-04-11.
    /// </summary>
    static readonly DateTime When = new(2026, 10, 24, 21, 4, 11);

    /// <summary>How long a Copy against a busy clipboard may take before it has to have given up.</summary>
    internal const int BusyClipboardBoundMs = 2000;

    /// <summary>A picture with something different at each place, so a crop and a resize are checked on pixels
    /// that moved meaningfully and not on a flat colour that cannot move at all.</summary>
    static BgraImage Picture(int w, int h)
    {
        // Each channel is derived from the coordinates, so neighbouring pixels differ. For
        // example, pixel (2, 4) gets 6, 20 and 6 with alpha 255. The byte casts wrap, so x = 86
        // gives 258 and stores 2.
        var img = new BgraImage(w, h);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                img.SetPixel(x, y, (byte)(x * 3), (byte)(y * 5), (byte)(x + y), 255);
        return img;
    }

    // 22: the file name is the game's name (or "Screenshot" without one) and the time - culture-independent, 24 hours, no colons.
    [UnitTest]
    public static void A_screenshot_is_named_after_the_game_or_Screenshot_and_the_time()
    {
        // Null and whitespace game names both fall back to the word Screenshot.
        Check.Equal("Screenshot 2026-10-24 21-04-11", ScreenshotNaming.BaseName(null, When));
        Check.Equal("Screenshot 2026-10-24 21-04-11", ScreenshotNaming.BaseName("  ", When));
        Check.Equal("Overwatch 2026-10-24 21-04-11", ScreenshotNaming.BaseName("Overwatch", When));
        // Single-digit month, day, hour, minute and second each come out as two digits.
        Check.Equal("Screenshot 2026-01-02 03-04-05", ScreenshotNaming.BaseName(null, new DateTime(2026, 1, 2, 3, 4, 5)), "zero padded, 24 hour clock");

        // The current culture is process-visible state, so it is saved here and restored in the
        // finally block. That keeps later tests on the culture they started with.
        var current = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("ar-SA"); // another calendar and other digits
            Check.Equal("Screenshot 2026-10-24 21-04-11", ScreenshotNaming.BaseName(null, When), "not the user's culture");
        }
        finally { CultureInfo.CurrentCulture = current; }
    }

    // 44/45: the game name cannot become a file name in a folder that is not the screenshots folder.
    [UnitTest]
    public static void A_game_name_is_made_a_safe_single_file_name()
    {
        // Null or blank input yields the fallback name instead of an empty file name.
        Check.Equal("Screenshot", ScreenshotNaming.Sanitize(null));
        Check.Equal("Screenshot", ScreenshotNaming.Sanitize("\t "));
        // Each of the nine forbidden characters in the input maps to one underscore, so the
        // letters keep their positions.
        Check.Equal("a_b_c_d_e_f_g_h_i", ScreenshotNaming.Sanitize("a<b>c:d\"e/f\\g|h?i"), "characters Windows forbids become underscores");
        // The colon becomes an underscore, and the space after it is kept.
        Check.Equal("Half-Life_ 2", ScreenshotNaming.Sanitize("Half-Life: 2"));
        Check.False(ScreenshotNaming.Sanitize("../../windows").Contains('/'), "separators never survive");
        Check.False(ScreenshotNaming.Sanitize("..\\..\\windows").Contains('\\'));
        Check.False(ScreenshotNaming.Sanitize("..\\..\\windows").StartsWith('.'), "no leading dots");
        // Trimming spaces and stripping dots at both ends leaves only the word. An input that is
        // all dots, as in the next check, falls back to Screenshot.
        Check.Equal("Game", ScreenshotNaming.Sanitize("  ..Game.. "), "trimmed, no leading or trailing dots");
        Check.Equal("Screenshot", ScreenshotNaming.Sanitize("...."));
        Check.Equal("a_b", ScreenshotNaming.Sanitize("a\u0001b"), "control characters");
        // A 200-character name is cut to exactly 60.
        Check.Equal(60, ScreenshotNaming.Sanitize(new string('x', 200)).Length, "cut to 60 characters");
        // Reserved device names get a leading underscore in any case. That includes a device name
        // followed by an extension. A longer word that merely starts with a device name, such as
        // CONSOLE, is left alone.
        Check.Equal("_CON", ScreenshotNaming.Sanitize("CON"));
        Check.Equal("_nul", ScreenshotNaming.Sanitize("nul"));
        Check.Equal("_COM1.txt", ScreenshotNaming.Sanitize("COM1.txt"), "also with an extension");
        Check.Equal("_LPT9", ScreenshotNaming.Sanitize("LPT9"));
        Check.Equal("CONSOLE", ScreenshotNaming.Sanitize("CONSOLE"), "only the whole device name");
        Check.Equal("Elden Ring", ScreenshotNaming.Sanitize("Elden Ring"));
    }

    // 23: (1), (2)... before the extension.
    [UnitTest]
    public static void A_taken_name_gets_the_next_free_number_before_the_extension()
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Next asks for a unique path against the in-memory set, then adds the result to the set.
        // Each call therefore behaves as if the previous file now exists on disk.
        string Next() { var p = ScreenshotNaming.UniquePath(@"D:\Shots", "Screenshot 2026-10-24 21-04-11", taken.Contains); taken.Add(p); return p; }

        Check.Equal(@"D:\Shots\Screenshot 2026-10-24 21-04-11.png", Next());
        Check.Equal(@"D:\Shots\Screenshot 2026-10-24 21-04-11 (1).png", Next());
        Check.Equal(@"D:\Shots\Screenshot 2026-10-24 21-04-11 (2).png", Next());
        taken.Remove(@"D:\Shots\Screenshot 2026-10-24 21-04-11 (1).png");
        // With the plain name and (2) still taken, removing (1) makes (1) the answer again. The
        // search starts at 1 each time and does not continue after the highest number in use.
        Check.Equal(@"D:\Shots\Screenshot 2026-10-24 21-04-11 (1).png", Next(), "the first free one, not the next after the last");

        using var tmp = new TempDir();
        File.WriteAllText(tmp.File("S 2026.png"), "x");
        // With no predicate given, UniquePath checks the real folder. The existing S 2026.png
        // pushes the result to (1).
        Check.Equal(tmp.File("S 2026 (1).png"), ScreenshotNaming.UniquePath(tmp.Path, "S 2026"), "against the file system by default");
    }

    // 5: one capture is folded into a single bitmap that can be cropped.
    [UnitTest]
    public static void The_GDI_source_copies_every_monitor_at_its_physical_size_fully_opaque()
    {
        // Real monitors are needed here, so a session without one skips this test instead of
        // failing it.
        var monitors = Monitors.Enumerate();
        if (monitors.Count == 0) Check.Skip("no monitor in this session");

        // The GDI source is the only source passed, so every frozen monitor is expected to report
        // gdi as its source name.
        var desktop = FrozenDesktop.CaptureAll(monitors, new IScreenshotSource[] { new GdiScreenshotSource() });

        Check.Equal(monitors.Count, desktop.Monitors.Count);
        foreach (var f in desktop.Monitors)
        {
            Check.Equal((f.Monitor.Width, f.Monitor.Height), (f.Image.Width, f.Image.Height), f.Monitor.ShortName + ": one image pixel per physical pixel");
            Check.Equal("gdi", f.SourceName);
            Check.False(f.Image.HasTransparency(), f.Monitor.ShortName + ": alpha forced to 255");
        }

        // The primary monitor is preferred, and the first monitor is used when none is marked
        // primary.
        var primary = desktop.Monitors.FirstOrDefault(m => m.Monitor.IsPrimary) ?? desktop.Monitors[0];
        // Compose takes desktop coordinates. Offsetting the primary's bounds by (10, 20) means the
        // crop's top-left pixel must equal pixel (10, 20) of that monitor's own image.
        var crop = desktop.Compose(new RectI(primary.Bounds.X + 10, primary.Bounds.Y + 20, 33, 17));
        Check.Equal((33, 17), (crop.Width, crop.Height));
        Check.Equal(primary.Image.GetPixel(10, 20), crop.GetPixel(0, 0), "a crop is cut from the frozen pixels");
    }

    // 8: the picture is on disk as a real PNG.
    [UnitTest]
    public static void A_saved_screenshot_is_a_complete_PNG_with_the_pixels_and_size_of_the_picture()
    {
        using var tmp = new TempDir();
        var folder = Path.Combine(tmp.Path, "Screenshots");                   // created on demand
        // The history is given the folder as its second argument, so the new file is recorded in
        // it.
        var history = new ScreenshotHistory(tmp.File("screenshots.json"), folder);

        // ForceOpaque is applied first, so the decoded PNG can be compared with the source pixels
        // including alpha.
        var picture = Picture(37, 21).ForceOpaque();
        var result = ScreenshotService.SaveToDisk(picture, folder, null, When, history);

        Check.Equal(Path.Combine(folder, "Screenshot 2026-10-24 21-04-11.png"), result.Entry.Path);
        Check.True(File.Exists(result.Entry.Path));
        // Exactly one file remains in the folder. A temporary write file left beside the PNG would
        // make this comparison fail.
        Check.Equal(new[] { result.Entry.Path }, Directory.GetFiles(folder), "no .partial left behind");
        Check.Equal(37, result.Entry.Width);
        Check.Equal(21, result.Entry.Height);
        // The recorded size matches the file length on disk.
        Check.Equal(new FileInfo(result.Entry.Path).Length, result.Entry.Size);
        Check.Equal(File.ReadAllBytes(result.Entry.Path), result.Png, "the clipboard gets the very bytes of the file");
        Check.Equal((37, 21), PngFile.ReadSize(result.Entry.Path).Value, "the size is in the header");

        using var stream = File.OpenRead(result.Entry.Path);
        // Decoding goes through the platform's WPF imaging, separate from the code that wrote the
        // file. OnLoad reads the whole frame before the stream is disposed.
        var decoded = BgraImage.From(BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
        Check.Equal(picture.Pixels, decoded.Pixels, "pixel for pixel, alpha 255");
        Check.Equal(255, decoded.GetPixel(0, 0).Item4);
        Check.Equal(new[] { result.Entry.Path }, history.Entries.Select(e => e.Path).ToArray());

        // A zero-by-zero picture is rejected with InvalidOperationException instead of writing an
        // empty PNG.
        Check.Throws<System.InvalidOperationException>(
            () => ScreenshotService.SaveToDisk(new BgraImage(0, 0), folder, null, When, history), "an empty picture is refused");
    }

    // Two in the same second are two files, and the game's name is in it.
    [UnitTest]
    public static void Two_screenshots_in_the_same_second_both_survive_and_the_game_names_the_file()
    {
        using var tmp = new TempDir();
        var history = new ScreenshotHistory(tmp.File("screenshots.json"), tmp.Path);

        // Both saves use the same time and game, so they compete for the same base name.
        var first = ScreenshotService.SaveToDisk(Picture(8, 8), tmp.Path, "Overwatch", When, history);
        var second = ScreenshotService.SaveToDisk(Picture(9, 9), tmp.Path, "Overwatch", When, history);

        Check.Equal(Path.Combine(tmp.Path, "Overwatch 2026-10-24 21-04-11.png"), first.Entry.Path);
        Check.Equal(Path.Combine(tmp.Path, "Overwatch 2026-10-24 21-04-11 (1).png"), second.Entry.Path);
        Check.Equal("Overwatch", first.Entry.Game);
        // The history is newest first, so the second save appears before the first.
        Check.Equal(new[] { second.Entry.Path, first.Entry.Path }, history.Entries.Select(e => e.Path).ToArray(), "newest first");

        // An empty game string yields a file named Screenshot and an entry whose Game is null.
        Check.Null(ScreenshotService.SaveToDisk(Picture(2, 2), tmp.Path, "", When, history).Entry.Game);
    }

    // If the write fails, no .partial is left behind and a name that is taken is never overwritten.
    [UnitTest]
    public static void A_failed_write_leaves_no_partial_file()
    {
        using var dir = new TempDir();
        var path = dir.File("a.png");
        // A directory now occupies the target name, so the atomic write cannot finish and must
        // throw IOException.
        Directory.CreateDirectory(path);
        Check.Throws<IOException>(() => PngFile.WriteAtomic(path, [1, 2, 3]));
        // No file matching *.partial survives the failed attempt.
        Check.Equal(0, Directory.GetFiles(dir.Path, "*.partial").Length, "cleaned up");

        File.WriteAllText(dir.File("b.png"), "theirs");
        // The existing b.png stands for a file that appeared after its name was chosen.
        // WriteAtomic throws instead of replacing it, and the original content is checked next.
        Check.Throws<IOException>(() => PngFile.WriteAtomic(dir.File("b.png"), [1, 2, 3]), "a name taken by now is never overwritten");
        Check.Equal("theirs", File.ReadAllText(dir.File("b.png")));
        Check.Equal(0, Directory.GetFiles(dir.Path, "*.partial").Length);
    }

    // 51: eight saves in the same second, at the same time.
    [UnitTest]
    public static void Eight_screenshots_saved_at_once_in_the_same_second_all_survive_under_their_own_names()
    {
        using var dir = new TempDir();
        var history = new ScreenshotHistory(dir.File("screenshots.json"), dir.Path);
        var pictures = Enumerable.Range(0, 8).Select(i => Picture(6 + i, 5).ForceOpaque()).ToArray();

        using var start = new ManualResetEventSlim();
        // Every task blocks on start before calling SaveToDisk. Setting the event releases them
        // together, so the eight saves race for the same base name in the same second.
        var tasks = pictures.Select(p => Task.Run(() => { start.Wait(); return ScreenshotService.SaveToDisk(p, dir.Path, "Overwatch", When, history); })).ToArray();
        start.Set();
        // The 30-second bound keeps a deadlock from hanging the run.
        Check.True(Task.WaitAll(tasks, TimeSpan.FromSeconds(30)), "saves finished");

        var paths = tasks.Select(t => t.Result.Entry.Path).ToArray();
        Check.Equal(8, paths.Distinct(StringComparer.OrdinalIgnoreCase).Count(), "eight different names");

        // Sorting by length first puts the plain name ahead of the numbered ones, which are each
        // four characters longer. The numbered names share a length, so the ordinal sort orders
        // them (1) to (7).
        Check.Equal(
            new[] { "Overwatch 2026-10-24 21-04-11.png" }.Concat(Enumerable.Range(1, 7).Select(n => $"Overwatch 2026-10-24 21-04-11 ({n}).png")).ToArray(),
            paths.Select(Path.GetFileName).OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).ToArray(),
            "the plain name and (1) to (7)");

        // Each picture is a different width, from 6 to 13 pixels, so a PNG header that matches its
        // entry shows no save wrote over another's file.
        foreach (var t in tasks)
            Check.Equal((t.Result.Entry.Width, t.Result.Entry.Height), PngFile.ReadSize(t.Result.Entry.Path).Value, "each file holds its own picture");

        Check.Equal(0, Directory.GetFiles(dir.Path, "*.partial").Length, "no temporary file left");
        // All eight entries reached the shared history even though the saves ran concurrently.
        Check.Equal(8, history.Entries.Count);
    }

    // The folder for them defaults next to the clips with an override like the clips folder has.
    [UnitTest]
    public static void The_screenshots_folder_defaults_to_a_subfolder_of_the_clips_folder()
    {
        // The doubled escapes make the JSON string D:\\Clips, which parses to the path D:\Clips.
        var s = Clink.Services.Settings.FromJson("{ \"ClipsFolder\": \"D:\\\\Clips\" }");
        Check.Equal(@"D:\Clips\Screenshots", ScreenshotService.FolderFor(s));
        s.ScreenshotsFolder = @"E:\Shots";
        Check.Equal(@"E:\Shots", ScreenshotService.FolderFor(s));
        // A whitespace-only override counts as unset.
        s.ScreenshotsFolder = "  ";
        Check.Equal(@"D:\Clips\Screenshots", ScreenshotService.FolderFor(s), "blank = default");
    }

    // 33/58/62/63: what happens to the clipboard is in the subtitle.
    [UnitTest]
    public static void The_toast_says_what_happened_to_the_clipboard()
    {
        var e = new ScreenshotEntry { Width = 1280, Height = 720 };
        // With the first flag set, the subtitle adds the copied note after the size. With only the
        // second flag set, it adds the busy note instead.
        Check.Equal("1280 x 720 · copied to clipboard", ScreenshotService.Subtitle(e, new ScreenshotToastState(true, false, false)));
        Check.Equal("1280 x 720 · clipboard busy, not copied", ScreenshotService.Subtitle(e, new ScreenshotToastState(false, true, false)));
        Check.Equal("1280 x 720", ScreenshotService.Subtitle(e, new ScreenshotToastState(false, false, false)), "copying is switched off");
    }

    /// <summary>
    /// Writes three bytes so that Size = 3 matches the file on disk. The loading tests drop entries
    /// whose file is missing, so create stays true unless a missing file is wanted.
    /// </summary>
    static ScreenshotEntry Shot(TempDir dir, string name, int w = 10, int h = 10, bool create = true)
    {
        var path = dir.File(name);
        if (create) File.WriteAllBytes(path, [1, 2, 3]);
        return new ScreenshotEntry { Path = path, Created = When, Width = w, Height = h, Size = 3 };
    }

    // 7: newest first; the same file again (any case) replaces its entry instead of being listed twice.
    [UnitTest]
    public static void The_history_is_newest_first_and_a_path_is_listed_once()
    {
        using var tmp = new TempDir();
        var h = new ScreenshotHistory(tmp.File("screenshots.json"), tmp.Path);
        // An empty history has no newest entry.
        Check.Null(h.Newest);

        var a = Shot(tmp, "a.png");
        var b = Shot(tmp, "b.png");
        var c = Shot(tmp, "c.png");
        h.Add(a); h.Add(b); h.Add(c);
        Check.Equal(new[] { c.Path, b.Path, a.Path }, h.Entries.Select(e => e.Path).ToArray());
        Check.Equal(c.Path, h.Newest!.Path);

        // The upper-cased path matches an existing entry case-insensitively, so it replaces that
        // entry. Newest then shows Width 99, so the replacement also moves to the front.
        h.Add(new ScreenshotEntry { Path = a.Path.ToUpperInvariant(), Width = 99 });
        Check.Equal(3, h.Entries.Count, "the same file again replaces its entry");
        Check.Equal(99, h.Newest!.Width);
        Check.NotNull(h.Find(b.Path));
        // Find returns null for a path that was never added.
        Check.Null(h.Find(tmp.File("zzz.png")));
    }

    // The history is capped: the oldest entries go, their files stay.
    [UnitTest]
    public static void The_history_keeps_500_entries_and_drops_the_oldest()
    {
        Check.Equal(500, ScreenshotHistory.DefaultLimit);
        using var tmp = new TempDir();
        // A null folder means no rebuild from a folder is possible. The limit is lowered to 5 so
        // the cap is reached after a few adds.
        var h = new ScreenshotHistory(tmp.File("screenshots.json"), null) { Limit = 5 };
        for (var i = 0; i < 8; i++) h.Add(Shot(tmp, $"t{i}.png"));

        Check.Equal(5, h.Entries.Count);
        Check.Equal(tmp.File("t7.png"), h.Newest!.Path);
        // Eight adds against a limit of five keep t7 down to t3. The last entry is therefore t3.
        Check.Equal(tmp.File("t3.png"), h.Entries[^1].Path, "t0..t2 are out");

        // Reloading from the same file shows that trimming also reached the saved JSON, not only
        // the in-memory list.
        var reloaded = new ScreenshotHistory(tmp.File("screenshots.json"), null) { Limit = 5 };
        Check.Equal(5, reloaded.Entries.Count, "and so does the file");
        Check.True(File.Exists(tmp.File("t0.png")), "their pngs are not deleted");
    }

    // 7: the file is the history and it does not matter who deleted a png - in Explorer or the bin.
    [UnitTest]
    public static void Entries_whose_file_is_gone_are_dropped_when_the_history_is_loaded()
    {
        using var tmp = new TempDir();
        var file = tmp.File("screenshots.json");
        var h = new ScreenshotHistory(file, null);
        var keep = Shot(tmp, "keep.png");
        var gone = Shot(tmp, "gone.png");
        h.Add(keep); h.Add(gone);
        // The deletion happens outside the history, so only the next load can notice it.
        File.Delete(gone.Path);

        var reloaded = new ScreenshotHistory(file, null);
        Check.Equal(new[] { keep.Path }, reloaded.Entries.Select(e => e.Path).ToArray());
        // Loading both filters the list and rewrites the JSON without the missing entry.
        Check.DoesNotContain(File.ReadAllText(file), "gone.png", "and the file is rewritten without it");
    }

    // The game's name has to be in there, and a value written by a later version is kept through a rewrite.
    [UnitTest]
    public static void The_history_round_trips_every_field_and_keeps_keys_it_does_not_know()
    {
        using var tmp = new TempDir();
        var file = tmp.File("screenshots.json");
        var e = Shot(tmp, "a.png", 1280, 720);
        e.Game = "Overwatch";
        e.SydalorLink = "https://c/x"; e.SydalorPageUrl = "https://c/p/x"; e.SydalorId = "x"; e.EditedFrom = tmp.File("orig.png");
        new ScreenshotHistory(file, null).Add(e);

        // Injects one unknown key at the root and one inside the entry. The Replace calls depend
        // on the exact spacing the writer produces. If a pattern is not found, the JSON is
        // unchanged and the Contains checks below fail.
        var json = File.ReadAllText(file)
            .Replace("\"Entries\"", "\"Future\": 7, \"Entries\"")
            .Replace("\"Width\": 1280", "\"Width\": 1280, \"Tags\": [\"a\"]");
        File.WriteAllText(file, json);

        var loaded = new ScreenshotHistory(file, null);
        var back = loaded.Entries.Single();
        Check.Equal((e.Path, 1280, 720, 3L, "Overwatch"), (back.Path, back.Width, back.Height, back.Size, back.Game));
        Check.Equal((e.SydalorLink, e.SydalorPageUrl, e.SydalorId, e.EditedFrom), (back.SydalorLink, back.SydalorPageUrl, back.SydalorId, back.EditedFrom));
        Check.Equal(When, back.Created);

        // Adding an entry forces a rewrite, which must carry both unknown keys through.
        loaded.Add(Shot(tmp, "b.png"));
        var rewritten = File.ReadAllText(file);
        Check.Contains(rewritten, "\"Future\"");
        Check.Contains(rewritten, "\"Tags\"");
    }

    // A broken or missing file rebuilds the history from the folder: newest modification first, pngs only.
    [UnitTest]
    public static void A_missing_or_unreadable_history_is_rebuilt_from_the_pngs_in_the_folder()
    {
        using var tmp = new TempDir();
        var folder = tmp.File("shots");
        Directory.CreateDirectory(folder);
        // Each save writes to its own throwaway history file, so the screenshots.json built below
        // starts with no file and must rebuild from the folder.
        var older = ScreenshotService.SaveToDisk(Picture(5, 4), folder, null, When.AddMinutes(-2), new ScreenshotHistory(tmp.File("other.json"), null));
        // Setting the older file's modified time two minutes back makes the order by modification
        // time unambiguous. The newer file keeps its just-written time.
        File.SetLastWriteTimeUtc(older.Entry.Path, DateTime.UtcNow.AddMinutes(-2));
        var newer = ScreenshotService.SaveToDisk(Picture(7, 3), folder, "Game", When, new ScreenshotHistory(tmp.File("other2.json"), null));      // written just now
        // A non-PNG file in the folder is ignored by the rebuild.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a screenshot");

        var rebuilt = new ScreenshotHistory(tmp.File("screenshots.json"), folder);
        Check.Equal(new[] { newer.Entry.Path, older.Entry.Path }, rebuilt.Entries.Select(e => e.Path).ToArray(), "newest first by modified time, pngs only");
        // The rebuilt entry reports 7 by 3, the PNG's own size.
        Check.Equal((7, 3), (rebuilt.Newest!.Width, rebuilt.Newest.Height));
        Check.True(File.Exists(tmp.File("screenshots.json")), "and the rebuilt history is saved");

        // Unparseable JSON is handled like a missing file, after it is kept under a .unreadable
        // name.
        File.WriteAllText(tmp.File("broken.json"), "{ this is not json");
        var fromBroken = new ScreenshotHistory(tmp.File("broken.json"), folder);
        Check.Equal(2, fromBroken.Entries.Count, "an unreadable file is rebuilt from the folder too");
        Check.True(File.Exists(tmp.File("broken.json.unreadable")), "after the broken one was kept");

        // With no history file and no folder, the result is an empty history, not an exception.
        Check.Equal(0, new ScreenshotHistory(tmp.File("nowhere.json"), tmp.File("no such folder")).Entries.Count);
    }

    // 34/48/52: the history file is in the settings folder, which a test or --dev overrides.
    [UnitTest]
    public static void The_default_history_file_lives_in_the_settings_folder_so_a_test_or_dev_folder_isolates_it()
    {
        using var dir = new TempDir();
        // DirOverride redirects the settings folder, and the default history file follows it.
        Clink.Services.Settings.DirOverride = dir.Path;
        Check.Equal(Path.Combine(dir.Path, "screenshots.json"), ScreenshotHistory.DefaultFile);
    }

    // 38/39: a busy clipboard fails the Copy within the bound instead of waiting for it.
    // The clipboard is held from another thread, which lets go on the signal right after the copy returned.
    [UnitTest]
    public static void A_busy_clipboard_fails_the_copy_without_a_wait_of_our_own()
    {
        // When the hold has already ended by the time the copy ran, the copy was not tried against a busy clipboard
        // and nothing was proved: the attempt is repeated, and if that happens every time the test says so.
        var lastHoldLost = "";

        // Up to five attempts. An attempt either proves the busy case and returns, or is discarded
        // when the hold ended too early.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            using var holding = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            // These flags are written by the holder thread and read here after holding.Wait or
            // thread.Join.
            bool held = false, stillHeldAtEnd = false;
            var owner = "unknown";

            // The holder runs on its own thread because the clipboard is opened per thread. This
            // thread has to keep it open while the test thread tries Copy.
            var thread = new Thread(() =>
            {
                try
                {
                    // About 10 seconds of retries, 200 tries 50 ms apart, against another program
                    // that may have the clipboard open.
                    for (var i = 0; i < 200 && !held; i++)
                    {
                        // Opening with a null window handle takes the clipboard without an owner
                        // window.
                        held = OpenClipboard(default);
                        if (!held) Thread.Sleep(50);
                    }
                    if (!held)
                    {
                        try
                        {
                            // When the clipboard cannot be taken, this only gathers the name of
                            // the process holding it for the failure message. Any error here is
                            // ignored.
                            var window = GetOpenClipboardWindow();
                            if (!window.IsNull)
                            {
                                GetWindowThreadProcessId(window, out var pid);
                                string proc;
                                try { proc = Process.GetProcessById((int)pid).ProcessName; }
                                catch { proc = "?"; }
                                owner = $"{proc} (pid {pid})";
                            }
                            else owner = "a program with no clipboard window";
                        }
                        catch { }
                        return;
                    }
                }
                finally
                {
                    // holding is set in finally, so the test thread wakes on success and on
                    // failure alike. The thread keeps the clipboard open only after a successful
                    // open.
                    holding.Set();
                    if (held)
                    {
                        // The thread waits until the copy has returned, or 30 seconds at most. A
                        // true result from CloseClipboard is read as the hold having lasted
                        // through the copy.
                        release.Wait(30_000);
                        stillHeldAtEnd = CloseClipboard();
                    }
                }
            }) { IsBackground = true };
            thread.Start();

            bool copied;
            long msTaken;
            try
            {
                // Waits until the holder has either taken the clipboard or given up. If it never
                // got it, the test fails and names the owner.
                holding.Wait(15_000);
                if (!held) Check.Fail("could not open the clipboard for 10 s; held by " + owner);

                var picture = Picture(4, 3).ForceOpaque();
                // Only the Copy call is timed, so the bound measures how long Copy takes to give
                // up.
                var sw = Stopwatch.StartNew();
                copied = ScreenshotClipboard.Copy(picture.ToBitmapSource(96), PngFile.Encode(picture.ToBitmapSource(96)));
                msTaken = sw.ElapsedMilliseconds;
            }
            finally
            {
                // The release and join run even when Copy throws, so the holder thread never keeps
                // the clipboard past the test.
                release.Set();
                thread.Join(5_000);
            }

            Log.Info($"[unittest] a busy clipboard: copied={copied} in {msTaken} ms, hold lasted={stillHeldAtEnd} (attempt {attempt})");

            // A successful copy together with a failed close means the hold was already gone, so
            // this attempt shows nothing and is retried.
            if (copied && !stillHeldAtEnd)
            {
                lastHoldLost = $"attempt {attempt}: the copy took {msTaken} ms and the hold had ended";
                continue; // the hold was lost before the copy ran, so it did not try against a busy clipboard, and nothing was proved
            }

            // Reaching here means the clipboard was still held. The copy must have failed, and it
            // must have failed in under BusyClipboardBoundMs.
            Check.False(copied, "busy: not copied (the hold lasted to the end of the copy)");
            Check.True(msTaken < BusyClipboardBoundMs, $"gave up after {msTaken} ms (bound {BusyClipboardBoundMs} ms)");
            return;
        }

        Check.Fail($"the clipboard hold was lost in all {5} attempts, so Copy was never tried against a busy clipboard; last: {lastHoldLost}");
    }

    static FrozenMonitor FakeMonitor(RectI r, BgraImage img)
    {
        // The device name is made distinct by the monitor's X coordinate.
        var info = new MonitorInfo(0, @"\\.\DISPLAY" + r.X, "", r.X, r.Y, r.Width, r.Height, r.X == 0, false, 80, 0, "");
        return new FrozenMonitor(info, img, "test");
    }

    // 53: black where the game is is warned; a black terminal keeps the normal toast.
    [UnitTest]
    public static void A_black_crop_of_a_lit_screen_gets_the_normal_toast_and_a_black_monitor_or_game_the_warning()
    {
        // New pixels start black, and ForceOpaque makes them fully opaque. The loop then lights a
        // 10 by 10 corner at x 90 to 99, y 40 to 49.
        var desk = new BgraImage(100, 50).ForceOpaque();
        for (var y = 40; y < 50; y++) for (var x = 90; x < 100; x++) desk.SetPixel(x, y, 220, 220, 220, 255);
        var empty = new BgraImage(80, 50).ForceOpaque(); // the second monitor is black as a whole
        // The second monitor starts at X 100, right of the first, and is entirely black.
        var desktop = new FrozenDesktop([FakeMonitor(new RectI(0, 0, 100, 50), desk), FakeMonitor(new RectI(100, 0, 80, 50), empty)], When);

        var terminalCorner = new RectI(10, 10, 30, 20);
        // The crop covers x 10 to 39, y 10 to 29, all black on a monitor that is lit elsewhere.
        // Whether a warning appears depends on gameActive.
        Check.False(ScreenshotService.WarnBlack(desktop, terminalCorner, gameActive: false), "a black terminal: normal toast");
        Check.True(ScreenshotService.WarnBlack(desktop, terminalCorner, gameActive: true), "black where the game is: the warning");
        // This crop falls inside the all-black second monitor, so it warns even with no game.
        Check.True(ScreenshotService.WarnBlack(desktop, new RectI(110, 10, 30, 20), gameActive: false), "a monitor black as a whole: the warning");
        // This crop spans x 90 to 109 and y 40 to 49, so it includes the lit corner and never
        // warns.
        Check.False(ScreenshotService.WarnBlack(desktop, new RectI(90, 40, 20, 10), gameActive: true), "a lit pixel in the picture: never");
    }

    [UnitTest]
    public static void Only_a_png_inside_the_screenshots_folder_is_handed_to_the_shell()
    {
        // The first argument is the file path and the second the folder. A trailing separator on
        // the folder is accepted, and the extension check ignores case.
        Check.True(ScreenshotService.IsOpenable(@"D:\Shots\Screenshot 2026.png", @"D:\Shots"));
        Check.True(ScreenshotService.IsOpenable(@"D:\Shots\sub\a.PNG", @"D:\Shots\"), "a subfolder, any case");
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\evil.exe", @"D:\Shots"), "not a png");
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a.png.lnk", @"D:\Shots"));
        Check.False(ScreenshotService.IsOpenable(@"D:\Other\a.png", @"D:\Shots"), "another folder");
        // A folder whose name only starts with the root's name does not count as inside it.
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots2\a.png", @"D:\Shots"), "a folder that only starts the same");
        // The .. segments are resolved before the containment check, so this path lands outside
        // the root.
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\..\Windows\a.png", @"D:\Shots"), "no way out with ..");
        Check.False(ScreenshotService.IsOpenable("a.png", @"D:\Shots"), "relative");
        Check.False(ScreenshotService.IsOpenable(@"\\server\share\a.png", @"D:\Shots"));
        Check.False(ScreenshotService.IsOpenable(null, @"D:\Shots"));
        // An empty root makes every path unopenable.
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a.png", ""));
    }

    // What the shell is handed has to be a png in a folder clink put one, / part 2.
    [UnitTest]
    public static void The_open_rule_refuses_streams_devices_and_links_and_knows_earlier_screenshot_folders()
    {
        // This overload takes several roots, such as earlier screenshots folders. One root has a
        // trailing separator.
        var roots = new[] { @"D:\Shots", @"E:\Old shots\" };

        Check.True(ScreenshotService.IsOpenable(@"D:\Shots\a.png", roots));
        Check.True(ScreenshotService.IsOpenable(@"E:\Old shots\2025\b.PNG", roots), "a folder that was the screenshots folder once");
        Check.False(ScreenshotService.IsOpenable(@"F:\Elsewhere\c.png", roots));

        // Any colon after the drive letter is refused. That covers stream names and stream-type
        // suffixes as well as a colon inside the file name.
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a.png:evil.exe", roots), "an alternate data stream after the name");
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a.png:Zone.Identifier", roots));
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a.png::$DATA", roots));
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a:b.png", roots), "a colon in a name");
        // Both device path prefixes are refused even though the path under them sits inside a
        // root.
        Check.False(ScreenshotService.IsOpenable(@"\\?\D:\Shots\a.png", roots), "a device path");
        Check.False(ScreenshotService.IsOpenable(@"\\.\D:\Shots\a.png", roots));

        // An empty set of roots refuses everything. Empty or relative roots are ignored instead of
        // matching.
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a.png", []), "no folder at all");
        Check.False(ScreenshotService.IsOpenable(@"D:\Shots\a.png", ["", "relative"]), "unusable folders are skipped");

        // A null root list means a path the user gave explicitly. Only the PNG extension and the
        // colon rule apply then, not a folder.
        Check.True(ScreenshotService.IsOpenable(@"C:\anywhere\mine.png", (IEnumerable<string>)null), "a path the user typed: anywhere");
        Check.False(ScreenshotService.IsOpenable(@"C:\anywhere\mine.txt", (IEnumerable<string>)null));
        Check.False(ScreenshotService.IsOpenable(@"C:\anywhere\mine.png:s", (IEnumerable<string>)null));
    }

    // The file has to exist, be a file, and not be a link.
    [UnitTest]
    public static void The_file_rule_wants_an_existing_regular_png_not_a_directory_or_a_link()
    {
        using var tmp = new TempDir();
        var png = tmp.File("shot.png");
        File.WriteAllBytes(png, [1]);
        // A directory named like a PNG checks that the file rule wants a regular file, not just a
        // matching name.
        Directory.CreateDirectory(tmp.File("folder.png"));

        Check.True(ScreenshotService.IsOpenableFile(png, [tmp.Path]));
        // The explicit variant accepts any absolute path to an existing PNG. Relative and null
        // paths are refused.
        Check.True(ScreenshotService.IsExplicitEditable(png), "explicit: anywhere");
        Check.False(ScreenshotService.IsOpenableFile(tmp.File("missing.png"), [tmp.Path]), "gone");
        Check.False(ScreenshotService.IsOpenableFile(tmp.File("folder.png"), [tmp.Path]), "a directory called .png");
        Check.False(ScreenshotService.IsOpenableFile(png, [tmp.File("other")]), "outside the folders");
        Check.False(ScreenshotService.IsExplicitEditable(@"shot.png"), "relative");
        Check.False(ScreenshotService.IsExplicitEditable(null));

        var link = tmp.File("link.png");
        try
        {
            // Creating a symbolic link may be refused on this machine. The catch below then skips
            // the link check instead of failing the test.
            File.CreateSymbolicLink(link, png);
            Check.False(ScreenshotService.IsOpenableFile(link, [tmp.Path]), "a symbolic link");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            // creating a symbolic link needs developer mode or admin
        }
    }

    // A picture from an earlier screenshots folder stays openable as a screenshot.
    [UnitTest]
    public static void History_remembers_every_folder_screenshots_were_saved_to()
    {
        using var tmp = new TempDir();
        var a = tmp.File("old"); var b = tmp.File("new");
        Directory.CreateDirectory(a); Directory.CreateDirectory(b);
        var file = tmp.File("screenshots.json");
        var h = new ScreenshotHistory(file, null);

        // NoteRoot records a folder without saving anything into it.
        h.NoteRoot(a);
        File.WriteAllBytes(Path.Combine(b, "a.png"), [1]);
        // Adding an entry records the folder of its path, b, as a root as well.
        h.Add(new ScreenshotEntry { Path = Path.Combine(b, "a.png"), Created = DateTime.Now });

        // A fresh history read from the file shows that both roots were persisted.
        var reread = new ScreenshotHistory(file, null);
        Check.True(reread.Roots.Contains(a, StringComparer.OrdinalIgnoreCase), "the earlier folder survives a restart");
        Check.True(reread.Roots.Contains(b, StringComparer.OrdinalIgnoreCase));

        h.NoteRoot(a.ToUpperInvariant());
        // Re-noting a in upper case is a case-insensitive duplicate, so the reread file still
        // lists two roots.
        Check.Equal(2, new ScreenshotHistory(file, null).Roots.Count, "a folder is recorded once, any case");
    }

    // A hotkey can only be bound to an action the controller knows, and an unknown name is never a clip somebody did not ask for.
    [UnitTest]
    public static void Every_known_hotkey_action_has_its_command_and_an_unknown_one_is_never_a_clip()
    {
        // Null, empty, blank and clip in any case or padding all map to Clip. share is an alias of
        // share-last.
        var known = new (string Name, Clink.Services.AppController.HotkeyCommand Command)[]
        {
            (null, Clink.Services.AppController.HotkeyCommand.Clip), ("", Clink.Services.AppController.HotkeyCommand.Clip),
            ("  ", Clink.Services.AppController.HotkeyCommand.Clip), ("clip", Clink.Services.AppController.HotkeyCommand.Clip),
            ("CLIP", Clink.Services.AppController.HotkeyCommand.Clip), (" clip ", Clink.Services.AppController.HotkeyCommand.Clip),
            ("pause", Clink.Services.AppController.HotkeyCommand.Pause), ("Pause", Clink.Services.AppController.HotkeyCommand.Pause),
            ("share-last", Clink.Services.AppController.HotkeyCommand.ShareLast), ("share", Clink.Services.AppController.HotkeyCommand.ShareLast),
            ("record", Clink.Services.AppController.HotkeyCommand.Record),
            ("screenshot", Clink.Services.AppController.HotkeyCommand.Screenshot),
            ("Screenshot", Clink.Services.AppController.HotkeyCommand.Screenshot),
            ("screenshot-edit-last", Clink.Services.AppController.HotkeyCommand.ScreenshotEditLast),
        };
        foreach (var (name, command) in known)
            Check.Equal(command, Clink.Services.AppController.CommandFor(name), $"'{name}'");

        // Near-misses, other separators, plurals and extra words must all map to Unknown. The
        // second check states the key rule directly: none of them may become Clip.
        foreach (var bad in new[] { "clipp", "pauze", "screenshots", "screen-shot", "share_last", "reccord", "x", "0", "clip now" })
        {
            Check.Equal(Clink.Services.AppController.HotkeyCommand.Unknown, Clink.Services.AppController.CommandFor(bad), $"'{bad}' is unknown");
            Check.NotEqual(Clink.Services.AppController.HotkeyCommand.Clip, Clink.Services.AppController.CommandFor(bad), $"'{bad}' must never save a clip");
        }
    }

    [UnitTest]
    public static void The_command_line_asks_for_a_screenshot_with_dash_dash_screenshot()
    {
        // The switch is matched without regard to case and may follow other switches such as
        // --dev.
        Check.Equal("screenshot", Clink.Services.AppController.CommandFromArgs(["--screenshot"]));
        Check.Equal("screenshot", Clink.Services.AppController.CommandFromArgs(["--SCREENSHOT"]));
        Check.Equal("screenshot", Clink.Services.AppController.CommandFromArgs(["--dev", "--screenshot"]));
        Check.Equal("clip", Clink.Services.AppController.CommandFromArgs(["--clip"]), "the others are as before");
        Check.Equal("share", Clink.Services.AppController.CommandFromArgs(["--share-last"]));
        Check.Equal("trim", Clink.Services.AppController.CommandFromArgs(["--trim-last"]));
        Check.Equal("record", Clink.Services.AppController.CommandFromArgs(["--record"]));
        // A near switch such as --screenshots yields null, and so does an empty argument list.
        Check.Null(Clink.Services.AppController.CommandFromArgs(["--screenshots"]), "only the exact switch");
        Check.Null(Clink.Services.AppController.CommandFromArgs([]));
        // RestartArguments drops the one-shot command switch, so a restart does not trigger it
        // again.
        Check.False(Clink.Services.AppController.RestartArguments(["--screenshot", "--minimized"]).Contains("--screenshot"),
            "a command is for one start only: a restart does not take another screenshot");
    }

    // A screenshot row keeps its place in the settings, but with the tools off it is not bound.
    [UnitTest]
    public static void With_the_screenshot_tools_off_their_hotkey_rows_stay_but_are_not_bound()
    {
        // Settings from {} already carry a clip row. The expected lists below start with clip,
        // ahead of the three rows added here.
        var s = Clink.Services.Settings.FromJson("{}");
        // Virtual key 0x2C is the key the tray label test names PrintScreen. The edit-last row
        // uses it with Shift.
        s.Hotkeys.Add(new Clink.Services.HotkeyAction { Keys = new Clink.Services.HotkeyBinding { Vk = 0x2C }, Action = "screenshot" });
        s.Hotkeys.Add(new Clink.Services.HotkeyAction { Keys = new Clink.Services.HotkeyBinding { Vk = 0x2C, Shift = true }, Action = "screenshot-edit-last" });
        s.Hotkeys.Add(new Clink.Services.HotkeyAction { Keys = new Clink.Services.HotkeyBinding { Vk = 0x79 }, Action = "pause" });
        var rows = s.Hotkeys.Count;

        // With the tools on, all four rows are bound in settings order.
        Check.Equal(new[] { "clip", "screenshot", "screenshot-edit-last", "pause" }, Clink.Services.AppController.BindableHotkeys(s).Select(h => h.Action).ToArray(),
            "on: everything is bound, edit-last too (it opens the editor)");

        // Turning the tools off hides both screenshot rows from binding but leaves them in
        // Hotkeys.
        s.ScreenshotsEnabled = false;
        Check.Equal(new[] { "clip", "pause" }, Clink.Services.AppController.BindableHotkeys(s).Select(h => h.Action).ToArray());
        Check.Equal(rows, s.Hotkeys.Count, "the rows are still in settings");

        // A row whose action no command knows is not bound either.
        s.Hotkeys.Add(new Clink.Services.HotkeyAction { Keys = new Clink.Services.HotkeyBinding { Vk = 0x7A }, Action = "typo" });
        // With the tools still off, only clip and pause are bound. The unknown action typo is left
        // out as well.
        Check.Equal(2, Clink.Services.AppController.BindableHotkeys(s).Count);
        Check.False(Clink.Services.AppController.BindableHotkeys(s).Any(h => h.Action == "typo"));

        s.ScreenshotsEnabled = true;
        // Turning the tools back on restores the screenshot rows in their places. The typo row
        // stays unbound, yet remains in settings.
        Check.Equal(new[] { "clip", "screenshot", "screenshot-edit-last", "pause" }, Clink.Services.AppController.BindableHotkeys(s).Select(h => h.Action).ToArray());
        Check.Equal(rows + 1, s.Hotkeys.Count, "the typo row is still in settings");
    }

    [UnitTest]
    public static void The_tray_label_follows_the_screenshot_binding()
    {
        // The shortcut shown in the tray menu is the first screenshot row that has a key.
        var rows = new System.Collections.Generic.List<Clink.Services.HotkeyAction>
        {
            new() { Keys = new Clink.Services.HotkeyBinding { Alt = true, Vk = 0x43 }, Action = "clip" },
            new() { Keys = new Clink.Services.HotkeyBinding { Vk = 0 }, Action = "screenshot" },
        };
        // A screenshot row with Vk 0 has no key, so it names nothing. The Alt+C row belongs to
        // clip and is not considered.
        Check.Null(Clink.Services.AppController.ScreenshotHotkeyLabelFor(rows), "an unset row names no key");

        rows.Add(new() { Keys = new Clink.Services.HotkeyBinding { Ctrl = true, Vk = 0x2C }, Action = "screenshot" });
        // The first screenshot row with a key is Ctrl with 0x2C, shown as Ctrl+PrintScreen.
        Check.Equal("Ctrl+PrintScreen", Clink.Services.AppController.ScreenshotHotkeyLabelFor(rows));

        rows.Insert(0, new() { Keys = new Clink.Services.HotkeyBinding { Vk = 0x2C }, Action = "Screenshot" });
        // The row inserted at the front has a capitalised action and still counts, so it wins as
        // the first set row.
        Check.Equal("PrintScreen", Clink.Services.AppController.ScreenshotHotkeyLabelFor(rows), "the first set row");

        // An empty list gives null.
        Check.Null(Clink.Services.AppController.ScreenshotHotkeyLabelFor(System.Array.Empty<Clink.Services.HotkeyAction>()));
    }

    [UnitTest]
    public static void The_screenshot_modes_are_none_before_after_and_anything_else_is_none()
    {
        // Null, empty and unrecognised values all normalise to none. Known values are trimmed and
        // lower-cased.
        Check.Equal("none", ScreenshotModes.Normalize(null));
        Check.Equal("none", ScreenshotModes.Normalize(""));
        Check.Equal("none", ScreenshotModes.Normalize("bogus"));
        Check.Equal("after", ScreenshotModes.Normalize(" After "));
        Check.Equal("before", ScreenshotModes.Normalize("BEFORE"));
        Check.Equal("none", ScreenshotModes.Normalize("none"));
    }
}
