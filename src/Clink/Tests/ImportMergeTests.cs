using System.Collections.Concurrent;
using System.Text.Json;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// Importing another copy's settings: their values replace ours except the ones that belong
/// to this installation, the replaced settings are kept first, and the two clip lists are
/// merged; a clip list that cannot be merged is reported, logged and tried again later.
/// </summary>
internal static class ImportMergeTests
{
    private const string TheirClip =
        "[ { \"Path\": \"C:\\\\clips\\\\theirs.mp4\", \"SydalorLink\": \"https://theirs/t\" } ]";

    /// <summary>
    /// Eight bytes in base64 stand for a protected token that this machine cannot decrypt; the
    /// tests rely only on it failing to decrypt, never on what it holds.
    /// </summary>
    private static readonly string Garbage = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });

    /// <summary>Someone else's local directory, as they left it under Packages.</summary>
    private static string FakeCopy(TempDir root, string package, string settingsJson,
        string? clipsJson = null)
    {
        var dir = root.File(Path.Combine("Packages", package, "LocalCache", "Roaming", "Clink"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "settings.json"), settingsJson);
        if (clipsJson != null)
            File.WriteAllText(Path.Combine(dir, "clips.json"), clipsJson);
        return dir;
    }

    private static ForeignSettings Copy(TempDir root) =>
        SettingsImport.FindForeignCopies(root.Path).Single();

    private static Settings LoadFrom(TempDir dir, string? json)
    {
        Settings.DirOverride = dir.Path;
        if (json != null) File.WriteAllText(dir.File("settings.json"), json);
        return Settings.Load();
    }

    private static string Json(Action<Settings>? change = null)
    {
        var s = Settings.FromJson("{}");
        change?.Invoke(s);
        return s.ToJson();
    }

    private static List<string> Logged(Action action)
    {
        // A concurrent queue because Log.Line may be raised from threads other than the one
        // running the action.
        var lines = new ConcurrentQueue<string>();
        // The handler is removed in finally, so a throwing action cannot leave it attached and
        // feed lines from later tests into this queue.
        Log.Line += lines.Enqueue;
        try { action(); }
        finally { Log.Line -= lines.Enqueue; }
        return lines.ToList();
    }

    private static string[] PathsIn(string clipsJsonFile)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(clipsJsonFile));
        return doc.RootElement.EnumerateArray()
            .Select(x => x.GetProperty("Path").GetString()!).ToArray();
    }

    [UnitTest]
    public static void Our_clip_list_is_read_from_its_backup_when_it_is_damaged()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json()).Save();
        ClipLibrary.IndexPathOverride = ours.File("clips.json");
        File.WriteAllText(ours.File("clips.json"), "{ damaged");
        File.WriteAllText(ours.File("clips.json.bak"),
            "[ { \"Path\": \"C:\\\\clips\\\\mine.mp4\", \"Size\": 1 } ]");
        FakeCopy(theirs, "Foo_abc", Json(s => s.Codec = "hevc"), TheirClip);
        var result = SettingsImport.Import(Copy(theirs));
        Check.Null(result.ClipsProblem, "the backup was good enough");
        Check.Null(result.ClipsNotice);
        Check.Null(SettingsImport.PendingClipMerge());
        Check.Null(SettingsImport.TakeClipsNotice());
        // The result holds ours from the backup first, then theirs, in that order.
        Check.Equal(new[] { @"C:\clips\mine.mp4", @"C:\clips\theirs.mp4" },
            PathsIn(ours.File("clips.json")));
        // The damaged text is moved aside under .unreadable, not deleted, once the backup has
        // taken its place.
        Check.Equal("{ damaged", File.ReadAllText(ours.File("clips.json.unreadable")),
            "and what was damaged is kept");
    }

    [UnitTest]
    public static void A_clip_list_that_cannot_be_merged_is_said_logged_and_tried_again_at_every_start()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json()).Save();
        ClipLibrary.IndexPathOverride = ours.File("clips.json");
        File.WriteAllText(ours.File("clips.json"), "{ damaged");
        var theirsClips = Json(s => s.Codec = "hevc");
        var theirsDir = FakeCopy(theirs, "Foo_abc", theirsClips, TheirClip);
        var copy = Copy(theirs);

        ImportResult? result = null;
        // Import returns normally here; the clip problem comes back in the result instead of as an
        // exception.
        var logged = Logged(() => result = SettingsImport.Import(copy));

        // The settings are still imported: the two files are independent, and telling them
        // apart is the whole point of reporting it instead of failing.
        Check.Equal("hevc", Settings.Load().Codec);
        Check.NotNull(result!.ClipsProblem);
        Check.Contains(result.ClipsProblem, "your clip list cannot be read");
        Check.Equal("Settings imported; the clip list could not be merged: " + result.ClipsProblem,
            result.ClipsNotice);
        // TakeClipsNotice hands the notice out once and then clears it, so the message is shown
        // only on the first start after the import.
        Check.Equal(result.ClipsNotice, SettingsImport.TakeClipsNotice(), "AppController.Start says it");
        Check.Null(SettingsImport.TakeClipsNotice(), "once");
        Check.True(logged.Any(l => l.Contains("the clip list was not merged")
                && l.Contains("your clip list cannot be read")), "and the log has the reason");

        // A list of ours that cannot be read is left as it was; the merge waits rather than
        // writing over it.
        Check.Equal("{ damaged", File.ReadAllText(ours.File("clips.json")), "ours is not replaced by a guess");
        var pending = SettingsImport.PendingClipMerge();
        Check.NotNull(pending);
        Check.Equal(theirsDir, pending!.Value.From);
        Check.Equal(1, pending.Value.Attempts);
        Check.Contains(pending.Value.Reason, "your clip list cannot be read");
        Check.True(File.Exists(SettingsImport.ClipsMarkerPath));
        // Zero differences shows the settings part finished in full even though the clips part did
        // not.
        Check.Equal(0, SettingsImport.Differences(File.ReadAllText(ours.File("settings.json")),
            theirsClips).Count);

        // Scan looks under PackagesRoot; pointing it at the other copy proves an import that is
        // already in place is not offered again.
        SettingsImport.PackagesRoot = theirs.File("Packages");
        SettingsImport.Scan(Settings.Load()).Wait();
        Check.Null(SettingsImport.Pending, "the copy is there, and the same");

        // Every start tries again: the first retry says so, the starts after that only log.
        SettingsImport.RetryPendingClipMerge();
        // Only the first retry sets a notice; the attempt count rises with every call, from 1 at
        // import to 2 and then 3.
        Check.Contains(SettingsImport.TakeClipsNotice(), "the clip list could not be merged");
        Check.Equal(2, SettingsImport.PendingClipMerge()!.Value.Attempts);
        SettingsImport.RetryPendingClipMerge();
        Check.Null(SettingsImport.TakeClipsNotice(), "the starts after that only log");
        Check.Equal(3, SettingsImport.PendingClipMerge()!.Value.Attempts);

        // Ours becomes readable again: the next start merges from the other copy's clip list.
        File.WriteAllText(ours.File("clips.json"), "[ { \"Path\": \"C:\\\\clips\\\\mine.mp4\" } ]");
        // Once ours parses, a retry merges, clears the pending record, deletes the marker file and
        // sets no notice.
        var retried = Logged(SettingsImport.RetryPendingClipMerge);
        Check.Null(SettingsImport.PendingClipMerge());
        Check.False(File.Exists(SettingsImport.ClipsMarkerPath));
        Check.Null(SettingsImport.TakeClipsNotice());
        Check.True(retried.Any(l => l.Contains("finished the clip merge")));
        Check.Equal(new[] { @"C:\clips\mine.mp4", @"C:\clips\theirs.mp4" },
            PathsIn(ours.File("clips.json")));

        // With nothing pending, a start says nothing.
        SettingsImport.RetryPendingClipMerge();
        Check.Null(SettingsImport.TakeClipsNotice());
    }

    [UnitTest]
    public static void A_pending_clip_merge_ends_when_the_other_copy_has_no_clip_list_any_more()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json()).Save();
        ClipLibrary.IndexPathOverride = ours.File("clips.json");
        File.WriteAllText(ours.File("clips.json"), "{ damaged");
        // Ours cannot be read: the settings arrive, and the merge waits.
        var theirsDir = FakeCopy(theirs, "Foo_abc", Json(), TheirClip);
        SettingsImport.Import(Copy(theirs));
        Check.NotNull(SettingsImport.PendingClipMerge());
        // The notice is taken here so the checks below start from none.
        SettingsImport.TakeClipsNotice();

        // And the other copy's clip list is gone: there is nothing to wait for.
        File.Delete(Path.Combine(theirsDir, "clips.json"));
        // With their clips.json gone the pending merge is dropped, and that drop sets no notice.
        SettingsImport.RetryPendingClipMerge();
        Check.Null(SettingsImport.PendingClipMerge(), "there is nothing to merge from");
        Check.Null(SettingsImport.TakeClipsNotice());

        // Importing again without their clip list leaves nothing pending either.
        File.WriteAllText(ours.File("clips.json"), "{ damaged");
        SettingsImport.Import(Copy(theirs));
        Check.Null(SettingsImport.PendingClipMerge());
        // With theirs back, our damaged list makes the merge wait again...
        File.WriteAllText(Path.Combine(theirsDir, "clips.json"), TheirClip);
        SettingsImport.Import(Copy(theirs));
        Check.NotNull(SettingsImport.PendingClipMerge());
        // ...until ours can be read, even when it is empty.
        File.WriteAllText(ours.File("clips.json"), "[]");
        // "[]" counts as readable: an empty list of ours is a valid list to merge into.
        SettingsImport.Import(Copy(theirs));
        Check.Null(SettingsImport.PendingClipMerge());
    }

    [UnitTest]
    public static void A_clip_list_the_other_copy_cannot_give_is_a_reason_too()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json()).Save();
        ClipLibrary.IndexPathOverride = ours.File("clips.json");
        File.WriteAllText(ours.File("clips.json"), "[ { \"Path\": \"C:\\\\clips\\\\mine.mp4\" } ]");

        // Not even JSON: the user's copy of our own file, or a half sync.
        var theirsDir = FakeCopy(theirs, "Foo_abc", Json(), "{ not json");
        var t1 = SettingsImport.Import(Copy(theirs));
        Check.Contains(t1.ClipsProblem, "the other copy's clip list cannot be read");
        // A parse failure names the place in the file, for example its line, so the message can
        // lead the user to the damage.
        Check.True(t1.ClipsProblem!.Contains("line", StringComparison.OrdinalIgnoreCase),
            "it says where: " + t1.ClipsProblem);

        // A file that parses but is not a clip list at all.
        File.WriteAllText(Path.Combine(theirsDir, "clips.json"), "{ \"Path\": \"x\" }");
        var t2 = SettingsImport.Import(Copy(theirs));
        Check.Contains(t2.ClipsProblem, "the other copy's clip list cannot be read");
        Check.Contains(t2.ClipsProblem, "JSON array");

        // Either way ours is left as it was, and the copy waits for a clip list that can be
        // read, the same as when ours is the damaged one.
        Check.Equal(new[] { @"C:\clips\mine.mp4" }, PathsIn(ours.File("clips.json")), "ours is left as it was");
        // A bad list of theirs leaves a pending merge with one attempt, the same as a bad list of
        // ours does.
        Check.Equal(1, SettingsImport.PendingClipMerge()!.Value.Attempts);

        File.Delete(Path.Combine(theirsDir, "clips.json"));
        // With their file gone, importing again clears the pending merge and reports no problem.
        var t3 = SettingsImport.Import(Copy(theirs));
        Check.Null(t3.ClipsProblem);
        Check.Null(SettingsImport.PendingClipMerge());
    }

    [UnitTest]
    public static void A_file_over_the_size_limit_is_skipped_and_the_skip_is_logged()
    {
        using var ours = new TempDir();
        using var root = new TempDir();
        LoadFrom(ours, Json()).Save();
        ClipLibrary.IndexPathOverride = ours.File("clips.json");
        File.WriteAllText(ours.File("clips.json"), "[ { \"Path\": \"C:\\\\clips\\\\mine.mp4\" } ]");
        // 4,200,000 spaces put the file past the 4,000,000 limit the problem message quotes, while
        // the content is still a valid empty array, so the only reason to skip it is its size.
        var bigClips = "[" + new string(' ', 4200000) + "]";
        FakeCopy(root, "Foo_abc", Json(s => s.Codec = "hevc"), bigClips);

        ImportResult? result = null;
        var logged = Logged(() => result = SettingsImport.Import(Copy(root)));
        Check.Equal("hevc", Settings.Load().Codec, "the settings are imported");
        Check.Contains(result!.ClipsProblem, "too big");
        Check.Contains(result.ClipsProblem, "4,000,000");
        Check.True(logged.Any(l => l.Contains("the clip list was not merged") && l.Contains("too big")),
            "logged, not silent");
        Check.Equal(new[] { @"C:\clips\mine.mp4" }, PathsIn(ours.File("clips.json")));
        // A settings.json that is too big is skipped at find time, the same way.
        var bigSettings = "{" + new string(' ', 4100000) + "}";
        FakeCopy(root, "Huge_1", bigSettings);
        var copies = new List<ForeignSettings>();
        var log2 = Logged(() => copies.AddRange(SettingsImport.FindForeignCopies(root.Path)));
        Check.Equal(new[] { "Foo_abc" }, copies.Select(f => f.Package).ToArray());
        Check.True(log2.Any(l => l.Contains("Huge_1") && l.Contains("skipped") && l.Contains("4,100")),
            "the skipped settings.json is logged");
    }

    [UnitTest]
    public static void Merging_says_what_it_leaves_out()
    {
        var problems = new List<string>();
        // Entries that are not a clip and repeats (compared case-blind) are left out, and so
        // are their entries without a path.
        using var doc = JsonDocument.Parse(SettingsImport.MergeClips(
            "[ { \"Path\": \"C:\\\\a.mp4\", \"Size\": 1 }, 5, { \"Path\": \"c:\\\\A.mp4\" }, [1], { \"Size\": 9 } ]",
            "[ { \"Size\": 3 }, \"x\", { \"Path\": \"C:\\\\b.mp4\" } ]", problems));
        Check.Equal(new[] { @"C:\a.mp4", @"C:\b.mp4" }, doc.RootElement.EnumerateArray()
            .Where(c => c.TryGetProperty("Path", out _)).Select(c => c.GetProperty("Path").GetString()!).ToArray());
        // Our entry without a path stays, but theirs without a path is left out, so the count is
        // 3, not 4.
        Check.Equal(3, doc.RootElement.GetArrayLength(), "a, b, and our own entry without a path");
        var said = string.Join(" | ", problems);
        // 5 and [1] are two entries that are not clips; "x" is one in theirs.
        Check.Contains(said, "your clip list has 2 entries that are not a clip: left out");
        Check.Contains(said, "your clip list names 1 clip twice: the repeats are dropped");
        Check.Contains(said, "the other copy's clip list has 1 entry that is not a clip: left out");
        Check.Contains(said, "the other copy's clip list has 1 entry without a path: left out");
        // Literally nothing to do, nothing is said.
        var quiet = new List<string>();
        // An empty list of ours with a clean list of theirs gives no problem lines, and the
        // problems list accepts null elsewhere.
        SettingsImport.MergeClips("[]", "[ { \"Path\": \"C:\\\\c.mp4\" } ]", quiet);
        Check.Equal(0, quiet.Count, "nothing is left out, nothing is said");
    }

    [UnitTest]
    public static void Clip_paths_are_compared_as_the_file_system_does()
    {
        // Two clips at the same file: the normalized one goes, ours stays as it was.
        using var doc = JsonDocument.Parse(SettingsImport.MergeClips(
            "[ { \"Path\": \"C:\\\\clips\\\\a.mp4\", \"Size\": 100 }, { \"Path\": \"\\\\\\\\nas\\\\clips\\\\b.mp4\", \"Size\": 5 } ]",
            "[\r\n" +
            "  { \"Path\": \"c:/CLIPS/a.mp4\", \"SydalorLink\": \"https://slash\" },\r\n" +
            "  { \"Path\": \"C:\\\\clips\\\\sub\\\\..\\\\a.mp4\", \"SydalorId\": \"dots\" },\r\n" +
            "  { \"Path\": \"C:\\\\clips\\\\\\\\a.mp4\", \"Game\": \"doubled\" },\r\n" +
            "  { \"Path\": \"\\\\\\\\?\\\\C:\\\\clips\\\\a.mp4\", \"SydalorPageUrl\": \"https://prefix\" },\r\n" +
            "  { \"Path\": \"C:\\\\clips\\\\a.mp4\\\\\", \"AudioTracks\": [\"Mix\"] },\r\n" +
            "  { \"Path\": \"\\\\\\\\?\\\\UNC\\\\nas\\\\clips\\\\b.mp4\", \"SydalorLink\": \"https://unc\" },\r\n" +
            // A mapped drive is a different path to Windows, so it is not this clip.
            "  { \"Path\": \"Z:\\\\b.mp4\", \"SydalorLink\": \"https://mapped\" }\r\n" +
            "]", null));
        var clips = doc.RootElement.EnumerateArray().ToList();
        // a, b, and the mapped drive: the six spellings of a are one clip, with ours first
        Check.Equal(3, clips.Count, "a once, b once, and the mapped drive, which stays a different path");
        var aThem = clips[0];
        // Where both have a field, ours wins; fields only theirs has, taken from each spelling of
        // the path, are added onto our entry.
        Check.Equal(100, aThem.GetProperty("Size").GetInt32(), "ours first, ours wins");
        Check.Equal("https://slash", aThem.GetProperty("SydalorLink").GetString());
        Check.Equal("dots", aThem.GetProperty("SydalorId").GetString());
        Check.Equal("doubled", aThem.GetProperty("Game").GetString());
        Check.Equal("https://prefix", aThem.GetProperty("SydalorPageUrl").GetString());
        Check.Equal("Mix", aThem.GetProperty("AudioTracks")[0].GetString());
        Check.Equal("https://unc", clips[1].GetProperty("SydalorLink").GetString(),
            @"\\?\UNC\nas\... is \\nas\...");
        Check.Equal(@"Z:\b.mp4", clips[2].GetProperty("Path").GetString(),
            "a mapped drive for a network path may stay a duplicate");
        // The normal form itself
        Check.Equal(@"C:\clips\a.mp4", SettingsImport.NormalizePath("c:/clips//sub/../a.mp4/").Replace("c:", "C:"));
        Check.Equal(@"\\nas\clips\b.mp4", SettingsImport.NormalizePath(@"\\?\UNC\nas\clips\b.mp4"));
        // Stripping the trailing separator stops at a root, because "C:" alone means the current
        // directory on that drive.
        Check.Equal(@"C:\", SettingsImport.NormalizePath("C:/"), "a root keeps its separator");
    }

    [UnitTest]
    public static void An_import_keeps_this_installations_own_values()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        // Our settings
        LoadFrom(ours, Json(s =>
        {
            s.Codec = "h264"; s.WindowX = 100; s.WindowY = 200; s.WindowWidth = 900; s.WindowHeight = 700;
            s.LastUpdateCheck = new DateTime(2026, 10, 20, 8, 0, 0, DateTimeKind.Utc);
            s.UpdateRepo = "me/mine"; s.PendingUpdateVersion = "0.2.9";
            s.PendingUpdateSha256 = new string('a', 64);
            s.ImportDeclined = "Notes_x|5";
        })).Save();
        // Their copy: everything else different, including the value keys this machine's
        // installation writes, and one this version does not know at all
        var theirJson = Json(s =>
        {
            s.Codec = "hevc"; s.BufferSeconds = 48; s.Theme = "light";
            s.WindowX = -1500; s.WindowY = 350; s.WindowWidth = 1346; s.WindowHeight = 793;
            s.LastUpdateCheck = new DateTime(2026, 10, 21, 18, 32, 30, DateTimeKind.Utc);
            s.UpdateRepo = "them/theirs"; s.PendingUpdateVersion = "0.2.4";
            s.PendingUpdateSha256 = new string('0', 64);
            s.ImportDeclined = "Other_y|9";
        }).Replace("\"SchemaVersion\"", "\"FutureKey\": { \"a\": 1 },\n  \"SchemaVersion\"");
        FakeCopy(theirs, "Foo_abc", theirJson);

        SettingsImport.Import(Copy(theirs));
        var merged = Settings.Load();
        // theirs where it can be safely theirs
        Check.Equal("hevc", merged.Codec, "everything else is theirs");
        Check.Equal(48, merged.BufferSeconds);
        Check.Equal("light", merged.Theme);
        Check.Equal(1, merged.Unknown["FutureKey"].GetProperty("a").GetInt32(),
            "keys this version does not know come along");
        // ours where it differs between installations (it wins outright, not "if not null")
        Check.Equal<double?>(100, merged.WindowX);
        Check.Equal<double?>(200, merged.WindowY);
        Check.Equal<double?>(900, merged.WindowWidth);
        Check.Equal<double?>(700, merged.WindowHeight);
        Check.Equal(new DateTime(2026, 10, 20, 8, 0, 0, DateTimeKind.Utc),
            merged.LastUpdateCheck!.Value.ToUniversalTime());
        Check.Equal("me/mine", merged.UpdateRepo);
        Check.Equal("0.2.9", merged.PendingUpdateVersion);
        Check.Equal(new string('a', 64), merged.PendingUpdateSha256);
        Check.Equal("Notes_x|5", merged.ImportDeclined, "which copies were turned down is ours");

        // After the import there is nothing left to offer.
        SettingsImport.PackagesRoot = theirs.File("Packages");
        SettingsImport.Scan(merged).Wait();
        Check.Null(SettingsImport.Pending);
        Check.Equal(0, SettingsImport.Differences(
            File.ReadAllText(ours.File("settings.json")), theirJson).Count);
    }

    [UnitTest]
    public static void A_value_of_ours_that_does_not_exist_is_not_taken_from_the_other_copy()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json()).Save(); // a copy that never ran an update or moved its window
        FakeCopy(theirs, "Foo_abc", Json(s =>
        {
            s.Codec = "hevc";
            s.WindowX = -1500; s.WindowWidth = 1346; // its own half-saved window geometry
            s.LastUpdateCheck = new DateTime(2026, 10, 21, 18, 32, 30, DateTimeKind.Utc);
            s.UpdateRepo = "them/theirs"; s.PendingUpdateVersion = "0.2.4";
            s.PendingUpdateSha256 = new string('0', 64);
            s.ImportDeclined = "Other_y|9";
        }));

        SettingsImport.Import(Copy(theirs));
        var merged = Settings.Load();
        Check.Equal("hevc", merged.Codec);
        // Ours has no window geometry, so theirs is dropped instead of adopted.
        Check.Null(merged.WindowX); // theirs has geometry, ours has none, so none
        Check.Null(merged.WindowWidth);
        Check.Null(merged.LastUpdateCheck);
        Check.Null(merged.UpdateRepo);
        Check.Null(merged.PendingUpdateVersion);
        Check.Null(merged.PendingUpdateSha256);
        Check.Null(merged.ImportDeclined);

        // the same answer when this copy has never been saved at all: no settings.json to
        // merge onto, so theirs is adopted as is
        using var fresh = new TempDir();
        Settings.DirOverride = fresh.Path;
        SettingsImport.PackagesRoot = theirs.File("Packages");
        // With no settings of ours at all, per-installation keys are still stripped from theirs.
        Check.NotNull(SettingsImport.ImportNewest());
        var fromNothing = Settings.Load();
        Check.Equal("hevc", fromNothing.Codec);
        Check.Null(fromNothing.WindowX);
        Check.Null(fromNothing.UpdateRepo);
        Check.Null(fromNothing.PendingUpdateVersion);
    }

    [UnitTest]
    public static void KeepOurOwn_changes_nothing_when_the_other_copy_agrees_and_the_text_is_then_theirs_as_it_is()
    {
        // the values agree: the text is untouched, down to its layout and keys unrelated to us
        var same = "{ \"Fps\": 30,\n   \"WindowX\": 10 }";
        // When the values agree the text comes back byte for byte, layout included, so an import
        // that changes nothing rewrites nothing.
        Check.Equal(same, SettingsImport.KeepOurOwn(same, "{ \"WindowX\": 10 }"));
        // no settings of ours: their values of our keys are dropped, the rest stays theirs
        using (var doc = JsonDocument.Parse(SettingsImport.KeepOurOwn(same, null)))
        {
            Check.Equal(30, doc.RootElement.GetProperty("Fps").GetInt32());
            Check.False(doc.RootElement.TryGetProperty("WindowX", out _), "with no settings of ours, theirs' WindowX goes");
        }
        // ours differs: our values are put in, matched case-blind, and the rest stays theirs
        using var both = JsonDocument.Parse(SettingsImport.KeepOurOwn(same,
            "{ \"WindowX\": 99, \"windowy\": 5, \"Fps\": 120 }"));
        Check.Equal(30, both.RootElement.GetProperty("Fps").GetInt32());
        Check.Equal(99, both.RootElement.GetProperty("WindowX").GetInt32());
        Check.Equal(5, both.RootElement.GetProperty("windowy").GetInt32(),
            "a key of ours that theirs lacks is added in our spelling");
        // text that is not a JSON object is left as it is
        Check.Equal("[1]", SettingsImport.KeepOurOwn("[1]", "{}"));
    }

    [UnitTest]
    public static void The_replaced_settings_are_never_written_over_an_earlier_copy()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json(s => s.Fps = 30)).Save();
        var fixedName = ours.File("settings.pre-import.json");
        // settings.pre-import.json is written by hand here; numbered backups start at .1 and never
        // touch this name.
        File.WriteAllText(fixedName, "precious: an earlier import's copy");
        FakeCopy(theirs, "Foo_abc", Json(s => s.Fps = 120));
        var copy = Copy(theirs);
        var was = File.ReadAllText(ours.File("settings.json"));

        var first = SettingsImport.Import(copy);
        Check.Equal("precious: an earlier import's copy", File.ReadAllText(fixedName), "never overwritten");
        Check.Equal(ours.File("settings.pre-import.1.json"), first.BackupPath);
        Check.Equal(was, File.ReadAllText(ours.File("settings.pre-import.1.json")));

        // the other copy changes and is imported again: the next number, and number 1 is left as it is
        var now = File.ReadAllText(ours.File("settings.json"));
        File.WriteAllText(copy.SettingsPath, Json(s => s.Fps = 15));
        var second = SettingsImport.Import(copy);
        Check.Equal(ours.File("settings.pre-import.2.json"), second.BackupPath);
        Check.Equal(now, File.ReadAllText(ours.File("settings.pre-import.2.json")));
        Check.Equal(was, File.ReadAllText(ours.File("settings.pre-import.1.json")), "nor the one before");

        // a number already taken is skipped
        File.WriteAllText(ours.File("settings.pre-import.3.json"), "taken");
        File.WriteAllText(copy.SettingsPath, Json(s => s.Fps = 24));
        var third = SettingsImport.Import(copy);
        Check.Equal(ours.File("settings.pre-import.4.json"), third.BackupPath);
        Check.Equal("taken", File.ReadAllText(ours.File("settings.pre-import.3.json")));
        Check.Equal(24, Settings.Load().Fps);

        // with no settings of ours there is nothing to keep, and no backup at all
        using var empty = new TempDir();
        Settings.DirOverride = empty.Path;
        // With no settings.json of ours there is nothing to back up, so BackupPath is null and no
        // backup file is made.
        Check.Null(SettingsImport.Import(copy).BackupPath);
        Check.Equal(0, Directory.GetFiles(empty.Path, "settings.pre-import*").Length);
    }

    [UnitTest]
    public static void Settings_that_cannot_be_kept_first_stop_the_import_before_anything_changes()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json(s => s.Fps = 30)).Save();
        var was = File.ReadAllText(ours.File("settings.json"));
        FakeCopy(theirs, "Foo_abc", Json(s => s.Fps = 120), TheirClip);
        var copy = Copy(theirs);
        ClipLibrary.IndexPathOverride = ours.File("clips.json");

        // ours held open without sharing, so it can be neither read nor copied
        using (new FileStream(ours.File("settings.json"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            var ex = Check.Throws<IOException>(() => SettingsImport.Import(copy));
            Check.Contains(ex.Message, "could not be kept first");
        }
        Check.Equal(was, File.ReadAllText(ours.File("settings.json")), "nothing was replaced");
        Check.Equal(0, Directory.GetFiles(ours.Path, "settings.pre-import*").Length);
        // clips.json did not exist before, so its absence proves the clip merge never ran.
        Check.False(File.Exists(ours.File("clips.json")), "nor merged");
        Check.Null(SettingsImport.PendingClipMerge());
        Check.Equal(30, Settings.Load().Fps);
    }

    [UnitTest]
    public static void An_incoming_Sydalor_token_that_cannot_be_decrypted_is_named_and_never_offered_on_its_own()
    {
        // Someone else's installation wrote the token (another machine), so ours cannot read
        // it; it is named as such, not offered as a different token.
        var ours = Settings.FromJson("{}");
        ours.SydalorToken = "ours-token";
        ours.Codec = "h264";
        var baseline = ours.ToJson();
        var differing = Json(s =>
        {
            s.Codec = "hevc";
            s.SydalorTokenProtected = Garbage;
        });

        var diffs = SettingsImport.Differences(baseline, differing);
        // An undecryptable incoming token is reported under its own name and never as "Sydalor
        // token", whether or not we hold a token.
        Check.Equal(new[] { "video quality", SettingsImport.LockedTokenDifference },
            diffs.ToArray());
        Check.Equal("the incoming Sydalor token cannot be used on this machine",
            SettingsImport.LockedTokenDifference);
        Check.False(diffs.Contains("Sydalor token"), "it is not said to differ");
        // With the codec equal, an unreadable token on its own is not a difference, so no import
        // is offered for it alone.
        Check.Equal(0, SettingsImport.Differences(baseline, Json(s =>
        {
            s.Codec = "h264";
            s.SydalorTokenProtected = Garbage;
        })).Count);
        // ...and the same when we have no token at all
        Check.Equal(new[] { "video quality", SettingsImport.LockedTokenDifference },
            SettingsImport.Differences(Json(), differing).ToArray());
        // and an incoming one that decrypts is offered as a different token
        var readable = Settings.FromJson("{}");
        readable.SydalorToken = "their-token";
        readable.Codec = "h264";
        Check.Equal(new[] { "Sydalor token" },
            SettingsImport.Differences(baseline, readable.ToJson()).ToArray());
    }

    [UnitTest]
    public static void An_import_keeps_our_Sydalor_token_when_the_incoming_one_cannot_be_decrypted()
    {
        using var oursDir = new TempDir();
        using var theirs = new TempDir();
        var mine = LoadFrom(oursDir, Json(s => { s.SydalorToken = "ours-token"; s.Codec = "h264"; }));
        mine.Save();
        var oursProtected = mine.SydalorTokenProtected;
        FakeCopy(theirs, "Foo_abc", Json(s => { s.Codec = "hevc"; s.SydalorTokenProtected = Garbage; }));

        var logged = Logged(() => SettingsImport.Import(Copy(theirs)));
        var merged = Settings.Load();
        Check.Equal("hevc", merged.Codec, "the rest is imported");
        Check.Equal("ours-token", merged.SydalorToken, "ours still works");
        // Our protected text is kept as it was, not re-encrypted, so it compares equal.
        Check.Equal(oursProtected, merged.SydalorTokenProtected, "and is the very text it was");
        // No form of either token may reach the log.
        Check.False(logged.Any(l => l.Contains("ours-token") || l.Contains(oursProtected!)
                                    || l.Contains(Garbage)),
            "no token in the log");
        // and when ours has no token at all, the unreadable one is not written here
        using var blank = new TempDir();
        LoadFrom(blank, Json()).Save();
        SettingsImport.Import(Copy(theirs));
        var blankNow = Settings.Load();
        // Without a token of ours, the unreadable one is dropped, not stored.
        Check.Null(blankNow.SydalorTokenProtected);
        Check.Null(blankNow.SydalorToken);
        Check.Equal("hevc", blankNow.Codec);
    }

    [UnitTest]
    public static void An_incoming_Sydalor_token_that_decrypts_still_replaces_ours()
    {
        using var ours = new TempDir();
        using var theirs = new TempDir();
        LoadFrom(ours, Json(s => s.SydalorToken = "ours-token")).Save();
        FakeCopy(theirs, "Foo_abc", Json(s => s.SydalorToken = "their-token"));

        SettingsImport.Import(Copy(theirs));
        Check.Equal("their-token", Settings.Load().SydalorToken);
        // and theirs' having none is theirs too, not a reason to keep ours
        File.WriteAllText(Copy(theirs).SettingsPath, Json());
        SettingsImport.Import(Copy(theirs));
        // A readable incoming state replaces ours, including the state of having no token.
        Check.Null(Settings.Load().SydalorToken);
    }
}
