using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Clink.Services;
using Clink.UI;

namespace Clink.Tests;

/// <summary>
/// The tests for archiving clips off this machine onto another drive:
/// which clips are picked, how a move is made (copy, check, delete, remember),
/// what the dialog's words are, and that a clip is only ever deleted once its
/// copy on the other drive is complete and verified.
/// Clip times live in local time, as DateTime.Now writes creation times, so the
/// clips are made and archived in the same kind of time.
/// </summary>
internal static class ArchiveTests
{
    /// <summary>
    /// A fixed "now" keeps every clip's age exact from run to run. It has no DateTimeKind, so it is
    /// local time, like the clips' creation times.
    /// </summary>
    private static readonly DateTime Now = new(2026, 10, 21, 12, 0, 0);
    private const string Folder = @"C:\Clips";
    private const long GB = 1024L * 1024 * 1024;

    /// <summary>
    /// Makes a library entry without a file. Created is the fixed "now" minus the age, and
    /// ArchivedAt set to that same moment is what marks an entry as archived.
    /// </summary>
    private static ClipEntry Clip(string name, double ageDays,
        string folder = Folder, bool archived = false) => new()
    {
        Path = System.IO.Path.Combine(folder, name),
        Created = Now.AddDays(-ageDays),
        ArchivedAt = archived ? Now : null,
    };

    private static string[] Names(IEnumerable<ClipEntry> clips) =>
        clips.Select(c => c.FileName).ToArray();

    /// <summary>
    /// Every clip counts as exactly 1 GB unless a size function is given, so the folder total reads
    /// as a whole number of clips. For example, 5 * GB over a 2.5 GB limit means three clips must
    /// go.
    /// </summary>
    private static List<ClipEntry> Pick(ClipEntry[] entries, ArchiveScope scope, int days, double gb,
        long localBytes, Func<ClipEntry, long>? sizeOf = null) =>
        ArchiveService.SelectCandidates(entries, Folder, scope, days, gb, localBytes, Now,
            sizeOf ?? (_ => GB));

    // --- Who gets archived ----------------------------------------------

