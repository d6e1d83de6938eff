/*
 * Unit tests pin down how ClipDeleter decides whether a clip, a clip with its trims, a bulk
 * selection or a screenshot batch may go to the Recycle Bin, and what it tells the user. Most
 * tests build a Rig: a temporary folder holding a clips folder and an archive folder, a
 * ClipLibrary whose index is redirected there, and a ClipDeleter whose recycler, drive check and
 * trim-window check are fakes. A test then replaces single hooks such as Probe, IsFixedDrive,
 * IsUploading, ReparseTagOf or Recycler to force one outcome. It checks the result, the recycled
 * paths, the files left on disk and the library entries. Path rules, texts, ordering and
 * screenshot planning are checked as direct calls without a rig.
 */
using Clink.Services;
using System.IO;

namespace Clink.Tests;

/// <summary>
/// Each method marked [UnitTest] is one case; Family, Under, DeleteTree and Shot build the fixtures
/// shared by the trims, bulk and screenshot sections further down.
/// </summary>
internal static class ClipDeleteTests
{
    /// <summary>
    /// Owns one test's world and undoes it on Dispose, so every test opens it with using var.
    /// Recycled lists the paths the fake recycler received, in call order. Changed counts library
    /// Changed events. Fail makes the fake recycler throw, and TrimOpen is what IsTrimOpen answers
    /// for every entry.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly ClipLibrary Library = new();
        public readonly string Clips, Archive;
        public readonly ClipDeleter Deleter;
        /// <summary>
        /// Order matters here: the trims tests read Recycled by index to check that the clip came
        /// last.
        /// </summary>
        public readonly List<string> Recycled = new();
        public int Changed;
        /// <summary>
        /// Both flags are read by the hook lambdas at call time, so a test may flip them after the
        /// rig is built, as the trim-window test does before its last Precheck.
        /// </summary>
        public bool Fail, TrimOpen;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the override before
        /// the constructor replaces it, and Dispose can put back the earlier value, null included.
        /// </summary>
        private readonly string? _oldIndex = ClipLibrary.IndexPathOverride;

        /// <summary>
        /// With archive false the archive getter returns null, so the archive folder still exists
        /// on disk but grants nothing; the refusal test relies on that for the file it puts inside
        /// it.
        /// </summary>
        public Rig(bool archive = true)
        {
            // Both folders must exist before any clip is added: the deleter tells a missing folder
            // (Unreachable, entry kept) apart from a missing file in a folder that is there
            // (Deleted, entry removed).
            Clips = Dir.File("clips");
            Archive = Dir.File("archive");
            Directory.CreateDirectory(Clips);
            Directory.CreateDirectory(Archive);
            // The override is a static setting, which is why the old value is kept in a field and
            // restored in Dispose instead of being left for the next test.
            ClipLibrary.IndexPathOverride = Dir.File("clips.json");
            // Tests compare this count before and after a delete to see that the list was told of
            // the change.
            Library.Changed += () => Changed++;
            // The folders are passed as getters, not strings, and the hooks are settable
            // properties, so any test can replace one after construction. IsFixedDrive answers
            // true, so the temp folder counts as local unless a test says otherwise.
            Deleter = new ClipDeleter(Library, () => Clips, () => archive ? Archive : null)
            {
                Recycler = (path, _) =>
                {
                    // Means the file is gone for the probe, exactly as the shell does it.
                    if (Fail) throw new IOException("shell refused");
                    // The path is recorded before the file is removed; the first test expects it
                    // to equal Path.GetFullPath of the entry's path, so the deleter hands over a
                    // full path.
                    Recycled.Add(path);
                    // Removing the file makes later File.Exists checks and the deleter's own probe
                    // see it gone, the same state a real recycle leaves.
                    File.Delete(path);
                },
                IsFixedDrive = _ => true,
                IsTrimOpen = _ => TrimOpen,
            };
        }

        /// <summary>
        /// Creates a real three-byte file at path, including any missing folders, and adds it to
        /// the library. trim and source make the entry a trim cut from the clip at source. shared
        /// gives it a link, which is what KeepEntry and IsShared look at in the tests below.
        /// </summary>
        public ClipEntry Clip(string path, bool shared = false, bool trim = false, string? source = null)
        {
            // Needed for subfolder paths such as Recordings or Sub and for the path outside the
            // clips folder; for a path with a .. segment the folder is created where the segments
            // resolve.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, [1, 2, 3]);
            var e = Library.Add(path, 5, 3, "Game", [], trim, source);
            // Setting the link after Add keeps Add's own arguments the same for shared and
            // unshared clips.
            if (shared) e.SydalorLink = "https://sydalor.pics/x";
            return e;
        }

        /// <summary>
        /// Runs a single-clip delete to completion and returns its result. The delete starts as a
        /// task, and Pump is handed its IsCompleted condition with a 10000 limit; Result is read
        /// only after Pump returns, when the task has completed.
        /// </summary>
        public ClipDeleteResult Delete(ClipEntry e)
        {
            var t = Deleter.DeleteAsync(e, 77);
            ScreenshotUploadTests.Pump(() => t.IsCompleted, "the delete", 10000);
            return t.Result;
        }

        /// <summary>
        /// Restores the index override first, then removes the temp folder with every clip file and
        /// the index inside it.
        /// </summary>
        public void Dispose()
        {
            ClipLibrary.IndexPathOverride = _oldIndex;
            Dir.Dispose();
        }
    }

    /// <summary>
    /// The plain path: a clip inside the clips folder is recycled, its entry is removed and Changed
    /// rises.
    /// </summary>
    [UnitTest]
    public static void A_local_clip_goes_to_the_recycler_and_its_entry_leaves_the_library()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));

        // The snapshot is taken after Clip, so only changes made by the delete are compared.
        var changed = rig.Changed;
        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(e));

        Check.Equal([Path.GetFullPath(e.Path)], rig.Recycled.ToArray(), "recycled by full path, never deleted by Clink");
        Check.Equal(0, rig.Library.Entries.Count, "the entry is gone");
        Check.True(rig.Changed > changed, "the list is told");
    }

    /// <summary>
    /// A shared clip loses its file but keeps its entry, so the link stays reachable; KeepEntry is
    /// the rule that decides this, and it is false for an entry with no link.
    /// </summary>
    [UnitTest]
    public static void A_shared_clip_keeps_its_entry_and_its_link()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "s.mp4"), shared: true);

        Check.True(ClipDeleter.KeepEntry(e));
        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(e));

        // Exactly one recycle and the file gone, yet one entry remains: removing the file and
        // removing the entry are separate decisions.
        Check.Equal(1, rig.Recycled.Count);
        Check.False(File.Exists(e.Path));
        var kept = rig.Library.Entries.Single();
        Check.Equal("https://sydalor.pics/x", kept.SydalorLink);
        Check.False(ClipDeleter.KeepEntry(new ClipEntry { Path = "x.mp4" }), "an unshared clip leaves");
    }

    /// <summary>
    /// Allowed folders cover their subfolders, and the archive folder is allowed as well as the
    /// clips folder when the archive getter returns it.
    /// </summary>
    [UnitTest]
    public static void A_clip_in_a_subfolder_or_in_the_archive_folder_may_be_deleted()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "Recordings", "r.mp4"));
        var arch = rig.Clip(Path.Combine(rig.Archive, "old.mp4"));
        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(e));
        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(arch));
        Check.Equal(2, rig.Recycled.Count);
    }

    // The escape hatch: whatever a library entry points at.
    [UnitTest]
    public static void A_path_outside_the_clips_and_archive_folders_or_not_an_mp4_is_refused_untouched()
    {
        // The rig is built without an archive folder, so the fourth file, though it sits in the
        // archive folder on disk, lies outside every allowed folder.
        using var rig = new Rig(archive: false);
        // Inside the temp folder but a sibling of clips, so outside both allowed folders.
        var outside = rig.Clip(Path.Combine(rig.Dir.Path, "elsewhere", "o.mp4"));
        // Right folder, wrong extension: only .mp4 passes.
        var notMp4 = rig.Clip(Path.Combine(rig.Clips, "n.mkv"));
        // Written under clips, but the .. segment climbs out; the check must judge the resolved
        // path, not the text it was given.
        var escaping = rig.Clip(Path.Combine(rig.Clips, "..", "elsewhere", "c.mp4"));
        var scary = rig.Clip(Path.Combine(rig.Archive, "a.mp4"));

        // Each refusal must leave the file and the entry as they were; the path is passed as the
        // Check message so a failure names the case.
        foreach (var e in new[] { outside, notMp4, escaping, scary })
        {
            Check.Equal(ClipDeleteResult.Refused, rig.Delete(e), e.Path);
            Check.True(File.Exists(e.Path), "the file stays: " + e.Path);
        }
        Check.Equal(0, rig.Recycled.Count, "nothing was recycled");
        Check.Equal(4, rig.Library.Entries.Count, "no entry was touched");

        // The pure checks, including everything the shell could interpret differently.
        Check.False(ClipDeleter.IsAllowedPath(@"\\host\share\clips\a.mp4", @"\\host\share\clips", null), "a network path");
        // The text after the colon names a stream of a.mp4, and the path is refused even though it
        // starts with the clips folder.
        Check.False(ClipDeleter.IsAllowedPath(Path.Combine(rig.Clips, "a.mp4:evil.exe"), rig.Clips, null), "an alternate stream");
        // The clips folder path plus .mp4 starts with the folder's text but is a sibling file, so
        // containment must end at a separator, not just match a prefix.
        Check.False(ClipDeleter.IsAllowedPath(rig.Clips + ".mp4", rig.Clips, null), "a sibling that only shares the prefix");
        // A relative path is refused outright rather than resolved against some current directory.
        Check.False(ClipDeleter.IsAllowedPath("a.mp4", rig.Clips, null), "a relative path");
    }

    /// <summary>
    /// When the drive is not reported as fixed, the deleter answers NotLocal and does nothing else:
    /// nothing is recycled, and the file and entry stay.
    /// </summary>
    [UnitTest]
    public static void A_file_off_a_local_fixed_drive_is_refused_and_never_deleted_for_good()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));
        rig.Deleter.IsFixedDrive = _ => false;   // a network drive, a USB stick, anything unsure

        Check.Equal(ClipDeleteResult.NotLocal, rig.Delete(e));
        Check.Equal(0, rig.Recycled.Count);
        Check.True(File.Exists(e.Path));
        Check.Equal(1, rig.Library.Entries.Count);
    }

    /// <summary>
    /// Probe reports Unavailable, so the file cannot be seen at all; the result is still NotLocal
    /// and the entry stays, so the unseen file is not taken as already deleted.
    /// </summary>
    [UnitTest]
    public static void A_clip_on_an_unavailable_drive_keeps_its_entry_even_though_the_file_cannot_be_seen()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Archive, "a.mp4"));
        rig.Deleter.IsFixedDrive = _ => false;       // the archive volume is away
        rig.Deleter.Probe = _ => (ClipDeleter.FileProbe.Unavailable, FileAttributes.None);

        Check.Equal(ClipDeleteResult.NotLocal, rig.Delete(e));
        Check.Equal(0, rig.Recycled.Count);
        Check.Equal(1, rig.Library.Entries.Count, "the entry is kept");
        Check.Contains(ClipDeleter.ProblemText(ClipDeleteResult.NotLocal), "network or removable drive");
    }

    /// <summary>
    /// The folder goes with its file, so the deleter cannot tell whether the file still exists; it
    /// reports Unreachable and keeps the entry.
    /// </summary>
    [UnitTest]
    public static void A_clip_whose_folder_is_missing_keeps_its_entry()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Archive, "Sub", "a.mp4"));
        Directory.Delete(Path.Combine(rig.Archive, "Sub"), true);   // moved, renamed or off-line

        Check.Equal(ClipDeleteResult.Unreachable, rig.Delete(e));
        Check.Equal(0, rig.Recycled.Count);
        Check.Equal(1, rig.Library.Entries.Count, "unknown whether the file is gone: the entry stays");
    }

    /// <summary>
    /// Contrast with the missing-folder case: here the folder exists and only the files are gone,
    /// so both deletes report Deleted without a recycle, the plain entry leaves and the shared one
    /// stays for its link.
    /// </summary>
    [UnitTest]
    public static void A_file_missing_from_a_folder_that_is_there_is_gone_and_a_shared_entry_stays()
    {
        using var rig = new Rig();
        var plain = rig.Clip(Path.Combine(rig.Clips, "p.mp4"));
        var shared = rig.Clip(Path.Combine(rig.Clips, "s.mp4"), shared: true);
        File.Delete(plain.Path);
        File.Delete(shared.Path);

        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(plain));
        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(shared));
        Check.Equal(0, rig.Recycled.Count);
        Check.Equal(shared.Path, rig.Library.Entries.Single().Path, "the shared entry keeps its link");
    }

    /// <summary>
    /// IsUploading matches this entry by reference; an uploading clip is reported as Uploading and
    /// left alone.
    /// </summary>
    [UnitTest]
    public static void A_clip_that_is_uploading_is_not_deleted()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));
        rig.Deleter.IsUploading = x => x == e;

        Check.Equal(ClipDeleteResult.Uploading, rig.Delete(e));
        Check.Equal(0, rig.Recycled.Count);
        Check.True(File.Exists(e.Path));
        Check.Contains(ClipDeleter.ProblemText(ClipDeleteResult.Uploading), "uploading");
    }

    // The tag is not trusted on its own: a shortcut to another volume is not it.
    [UnitTest]
    public static void Only_cloud_placeholder_reparse_points_may_be_deleted()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));
        // IsCloudTag must accept these three values and the one used for the final delete; they
        // differ only in the middle hex digits, while the values in the next loop, zero included,
        // are rejected.
        uint[] clouds = [0x9000001Au, 0x9000101Au, 0x9000F01Au];
        // With the reparse-point attribute in the probe result, the outcome below depends on what
        // ReparseTagOf returns.
        rig.Deleter.Probe = _ => (ClipDeleter.FileProbe.Present, FileAttributes.Archive | FileAttributes.ReparsePoint);
        foreach (var tag in clouds) Check.True(ClipDeleter.IsCloudTag(tag), "cloud tag 0x" + tag.ToString("X"));

        // Each rejected value gives Link and changes nothing, so the same entry and file can be
        // reused on the next pass.
        foreach (var tag in new[] { 0xA000000Cu, 0xA0000003u, 0x80000023u, 0u })
        {
            Check.False(ClipDeleter.IsCloudTag(tag), "not cloud: 0x" + tag.ToString("X"));
            rig.Deleter.ReparseTagOf = _ => tag;
            Check.Equal(ClipDeleteResult.Link, rig.Delete(e), "0x" + tag.ToString("X"));
            Check.Equal(1, rig.Library.Entries.Count);
        }
        Check.Equal(0, rig.Recycled.Count);

        // With an accepted value the delete goes ahead and the fake recycler is reached exactly
        // once.
        rig.Deleter.ReparseTagOf = _ => 0x9000701Au;
        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(e));
        Check.Equal(1, rig.Recycled.Count);
        Check.Contains(ClipDeleter.ProblemText(ClipDeleteResult.Link), "shortcut to another location");
    }

    /// <summary>
    /// These are pure string checks on a drive letter, so no such drive needs to exist.
    /// </summary>
    [UnitTest]
    public static void A_folder_that_is_a_drive_root_or_has_a_trailing_separator_matches()
    {
        // A drive-root folder already ends in a separator; the containment check must not require
        // a second one, or nothing under a root folder would match.
        Check.True(ClipDeleter.IsAllowedPath(@"X:\a.mp4", @"X:\", null), "drive-root clips folder");
        Check.True(ClipDeleter.IsAllowedPath(@"X:\Sub\a.mp4", null, @"X:\"), "drive-root archive folder");
        // A trailing separator on the folder gives the same answer as none, while Clips2 still
        // fails as a sibling.
        Check.True(ClipDeleter.IsAllowedPath(@"X:\Clips\a.mp4", @"X:\Clips\", null), "trailing separator");
        Check.False(ClipDeleter.IsAllowedPath(@"X:\Clips2\a.mp4", @"X:\Clips\", null), "a sibling");
        Check.False(ClipDeleter.IsAllowedPath(@"Y:\a.mp4", @"X:\", null), "another drive");
    }

    /// <summary>
    /// The style comes from the application's resources; the test builds a button off-screen with
    /// that style and inspects the glyph's TextBlock in the applied template.
    /// </summary>
    [UnitTest]
    public static void The_delete_button_template_keeps_the_glyph_font_and_follows_the_buttons_foreground()
    {
        var app = System.Windows.Application.Current
            ?? throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        // A fresh brush instance, so the reference comparison below shows the glyph receives this
        // very brush through the bindings.
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.HotPink);

        var b = new System.Windows.Controls.Button
        {
            Style = (System.Windows.Style)app.Resources["DangerGlyphButton"],
            Content = "\uE74D",
            Foreground = brush,     // hover inherits this, so the glyph must follow it
        };
        // The hover reaches the glyph through three bindings: template -> content
        // presenter -> TextBlock. Measure and Arrange build the visual tree,
        // so the tree is real even outside the live window.
        b.ApplyTemplate();
        b.Measure(new System.Windows.Size(200, 100));
        b.Arrange(new System.Windows.Rect(0, 0, 200, 100));
        b.UpdateLayout();

        System.Windows.Controls.TextBlock? glyph = null;
        // Depth-first search for the first TextBlock; the loop condition stops once one is found,
        // and a TextBlock's own children are not searched.
        void Find(System.Windows.DependencyObject d)
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d) && glyph is null; i++)
            {
                var c = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
                if (c is System.Windows.Controls.TextBlock t) glyph = t;
                else Find(c);
            }
        }
        Find(b);

        Check.NotNull(glyph, "the glyph is drawn by a TextBlock");
        // Compared by FontFamily.Source, so the glyph must carry the button's icon font through
        // the template.
        Check.Equal(b.FontFamily.Source, glyph!.FontFamily.Source,
            "the glyph keeps the button icon font, not the app-wide text font");
        Check.True(ReferenceEquals(brush, glyph.Foreground),
            "the glyph follows the button Foreground (so the hover colour reaches it)");
    }

    // No recycler, no delete: the entry and the file stay.
    [UnitTest]
    public static void A_failed_recycle_keeps_the_file_and_the_entry_and_says_so()
    {
        // Fail makes the fake recycler throw an IOException before recording or deleting, which
        // the deleter reports as Failed, keeping the file and the entry.
        using var rig = new Rig();
        rig.Fail = true;
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));

        Check.Equal(ClipDeleteResult.Failed, rig.Delete(e));
        Check.True(File.Exists(e.Path));
        Check.Equal(1, rig.Library.Entries.Count);
        Check.Contains(ClipDeleter.ProblemText(ClipDeleteResult.Failed), "move this clip to the Recycle Bin");
    }

    /// <summary>
    /// Covers every member of ClipDeleteResult except Deleted, which is success and has no problem
    /// text, so any member added later is checked here too.
    /// </summary>
    [UnitTest]
    public static void Every_problem_text_is_a_sentence_ending_in_a_period()
    {
        foreach (var r in Enum.GetValues<ClipDeleteResult>())
        {
            if (r == ClipDeleteResult.Deleted) continue;
            var t = ClipDeleter.ProblemText(r);
            Check.True(t.Length > 0 && t.EndsWith('.'), r + ": " + t);
        }
    }

    // The network test runs before anything is asked and again before the recycle.
    [UnitTest]
    public static void A_network_path_is_not_local_before_anything_is_asked_and_nothing_is_recycled()
    {
        using var rig = new Rig();
        // This entry is not in the library; Precheck is called on it directly, before any
        // confirmation.
        var unc = new ClipEntry { Path = @"\\nas\clips\archive\a.mp4" };
        Check.Equal(ClipDeleteResult.NotLocal, rig.Deleter.Precheck(unc), "UNC, even for an archive folder on the share");

        // A second deleter whose archive folder is the share itself and whose IsFixedDrive says
        // yes; the UNC path is still NotLocal, so that rule does not depend on the folder list or
        // the drive hook.
        var deleter = new ClipDeleter(rig.Library, () => rig.Clips, () => @"\\nas\clips\archive")
        {
            Recycler = (p, _) => rig.Recycled.Add(p),
            IsFixedDrive = _ => true,
        };
        Check.Equal(ClipDeleteResult.NotLocal, deleter.Precheck(unc));
        // The full delete agrees, and nothing reaches the recycler.
        Check.Equal(ClipDeleteResult.NotLocal, rig.Delete(unc));
        Check.Equal(0, rig.Recycled.Count);

        // Precheck asks IsFixedDrive at call time, so a drive that changed after the pop-up opened
        // is caught by this check.
        var e = rig.Clip(Path.Combine(rig.Clips, "m.mp4"));
        rig.Deleter.IsFixedDrive = _ => false;       // the drive is swapped or unplugged after the popup
        Check.Equal(ClipDeleteResult.NotLocal, rig.Deleter.Precheck(e));
    }

    // A rule with a wildcard would recycle something other than the matched file.
    [UnitTest]
    public static void A_path_with_a_wildcard_is_not_allowed()
    {
        // Star and question mark are refused even inside the clips folder, while the same folder
        // with a plain name passes.
        Check.False(ClipDeleter.IsAllowedPath(@"X:\Clips\*.mp4", @"X:\Clips", null), "star");
        Check.False(ClipDeleter.IsAllowedPath(@"X:\Clips\a?.mp4", @"X:\Clips", null), "question mark");
        Check.True(ClipDeleter.IsAllowedPath(@"X:\Clips\a.mp4", @"X:\Clips", null));
    }

    /// <summary>
    /// This fake recycler neither records nor deletes; it only repoints the entry at the archive
    /// folder, where no such file exists. The test expects Unreachable with the entry kept.
    /// </summary>
    [UnitTest]
    public static void A_clip_the_archive_moved_during_the_delete_keeps_its_entry()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));
        var moved = Path.Combine(rig.Archive, "a.mp4");

        // The move happens while the recycle runs: the file arrives in the watched archive folder.
        rig.Deleter.Recycler = (_, _) => e.Path = moved;

        Check.Equal(ClipDeleteResult.Unreachable, rig.Delete(e));
        Check.Equal(1, rig.Library.Entries.Count, "the entry stays with the file that survived");
    }

    /// <summary>
    /// TrimOpen blocks both the full delete and Precheck; Precheck returns null once nothing
    /// blocks.
    /// </summary>
    [UnitTest]
    public static void A_clip_open_in_the_trim_window_is_not_deleted()
    {
        using var rig = new Rig();
        rig.TrimOpen = true;
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));

        Check.Equal(ClipDeleteResult.TrimOpen, rig.Delete(e));
        Check.Equal(ClipDeleteResult.TrimOpen, rig.Deleter.Precheck(e));
        Check.True(File.Exists(e.Path));
        Check.Equal(0, rig.Recycled.Count);
        Check.Contains(ClipDeleter.ProblemText(ClipDeleteResult.TrimOpen), "Close the trim window");

        rig.TrimOpen = false;
        Check.Null(rig.Deleter.Precheck(e));
    }

    /// <summary>
    /// No file and a folder that exists: Deleted with no recycle, and the entry is removed.
    /// </summary>
    [UnitTest]
    public static void A_clip_whose_file_is_already_gone_just_leaves_the_library()
    {
        using var rig = new Rig();
        var e = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));
        File.Delete(e.Path);

        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(e));
        Check.Equal(0, rig.Recycled.Count);
        Check.Equal(0, rig.Library.Entries.Count);
    }

    /// <summary>
    /// ConfirmNeeded takes the settings and a trim count, where 0 means a plain clip.
    /// Remember(accepted, ticked) is true only when both are true.
    /// </summary>
    [UnitTest]
    public static void The_confirmation_is_asked_until_the_box_was_ticked_and_cancel_never_saves_it()
    {
        var s = new Settings();
        Check.False(s.ClipDeleteConfirmDismissed, "off by default");
        Check.True(ClipDeleter.ConfirmNeeded(s, 0));

        // Delete is the accepting answer; the box is what persists.
        Check.True(ClipDeleter.Remember(true, true));
        Check.False(ClipDeleter.Remember(true, false));
        Check.False(ClipDeleter.Remember(false, true), "Cancel with the box ticked saves nothing");

        s.ClipDeleteConfirmDismissed = true;
        Check.False(ClipDeleter.ConfirmNeeded(s, 0), "skipped once dismissed");
    }

    /// <summary>
    /// The second flag adds the trims line and the third the link line; with both false the body
    /// names neither.
    /// </summary>
    [UnitTest]
    public static void The_confirmation_text_names_the_trims_that_stay_and_the_link_that_keeps_working()
    {
        var plain = ClipDeleter.ConfirmBody("Game", false, false, false);
        Check.Contains(plain, "Game will be moved to the Recycle Bin");
        Check.False(plain.Contains("trims"), "no trims line");
        Check.False(plain.Contains("link"), "no link line");
        Check.Contains(ClipDeleter.ConfirmBody("Game", true, false, false), "trims stay");
        Check.Contains(ClipDeleter.ConfirmBody("Game", false, true, false), "shared link keeps working");
    }

    /// <summary>
    /// ClearDismissedFlags resets both dismissed flags, and HasLabelOrIsVolatile being true for the
    /// delete flag keeps it out of the import differences.
    /// </summary>
    [UnitTest]
    public static void Reset_dont_show_again_clears_the_delete_flag_and_the_import_ignores_it()
    {
        var s = new Settings { ClipDeleteConfirmDismissed = true, CaptureBorderNoticeDismissed = true };
        AppController.ClearDismissedFlags(s);
        Check.False(s.ClipDeleteConfirmDismissed);
        Check.False(s.CaptureBorderNoticeDismissed);

        // And the machine-local flags are never offered as an import difference.
        Check.True(SettingsImport.HasLabelOrIsVolatile(nameof(Settings.ClipDeleteConfirmDismissed)), "not offered as an import difference");
    }

    /// <summary>
    /// Deleting the source clip does not touch its trim: the trim file and its SourcePath stay, and
    /// the grouping shows it as a plain top-level row.
    /// </summary>
    [UnitTest]
    public static void The_trims_of_a_deleted_clip_become_top_level_rows()
    {
        using var rig = new Rig();
        var a = rig.Clip(Path.Combine(rig.Clips, "p.mp4"));
        var t = rig.Clip(Path.Combine(rig.Clips, "p (trim).mp4"), trim: true, source: a.Path);
        // HasTrims is true for the clip whose path is a trim's source and false for the trim,
        // which has none of its own.
        Check.True(ClipDeleter.HasTrims(rig.Library.Entries, a));
        Check.False(ClipDeleter.HasTrims(rig.Library.Entries, t));

        // Before the delete the two entries flatten to one row, the trim being nested under its
        // clip.
        var nested = UI.ClipGrouping.Flatten(rig.Library.Entries, e => e, UI.ClipGrouping.NewExpanded());
        Check.Equal(1, nested.Count, "nested under its clip");

        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(a));

        // The entry went: the trim had no source any more, so it is no longer nested.
        var entries = rig.Library.Entries;
        Check.Equal(1, entries.Count);
        // SourcePath still names the deleted clip, so the switch to a Plain row comes from Flatten
        // no longer finding that clip in the list.
        Check.Equal(a.Path, entries[0].SourcePath, "the trim's source is not rewritten");
        var flat = UI.ClipGrouping.Flatten(entries, e => e, UI.ClipGrouping.NewExpanded());
        Check.Equal(1, flat.Count);
        Check.Equal(UI.ClipRowKind.Plain, flat[0].Kind, "now a top-level row");
        Check.True(File.Exists(t.Path), "the trim file is untouched");
    }

    // ----- a clip whose own trims are deleted too ------------------------

    // The canonical family: one clip with its trims, all inside the clips folder.
    private static (ClipEntry parent, ClipEntry[] trims) Family(Rig rig, int trims, bool trimOfTrim = false)
    {
        // For example trims 2 gives p.mp4, p (trim 1).mp4 and p (trim 2).mp4, both trims with
        // p.mp4 as their source.
        var parent = rig.Clip(Path.Combine(rig.Clips, "p.mp4"));
        var list = new List<ClipEntry>();
        for (var i = 1; i <= trims; i++)
            list.Add(rig.Clip(Path.Combine(rig.Clips, $"p (trim {i}).mp4"), trim: true, source: parent.Path));
        // The trim of a trim is appended last with the first trim as its source, so with trims 1
        // it sits at index 1 of the returned array.
        if (trimOfTrim)
            list.Add(rig.Clip(Path.Combine(rig.Clips, "p (trim 1) (trim).mp4"), trim: true, source: list[0].Path));
        return (parent, list.ToArray());
    }

    /// <summary>
    /// The trims the UI grouping nests under a clip, which is the list the trims pop-up hands on;
    /// it includes a trim of a trim.
    /// </summary>
    private static List<ClipEntry> Under(Rig rig, ClipEntry parent) => UI.ClipGrouping.TrimsOf(rig.Library.Entries, e => e, parent);

    /// <summary>
    /// Same waiting pattern as Rig.Delete, but for DeleteWithTrimsAsync, returning a TreeOutcome
    /// with Result, Deleted, Total and OnTrim.
    /// </summary>
    private static ClipDeleter.TreeOutcome DeleteTree(Rig rig, ClipEntry parent, IReadOnlyList<ClipEntry> trims)
    {
        var t = rig.Deleter.DeleteWithTrimsAsync(parent, trims, 77);
        ScreenshotUploadTests.Pump(() => t.IsCompleted, "the delete with trims", 10000);
        return t.Result;
    }

    // What decides whether the first pop-up shows the with-trims button at all.
    [UnitTest]
    public static void The_trims_mode_is_chosen_only_for_a_row_with_nested_trims()
    {
        using var rig = new Rig();
        var (parent, trims) = Family(rig, 2);
        var lone = rig.Clip(Path.Combine(rig.Clips, "lone.mp4"));

        // TrimsMode is true only for a positive count: two nested trims switch it on, while a
        // plain clip, a trim and zero do not.
        Check.True(ClipDeleter.TrimsMode(Under(rig, parent).Count));
        Check.False(ClipDeleter.TrimsMode(Under(rig, lone).Count), "a plain clip");
        Check.False(ClipDeleter.TrimsMode(Under(rig, trims[0]).Count), "a trim has none");
        Check.False(ClipDeleter.TrimsMode(0));
    }

    // Do not ask again of the clip alone must not silence the pop-up about deleting the trims too.
    [UnitTest]
    public static void A_dismissed_confirmation_does_not_skip_the_pop_up_for_a_clip_with_trims()
    {
        var s = new Settings { ClipDeleteConfirmDismissed = true };
        Check.False(ClipDeleter.ConfirmNeeded(s, 0), "a plain clip still skips");
        Check.False(ClipDeleter.ConfirmNeeded(s, 0), "the default is the plain clip");
        // A dismissed confirmation only skips the pop-up for a trim count of zero; any positive
        // count still asks.
        Check.True(ClipDeleter.ConfirmNeeded(s, 1), "one trim asks");
        Check.True(ClipDeleter.ConfirmNeeded(s, 3), "three trims ask");
    }

    // Order: every trim goes to the bin before the clip, which goes last.
    [UnitTest]
    public static void Clip_and_trims_recycles_every_trim_then_the_clip_and_removes_the_entries()
    {
        using var rig = new Rig();
        var (parent, trims) = Family(rig, 2);

        // Trace: two trims and the clip make Total 3; all three are recycled, so Deleted is also 3
        // and the clip is the third recorded path.
        var result = DeleteTree(rig, parent, Under(rig, parent));

        Check.Equal(ClipDeleteResult.Deleted, result.Result);
        Check.Equal(3, result.Deleted);
        Check.Equal(3, result.Total);
        Check.Equal(3, rig.Recycled.Count);
        Check.Equal(Path.GetFullPath(parent.Path), rig.Recycled[2], "the clip goes last");
        // The trims' order among themselves is not checked, only that both come before the clip;
        // comparison is case-insensitive on full paths.
        Check.True(rig.Recycled.Take(2).All(p => trims.Any(t => string.Equals(Path.GetFullPath(t.Path), p, StringComparison.OrdinalIgnoreCase))),
            "the trims go first");
        Check.Equal(0, rig.Library.Entries.Count, "no entry is left");
    }

    // A shared entry keeps its library entry for the link.
    [UnitTest]
    public static void Clip_and_trims_keeps_the_entry_of_a_shared_clip_or_trim()
    {
        using var rig = new Rig();
        var (parent, trims) = Family(rig, 2);
        parent.SydalorLink = "https://sydalor.pics/p";   // shared clip
        trims[1].SydalorLink = "https://sydalor.pics/t";  // shared trim

        // All three files go to the bin, but the two entries with a link stay, one for the clip
        // and one for the second trim.
        var result = DeleteTree(rig, parent, Under(rig, parent));

        Check.Equal(ClipDeleteResult.Deleted, result.Result);
        Check.Equal(3, rig.Recycled.Count);
        var kept = rig.Library.Entries;
        Check.Equal(2, kept.Count, "the two shared entries stay for their links");
        Check.True(kept.All(e => e.IsShared));
    }

    // A trim of a trim belongs to the clip: it is recycled with it and is never a loose top-level row.
    [UnitTest]
    public static void A_trim_of_a_trim_shown_under_the_clip_is_deleted_with_it()
    {
        using var rig = new Rig();
        var (parent, trims) = Family(rig, 1, trimOfTrim: true);
        // Under includes the trim of the trim, so it is deleted in the same run: three files, and
        // no entries left.
        var under = Under(rig, parent);
        Check.Equal(2, under.Count, "both trims sit under the root");

        var result = DeleteTree(rig, parent, under);

        Check.Equal(ClipDeleteResult.Deleted, result.Result);
        Check.Equal(3, rig.Recycled.Count);
        Check.Equal(0, rig.Library.Entries.Count);
        Check.False(File.Exists(trims[1].Path), "the trim of the trim is gone");
    }

    // Priors are recycled and their entries removed; what failed is left with its entry, and the
    // clip and the rest are left untouched. The status line names the trim, not the clip.
    [UnitTest]
    public static void Clip_and_trims_stops_at_the_first_failure_and_says_how_many_went()
    {
        using var rig = new Rig();
        var (parent, _) = Family(rig, 2);
        var under = Under(rig, parent);

        // The second trim looks like a folder, so it is refused: it and the clip stay.
        var second = under[1].Path;
        // Only the second trim's probe reports a directory; every other path goes through
        // DefaultProbe, so the first trim is recycled normally before the run reaches the refused
        // one.
        rig.Deleter.Probe = p => string.Equals(p, second, StringComparison.OrdinalIgnoreCase)
            ? (ClipDeleter.FileProbe.Present, FileAttributes.Directory)
            : ClipDeleter.DefaultProbe(p);

        // Trace: trim 1 is recycled (Deleted 1), trim 2 is refused and the run stops, and the clip
        // is never reached; Total stays 3 and one entry of the three is gone.
        var result = DeleteTree(rig, parent, under);

        Check.Equal(ClipDeleteResult.Refused, result.Result);
        Check.Equal(1, result.Deleted);
        Check.Equal(3, result.Total);
        Check.Equal(1, rig.Recycled.Count, "only the first trim went");
        Check.True(File.Exists(parent.Path), "the clip is untouched");
        Check.True(File.Exists(second), "the failing trim is untouched");
        Check.Equal(2, rig.Library.Entries.Count, "the deleted trim's entry left, the others stay");

        // TreeProblemText builds the status line from the outcome: the count, what failed on the
        // trim, and what was kept.
        var text = ClipDeleter.TreeProblemText(result);
        Check.True(result.OnTrim, "the failing file was a trim");
        Check.Equal("Deleted 1 of 3 files. One of its trims is outside the clips and archive folders. The clip and the remaining trims were kept.", text);
    }

    // The problem text says that a trim failed, or that the clip did.
    [UnitTest]
    public static void The_problem_text_names_the_trim_when_a_trim_failed_and_the_clip_when_the_clip_failed()
    {
        using var rig = new Rig();
        var (parent, _) = Family(rig, 2);
        var under = Under(rig, parent);

        // The second trim's recycle fails after the first trim went to the bin.
        var inner = rig.Deleter.Recycler!;
        var calls = 0;
        rig.Deleter.Recycler = (p, o) => { if (++calls == 2) throw new IOException("shell refused"); inner(p, o); };
        var result = DeleteTree(rig, parent, under);
        Check.True(result.OnTrim);
        Check.Equal("Deleted 1 of 3 files. One of its trims couldn't be moved to the Recycle Bin. The clip and the remaining trims were kept.",
            ClipDeleter.TreeProblemText(result));
        // An outcome with nothing deleted yields the single Nothing was deleted sentence instead
        // of the count.
        Check.Equal("Nothing was deleted: one of its trims is uploading.",
            ClipDeleter.TreeProblemText(new ClipDeleter.TreeOutcome(ClipDeleteResult.Uploading, 0, 3, OnTrim: true)));

        // And the clip is the one that failed.
        using var rig2 = new Rig();
        var (parent2, _) = Family(rig2, 2);
        var inner2 = rig2.Deleter.Recycler!;
        var calls2 = 0;
        // The third call throws; the trims go first, so this is the clip, with both trims already
        // deleted and OnTrim false.
        rig2.Deleter.Recycler = (p, o) => { if (++calls2 == 3) throw new IOException("shell refused"); inner2(p, o); };
        var result2 = DeleteTree(rig2, parent2, Under(rig2, parent2));
        Check.False(result2.OnTrim);
        Check.Equal(2, result2.Deleted);
        Check.Equal("Deleted 2 of 3 files. The clip couldn't be moved to the Recycle Bin, so it was kept.",
            ClipDeleter.TreeProblemText(result2));
        Check.Equal("Nothing was deleted: the clip is open in the trim window.",
            ClipDeleter.TreeProblemText(new ClipDeleter.TreeOutcome(ClipDeleteResult.TrimOpen, 0, 3, OnTrim: false)));
    }

    // The pop-up chose the option, the schedule has the trims: the clip open in the trim window
    // blocks everything, before the first file is touched.
    [UnitTest]
    public static void Clip_and_trims_stops_when_the_clip_is_blocked_after_the_pop_up_and_touches_nothing()
    {
        using var rig = new Rig();
        var (parent, _) = Family(rig, 2);
        var under = Under(rig, parent);
        // Only the clip is blocked, yet no trim is recycled even though trims come first: every
        // file is checked before the first one is touched.
        rig.Deleter.IsTrimOpen = e => e == parent;   // the clip itself is open in the trim window

        var result = DeleteTree(rig, parent, under);

        Check.Equal(ClipDeleteResult.TrimOpen, result.Result);
        Check.Equal(0, result.Deleted);
        Check.False(result.OnTrim, "it is the clip that is blocked");
        Check.Equal(0, rig.Recycled.Count);
        Check.Equal(3, rig.Library.Entries.Count, "all entries are left");
        Check.True(File.Exists(parent.Path) && under.All(t => File.Exists(t.Path)), "all files are left");
    }

    // A trim deleted somewhere else already is not a failure; it just goes from the library.
    [UnitTest]
    public static void A_trim_whose_file_is_already_gone_counts_as_deleted()
    {
        using var rig = new Rig();
        var (parent, _) = Family(rig, 2);
        var under = Under(rig, parent);
        // Trim 1's file is gone before the run; it still counts toward Deleted, making 3 of 3,
        // while only two paths reach the recycler.
        File.Delete(under[0].Path);

        var result = DeleteTree(rig, parent, under);

        Check.Equal(ClipDeleteResult.Deleted, result.Result);
        Check.Equal(3, result.Deleted);
        Check.Equal(3, result.Total);
        Check.Equal(2, rig.Recycled.Count, "only the two files that were there went to the bin");
        Check.Equal(0, rig.Library.Entries.Count);
    }

    // Two clips' trims must stay apart.
    [UnitTest]
    public static void The_trims_of_one_clip_do_not_include_the_trims_of_another()
    {
        using var rig = new Rig();
        var a = rig.Clip(Path.Combine(rig.Clips, "a.mp4"));
        var aTrim = rig.Clip(Path.Combine(rig.Clips, "a (trim).mp4"), trim: true, source: a.Path);
        var b = rig.Clip(Path.Combine(rig.Clips, "b.mp4"));
        var bTrim1 = rig.Clip(Path.Combine(rig.Clips, "b (trim).mp4"), trim: true, source: b.Path);
        var bTrim2 = rig.Clip(Path.Combine(rig.Clips, "b (trim 2).mp4"), trim: true, source: b.Path);

        // Each clip's list holds only the trims whose source is that clip, checked by reference.
        var ofA = Under(rig, a);
        Check.Equal(1, ofA.Count);
        Check.True(ReferenceEquals(ofA[0], aTrim), "A's own trim");

        var ofB = Under(rig, b);
        Check.Equal(2, ofB.Count);
        Check.True(ofB.All(t => ReferenceEquals(t, bTrim1) || ReferenceEquals(t, bTrim2)), "only B's trims");
    }

    // The with-trims button is only offered when the row has something to delete with it,
    // and the reason goes onto the window itself (tooltip and screen reader), not only the status line.
    [UnitTest]
    public static void The_trims_mode_pop_up_defaults_to_cancel_and_turns_the_blocked_option_off_with_the_reason()
    {
        if (System.Windows.Application.Current is null) throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");

        // A shown window with no choice is a cancel: it never defaults to either option.
        var w = new UI.ClipDeleteConfirmWindow("Body", null, trims: 2, withTrimsBlocked: null);
        Check.True(w.Choice == UI.ClipDeleteChoice.Cancel, "Cancel until a button is pressed");
        Check.False(w.DoNotAskAgain);
        Check.True(w.DoNotAskCheck.Visibility == System.Windows.Visibility.Collapsed, "no Do not ask again in the trims mode");
        Check.True(w.WithTrimsButton.IsEnabled, "enabled when nothing blocks");
        Check.Equal("Delete clip and 2 trims", w.WithTrimsButton.Content as string);

        // The deleter computes the reason and hands it to the window, which shows it in
        // BlockedText and as the button's automation help text.
        var reason = ClipDeleter.TrimsBlockedText(ClipDeleteResult.Uploading, openWindow: false)!;
        var blocked = new UI.ClipDeleteConfirmWindow("Body", null, trims: 2, withTrimsBlocked: reason);
        Check.True(blocked.Choice == UI.ClipDeleteChoice.Cancel);
        Check.False(blocked.WithTrimsButton.IsEnabled, "the with-trims button is off");
        Check.Equal(reason, System.Windows.Automation.AutomationProperties.GetHelpText(blocked.WithTrimsButton));
        Check.Equal(reason, blocked.BlockedText.Text);
        Check.True(blocked.ClipOnlyButton.IsEnabled, "the clip alone still goes");
    }

    // The shell refuses the first trim: the clip and the rest stay.
    [UnitTest]
    public static void A_shell_failure_on_a_trim_leaves_the_clip_and_the_rest()
    {
        using var rig = new Rig();
        var (parent, _) = Family(rig, 2);
        rig.Fail = true;

        var result = DeleteTree(rig, parent, Under(rig, parent));

        Check.Equal(ClipDeleteResult.Failed, result.Result);
        Check.Equal(0, result.Deleted);
        Check.Equal(0, rig.Recycled.Count);
        Check.Equal(3, rig.Library.Entries.Count);
        Check.True(File.Exists(parent.Path));
    }

    // A blocked trim folds into the with-trims option with one specific line; the clip keeps its
    // own button.
    [UnitTest]
    public static void A_blocked_trim_disables_the_with_trims_option_with_a_one_line_reason_and_the_clip_alone_still_goes()
    {
        using var rig = new Rig();
        var (parent, trims) = Family(rig, 2);
        var under = Under(rig, parent);

        // PrecheckTrims returns null when no trim is blocked; TrimsBlockedText returns null for
        // that unless openWindow is true, which gives the already-being-deleted sentence.
        Check.True(rig.Deleter.PrecheckTrims(under) is null, "nothing blocks");
        Check.True(ClipDeleter.TrimsBlockedText(null, openWindow: false) is null, "null when nothing is blocked");
        Check.Equal("Its trims can't be deleted right now: one is already being deleted.",
            ClipDeleter.TrimsBlockedText(null, openWindow: true));

        // With the second trim open, PrecheckTrims reports TrimOpen and the full run stops before
        // any recycle.
        rig.Deleter.IsTrimOpen = e => e == under[1];
        var open = rig.Deleter.PrecheckTrims(under);
        Check.Equal(ClipDeleteResult.TrimOpen, open);
        Check.Equal("Its trims can't be deleted right now: one is open in the trim window.", ClipDeleter.TrimsBlockedText(open, openWindow: false));
        var r = DeleteTree(rig, parent, under);
        Check.Equal(ClipDeleteResult.TrimOpen, r.Result);
        Check.Equal(0, rig.Recycled.Count, "nothing is touched when one trim is blocked");

        rig.Deleter.IsTrimOpen = _ => false;
        rig.Deleter.IsUploading = e => e == under[0];
        var uploading = rig.Deleter.PrecheckTrims(under);
        Check.Equal(ClipDeleteResult.Uploading, uploading);
        Check.Contains(ClipDeleter.TrimsBlockedText(uploading, openWindow: false) ?? "", "one is uploading.");

        rig.Deleter.IsUploading = _ => false;
        // Only the first trim's path is reported off a fixed drive, which is enough to make the
        // whole set NotLocal.
        rig.Deleter.IsFixedDrive = p => !string.Equals(p, under[0].Path, StringComparison.OrdinalIgnoreCase);
        var notLocal = rig.Deleter.PrecheckTrims(under);
        Check.Equal(ClipDeleteResult.NotLocal, notLocal);
        Check.Contains(ClipDeleter.TrimsBlockedText(notLocal, openWindow: false) ?? "", "network or removable drive.");

        // For every non-success result the text is one sentence: the shared prefix and a single
        // period, at the end.
        foreach (var result in Enum.GetValues<ClipDeleteResult>())
        {
            if (result == ClipDeleteResult.Deleted) continue;
            var text = ClipDeleter.TrimsBlockedText(result, openWindow: false) ?? "";
            Check.True(text.StartsWith("Its trims can't be deleted right now: ")
                && text.EndsWith(".") && text.Count(c => c == '.') == 1, "one sentence for " + result);
        }

        // A blocked trim only disables the with-trims option: the clip alone still deletes, and
        // both trim files stay.
        rig.Deleter.IsFixedDrive = _ => true;
        rig.Deleter.IsTrimOpen = e => e == under[1];
        Check.Equal(ClipDeleteResult.Deleted, rig.Delete(parent));
        Check.True(File.Exists(trims[0].Path) && File.Exists(trims[1].Path), "the trims stay");
    }

    [UnitTest]
    public static void The_trims_body_says_1_trim_or_2_trims_and_keeps_the_link_line()
    {
        // A count of 1 gives the singular trim wording and 2 the plural; the link line appears
        // only when shared is true.
        var one = ClipDeleter.ConfirmBodyWithTrims("Game", 1, false, false);
        Check.Contains(one, "Game has 1 trim.");
        Check.Contains(one, "the clip and its trim?");
        Check.Contains(one, "Everything goes to the Recycle Bin, where you can restore it.");
        Check.False(one.Contains("link"), "no link line when not shared");

        var two = ClipDeleter.ConfirmBodyWithTrims("Game", 2, shared: true, isTrim: false);
        Check.Contains(two, "Game has 2 trims.");
        Check.Contains(two, "the clip and its trims?");
        Check.Contains(two, "The shared link keeps working.");
    }

    // ----- the bulk path: many selected clips, one confirmation -----------

    // Trims first so the child stays apart from the file it was cut from, and a trim of a trim
    // before the trim that holds it; the original order between the rest.
    [UnitTest]
    public static void A_bulk_delete_goes_trims_first_and_otherwise_in_the_order_given()
    {
        using var rig = new Rig();
        var (parent, trims) = Family(rig, 2);
        var plain = rig.Clip(Path.Combine(rig.Clips, "other.mp4"));

        // Trace: parent, plain, trim 1, trim 2 becomes trim 1, trim 2, parent, plain; the trims
        // move ahead of their selected parent, and plain keeps its place after it.
        var ordered = ClipDeleter.BulkOrder(new[] { parent, plain, trims[0], trims[1] });
        Check.Equal(new[] { trims[0], trims[1], parent, plain }, ordered.ToArray(),
            "the trims go before the clip they were cut from");

        // No selected parent above a trim: the order the selection gave.
        var noParents = ClipDeleter.BulkOrder(new[] { plain, trims[1], trims[0] });
        // Without the parent in the selection the trims are not reordered, so trim 2 stays ahead
        // of trim 1.
        Check.Equal(new[] { plain, trims[1], trims[0] }, noParents.ToArray(), "no selected parent: the order given");

        // A trim of a trim depends on its own parent trim too.
        var nested = rig.Clip(Path.Combine(rig.Clips, "nested.mp4"), trim: true, source: trims[0].Path);
        // nested's source is trim 1, which was cut from parent, so the chain runs nested, trim 1,
        // parent.
        var deeper = ClipDeleter.BulkOrder(new[] { parent, trims[0], nested });
        Check.Equal(new[] { nested, trims[0], parent }, deeper.ToArray(), "deepest trim first");
    }

    // The pop up names the count and what the batch will do with the links and the trims.
    [UnitTest]
    public static void The_bulk_pop_up_names_the_count_and_what_is_kept_or_skipped()
    {
        // The title picks singular or plural, and clips or screenshots.
        Check.Equal("Delete 6 clips?", ClipDeleter.BulkConfirmTitle(6, screenshots: false));
        Check.Equal("Delete 1 clip?", ClipDeleter.BulkConfirmTitle(1, screenshots: false));
        Check.Equal("Delete 3 screenshots?", ClipDeleter.BulkConfirmTitle(3, screenshots: true));

        // With shared, trimsLeft and skipped all zero, no extra line is added.
        var plain = ClipDeleter.BulkConfirmBody(6, shared: 0, trimsLeft: 0, skipped: 0, screenshots: false);
        Check.Contains(plain, "6 clips will be moved to the Recycle Bin");
        Check.False(plain.Contains("link") || plain.Contains("trim") || plain.Contains("skipped"),
            "only what applies is said");

        var full = ClipDeleter.BulkConfirmBody(6, shared: 2, trimsLeft: 3, skipped: 1, screenshots: false);
        Check.Contains(full, "The shared links keep working.");
        Check.Contains(full, "3 trims of the selected clips are not selected: they stay in the list and move to the top level.");
        Check.Contains(full, "1 can't be deleted right now and will be skipped.");

        // trimsLeft 1 switches that line to its singular form.
        var single = ClipDeleter.BulkConfirmBody(1, shared: 0, trimsLeft: 1, skipped: 2, screenshots: false);
        Check.Contains(single, "1 trim of a selected clip is not selected");

        // For screenshots the link line has its own wording.
        var shots = ClipDeleter.BulkConfirmBody(3, shared: 1, trimsLeft: 0, skipped: 0, screenshots: true);
        Check.Contains(shots, "3 screenshots will be moved");
        Check.Contains(shots, "The links stay on Sydalor.");
    }

    // The status line says how many went and, when some were kept, why.
    [UnitTest]
    public static void The_bulk_status_says_how_many_went_and_why_the_rest_was_kept()
    {
        // The kept count is total minus deleted: 6 - 4 = 2 gives were kept and one is uploading, 6
        // - 5 = 1 gives was kept and it is uploading; without a reason only the count is given,
        // and with none kept the text is empty.
        Check.Equal("Deleted 4 of 6. 2 were kept: one is uploading.",
            ClipDeleter.BulkProblemText(4, 6, ClipDeleteResult.Uploading));
        Check.Equal("Deleted 5 of 6. 1 was kept: it is uploading.",
            ClipDeleter.BulkProblemText(5, 6, ClipDeleteResult.Uploading));
        Check.Equal("Deleted 0 of 2. 2 were kept.", ClipDeleter.BulkProblemText(0, 2));
        Check.Equal("", ClipDeleter.BulkProblemText(6, 6), "nothing kept, nothing to say");
    }

    // ----- the screenshots' bulk delete's rules ----------------------------

    private static ClipDeleter.ShotFacts Shot(bool file = true, bool uploading = false, bool deleting = false,
        bool openable = true, bool fixedDrive = true)
        => new(file, uploading, deleting, openable, fixedDrive);

    [UnitTest]
    public static void A_bulk_screenshot_delete_never_takes_a_row_without_a_file()
    {
        // DeleteAsync with no file would drop the entry AND its Sydalor link record:
        // a row only removed from the list must never reach it.
        var plan = ClipDeleter.PlanShotDelete(new[]
        {
            Shot(), Shot(file: false), Shot(), Shot(file: false, fixedDrive: false),
        });
        // Shot takes file, uploading, deleting, openable and fixedDrive in that order, and its
        // defaults describe a row with nothing against it. Row 3 lacks both a file and a fixed
        // drive and is reported as NoFile, so the missing file is checked first.
        Check.Equal(new[] { 0, 2 }, plan.Delete.ToArray(), "only the rows with a file");
        // Count tallies the skips of one kind, here rows 1 and 3.
        Check.Equal(2, plan.Count(ClipDeleter.ShotSkip.NoFile), "left, not deleted: DeleteAsync would drop the entry and its Sydalor link record");
        Check.Equal(new[] { (1, ClipDeleter.ShotSkip.NoFile), (3, ClipDeleter.ShotSkip.NoFile) },
            plan.Skipped.ToArray());
    }

    [UnitTest]
    public static void A_bulk_screenshot_delete_leaves_what_the_single_delete_refuses_or_is_busy()
    {
        // Delete and Skipped hold indices into the input, in input order; row 5 shows that
        // uploading ranks ahead of a missing file.
        var plan = ClipDeleter.PlanShotDelete(new[]
        {
            Shot(deleting: true),                       // already being deleted
            Shot(uploading: true),                      // still uploading
            Shot(openable: false),                      // outside the folders
            Shot(fixedDrive: false),                    // network or removable drive
            Shot(),                                     // the one that goes
            Shot(file: false, uploading: true),         // uploading comes before no file
        });
        Check.Equal(new[] { 4 }, plan.Delete.ToArray());
        Check.Equal(new[]
        {
            (0, ClipDeleter.ShotSkip.Deleting),
            (1, ClipDeleter.ShotSkip.Uploading),
            (2, ClipDeleter.ShotSkip.Refused),
            (3, ClipDeleter.ShotSkip.NotLocal),
            (5, ClipDeleter.ShotSkip.Uploading),
        }, plan.Skipped.ToArray(), "first reason wins: uploading before no file");
        // An empty batch plans nothing.
        Check.Equal(0, ClipDeleter.PlanShotDelete(Array.Empty<ClipDeleter.ShotFacts>()).Delete.Count);
    }

    [UnitTest]
    public static void The_screenshot_bulk_texts_name_what_was_left()
    {
        // Only the no-file case is named later: it is the way out (Remove from list).
        var body = ClipDeleter.BulkConfirmBody(3, 0, 0, 0, screenshots: true, noFile: 1);
        Check.Contains(body, "1 without a file was left. Use Remove from list for it.");
        Check.Contains(ClipDeleter.BulkConfirmBody(3, 0, 0, 1, screenshots: true, noFile: 2),
            "2 without a file were left. Use Remove from list for them.");
        Check.False(ClipDeleter.BulkConfirmBody(3, 0, 0, 0, screenshots: true, noFile: 0).Contains("without a file"),
            "nothing left: nothing said");

        // The expected strings show that rows without a file alone don't make a batch read as
        // kept: 3 of 4 deleted with 1 without a file reads as a plain success, while 2 of 5
        // reports 3 kept and then the no-file line.
        Check.Equal("Deleted 3 screenshots. 1 without a file was left. Use Remove from list for it.",
            ClipDeleter.ShotBulkSummary(3, 4, 1));
        Check.Equal("Deleted 1 screenshot.", ClipDeleter.ShotBulkSummary(1, 1, 0));
        Check.Equal("Deleted 2 of 5. 3 were kept. 1 without a file was left. Use Remove from list for it.",
            ClipDeleter.ShotBulkSummary(2, 5, 1));

        // NotLocal reuses the screenshot row's own text, and Deleting gives an empty string.
        Check.Contains(ClipDeleter.ShotSkipText(ClipDeleter.ShotSkip.Uploading), "uploading");
        Check.Equal(UI.ScreenshotRow.NotLocalText, ClipDeleter.ShotSkipText(ClipDeleter.ShotSkip.NotLocal));
        Check.Equal("", ClipDeleter.ShotSkipText(ClipDeleter.ShotSkip.Deleting), "a delete already under way says nothing");
    }
}