    [UnitTest]
    public static void Under_the_GB_limit_with_young_clips_All_takes_every_clip_oldest_first_and_Due_takes_none()
    {
        var clips = new[]
        {
            Clip("b.mp4", 0.2),
            Clip("a.mp4", 0.5),
            Clip("c.mp4", 0.1),
        };

        // All ignores both rules and sorts the oldest first: a is 0.5 days old, b 0.2 and c 0.1.
        Check.Equal(new[] { "a.mp4", "b.mp4", "c.mp4" },
            Names(Pick(clips, ArchiveScope.All, days: 1, gb: 100, localBytes: 3 * GB)));
        // With 3 GB against a 100 GB limit, and every clip younger than one day, neither rule is
        // met.
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: 1, gb: 100, localBytes: 3 * GB).Count,
            "due by the rules");
        // A zero for days and a zero for GB both mean that rule is off. With both off, Due never
        // picks anything.
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: 0, gb: 0, localBytes: 3 * GB).Count,
            "no rule picks nothing");
        Check.Equal(3, Pick(clips, ArchiveScope.All, days: 0, gb: 0, localBytes: 3 * GB).Count,
            "All does not need a rule");
    }

    [UnitTest]
    public static void Archived_clips_and_clips_outside_the_clips_folder_are_never_picked()
    {
        // Only a clip lying directly in the clips folder and not yet archived is picked. A
        // subfolder, another folder, an archived entry and an empty path are all left out.
        var clips = new[]
        {
            Clip("local.mp4", 5),
            Clip("archived.mp4", 9, @"T:\clips", archived: true),
            Clip("archived-here.mp4", 9, Folder, archived: true),
            Clip("elsewhere.mp4", 9, @"D:\Other"),
            Clip("deeper.mp4", 9, @"C:\Clips\sub"),
            new ClipEntry { Path = "", Created = Now.AddDays(-9) },
        };

        foreach (var scope in new[] { ArchiveScope.All, ArchiveScope.Due })
            Check.Equal(new[] { "local.mp4" },
                Names(Pick(clips, scope, days: 1, gb: 0, localBytes: GB)), scope.ToString());
        // The folder is compared without regard to case or a trailing separator, so this spelling
        // selects the same clip as Folder.
        var cased = ArchiveService.SelectCandidates(clips, @"c:\CLIPS\", ArchiveScope.All, 0, 0, GB, Now,
            _ => GB);
        Check.Equal(new[] { "local.mp4" }, Names(cased), "another spelling of the folder");
    }

    [UnitTest]
    public static void Due_by_size_stops_once_the_folder_is_under_the_limit()
    {
        var clips = new[]
        {
            Clip("d.mp4", 2), Clip("a.mp4", 5), Clip("e.mp4", 1), Clip("b.mp4", 4), Clip("c.mp4", 3),
        };

        // The clips are 1 GB each, oldest first: a leaves 4 GB, b leaves 3 GB and c leaves 2 GB.
        // Only at 2 GB is the folder no longer over 2.5 GB, so selection stops there.
        Check.Equal(new[] { "a.mp4", "b.mp4", "c.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 0, gb: 2.5, localBytes: 5 * GB)),
            "5 GB over 2.5: three go, 2 GB are left");
        // Taking a leaves 4 GB, which is no longer over a limit of 4, so one clip is enough.
        Check.Equal(new[] { "a.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 0, gb: 4, localBytes: 5 * GB)),
            "5 GB over 4: one goes");
        // The comparison is strictly "over": 5 GB against a 5 GB limit picks nothing.
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: 0, gb: 5, localBytes: 5 * GB).Count,
            "exactly at the limit is not over it");
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: 0, gb: 100, localBytes: 5 * GB).Count,
            "under the limit");

        // The recorded size of a clip decides how much one archiving leaves behind.
        var sizes = new Dictionary<string, long> { ["a.mp4"] = 3 * GB };
        // Here a weighs 3 GB: 5 - 3 = 2 GB, which is under 2.5, so b and c stay. The size
        // function, not a fixed count, drives the arithmetic.
        Check.Equal(new[] { "a.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 0, gb: 2.5, localBytes: 5 * GB,
                e => sizes.GetValueOrDefault(e.FileName, GB))),
            "a big oldest clip brings the folder under at once");
    }

    [UnitTest]
    public static void Due_by_age_takes_the_clips_older_than_the_cutoff_oldest_first()
    {
        var clips = new[]
        {
            Clip("young.mp4", 1), Clip("old.mp4", 5), Clip("older.mp4", 3),
            Clip("edge.mp4", 2), Clip("mid.mp4", 2.5),
        };

        // "Older than" is strict: a clip exactly 2 days old stays. The picks still come out oldest
        // first, not in their input order.
        Check.Equal(new[] { "old.mp4", "older.mp4", "mid.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 2, gb: 0, localBytes: 5 * GB)),
            "older than 2 days (exactly 2 days is not older)");
        Check.Equal(new[] { "old.mp4", "older.mp4", "mid.mp4", "edge.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 1, gb: 0, localBytes: 5 * GB)),
            "older than 1 day");
    }

    [UnitTest]
    public static void Due_takes_a_clip_for_its_age_or_for_the_folders_size()
    {
        // With 3 GB against 1.5 GB, old goes by its age and leaves 2 GB. That is still over the
        // limit, so day goes by size and leaves 1 GB. The new clip is never needed.
        var clips = new[] { Clip("old.mp4", 10), Clip("day.mp4", 1), Clip("new.mp4", 0.5) };

        // 3 GB over 1.5: the old clip by its age, the day-old one by the size.
        Check.Equal(new[] { "old.mp4", "day.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 3, gb: 1.5, localBytes: 3 * GB)));
        // Under 1.5 by the size: only the age picks the old clip.
        Check.Equal(new[] { "old.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 3, gb: 100, localBytes: 3 * GB)));
    }

    [UnitTest]
    public static void A_clip_whose_file_is_gone_is_skipped_and_does_not_shrink_the_folder()
    {
        // A size of -1 stands for a clip whose file is gone. It is skipped and is not subtracted
        // from the folder total.
        static long Size(ClipEntry e) => e.FileName == "gone.mp4" ? -1 : GB;
        var clips = new[] { Clip("gone.mp4", 9), Clip("a.mp4", 8), Clip("b.mp4", 7) };

        // gone.mp4 is skipped, and taking a.mp4 brings 2 GB down to 1 GB, which is under 1.5, so
        // b.mp4 stays.
        Check.Equal(new[] { "a.mp4" },
            Names(Pick(clips, ArchiveScope.Due, days: 0, gb: 1.5, localBytes: 2 * GB, Size)));
        // All also skips the vanished clip but still takes both remaining ones.
        Check.Equal(new[] { "a.mp4", "b.mp4" },
            Names(Pick(clips, ArchiveScope.All, days: 0, gb: 0, localBytes: 2 * GB, Size)));
    }

    [UnitTest]
    public static void Odd_rule_values_do_not_throw()
    {
        var clips = new[] { Clip("a.mp4", 5) };
        // A cutoff of int.MaxValue days would fall outside DateTime's range. The rule has to treat
        // it as "nothing is that old" rather than throw.
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: int.MaxValue, gb: 0, localBytes: GB).Count,
            "int.MaxValue days");
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: 0, gb: double.MaxValue, localBytes: GB).Count,
            "a huge GB limit");
        // Every comparison with NaN is false, so a NaN limit must act as "off" and not as "always
        // over".
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: 0, gb: double.NaN, localBytes: GB).Count,
            "NaN GB");
        // Negative values count as off, the same as zero.
        Check.Equal(0, Pick(clips, ArchiveScope.Due, days: -3, gb: -1, localBytes: GB).Count,
            "negative rules are off");
        Check.Equal(1, Pick(clips, ArchiveScope.All, days: int.MaxValue, gb: double.NaN, localBytes: GB).Count,
            "All ignores the rules");
    }

    // --- The manual run -------------------------------------------------

    /// <summary>
    /// Waits until no other handle holds the file open: a file just written may
    /// still be held for a moment after it was closed.
    /// </summary>
    private static void WaitUntilNobodyHasItOpen(string path)
    {
        // About 100 × 20 ms, roughly two seconds, of retries. If the file is still held after
        // that, the method returns anyway and the test carries on.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                // Opening with FileShare.None fails while any other handle is open, so success
                // proves that nobody else holds the file.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(20);
            }
        }
    }

    [UnitTest]
    public static void A_manual_run_moves_every_local_clip_whatever_the_rules_and_the_switch()
    {
        using var rig = new Rig();
        // Three clips well under the GB limit, so automatic archiving would do nothing.
        var contents = new Dictionary<string, byte[]>
        {
            ["newest.mp4"] = rig.Add("newest.mp4", 300, ageDays: 0.1),
            ["oldest.mp4"] = rig.Add("oldest.mp4", 700, ageDays: 0.9),
            ["middle.mp4"] = rig.Add("middle.mp4", 500, ageDays: 0.4),
        };
        rig.Load();
        var sink = new Sink();

        // The switch is off and the clips are far under the rules, yet a manual All run moves all
        // three.
        var result = rig.Run(ArchiveScope.All, progress: sink);

        Check.Equal(3, result.Eligible, "eligible");
        Check.Equal(3, result.Moved, "moved");
        Check.Equal(0, result.InUse, "in use");
        Check.Equal(0, result.TooNew, "too new");
        Check.Equal(0, result.Failed, "failed");
        // 300 + 700 + 500 KB = 1500 KB. BytesMoved counts the bytes of the clips, not of the files
        // the run wrote.
        Check.Equal(1500L * 1024, result.BytesMoved, "bytes moved");
        Check.Null(result.Problem, "problem");
        Check.False(result.Cancelled, "cancelled");
        foreach (var (name, content) in contents)
        {
            Check.True(File.Exists(rig.Archive.File(name)), name + " is in the archive");
            Check.True(File.ReadAllBytes(rig.Archive.File(name)).AsSpan().SequenceEqual(content),
                name + " arrived intact");
            Check.False(File.Exists(rig.Clips.File(name)), name + " is gone from the clips folder");
            var entry = rig.Entry(name);
            Check.True(entry.IsArchived, name + " is archived in the library");
            Check.Equal(rig.Archive.File(name), entry.Path, name + " points at the archive");
        }
        // A copy is written as a .clinkpart file first. After a successful run, none may be left.
        Check.Equal(0, Directory.GetFiles(rig.Archive.Path, "*.clinkpart").Length,
            "no partial copy left");
        // The clips go oldest first and each one's percentages count up to 100.
        var order = sink.Seen.Select(p => p.File).Distinct().ToArray();
        Check.Equal(new[] { "oldest.mp4", "middle.mp4", "newest.mp4" }, order, "order of the moves");
        Check.True(sink.Seen.All(p => p.Count == 3), "the count is the number of clips picked");
        Check.Equal(new[] { 1, 2, 3 }, sink.Seen.Select(p => p.Index).Distinct().ToArray(), "1 of 3, 2 of 3, 3 of 3");
        foreach (var name in order)
        {
            var percents = sink.Seen.Where(p => p.File == name).Select(p => p.Percent).ToList();
            Check.Equal(0, percents.First(), name + " starts at 0 %");
            Check.Equal(100, percents.Last(), name + " ends at 100 %");
            Check.True(percents.SequenceEqual(percents.OrderBy(p => p)), name + " only goes forward");
        }
        // After a manual run with the switch off, the idle wording comes back unchanged.
        Check.Equal("Automatic moves off · Archive now… moves clips by hand", rig.Service.Status);
    }

    [UnitTest]
    public static void A_manual_Due_run_moves_what_the_rules_pick_and_leaves_the_rest()
    {
        using var rig = new Rig();
        rig.Settings.ArchiveAfterDays = 2;
        rig.Add("old.mp4", 200, ageDays: 5);
        rig.Add("young.mp4", 200, ageDays: 0.5);
        rig.Load();

        var result = rig.Run(ArchiveScope.Due);
        Check.Equal(1, result.Eligible);
        Check.Equal(1, result.Moved);
        Check.True(File.Exists(rig.Archive.File("old.mp4")), "the old clip moved");
        Check.True(File.Exists(rig.Clips.File("young.mp4")), "the young clip stayed");
        Check.False(rig.Entry("young.mp4").IsArchived, "the young clip is still local in the library");

        // Nothing is left to move for the rules: a second run is a quiet no-op.
        var second = rig.Run(ArchiveScope.Due);
        Check.Equal(0, second.Eligible);
        Check.Equal(0, second.Moved);
        Check.Null(second.Problem);
    }

    [UnitTest]
    public static void A_manual_run_leaves_and_counts_clips_that_are_open_or_too_new()
    {
        using var rig = new Rig();
        rig.Add("fine.mp4", 100, ageDays: 3);
        rig.Add("open.mp4", 100, ageDays: 4);
        // A write five seconds ago falls inside the "less than 30 s ago" window, so this clip
        // counts as too new and is not read.
        rig.Add("fresh.mp4", 100, ageDays: 1, writtenMinutesAgo: 5.0 / 60);
        rig.Load();

        ArchiveRunResult result;
        // The handle without sharing stays open for the whole run, so open.mp4 must be counted as
        // in use, not failed.
        using (new FileStream(rig.Clips.File("open.mp4"), FileMode.Open, FileAccess.Read, FileShare.None))
            result = rig.Run(ArchiveScope.All);

        Check.Equal(3, result.Eligible, "eligible");
        Check.Equal(1, result.Moved, "moved");
        Check.Equal(1, result.InUse, "in use");
        Check.Equal(1, result.TooNew, "too new");
        Check.Equal(0, result.Failed, "failed");
        Check.True(File.Exists(rig.Archive.File("fine.mp4")), "the free clip moved");
        Check.True(File.Exists(rig.Clips.File("open.mp4")) && !rig.Entry("open.mp4").IsArchived,
            "the open clip stayed where it was");
        Check.True(File.Exists(rig.Clips.File("fresh.mp4")) && !rig.Entry("fresh.mp4").IsArchived,
            "the fresh clip stayed where it was");

        // Once the other things let go, a second run finishes the ones left behind.
        var retry = rig.Run(ArchiveScope.All);
        Check.Equal(1, retry.Moved, "the retry moved the clip that was open");
        Check.Equal(0, retry.InUse, "in use now");
        Check.Equal(1, retry.TooNew, "still too new");
        Check.True(rig.Entry("open.mp4").IsArchived, "open.mp4 is archived now");
    }

    [UnitTest]
    public static void Cancelling_mid_copy_deletes_the_partial_copy_and_keeps_the_local_clip()
    {
        using var rig = new Rig();
        // 8192 KB = 8 MB, large enough to give several progress reports before the end.
        var content = rig.Add("big.mp4", 8192, ageDays: 2);     // 8 MB: several copy chunks
        rig.Add("next.mp4", 100, ageDays: 1);
        rig.Load();
        using var cts = new CancellationTokenSource();
        var sink = new Sink
        {
            OnReport = p =>
            {
                // Cancelling from inside the progress callback stops the run in the middle of
                // big.mp4's copy.
                if (p.Percent >= 25) cts.Cancel();
            },
        };

        var result = rig.Run(ArchiveScope.All, progress: sink, ct: cts.Token);

        Check.True(result.Cancelled, "cancelled");
        Check.Equal(0, result.Moved, "nothing moved");
        // Cancelling has to remove the partial .clinkpart file as well. An empty archive folder
        // proves it.
        Check.Equal(0, Directory.GetFiles(rig.Archive.Path).Length,
            "nothing left in the archive, not even a .clinkpart");
        Check.True(File.ReadAllBytes(rig.Clips.File("big.mp4")).AsSpan().SequenceEqual(content),
            "the local clip is untouched");
        Check.True(File.Exists(rig.Clips.File("next.mp4")), "the next clip was never started");
        Check.False(rig.Entry("big.mp4").IsArchived, "the library still has it local");
        Check.True(sink.Seen.Max(p => p.Percent) < 100, "it stopped before the end");

        // Nothing of it survived, so the next run moves it for good.
        var again = rig.Run(ArchiveScope.All);
        // No partial file survived to get in the way, so both clips move on the retry.
        Check.Equal(2, again.Moved, "a fresh run moves both");
    }

    [UnitTest]
    public static void A_run_whose_token_is_already_cancelled_does_nothing()
    {
        using var rig = new Rig();
        rig.Add("a.mp4", 100, ageDays: 2);
        rig.Load();

        // The token is already cancelled, so the run has to stop before it writes anything.
        var result = rig.Run(ArchiveScope.All, ct: new CancellationToken(true));

        Check.True(result.Cancelled, "cancelled");
        Check.Equal(0, result.Moved, "moved");
        Check.True(File.Exists(rig.Clips.File("a.mp4")), "the clip is where it was");
        Check.Equal(0, Directory.GetFiles(rig.Archive.Path).Length, "the archive is empty");
    }

    [UnitTest]
    public static void A_manual_run_is_refused_without_a_usable_location_and_moves_nothing()
    {
        using var rig = new Rig();
        rig.Add("a.mp4", 100, ageDays: 2);
        rig.Load();

        // With no path at all, the problem is this exact wording.
        rig.Settings.ArchivePath = null;
        var none = rig.Run(ArchiveScope.All);
        Check.Equal("no archive location is set", none.Problem, "no location");
        Check.Equal(0, none.Moved);

        // A relative path is refused rather than resolved against the working directory.
        rig.Settings.ArchivePath = @"nas\clips";
        var relative = rig.Run(ArchiveScope.All);
        Check.Contains(relative.Problem, "not a full path", "relative location");
        Check.Equal(0, relative.Moved);

        // The clips folder with a trailing separator is still the clips folder and must be
        // refused.
        rig.Settings.ArchivePath = rig.Clips.Path + @"\";
        var same = rig.Run(ArchiveScope.All);
        Check.Contains(same.Problem, "clips folder", "the clips folder itself");
        Check.Equal(0, same.Moved);

        Check.True(File.Exists(rig.Clips.File("a.mp4")), "the clip is where it was");
        Check.Equal(0, Directory.GetFiles(rig.Archive.Path).Length, "nothing was written to the archive");
        // Eligible stays at 0, which shows the location is checked before any clip is selected.
        foreach (var result in new[] { none, relative, same })
            Check.Equal(0, result.Eligible, "a refusal looks at no clip");
    }

    [UnitTest]
    public static void Preview_counts_what_each_choice_would_move()
    {
        using var rig = new Rig();
        rig.Settings.ArchiveAfterDays = 2;
        rig.Add("old.mp4", 400, ageDays: 5);
        rig.Add("young.mp4", 100, ageDays: 0.5);
        rig.Load();

        var preview = rig.Service.Preview();
        Check.Equal(1, preview.DueCount, "due");
        // Only old.mp4 is due, and it is 400 KB. All adds young.mp4's 100 KB.
        Check.Equal(400L * 1024, preview.DueBytes, "due bytes");
        Check.Equal(2, preview.AllCount, "all");
        Check.Equal(500L * 1024, preview.AllBytes, "all bytes");

        // A rule set to zero leaves only the manual way, which moves all of them.
        rig.Settings.ArchiveAfterDays = 0;
        var manualOnly = rig.Service.Preview();
        Check.Equal(0, manualOnly.DueCount, "due without a rule");
        Check.Equal(2, manualOnly.AllCount, "all without a rule");
    }

    [UnitTest]
    public static void The_idle_status_says_what_the_automatic_switch_and_the_location_allow()
    {
        using var rig = new Rig();
        var settings = rig.Settings;
        var service = rig.Service;

        settings.ArchivePath = null;
        settings.ArchiveEnabled = false;
        service.Reevaluate();
        Check.Equal("Archive off", service.Status, "nothing set");

        // Any existing folder will do for this check, since the switch is off and nothing moves.
        settings.ArchivePath = Directory.GetCurrentDirectory();
        settings.ArchiveEnabled = false;
        service.Reevaluate();
        Check.Equal("Automatic moves off · Archive now… moves clips by hand", service.Status,
            "a location, switch off");

        settings.ArchivePath = null;
        settings.ArchiveEnabled = true;
        service.Reevaluate();
        // The switch is on but no location is set, so the wording has to say the location is
        // missing.
        Check.Contains(service.Status, "no archive location", "switch on, no location");

        settings.ArchivePath = rig.Archive.Path;
        settings.ArchiveEnabled = true;
        settings.ArchiveAfterDays = 0;
        settings.ArchiveWhenLocalExceedsGB = 0;
        service.Reevaluate();
        // The switch is on and a location is set, but both rules are zero, so the status has to
        // say that no rule is set.
        Check.Contains(service.Status, "no rule", "switch on, no rule");
    }

    // --- The dialog's words ---------------------------------------------

    [UnitTest]
    public static void The_dialog_words_counts_rules_progress_and_results()
    {
        // The decimals in these lines use the decimal separator of the culture they are
        // written in. The culture is set to the invariant one and put back.
        var previous = CultureInfo.CurrentCulture;
        // CountText and RuleText format decimals such as 3.4 and 0.5 with the current culture.
        // Under the invariant culture the separator is a point.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // The finally block puts the culture back even when a check throws, so later tests see
            // the culture they started with.
            DialogWords();
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    private static void DialogWords()
    {
        Check.Equal("0 clips", ArchiveWindow.CountText(0, 0));
        // 125829120 = 120 × 1024 × 1024, so the text shows whole megabytes in units of 1024.
        Check.Equal("1 clip · 120 MB", ArchiveWindow.CountText(1, 125829120));
        Check.Equal("12 clips · 3.4 GB", ArchiveWindow.CountText(12, 3650722201));

        // When both rules are set they are joined with " / ". A rule set to zero is left out of
        // the text.
        Check.Equal("older than 1 day / while the folder is over 100 GB", ArchiveWindow.RuleText(1, 100));
        Check.Equal("older than 30 days", ArchiveWindow.RuleText(30, 0));
        Check.Equal("while the folder is over 0.5 GB", ArchiveWindow.RuleText(0, 0.5));
        Check.Equal("no rule set", ArchiveWindow.RuleText(0, 0));

        // The progress line reads as index, count, file name and percent.
        Check.Equal("Moving 3 of 12 · Copying clip.mp4 (40 %)",
            ArchiveWindow.ProgressText(new ArchiveProgress(3, 12, "clip.mp4", 40)));

        const long gb34 = 3650722201;   // 3.4 GiB, the format's own way of counting

        // The wording shows the argument order: eligible, moved, in use, too new, failed, bytes,
        // problem, cancelled. The clips in use are added after the clips that were moved.
        Check.Equal("Moved 12 clips (3.4 GB) to T:\\clips · 1 in use, try again later",
            ArchiveWindow.ResultText(new ArchiveRunResult(13, 12, 1, 0, 0, gb34, null, false), @"T:\clips"));
        Check.Equal("Moved 1 clip (3.4 GB) to T:\\clips",
            ArchiveWindow.ResultText(new ArchiveRunResult(1, 1, 0, 0, 0, gb34, null, false), @"T:\clips"));
        Check.Equal("Nothing to move",
            ArchiveWindow.ResultText(new ArchiveRunResult(0, 0, 0, 0, 0, 0, null, false), @"T:\clips"));
        // With nothing moved, the problem text is shown alone, starting with a capital letter.
        Check.Equal("Archive unreachable",
            ArchiveWindow.ResultText(new ArchiveRunResult(0, 0, 0, 0, 0, 0, "archive unreachable", false), @"T:\clips"));
        // When nothing moved because every clip was too new, the text says why instead of "Nothing
        // to move".
        Check.Equal("Nothing was moved · 2 saved less than 30 s ago, try again later",
            ArchiveWindow.ResultText(new ArchiveRunResult(2, 0, 0, 2, 0, 0, null, false), @"T:\clips"));
        // Failures are appended together with the problem text that caused them.
        Check.Equal("Moved 2 clips (3.4 GB) to T:\\clips · 3 failed: archive is full (1 MB free)",
            ArchiveWindow.ResultText(new ArchiveRunResult(5, 2, 0, 0, 3, gb34, "archive is full (1 MB free)", false), @"T:\clips"));
        // A cancelled run with nothing moved says so instead of listing the eligible count.
        Check.Equal("Cancelled, nothing was moved",
            ArchiveWindow.ResultText(new ArchiveRunResult(4, 0, 0, 0, 0, 0, null, true), @"T:\clips"));
        Check.Equal("Cancelled after moving 3 clips (3.4 GB) to T:\\clips",
            ArchiveWindow.ResultText(new ArchiveRunResult(9, 3, 0, 0, 0, gb34, null, true), @"T:\clips"));
    }

    // --- The safety net: deleting a clip that was copied away -----------
    //
    // Every test here uses bytes nobody else has a handle on, so "in use" in
    // a test always means the one thing the test opened.

    private static byte[] RandomBytes(int length, int seed)
    {
        var bytes = new byte[length];
        // A fixed seed gives the same bytes every time, so a failing comparison can be repeated
        // exactly.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static void WaitFor(Func<bool> condition, string what, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        // The condition is checked every 5 ms. After the timeout the test fails with the name of
        // what it was waiting for.
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TestFailure("timed out waiting for " + what);
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Makes a folder junction. Junctions need no special rights, so this is the
    /// second name for a folder that the tests can always make.
    /// </summary>
    private static bool TryMakeJunction(string link, string target)
    {
        var made = TestJunction.TryMake(link, target, out var why);
        Check.True(made, "no junction could be made: " + why);
        return true;
    }

    private static string[] FileNames(string folder) =>
        Directory.GetFiles(folder).Select(Path.GetFileName).Select(n => n!)
            .OrderBy(n => n, StringComparer.Ordinal).ToArray();

    // --- One clips folder, whatever the settings say ----------------------

    [UnitTest]
    public static void A_destination_that_is_the_clips_folder_under_another_name_moves_nothing_and_loses_nothing()
    {
        using var rig = new Rig();
        var a = rig.Add("a.mp4", 200, ageDays: 3);
        var b = rig.Add("b.mp4", 300, ageDays: 2);
        rig.Load();
        using var dir = new TempDir();
        var link = dir.File("clips-link");
        // A junction gives the clips folder a second path that compares as a different string.
        Check.True(TryMakeJunction(link, rig.Clips.Path), "mklink /J made no junction");
        try
        {
            // Both spellings name the clips folder itself: nothing is moved, deleted or
            // written, and the run says why.
            foreach (var (what, archive) in new[]
            {
                (@"\\?\ spelling", @"\\?\" + rig.Clips.Path),
                ("junction", link),
            })
            {
                // Each spelling reaches the same folder by another path. Both must be refused by
                // the alias check, not by comparing strings.
                rig.Settings.ArchivePath = archive;
                var result = rig.Run(ArchiveScope.All);
                Check.Equal(0, result.Moved, what + ": moved");
                Check.NotNull(result.Problem, what + ": the run says why");
                Check.Contains(result.Problem, "clips folder", what);
                Check.True(File.ReadAllBytes(rig.Clips.File("a.mp4")).AsSpan().SequenceEqual(a), what + ": a.mp4 is intact");
                Check.True(File.ReadAllBytes(rig.Clips.File("b.mp4")).AsSpan().SequenceEqual(b), what + ": b.mp4 is intact");
                // The alias check may write a probe file to compare the two folders. This shows
                // that the probe is removed again.
                Check.Equal(new[] { "a.mp4", "b.mp4" }, FileNames(rig.Clips.Path),
                    what + ": nothing added to or removed from the clips folder (no probe left)");
                Check.False(rig.Entry("a.mp4").IsArchived, what + ": the library still has it local");
            }
        }
        finally
        {
            // Only the junction itself is removed. The clips folder it points at stays.
            Directory.Delete(link);
        }
    }

    [UnitTest]
    public static void The_alias_probe_sees_a_second_name_for_a_folder_and_leaves_nothing_behind()
    {
        using var clips = new TempDir();
        using var other = new TempDir();
        using var dir = new TempDir();
        var link = dir.File("one-link");
        Check.True(TryMakeJunction(link, clips.Path), "mklink /J made no junction");
        try
        {
            // Two different folders are never the same folder.
            Check.Null(ArchiveGuardText.AliasProblem(other.Path, clips.Path), "two different folders");
            // The folder itself under a second name is the very same folder.
            Check.NotNull(ArchiveGuardText.AliasProblem(link, clips.Path), "a junction to the clips folder");
            // The check has to work with the two arguments in either order.
            Check.NotNull(ArchiveGuardText.AliasProblem(clips.Path, link), "the other way round");
            // The \\?\ prefix names the same folder with string parsing turned off.
            Check.NotNull(ArchiveGuardText.AliasProblem(@"\\?\" + clips.Path, clips.Path), "the \\\\?\\ spelling");
            // A folder that is not there says nothing: nothing can be copied there either.
            Check.Null(ArchiveGuardText.AliasProblem(Path.Combine(other.Path, "does-not-exist"), clips.Path),
                "a folder that is not there says nothing (nothing can be copied there either)");
            // The probe left nothing behind, in the clips folder or the destination folder.
            Check.Equal(0, Directory.GetFiles(clips.Path).Length + Directory.GetFiles(other.Path).Length,
                "no probe file left behind");
        }
        finally
        {
            Directory.Delete(link);
        }
    }

    [UnitTest]
    public static void The_Test_button_refuses_another_name_for_the_clips_folder()
    {
        using var rig = new Rig();
        using var dir = new TempDir();
        var link = dir.File("clips-link");
        Check.True(TryMakeJunction(link, rig.Clips.Path), "mklink /J made no junction");
        try
        {
            // TestAsync is waited on synchronously here. Its report must name the reason for the
            // refusal.
            var (ok, report, _) = rig.Service.TestAsync(link).GetAwaiter().GetResult();
            Check.False(ok, "a junction to the clips folder");
            Check.Contains(report, "another name");

            // A folder that exists and is not the clips folder passes, on ordinary rights too.
            var (other, otherReport, _) = rig.Service.TestAsync(rig.Archive.Path).GetAwaiter().GetResult();
            Check.True(other, "a different folder passes: " + otherReport);
        }
        finally
        {
            Directory.Delete(link);
        }
    }

    /// <summary>
    /// A clip written ten minutes ago and a complete copy of it beside it, with the
    /// clip's bytes and its write time as they were when it was copied.
    /// </summary>
    private static (string clip, string copy, byte[] content, DateTime written)
        GuardFiles(TempDir dir)
    {
        var clip = dir.File("clip.mp4");
        var copy = dir.File("copy.mp4");
        var content = RandomBytes(100 * 1024, 5);
        File.WriteAllBytes(clip, content);
        // The write time is set ten minutes back, well past the 30 s window, so the guard never
        // sees the clip as too new.
        File.SetLastWriteTimeUtc(clip, DateTime.UtcNow.AddMinutes(-10));
        File.WriteAllBytes(copy, content);
        WaitUntilNobodyHasItOpen(clip);
        WaitUntilNobodyHasItOpen(copy);
        // The write time is read back rather than reusing the requested value, because the file
        // system stores times at its own precision.
        return (clip, copy, content, File.GetLastWriteTimeUtc(clip));
    }

    [UnitTest]
    public static void The_delete_guard_deletes_a_clip_only_while_a_distinct_complete_copy_is_open()
    {
        using var dir = new TempDir();
        var (clip, copy, content, written) = GuardFiles(dir);

        ArchiveService.DeleteGuard? guard;
        ArchiveService.GuardResult result;
        string report;
        // Open gives a guard only when every check passes. Otherwise it gives null, with the
        // reason in result and report.
        guard = ArchiveGuardText.Open(clip, copy, content.Length, written, out result, out report);
        try
        {
            Check.NotNull(guard, "a guard (" + result + ": " + report + ")");
            Check.Equal(ArchiveService.GuardResult.Ready, result);

            // The delete goes through the handle, so the copy beside it is never touched.
            Check.True(ArchiveGuardText.Delete(guard!, out _, out _), "the delete through the handle");
            // The copy sits in the same folder, and the delete must not reach it.
            Check.True(File.Exists(copy), "the copy is untouched by the delete");
        }
        finally
        {
            guard?.Dispose();
        }
        Check.False(File.Exists(clip), "the clip is gone");
        Check.True(File.ReadAllBytes(copy).AsSpan().SequenceEqual(content), "the copy is intact");
    }

    [UnitTest]
    public static void The_delete_guard_cannot_delete_a_clip_that_is_its_own_archive_copy()
    {
        using var dir = new TempDir();
        using var junctions = new TempDir();
        var (clip, _, content, written) = GuardFiles(dir);
        var link = junctions.File("dir-link");
        Check.True(TryMakeJunction(link, dir.Path), "mklink /J made no junction");
        try
        {
            // Both give the clip itself as its "copy": once by its own path, and once through a
            // junction to its folder.
            foreach (var (what, copyPath) in new[]
            {
                ("same path", clip),
                ("junction", Path.Combine(link, "clip.mp4")),
            })
            {
                ArchiveService.DeleteGuard? guard;
                ArchiveService.GuardResult result;
                string report;
                guard = ArchiveGuardText.Open(clip, copyPath, content.Length, written,
                    out result, out report);
                try
                {
                    Check.Null(guard, what + ": no guard for a clip that is its own copy");
                    // Opening the same file twice can fail as InUse before the same-file check is
                    // reached. Either refusal is correct.
                    Check.True(result == ArchiveService.GuardResult.InUse || result == ArchiveService.GuardResult.SameFile,
                        what + ": refused (" + result + ")");
                    Check.True(File.ReadAllBytes(clip).AsSpan().SequenceEqual(content), what + ": the clip is intact");
                }
                finally
                {
                    guard?.Dispose();
                }
            }
        }
        finally
        {
            Directory.Delete(link);
        }
    }

    [UnitTest]
    public static void The_delete_guard_refuses_when_the_copy_is_missing_or_short_or_the_clip_is_not_what_was_copied()
    {
        using var dir = new TempDir();
        var (clip, copy, content, written) = GuardFiles(dir);
        var length = content.Length;

        // Nothing to match the file against: nothing is deleted.
        File.Move(copy, copy + ".away");
        {
        ArchiveService.DeleteGuard? guard = ArchiveGuardText.Open(clip, copy, length, written,
            out var result, out _);
        try
        {
            Check.Null(guard);
            Check.Equal(ArchiveService.GuardResult.CopyMissing, result, "no copy");
        }
        finally
        {
            guard?.Dispose();
        }
        }
        File.Move(copy + ".away", copy);

        // A copy that is one byte short of what was copied.
        using (var cut = new FileStream(copy, FileMode.Open, FileAccess.Write, FileShare.None))
            cut.SetLength(length - 1);
        {
        ArchiveService.DeleteGuard? guard = ArchiveGuardText.Open(clip, copy, length, written,
            out var result, out var report);
        try
        {
            Check.Null(guard);
            Check.Equal(ArchiveService.GuardResult.CopyDiffers, result, "a copy one byte short");
            // The report has to state the difference in bytes.
            Check.Contains(report, "bytes");
        }
        finally
        {
            guard?.Dispose();
        }
        }
        File.WriteAllBytes(copy, content);

        // The clip was written after it was copied: the copy is stale, nothing is deleted.
        {
        // The recorded write time is one second off the real one, so the clip counts as written
        // after it was copied.
        ArchiveService.DeleteGuard? guard = ArchiveGuardText.Open(clip, copy, length,
            written.AddSeconds(1), out var result, out _);
        try
        {
            Check.Null(guard);
            Check.Equal(ArchiveService.GuardResult.Changed, result, "the clip was written at another time than the one copied");
        }
        finally
        {
            guard?.Dispose();
        }
        }

        // Same write time but different bytes: still changed.
        using (var grown = new FileStream(clip, FileMode.Append, FileAccess.Write, FileShare.None))
            grown.WriteByte(1);
        File.SetLastWriteTimeUtc(clip, written);
        {
        ArchiveService.DeleteGuard? guard = ArchiveGuardText.Open(clip, copy, length, written,
            out var result, out _);
        try
        {
            Check.Null(guard);
            Check.Equal(ArchiveService.GuardResult.Changed, result, "the clip grew");
        }
        finally
        {
            guard?.Dispose();
        }
        // None of the four refusals deleted anything.
        Check.True(File.Exists(clip) && File.Exists(copy), "nothing was deleted");
        }
    }

    [UnitTest]
    public static void The_delete_guard_leaves_a_clip_that_something_has_open_or_that_may_not_be_deleted()
    {
        using var dir = new TempDir();
        var (clip, copy, content, written) = GuardFiles(dir);

        ArchiveService.DeleteGuard? guard;

        // Someone has the clip open for writing: left alone.
        using (new FileStream(clip, FileMode.Open, FileAccess.Write, FileShare.Read))
        {
            guard = ArchiveGuardText.Open(clip, copy, content.Length, written, out var result, out _);
            try
            {
                Check.Null(guard);
                Check.Equal(ArchiveService.GuardResult.InUse, result, "open for writing");
            }
            finally
            {
                guard?.Dispose();
            }
        }

        // Open only for reading, by a player that does not let it be deleted.
        using (new FileStream(clip, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            guard = ArchiveGuardText.Open(clip, copy, content.Length, written, out var result, out _);
            try
            {
                Check.Null(guard);
                Check.Equal(ArchiveService.GuardResult.InUse, result, "open by a player that does not let it be deleted");
            }
            finally
            {
                guard?.Dispose();
            }
        }

        // A read-only clip cannot be deleted: the coded refusal leaves it alone.
        File.SetAttributes(clip, FileAttributes.ReadOnly);
        try
        {
            guard = ArchiveGuardText.Open(clip, copy, content.Length, written, out var result, out var report);
            try
            {
                if (guard != null)
                    Check.False(ArchiveGuardText.Delete(guard, out result, out report),
                        "a read-only clip cannot be deleted");
                Check.Equal(ArchiveService.GuardResult.Denied, result, "read-only");
                Check.Contains(report, "access denied");
            }
            finally
            {
                guard?.Dispose();
            }
        }
        finally
        {
            // The flag is cleared so that the temporary folder can be removed.
            File.SetAttributes(clip, FileAttributes.Normal);
        }

        Check.True(File.Exists(clip), "the clip is still there");
    }

    [UnitTest]
    public static void A_clip_that_a_trim_replaced_in_the_meantime_is_never_deleted_by_its_name()
    {
        using var dir = new TempDir();
        var (clip, copy, content, written) = GuardFiles(dir);
        var cutContent = RandomBytes(40 * 1024, 77);
        var cut = dir.File("cut.mp4");
        File.WriteAllBytes(cut, cutContent);
        WaitUntilNobodyHasItOpen(cut);

        // The guard is made on the original file. Then the trim's save move takes the
        // clip's name before the delete runs.
        ArchiveService.DeleteGuard? guard;
        // The guard is taken first, so the rename below happens while the guard holds the original
        // file.
        guard = ArchiveGuardText.Open(clip, copy, content.Length, written, out var result, out _);
        try
        {
            Check.NotNull(guard, "a guard");
            bool renamed;
            try
            {
                // Moving over an open file can be refused. Either path leaves the cut under the
                // clip's name.
                File.Move(cut, clip, overwrite: true);
                renamed = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                renamed = false;
            }
            if (!renamed)
            {
                // Declined: the original is moved aside first, and the cut takes the
                // clip's name after it. The guard then deletes the file it checked.
                File.Move(clip, clip + ".old");
                File.Move(cut, clip);
            }
            // The delete removes the file the guard checked, now named .old, not whatever holds
            // the clip's name.
            ArchiveGuardText.Delete(guard!, out _, out _);
            // The guard is disposed here and again in the finally block. Both are calls on the
            // same object.
            guard!.Dispose();
        }
        finally
        {
            guard?.Dispose();
        }

        Check.True(File.Exists(clip) && File.ReadAllBytes(clip).AsSpan().SequenceEqual(cutContent),
            "the cut that took the clip's name survived the delete");
        Check.False(File.Exists(clip + ".old"), "the file the guard had checked is the one that went");
        Check.True(File.ReadAllBytes(copy).AsSpan().SequenceEqual(content), "the archive copy is intact");
    }

    [UnitTest]
    public static void The_automatic_size_rule_takes_the_next_clip_when_the_oldest_is_open()
    {
        using var rig = new Rig();
        rig.Settings.ArchiveEnabled = true;
        rig.Settings.ArchiveAfterDays = 0;
        // 0.0004 × 1073741824 bytes ≈ 429 KB. The clips total 500 KB. a-oldest is in use, and
        // taking b (100 KB) leaves 400 KB, which is under the limit, so c and d stay.
        rig.Settings.ArchiveWhenLocalExceedsGB = 0.0004;    // about 420 KB against 500 KB of clips
        rig.Add("a-oldest.mp4", 200, ageDays: 5);
        rig.Add("b.mp4", 100, ageDays: 4);
        rig.Add("c.mp4", 100, ageDays: 3);
        rig.Add("d.mp4", 100, ageDays: 2);
        rig.Load();

        // The oldest clip is kept open: a player ticking along, a sync. The guard leaves it
        // alone, but the folder is still over the limit, so the pass gets to the next clip.
        using (new FileStream(rig.Clips.File("a-oldest.mp4"), FileMode.Open, FileAccess.Read, FileShare.None))
            rig.Service.RunAutomaticOnce();

        Check.True(File.Exists(rig.Clips.File("a-oldest.mp4")), "the open clip stayed");
        Check.True(File.Exists(rig.Archive.File("b.mp4")) && !File.Exists(rig.Clips.File("b.mp4")),
            "the next clip took its place");
        Check.True(rig.Entry("b.mp4").IsArchived, "and the library knows");
        Check.True(File.Exists(rig.Clips.File("c.mp4")) && File.Exists(rig.Clips.File("d.mp4")),
            "the folder is under the limit after that: no more");

        // Under the limit again: the next pass finds nothing to do.
        rig.Service.RunAutomaticOnce();
        // The open clip still counts toward the folder size, but 400 KB is under the limit, so
        // nothing is due.
        Check.True(File.Exists(rig.Clips.File("a-oldest.mp4")), "under the limit nothing is due");
    }

    [UnitTest]
    public static void The_automatic_pass_moves_what_is_due_and_nothing_while_the_switch_is_off()
    {
        using var rig = new Rig();
        rig.Settings.ArchiveAfterDays = 2;
        rig.Add("old.mp4", 100, ageDays: 5);
        rig.Add("young.mp4", 100, ageDays: 0.5);
        rig.Load();

        // The switch is off: the pass does nothing at all.
        rig.Service.RunAutomaticOnce();
        // With the switch off, the pass does nothing, even though old.mp4 is past the rule.
        Check.True(File.Exists(rig.Clips.File("old.mp4")), "switch off: nothing moves");

        rig.Settings.ArchiveEnabled = true;
        rig.Service.RunAutomaticOnce();
        Check.True(File.Exists(rig.Archive.File("old.mp4")) && !File.Exists(rig.Clips.File("old.mp4")),
            "the old clip moved");
        Check.True(File.Exists(rig.Clips.File("young.mp4")), "the young clip stayed");
        Check.Contains(rig.Service.Status, "1 clip archived");
    }

    [UnitTest]
    public static void The_automatic_pass_gives_way_to_a_manual_run_and_runs_again_soon_after()
    {
        using var rig = new Rig();
        rig.Settings.ArchiveEnabled = true;
        rig.Settings.ArchiveAfterDays = 1;
        // The automatic pass copies at the gentle pace, so a 32 MB clip keeps it busy
        // while the manual run starts.
        rig.AddBig("big.mp4", 32, ageDays: 5);
        rig.Add("small.mp4", 100, ageDays: 0.2);
        rig.Load();

        // The automatic pass starts at once instead of waiting for its period.
        rig.Service.ScheduleAutomaticNow();
        // A .clinkpart file in the archive shows that the automatic copy is under way before the
        // manual run starts.
        WaitFor(() => Directory.GetFiles(rig.Archive.Path, "*.clinkpart").Length > 0,
            "the automatic pass to start copying big.mp4");

        // The manual run does all the work itself: it moves big.mp4 and small.mp4 while
        // the automatic pass is moving big.mp4 too. The two never touch each other's files.
        var result = rig.Run(ArchiveScope.All);
        Check.Equal(2, result.Moved, "the manual run moved both itself: the automatic pass gave way " +
                                     "in the middle of big.mp4");
        Check.Equal(0, Directory.GetFiles(rig.Archive.Path, "*.clinkpart").Length, "no partial copy left");

        // The automatic pass leaves without writing a result, and runs again about a
        // minute later instead of after another five-minute period.
        Check.True(File.Exists(rig.Archive.File("big.mp4")) && File.Exists(rig.Archive.File("small.mp4")),
            "both are in the archive");
        // The next automatic pass is due within 90 s, not after the full 5-minute period.
        var until = rig.Service.NextAutomaticPassUtc - DateTime.UtcNow;
        Check.True(until > TimeSpan.Zero && until < TimeSpan.FromSeconds(90),
            $"the automatic pass was put back to within about a minute (it is due in {until.TotalSeconds:0} s, " +
            $"not the 5 min of a normal period)");
    }

    [UnitTest]
    public static void The_pace_is_asked_for_every_chunk_and_a_throwing_answer_does_not_stop_the_run()
    {
        using var rig = new Rig();
        // 4 MB in 8 chunks means 512 KB per chunk.
        rig.AddBig("big.mp4", 4, 2);                 // 4 MB: 8 chunks
        rig.Add("small.mp4", 100, 1);
        rig.Load();

        // A pace that never says gentle must not be asked once per clip and then go silent:
        // the run re-reads it after every chunk, or a switch turned off in the middle of a
        // clip would have to wait out the clip.
        var asked = 0;
        var plain = rig.RunPaced(ArchiveScope.All, () => { Interlocked.Increment(ref asked); return false; });
        Check.Equal(2, plain.Moved, "moved");
        // One question for the log plus eight for big.mp4's chunks gives at least nine.
        Check.True(asked >= 9, $"the pace was asked for {asked} times: once for the log and once per chunk (8 for big.mp4), not decided once");

        // An answer that throws counts as gentle, and the run goes on.
        rig.Settings.ArchivePath = rig.Archive.Path;
        rig.AddBig("big2.mp4", 4, 2);
        rig.Load();
        // A pace function that throws is treated as gentle, and the copy carries on.
        var refused = rig.RunPaced(ArchiveScope.All, () => throw new InvalidOperationException("no answer"));
        Check.Equal(1, refused.Moved, "an answer that throws counts as 'gentle' and the run goes on");
    }

    [UnitTest]
    public static void A_clip_that_changes_while_it_is_copied_is_left_to_try_again_later()
    {
        using var rig = new Rig();
        var content = rig.Add("a.mp4", 4 * 1024, ageDays: 2);       // 4 MB: several copy chunks
        rig.Load();
        var local = rig.Clips.File("a.mp4");

        // The player wrote to the clip while it was being copied: its write time changed.
        // The copy is not the file any more; it is removed and the clip waits for the
        // next run, with nothing counted as a failure.
        var touched = false;
        var sink = new Sink
        {
            OnReport = p =>
            {
                // The clip's write time is changed once, at the first report of 25 % or more.
                if (p.Percent < 25 || touched) return;
                touched = true;
                // Five minutes back is still past the too-new window, so the clip counts only as
                // changed, not as too new.
                File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddMinutes(-5));
            },
        };

        var result = rig.Run(ArchiveScope.All, progress: sink);

        Check.True(touched, "the clip was touched during the copy");
        Check.Equal(1, result.InUse, "in use");
        Check.Equal(0, result.Failed, "failed");
        Check.Equal(0, result.Moved, "moved");
        Check.Null(result.Problem, "problem");
        Check.True(File.ReadAllBytes(local).AsSpan().SequenceEqual(content), "the clip is intact");
        // The stale copy is removed, whether it was still a .clinkpart file or already complete.
        Check.Equal(0, Directory.GetFiles(rig.Archive.Path).Length, "the stale copy is gone, partial or not");

        // Nothing was recorded, so the next run moves it for good.
        var again = rig.Run(ArchiveScope.All);
        Check.Equal(1, again.Moved, "a later run moves it");
    }

    [UnitTest]
    public static void A_short_copy_is_a_failure_and_a_clip_that_changed_is_a_retry()
    {
        var when = new DateTime(2026, 10, 21, 12, 0, 0, DateTimeKind.Utc);

        // A copy with exactly the clip's size and write time is good.
        Check.Equal(ArchiveService.CopyCheck.Good,
            ArchiveService.CheckCopy(100, 100, 100, when, when));

        // A copy that is short while the clip is as it was is a failure.
        Check.Equal(ArchiveService.CopyCheck.Short,
            ArchiveService.CheckCopy(99, 100, 100, when, when), "the copy is short, the clip is as it was");

        // A clip that grew or was written to is a changed clip: retry, nothing counted as a failure.
        Check.Equal(ArchiveService.CopyCheck.SourceChanged,
            ArchiveService.CheckCopy(100, 100, 101, when, when), "the clip grew");
        Check.Equal(ArchiveService.CopyCheck.SourceChanged,
            ArchiveService.CheckCopy(100, 100, 100, when.AddSeconds(2), when), "the clip was written to");

        // A short copy of a clip that changed as well was a stale copy, not a failure.
        Check.Equal(ArchiveService.CopyCheck.SourceChanged,
            ArchiveService.CheckCopy(99, 100, 101, when, when), "a clip that changed explains a short copy: retry");
    }

    [UnitTest]
    public static void A_clip_that_cannot_be_deleted_is_a_failure_with_its_reason_and_the_next_run_finishes_it()
    {
        using var rig = new Rig();
        var content = rig.Add("a.mp4", 300, ageDays: 2);
        var local = rig.Clips.File("a.mp4");
        // The flag is set before Load, so the library sees the clip as it will stand during the
        // run.
        File.SetAttributes(local, FileAttributes.ReadOnly);
        rig.Load();

        // The copy and the check succeeded, but the local clip cannot be deleted. That is
        // a failure with the coded message, not "in use", and the clip stays recorded.
        ArchiveRunResult result;
        try
        {
            result = rig.Run(ArchiveScope.All);
            Check.Equal(0, result.Moved, "moved");
            Check.Equal(0, result.InUse, "not 'in use'");
            Check.Equal(1, result.Failed, "failed");
            Check.Contains(result.Problem, "cannot delete the local clip");
            Check.True(File.Exists(local), "the clip stayed");
            // The verified copy stays in the archive, so the next run finds it and does not copy
            // again.
            Check.True(File.ReadAllBytes(rig.Archive.File("a.mp4")).AsSpan().SequenceEqual(content),
                "the verified copy is kept for the next run");
            Check.False(rig.Library.Entries.Single().IsArchived, "the library still has it local");
        }
        finally
        {
            File.SetAttributes(local, FileAttributes.Normal);
        }

        // Once the cause is gone, the next run finishes the move with the copy already there.
        var retry = rig.Run(ArchiveScope.All);
        // The copy already in the archive matches the clip, so the retry only deletes and records.
        Check.Equal(1, retry.Moved, "with the permission fixed the next run adopts the copy and finishes the move");
        Check.False(File.Exists(local), "the local clip is gone now");
        Check.True(rig.Library.Entries.Single().IsArchived, "archived");
    }

    [UnitTest]
    public static void A_clip_that_may_not_be_read_is_a_failure_not_in_use()
    {
        using var rig = new Rig();
        rig.Add("a.mp4", 100, ageDays: 2);
        var local = rig.Clips.File("a.mp4");
        rig.Load();

        // Reading the file's data is denied: the clip cannot be copied, which is a
        // failure with its reason, not "in use".
        var fi = new FileInfo(local);
        // The file's existing access rules are saved so that the finally block can restore them
        // exactly.
        var before = fi.GetAccessControl();
        var deny = new FileSecurity();
        // For a file, ListDirectory has the same value as ReadData, so this denies reading the
        // file's contents.
        deny.AddAccessRule(new FileSystemAccessRule(
            WindowsIdentity.GetCurrent().User!, FileSystemRights.ListDirectory, AccessControlType.Deny));
        fi.SetAccessControl(deny);
        try
        {
            var result = rig.Run(ArchiveScope.All);
            Check.Equal(0, result.Moved, "moved");
            Check.Equal(0, result.InUse, "not 'in use'");
            Check.Equal(1, result.Failed, "failed");
            Check.Contains(result.Problem, "access denied");
            Check.Equal(0, Directory.GetFiles(rig.Archive.Path).Length, "nothing was copied");
        }
        finally
        {
            fi.SetAccessControl(before);
        }
        Check.True(File.Exists(local), "the clip is still there");
    }

    [UnitTest]
    public static void A_clip_that_is_a_symbolic_link_is_left_alone_not_deleted_through()
    {
        // A junction counts as a link, a plain file does not.
        using (var probe = new TempDir())
        using (var links = new TempDir())
        {
            var dirLink = links.File("dir-link");
            Check.True(TryMakeJunction(dirLink, probe.Path), "mklink /J made no junction");
            try
            {
                // A junction carries a reparse point, and IsLink has to report it as a link.
                Check.True(ArchiveService.IsLink(new FileInfo(dirLink)), "a junction is a link");
            }
            finally
            {
                Directory.Delete(dirLink);
            }
            var plain = probe.File("plain.mp4");
            File.WriteAllBytes(plain, new byte[10]);
            Check.False(ArchiveService.IsLink(new FileInfo(plain)), "a plain file is not");
        }

        using var rig = new Rig();
        using var dir = new TempDir();
        var realFile = dir.File("real.mp4");
        var realBytes = RandomBytes(100 * 1024, 11);
        File.WriteAllBytes(realFile, realBytes);
        File.SetLastWriteTimeUtc(realFile, DateTime.UtcNow.AddMinutes(-60));

        // In the clips folder and older than the rule, but a link to a file elsewhere.
        var link = rig.Clips.File("linked.mp4");
        // Without the right to make a symbolic link, this test returns early after writing a note
        // to the console.
        if (!TryMakeSymbolicLink(link, realFile)) return;
        // The creation time is set two days back so that the age rules would pick the link. It has
        // to be refused as a link instead.
        File.SetCreationTime(link, DateTime.Now.AddDays(-2));
        rig.Load();

        var result = rig.Run(ArchiveScope.All);

        Check.Equal(0, result.Moved, "moved");
        Check.Equal(1, result.Failed, "failed: a link is not archived");
        // The link was made a moment ago, but it must be reported as a link, not hidden among the
        // too-new clips.
        Check.Equal(0, result.TooNew, "and not counted as too new either, though the link itself is new");
        Check.Contains(result.Problem, "link");
        Check.True(File.ReadAllBytes(realFile).AsSpan().SequenceEqual(realBytes),
            "the file behind the link is intact");
        Check.True(File.Exists(link), "and so is the link");
    }

    /// <summary>
    /// Makes a symbolic link, or says that this machine may not: creating one needs
    /// Developer Mode or an elevated process, and the tests that need one are skipped
    /// rather than failing on a machine that cannot.
    /// </summary>
    private static bool TryMakeSymbolicLink(string link, string target)
    {
        try
        {
            File.CreateSymbolicLink(link, target);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            var why = e.Message;
            // The system message ends with " : '" followed by the path, so only the part before it
            // is printed.
            var quote = why.IndexOf(" : '", StringComparison.Ordinal);
            if (quote > 0) why = why[..quote];
            Console.WriteLine("  (no symbolic link could be made here: " + why.TrimEnd('.', ' ') +
                              ". Making one takes Developer Mode or an elevated process, so the run over a " +
                              "symbolic link is not checked on this machine; the junction test beside it is, " +
                              "and so is any machine that can make links, as the CI runner can)");
            return false;
        }
    }

    [UnitTest]
    public static void A_back_dated_link_is_refused_too()
    {
        using var rig = new Rig();
        using var dir = new TempDir();
        var realFile = dir.File("real.mp4");
        var realBytes = RandomBytes(100 * 1024, 12);
        File.WriteAllBytes(realFile, realBytes);

        // A link whose write time is set back an hour: refused all the same, and the
        // file behind it is still there afterwards.
        var link = rig.Clips.File("linked.mp4");
        if (!TryMakeSymbolicLink(link, realFile)) return;
        // The link's own write time is set an hour back, so its age cannot be the reason it is
        // refused.
        File.SetLastWriteTimeUtc(link, DateTime.UtcNow.AddMinutes(-60));
        rig.Load();

        var result = rig.Run(ArchiveScope.All);

        Check.Equal(0, result.Moved, "moved");
        Check.Equal(1, result.Failed, "failed: a link is not archived, however old");
        Check.Equal(0, result.TooNew, "too new");
        Check.Contains(result.Problem, "link");
        Check.True(File.ReadAllBytes(realFile).AsSpan().SequenceEqual(realBytes),
            "the file behind the link is intact");
        Check.True(File.Exists(link), "and so is the link");
    }

    [UnitTest]
    public static void A_link_is_refused_before_its_age_is_looked_at_a_junction_shows_it_on_every_machine()
    {
        // Directory junctions need no special rights, so this is checked everywhere:
        // a link is refused as a link however old it is, and a link that is too new
        // must not hide as "too new" either.
        using var movable = new TempDir();
        using var links = new TempDir();
        var link = links.File("clip-link");
        Check.True(TryMakeJunction(link, movable.Path), "mklink /J made no junction");
        try
        {
            var now = DateTime.UtcNow;
            var fresh = new FileInfo(link);
            // A freshly made junction falls inside the too-new window, so the link check has to
            // come before the age check.
            Check.True(now - fresh.LastWriteTimeUtc < TimeSpan.FromSeconds(30),
                "a link made a moment ago looks new: the age rule alone would call it too new");
            Check.Equal(ArchiveService.FileVerdict.Link, ArchiveService.Judge(fresh, now),
                "but a link is refused as a link first");

            // An hour on (write time set back), the guard holds too.
            Directory.SetLastWriteTimeUtc(link, now.AddMinutes(-60));
            Check.Equal(ArchiveService.FileVerdict.Link, ArchiveService.Judge(new FileInfo(link), now),
                "and whatever its age");

            // A plain file beside it is judged by its age.
            var plain = movable.File("plain.mp4");
            File.WriteAllBytes(plain, new byte[10]);
            // A plain file written a moment ago is TooNew, and one written an hour ago is Movable.
            Check.Equal(ArchiveService.FileVerdict.TooNew, ArchiveService.Judge(new FileInfo(plain), DateTime.UtcNow),
                "a file written a moment ago");
            File.SetLastWriteTimeUtc(plain, now.AddMinutes(-60));
            Check.Equal(ArchiveService.FileVerdict.Movable, ArchiveService.Judge(new FileInfo(plain), now),
                "a file written an hour ago");
        }
        finally
        {
            Directory.Delete(link);
        }
    }

    [UnitTest]
    public static void A_copy_left_by_an_earlier_run_is_adopted_and_only_the_delete_is_left_to_do()
    {
        using var rig = new Rig();
        var content = rig.Add("a.mp4", 300, ageDays: 2);
        // An earlier run copied it, but the delete did not get through: the archive
        // already holds the very same file, so there is nothing to copy.
        File.WriteAllBytes(rig.Archive.File("a.mp4"), content);
        WaitUntilNobodyHasItOpen(rig.Archive.File("a.mp4"));
        rig.Load();

        var result = rig.Run(ArchiveScope.All);

        Check.Equal(1, result.Moved, "moved");
        Check.Equal(0, result.Failed, "failed");
        Check.False(File.Exists(rig.Clips.File("a.mp4")), "the local clip is gone");
        Check.True(File.ReadAllBytes(rig.Archive.File("a.mp4")).AsSpan().SequenceEqual(content),
            "the copy is as it was");
        // Only one file in the archive means the run adopted the existing copy rather than writing
        // another.
        Check.Equal(1, Directory.GetFiles(rig.Archive.Path).Length, "no second copy was made");
        var entry = rig.Library.Entries.Single();
        Check.True(entry.IsArchived, "archived");
        Check.Equal(rig.Archive.File("a.mp4"), entry.Path);
    }

    [UnitTest]
    public static void A_different_file_with_the_same_name_in_the_archive_is_never_overwritten()
    {
        using var rig = new Rig();
        var content = rig.Add("a.mp4", 300, ageDays: 2);
        // What is in the archive under the name is not what is being moved: another clip
        // of the same name, or a file added there. It is never overwritten.
        var other = RandomBytes(content.Length, seed: 99);
        // Same name and same length but different bytes, so only a comparison of the contents can
        // tell the two files apart.
        File.WriteAllBytes(rig.Archive.File("a.mp4"), other);
        WaitUntilNobodyHasItOpen(rig.Archive.File("a.mp4"));
        rig.Load();

        var result = rig.Run(ArchiveScope.All);

        Check.Equal(1, result.Moved, "moved");
        Check.True(File.ReadAllBytes(rig.Archive.File("a.mp4")).AsSpan().SequenceEqual(other),
            "the file that was there is untouched");
        // The clip takes the first free name with " (2)" before the extension. The library entry
        // points there.
        Check.True(File.ReadAllBytes(rig.Archive.File("a (2).mp4")).AsSpan().SequenceEqual(content),
            "the clip arrived under a new name");
        Check.Equal(rig.Archive.File("a (2).mp4"), rig.Library.Entries.Single().Path);
    }

    // --- The library and the deferred delete ------------------------------

    [UnitTest]
    public static void The_library_follows_the_entry_it_holds_now_and_deletes_nothing_for_a_clip_that_left()
    {
        using var meta = new TempDir();
        using var clips = new TempDir();
        using var archive = new TempDir();
        // The index path is a static setting. It points at a temporary file so the test's index is
        // kept apart from any other.
        ClipLibrary.IndexPathOverride = meta.File("clips.json");
        var src = clips.File("a.mp4");
        var derived = clips.File("a-trim.mp4");
        var copy = archive.File("a.mp4");
        File.WriteAllBytes(src, new byte[100]);
        File.WriteAllBytes(derived, new byte[50]);
        File.WriteAllBytes(copy, new byte[100]);

        var library = new ClipLibrary();
        library.Add(src, 1, 100, null, Array.Empty<string>(), false, null, false);
        library.Add(derived, 1, 50, null, Array.Empty<string>(), true, src, false);

        // The entry chosen for the move is not the one the library holds after a reload.
        var probed = library.Find(src)!;
        // The reload replaces the entry objects, so probed is now a stale reference.
        library.Load(clips.Path);                       // a reload between the choice and the move
        Check.False(ReferenceEquals(probed, library.Find(src)), "the reload made new entries");

        var deletes = 0;
        // The move has to find the current entry by its path, run the delete once, and then update
        // that current entry.
        var move = library.MoveToArchive(probed, src, copy, () => { deletes++; File.Delete(src); return true; });
        Check.Equal(ArchiveMove.Moved, move);
        Check.Equal(1, deletes, "the delete ran once");
        var after = library.Find(copy);
        Check.NotNull(after, "the entry the library holds now points at the archive");
        Check.True(after!.IsArchived, "and is stamped archived");
        // The trim's SourcePath follows its source to the archive.
        Check.Equal(copy, library.Find(derived)!.SourcePath, "the trim cut from it follows");
        // The index on disk has it too.
        var reloaded = new ClipLibrary();
        // A fresh library reading the index from disk shows the move was saved, not only held in
        // memory.
        reloaded.Load(clips.Path);
        Check.True(reloaded.Find(copy)?.IsArchived ?? false, "the index on disk has it archived (a reload does not drop it)");

        // A clip that left the library meanwhile gets nothing deleted at all.
        var gone = library.Find(derived)!;
        library.Remove(gone);
        // The clip has been removed from the library, so the delete callback must never run.
        var none = library.MoveToArchive(gone, derived, archive.File("a-trim.mp4"), () => { deletes++; return true; });
        Check.Equal(ArchiveMove.NotInLibrary, none);
        Check.Equal(1, deletes, "the delete did not run");
        Check.True(File.Exists(derived), "the file is still there");

        // A delete that did not go through leaves the clip where it was.
        var left = library.Add(derived, 1, 50, null, Array.Empty<string>(), false, null, false)!;
        // A delete that returns false leaves the entry local and unarchived.
        var declined = library.MoveToArchive(left, derived, archive.File("a-trim.mp4"), () => false);
        Check.Equal(ArchiveMove.NotDeleted, declined);
        Check.Equal(derived, library.Find(derived)!.Path, "still local");
        Check.False(library.Find(derived)!.IsArchived, "not archived");
    }

    [UnitTest]
    public static void A_reload_cannot_run_between_the_delete_and_the_save()
    {
        // Load after the delete but before any save ran: the library must still have
        // indexed the archived entry by then, and exactly once.
        using var meta = new TempDir();
        using var clips = new TempDir();
        using var archive = new TempDir();
        ClipLibrary.IndexPathOverride = meta.File("clips.json");
        var library = new ClipLibrary();
        var src = clips.File("a.mp4");
        var dest = archive.File("a.mp4");
        File.WriteAllBytes(src, new byte[100]);
        File.WriteAllBytes(dest, new byte[100]);              // the verified copy
        library.Load(clips.Path);
        var entry = library.Find(src)!;
        var reload = new Thread(() => library.Load(clips.Path));
        var move = library.MoveToArchive(entry, src, dest, () =>
        {
            // The reload starts while the delete is running. The 150 ms pause gives it time to
            // reach the library's lock before the delete finishes.
            reload.Start();                                 // runs against the lock
            Thread.Sleep(150);
            File.Delete(src);
            return true;
        });
        // Join waits for the reload, so the entries below reflect a reload that ran only after the
        // move was saved.
        reload.Join();
        Check.Equal(ArchiveMove.Moved, move);
        var entries = library.Entries;
        Check.Equal(1, entries.Count(e => e.IsArchived && e.Path == dest),
            "the archived clip is in the library exactly once");
        Check.Equal(0, entries.Count(e => e.Path == src), "and nothing is left of the local path");
    }

    /// <summary>
    /// A temporary library, index, clips folder and archive folder, with an
    /// ArchiveService wired over them, as the App wires it up.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        private readonly TempDir _meta = new();
        public readonly TempDir Clips = new();
        public readonly TempDir Archive = new();
        public readonly ClipLibrary Library = new();
        public readonly Settings Settings;
        public readonly ArchiveService Service;
        private readonly Random _random = new(7);

        public Rig()
        {
            // Set before the library loads anything, so the index goes to this rig's temporary
            // folder.
            ClipLibrary.IndexPathOverride = Path.Combine(_meta.Path, "clips.json");
            Settings = new Settings
            {
                ClipsFolder = Clips.Path,
                ArchivePath = Archive.Path,
                ArchiveEnabled = false,     // manual only, so nothing moves behind the test's back
            };
            Service = new ArchiveService(Settings, Library);
        }

        /// <summary>
        /// Writes a closed clip of that size, creation time and write time,
        /// with bytes nobody else refers to (so "in use" in a test always
        /// means the test itself took the handle).
        /// </summary>
        public byte[] Add(string name, int kilobytes, double ageDays, double writtenMinutesAgo = 60)
        {
            var content = new byte[kilobytes * 1024];
            _random.NextBytes(content);
            var path = Clips.File(name);
            File.WriteAllBytes(path, content);
            // The creation time drives the age rules. The write time, an hour back by default,
            // keeps the clip outside the too-new window.
            File.SetCreationTime(path, DateTime.Now.AddDays(-ageDays));
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-writtenMinutesAgo));
            WaitUntilNobodyHasItOpen(path);
            return content;
        }

        /// <summary>
        /// A big clip without the cost of filling it with random bytes first: a file of
        /// zeroes made by setting its length, written an hour ago.
        /// </summary>
        public void AddBig(string name, int megabytes, double ageDays)
        {
            var path = Clips.File(name);
            using (var stream = File.Create(path))
                stream.SetLength((long)megabytes << 20);
            File.SetCreationTime(path, DateTime.Now.AddDays(-ageDays));
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-60));
            WaitUntilNobodyHasItOpen(path);
        }

        public void Load() => Library.Load(Clips.Path);

        public ArchiveRunResult Run(ArchiveScope scope, bool throttle = false,
            IProgress<ArchiveProgress>? progress = null, CancellationToken ct = default) =>
            Finish(Service.RunManualAsync(scope, throttle, progress, ct));

        /// <summary>Runs at the gentle pace, with the given way of asking about gentle.</summary>
        public ArchiveRunResult RunPaced(ArchiveScope scope, Func<bool> throttle,
            IProgress<ArchiveProgress>? progress = null, CancellationToken ct = default) =>
            Finish(Service.RunManualAsync(scope, throttle, progress, ct));

        private static ArchiveRunResult Finish(Task<ArchiveRunResult> run)
        {
            // A run that hangs fails the test after 60 s instead of blocking the whole suite.
            if (!run.Wait(TimeSpan.FromSeconds(60)))
                throw new TestFailure("the manual run did not finish within 60 s");
            return run.Result;
        }

        public ClipEntry Entry(string name) => Library.Entries.First(e => e.FileName == name);

        public void Dispose()
        {
            // The service stops before the folders are deleted, so an automatic pass cannot still
            // hold files in them.
            Service.Stop();
            Clips.Dispose();
            Archive.Dispose();
            _meta.Dispose();
        }
    }

    private sealed class Sink : IProgress<ArchiveProgress>
    {
        public readonly List<ArchiveProgress> Seen = [];
        public Action<ArchiveProgress>? OnReport;
        public void Report(ArchiveProgress value)
        {
            // Progress can be reported from a thread other than the test's, so additions to the
            // list are locked.
            lock (Seen) Seen.Add(value);
            OnReport?.Invoke(value);
        }
    }
}
