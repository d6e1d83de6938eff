/*
 * Tests SelfInstall's self-relocation in three stages: Plan chooses Refused, NoOp, LaunchExisting
 * or Install; Execute carries out a plan; CleanupOldCopy later sends the source copy to the
 * recycle bin. Nearly every test runs against FakeSystem, an in-memory ISelfInstallSystem that
 * stores files as byte arrays and records each start, move, delete, recycle and sleep, so a test
 * can assert exactly which side effects happened. Fault switches on FakeSystem drive the retry and
 * rollback paths. One test sets the static SelfInstall.StripMarkOfTheWeb and restores it in a
 * finally block, because that flag is shared by all tests. The last test runs SelfInstallSystem
 * against a real temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Clink.Services;

namespace Clink.Tests;

internal static class RelocationTests
{
    private const string Src = @"C:\Users\u\Downloads\Clink.exe";
    private const string Folder = @"C:\Users\u\AppData\Local\Programs\Clink";
    /// <summary>
    /// Target must equal Folder joined with the exe name, because the tests build the sibling
    /// ".new" and ".bak" paths from Folder and expect Execute to write to Target.
    /// </summary>
    private const string Target = @"C:\Users\u\AppData\Local\Programs\Clink\Clink.exe";
    // used as a source path in a test: SelfInstall only touches the system it is handed, so this is only a string
    private const string ShortSrc = @"C:\Users\u\APPDATA~1\Local\Programs\Clink\Clink.exe";
    /// <summary>
    /// Every version comparison below is against 0.4.2. Existing targets at 0.4.2 or higher are
    /// launched, and lower or prerelease versions are replaced. Parse returns a nullable value, so
    /// the "!" and ".Value" assume the literal parses.
    /// </summary>
    private static readonly ReleaseVersion Current = ReleaseVersion.Parse("0.4.2")!.Value;

    /// <summary>
    /// Without a src argument, Plan gets the Downloads path, which lies outside Folder, so the plan
    /// is a real move. No dev folder is passed, so the dev-folder check is off.
    /// </summary>
    private static RelocationPlan PlanOf(FakeSystem sys, bool elevated = false, string? src = null)
        => SelfInstall.Plan(src ?? Src, Folder, elevated, Current, sys);

    [UnitTest]
    public static void An_elevated_process_is_refused()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "exe");
        var plan = PlanOf(sys, elevated: true);
        Check.Equal(RelocationKind.Refused, plan.Kind);
        // Execute is given the refused plan to show that it obeys the plan's kind: it starts no
        // child and creates no target file.
        var r = SelfInstall.Execute(plan, 1, null, sys);
        Check.Equal(RelocationOutcome.Refused, r.Outcome);
        Check.Equal(0, sys.Started.Count);
        Check.False(sys.Files.ContainsKey(Target));
    }

    [UnitTest]
    public static void The_same_path_is_a_no_op_whatever_the_case_or_separators()
    {
        var sys = new FakeSystem();
        sys.Put(Target, "exe");
        Check.Equal(RelocationKind.NoOp, SelfInstall.Plan(Target, Folder, false, Current, sys).Kind);
        // The upper-cased source and the trailing backslash on the folder still give NoOp, so the
        // path comparison ignores case and a trailing separator.
        Check.Equal(RelocationKind.NoOp,
            SelfInstall.Plan(Target.ToUpperInvariant(), Folder + @"\", false, Current, sys).Kind);
        Check.Equal(RelocationOutcome.NothingToDo,
            SelfInstall.Execute(PlanOf(sys, false, Target), 1, null, sys).Outcome);
        Check.Equal(0, sys.Started.Count);
    }

    [UnitTest]
    public static void A_relative_path_is_refused()
    {
        var sys = new FakeSystem();
        // A bare file name and an empty target folder are both refused before any file is looked
        // at; this FakeSystem is empty.
        Check.Equal(RelocationKind.Refused, SelfInstall.Plan("Clink.exe", Folder, false, Current, sys).Kind);
        Check.Equal(RelocationKind.Refused, SelfInstall.Plan(Src, "", false, Current, sys).Kind);
    }

    [UnitTest]
    public static void A_newer_or_equal_target_is_launched_instead_of_overwritten()
    {
        // Each version is equal to or above Current, so equality also counts as "not older".
        foreach (var existing in new[] { "0.4.2", "0.5.0", "1.0.0" })
        {
            var sys = new FakeSystem();
            sys.Put(Src, "this one");
            sys.Put(Target, "existing", existing);
            var plan = PlanOf(sys);
            Check.Equal(RelocationKind.LaunchExisting, plan.Kind, existing);

            // 77 stands for the parent's process id, which Execute forwards as the value after
            // "--after-pid".
            var r = SelfInstall.Execute(plan, 77, null, sys);
            Check.Equal(RelocationOutcome.LaunchedExisting, r.Outcome, existing);
            Check.True(r.ShouldExit);
            Check.Equal("existing", sys.Text(Target), "not overwritten");

            // Single also asserts that exactly one process was started.
            var (path, args) = sys.Started.Single();
            Check.Equal(Target, path);
            Check.Equal("--after-pid", args[0]);
            // Launching the existing copy must leave no temporary ".new" or ".bak" beside it.
            Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.new")
                        || sys.Files.ContainsKey(Folder + @"\Clink.exe.bak"));
        }
    }

    [UnitTest]
    public static void An_older_or_unversioned_target_is_replaced_with_a_backup_kept_until_the_child_lives()
    {
        // the bak is NOT recycled here: the next install sweeps it
        foreach (var existing in new[] { "0.4.1", "0.3.0", "0.4.2-dev.5", null })
        {
            var sys = new FakeSystem();
            sys.Put(Src, "new bits");
            sys.Put(Target, "old bits", existing);
            var plan = PlanOf(sys);
            Check.Equal(RelocationKind.Install, plan.Kind, existing ?? "unknown");

            var r = SelfInstall.Execute(plan, 42, null, sys);
            Check.Equal(RelocationOutcome.Moved, r.Outcome, r.Error);
            Check.Equal("new bits", sys.Text(Target));
            // Execute copies rather than moves: the source file is still present after a
            // successful install.
            Check.Equal("new bits", sys.Text(Src), "the source stays until the new copy removes it");
            Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.new"));
            Check.Equal("old bits", sys.Text(Folder + @"\Clink.exe.bak"), "the backup stays until the next install (no shell call while the parent holds the mutex)");
            Check.Equal(0, sys.Recycled.Count);
            Check.False(sys.Deleted.Contains(Folder + @"\Clink.exe.bak"), "never File.Delete on the backup");
            // r.Sha256 is the upper-case hex SHA-256 of the copied bytes. It must match the hash
            // of "new bits", not of the old target.
            Check.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("new bits"))), r.Sha256);
        }
    }

    [UnitTest]
    public static void A_first_install_creates_the_folder_copies_verifies_and_starts_with_the_documented_arguments()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "exe bits");
        // 4321 appears verbatim as the second argument. The expected list fixes both order and
        // count: pid, two setup switches, the source path, then the hash from the result.
        var r = SelfInstall.Execute(PlanOf(sys), 4321, null, sys);
        Check.Equal(RelocationOutcome.Moved, r.Outcome, r.Error);
        Check.True(r.ShouldExit);
        Check.True(sys.Directories.Contains(Folder));
        Check.Equal("exe bits", sys.Text(Target));
        var (path, args) = sys.Started.Single();
        Check.Equal(Target, path);
        Check.Equal(new[] { "--after-pid", "4321", "--setup-continue", "--setup-moved-from", Src, r.Sha256! }, args);
    }

    [UnitTest]
    public static void Dev_switches_are_passed_on()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "exe");
        // Extra switches are appended after the fixed arguments, so "--after-pid" stays first and
        // the dev pair comes last.
        SelfInstall.Execute(PlanOf(sys), 9, ["--dev", @"C:\d"], sys);
        var args = sys.Started.Single().Args;
        Check.Equal(new[] { "--dev", @"C:\d" }, args.TakeLast(2).ToArray());
        Check.Equal("--after-pid", args[0]);
    }

    [UnitTest]
    public static void A_hash_mismatch_removes_the_copy_and_changes_nothing_else()
    {
        // CorruptCopy makes the fake's Copy write three fixed bytes. The hash of the copy then
        // differs from the source, which must fail the install before any rename touches Target.
        var sys = new FakeSystem { CorruptCopy = true };
        sys.Put(Src, "exe bits");
        sys.Put(Target, "old", "0.1.0");
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.Contains(r.Error!, "hash");
        Check.Equal("old", sys.Text(Target));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.new"));
        Check.Equal(0, sys.Started.Count);
        Check.Equal("exe bits", sys.Text(Src));
    }

    [UnitTest]
    public static void A_read_only_target_is_not_touched()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        // Execute refuses a read-only target and reports "read-only". It does not clear the bit,
        // unlike the ".new" copy in the retry test further down, whose bit is cleared.
        sys.ReadOnly.Add(Target);
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.Contains(r.Error!, "read-only");
        Check.Equal("old", sys.Text(Target));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.new")
                    || sys.Files.ContainsKey(Folder + @"\Clink.exe.bak"));
        Check.Equal(0, sys.Started.Count);
    }

    [UnitTest]
    public static void A_launch_failure_rolls_back_a_first_install()
    {
        // Start throws before it records anything, so with no previous target the rollback must
        // delete the freshly placed copy.
        var sys = new FakeSystem { ThrowOnStart = true };
        sys.Put(Src, "exe");
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.False(r.ShouldExit);
        Check.False(sys.Files.ContainsKey(Target), "our copy is deleted");
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.new"));
        Check.Equal("exe", sys.Text(Src));
    }

    [UnitTest]
    public static void A_launch_failure_restores_the_previous_target()
    {
        // With an existing target the rollback moves the backup back, so no ".bak" remains and the
        // old bytes are at Target.
        var sys = new FakeSystem { ThrowOnStart = true };
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.Equal("old", sys.Text(Target));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.bak"));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.new"));
    }

    [UnitTest]
    public static void A_child_that_ends_within_two_seconds_rolls_back()
    {
        // ChildExits makes FakeChild.WaitForExit return true at once, which Execute treats as the
        // child ending during its wait. It reports "ended" and rolls back.
        var sys = new FakeSystem { ChildExits = true };
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.Contains(r.Error!, "ended");
        Check.Equal("old", sys.Text(Target));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.bak"));

        // and a first install is removed again
        var sys2 = new FakeSystem { ChildExits = true };
        sys2.Put(Src, "new");
        Check.Equal(RelocationOutcome.Failed,
            SelfInstall.Execute(PlanOf(sys2), 1, null, sys2).Outcome);
        Check.False(sys2.Files.ContainsKey(Target));
    }

    [UnitTest]
    public static void The_mark_of_the_web_is_kept_unless_the_flag_is_set()
    {
        // The flag must default to false. The first run therefore expects no StripZoneIdentifier
        // call at all.
        Check.False(SelfInstall.StripMarkOfTheWeb, "default: leave the Zone.Identifier stream alone");

        var sys = new FakeSystem();
        sys.Put(Src, "x");
        SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(0, sys.Stripped.Count);

        // The flag is static, so it is reset in finally; otherwise any later test would run with
        // stripping on.
        SelfInstall.StripMarkOfTheWeb = true;
        try
        {
            var stripped = new FakeSystem();
            stripped.Put(Src, "x");
            SelfInstall.Execute(PlanOf(stripped), 1, null, stripped);
            // Only the installed Target is stripped, never the source.
            Check.Equal(new[] { Target }, stripped.Stripped.ToArray());
        }
        finally
        {
            SelfInstall.StripMarkOfTheWeb = false;
        }
    }

    [UnitTest]
    public static void The_default_target_is_the_per_user_programs_folder()
        => Check.Equal(@"C:\L\Programs\Clink", SelfInstall.DefaultTargetFolder(@"C:\L"));

    /// <summary>
    /// Gives upper-case hex like FakeSystem.Sha256. The first cleanup test lower-cases it to show
    /// that the hash comparison ignores case.
    /// </summary>
    private static string HashOf(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    [UnitTest]
    public static void The_old_copy_goes_to_the_recycle_bin_when_its_hash_still_matches()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "exe");
        // The fake's Sleep returns at once, so the 500 ms delay is only passed along and costs no
        // time.
        var outcome = SelfInstall.CleanupOldCopy(Src, HashOf("exe").ToLowerInvariant(),
            Target, sys, false, null, retries: 8, retryDelayMs: 500);
        Check.Equal(SelfInstall.CleanupOutcome.Recycled, outcome);
        Check.Equal(new[] { Src }, sys.Recycled.ToArray());
        Check.Equal(0, sys.Deleted.Count, "never a permanent delete");
    }

    [UnitTest]
    public static void A_changed_file_is_not_deleted()
    {
        var sys = new FakeSystem();
        // The bytes at Src no longer hash to the expected value, so cleanup returns HashMismatch
        // and leaves the file in place.
        sys.Put(Src, "someone replaced this");
        var outcome = SelfInstall.CleanupOldCopy(Src, HashOf("exe"), Target,
            sys, false, null, retries: 8, retryDelayMs: 500);
        Check.Equal(SelfInstall.CleanupOutcome.HashMismatch, outcome);
        Check.Equal(0, sys.Recycled.Count);
        Check.True(sys.Files.ContainsKey(Src));
    }

    [UnitTest]
    public static void Only_an_exe_that_is_not_the_running_one_is_ever_removed()
    {
        var sys = new FakeSystem();
        // One FakeSystem collects all four entries. Each has a matching hash, so only the path
        // itself (a wrong extension, a ".exe.bak", a folder) makes it NotAnExe.
        foreach (var path in new[] { @"C:\Users\u\Documents\notes.txt", // a document the user dragged onto it
                                     @"C:\Users\u\Downloads\Clink.exe.bak",
                                     @"C:\Users\u\Downloads\Clink.dll",
                                     @"C:\Users\u\Downloads" })
        {
            sys.Put(path, "x");
            Check.Equal(SelfInstall.CleanupOutcome.NotAnExe,
                SelfInstall.CleanupOldCopy(path, HashOf("x"), Target, sys, false, null, 8, 500), path);
        }

        sys.Put(Target, "x");
        // The running Target itself is IsSelf. The upper-case spelling also matches, because the
        // comparison ignores case.
        Check.Equal(SelfInstall.CleanupOutcome.IsSelf, SelfInstall.CleanupOldCopy(Target, HashOf("x"), Target,
            sys, false, null, 8, 500));
        Check.Equal(SelfInstall.CleanupOutcome.IsSelf, SelfInstall.CleanupOldCopy(Target.ToUpperInvariant(), HashOf("x"), Target,
            sys, false, null, 8, 500));
        // NotAnExe also covers invalid input: a relative path, a null hash, or a null path all
        // return it without any recycle call.
        Check.Equal(SelfInstall.CleanupOutcome.NotAnExe, SelfInstall.CleanupOldCopy("Clink.exe", HashOf("x"), Target,
            sys, false, null, 8, 500), "relative");
        Check.Equal(SelfInstall.CleanupOutcome.NotAnExe, SelfInstall.CleanupOldCopy(Src, null, Target, sys, false, null, 8, 500), "no hash");
        Check.Equal(SelfInstall.CleanupOutcome.NotAnExe, SelfInstall.CleanupOldCopy(null, HashOf("x"), Target,
            sys, false, null, 8, 500));
        Check.Equal(0, sys.Recycled.Count);
    }

    [UnitTest]
    public static void A_missing_old_copy_is_fine_and_a_busy_one_is_retried()
    {
        var sys = new FakeSystem();
        // A source that no longer exists is AlreadyGone, not a failure.
        Check.Equal(SelfInstall.CleanupOutcome.AlreadyGone, SelfInstall.CleanupOldCopy(Src, HashOf("x"),
            Target, sys, false, null, 8, 500));

        // The first three Recycle calls throw IOException and the fourth succeeds. That is three
        // failures and three sleeps, well inside the 8 retries.
        var busy = new FakeSystem { RecycleFailuresLeft = 3 }; // the copy just launched is still starting
        busy.Put(Src, "x");
        Check.Equal(SelfInstall.CleanupOutcome.Recycled, SelfInstall.CleanupOldCopy(Src, HashOf("x"),
            Target, busy, false, null, 8, 500));
        Check.Equal(3, busy.Sleeps);

        // Recycle always throws here. After the 3 retries the outcome is Failed and the file
        // stays.
        var stuck = new FakeSystem { ThrowOnRecycle = true };
        stuck.Put(Src, "x");
        Check.Equal(SelfInstall.CleanupOutcome.Failed, SelfInstall.CleanupOldCopy(Src, HashOf("x"),
            Target, stuck, false, null, retries: 3, retryDelayMs: 500));
        Check.True(stuck.Files.ContainsKey(Src));
    }

    [UnitTest]
    public static void Two_spellings_of_one_file_are_a_no_op_and_never_recycled()
    {
        // Target and the install source are the same file under two names — the installer run straight out
        // of the install folder
        var sys = new FakeSystem();
        // Both spellings exist as separate keys. Aliases maps ShortSrc to Target, so
        // FakeSystem.SameFile treats them as one file while a string comparison would not.
        sys.Put(Target, "exe");
        sys.Put(ShortSrc, "exe");
        sys.Aliases[ShortSrc] = Target;

        // Plan must reach NoOp through SameFile, since the two strings differ.
        var plan = SelfInstall.Plan(ShortSrc, Folder, false, Current, sys);
        Check.Equal(RelocationKind.NoOp, plan.Kind);
        Check.Equal(RelocationOutcome.NothingToDo, SelfInstall.Execute(plan, 1, null, sys).Outcome);
        Check.Equal(0, sys.Started.Count);

        // cleanup run from that same location never removes the running copy
        var outcome = SelfInstall.CleanupOldCopy(ShortSrc, HashOf("exe"), Target, sys, false, null, 8, 500);
        Check.Equal(SelfInstall.CleanupOutcome.IsSelf, outcome);
        // RecycleCalls counts attempts, so zero proves Recycle was never even tried on the running
        // copy.
        Check.Equal(0, sys.RecycleCalls);
        Check.True(sys.Files.ContainsKey(ShortSrc) && sys.Files.ContainsKey(Target));

        // two distinct copies at the two spellings are still an install
        var sys2 = new FakeSystem();
        // Without an alias, two files with equal bytes are still distinct. The plan is an install,
        // and cleanup recycles the source.
        sys2.Put(Target, "exe");
        sys2.Put(Src, "exe");
        Check.Equal(RelocationKind.Install, SelfInstall.Plan(Src, Folder, false, Current, sys2).Kind);
        Check.Equal(SelfInstall.CleanupOutcome.Recycled,
            SelfInstall.CleanupOldCopy(Src, HashOf("exe"), Target, sys2, false, null, 8, 500));
    }

    [UnitTest]
    public static void An_old_copy_the_recycle_bin_would_not_take_is_left_alone()
    {
        // Each path must yield NotRecyclable: drive letters given a non-default type, UNC
        // spellings, and the two Program Files folders.
        foreach (var path in new[] { @"E:\usb\Clink.exe", @"F:\disc\Clink.exe", @"Z:\share\Clink.exe",
                                     @"\\nas\share\Clink.exe", @"\\?\UNC\nas\share\Clink.exe",
                                     @"C:\Program Files\X\Clink.exe", @"C:\Program Files (x86)\X\Clink.exe" })
        {
            var sys = new FakeSystem();
            // The fake reports type 3 for any drive not listed. The last check in this test shows
            // that a path on such a drive is recycled.
            sys.Drives['E'] = 2; sys.Drives['F'] = 5; sys.Drives['Z'] = 4;
            sys.ProgramFiles.AddRange([@"C:\Program Files", @"C:\Program Files (x86)"]);
            // The file is stored under the normalized spelling, and the final existence check
            // looks it up the same way.
            sys.Put(InstallLocation.Normalize(path), "exe");

            Check.Equal(SelfInstall.CleanupOutcome.NotRecyclable,
                SelfInstall.CleanupOldCopy(path, HashOf("exe"), Target, sys, false, null, 8, 500), path);
            Check.Equal(0, sys.RecycleCalls, path);
            Check.Equal(0, sys.Deleted.Count, path); // and never a permanent delete
            Check.True(sys.Files.ContainsKey(InstallLocation.Normalize(path)), path);
        }

        // a hard drive is still recycled
        var hard = new FakeSystem();
        hard.Put(Src, "exe");
        Check.Equal(SelfInstall.CleanupOutcome.Recycled,
            SelfInstall.CleanupOldCopy(Src, HashOf("exe"), Target, hard, false, null, 8, 500));
    }

    [UnitTest]
    public static void An_elevated_process_never_removes_the_old_copy()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "exe");
        // Elevation alone yields NotRecyclable, even for a valid exe on an ordinary drive.
        Check.Equal(SelfInstall.CleanupOutcome.NotRecyclable,
            SelfInstall.CleanupOldCopy(Src, HashOf("exe"), Target, sys, elevated: true, null, 8, 500));
        Check.Equal(0, sys.RecycleCalls);
        Check.True(sys.Files.ContainsKey(Src));
    }

    [UnitTest]
    public static void A_path_with_an_alternate_stream_is_not_an_exe_to_remove()
    {
        var sys = new FakeSystem();
        // Each path has a colon after the drive, naming a stream or an invalid segment. Even those
        // ending in ".exe" are NotAnExe.
        foreach (var path in new[] { @"C:\x\a.exe:Zone.exe", @"C:\x\a.txt:s.exe", @"C:\x:y\a.exe" })
        {
            sys.Put(path, "x");
            Check.Equal(SelfInstall.CleanupOutcome.NotAnExe,
                SelfInstall.CleanupOldCopy(path, HashOf("x"), Target, sys, false, null, 8, 500), path);
        }
        Check.Equal(0, sys.RecycleCalls);
    }

    [UnitTest]
    public static void A_declined_shell_operation_is_final_and_the_owner_window_is_passed()
    {
        // RecycleAbortedException is final: one call, no sleep, Failed, even though 8 retries are
        // allowed.
        var sys = new FakeSystem { AbortRecycle = true };
        sys.Put(Src, "x");
        Check.Equal(SelfInstall.CleanupOutcome.Failed,
            SelfInstall.CleanupOldCopy(Src, HashOf("x"), Target, sys, false, ownerHwnd: 77, 8, 500));
        Check.Equal(1, sys.RecycleCalls);
        Check.Equal(0, sys.Sleeps);
        // The owner handle is forwarded unchanged to Recycle, which records it in Owners.
        Check.Equal(new nint?[] { 77 }, sys.Owners.ToArray());
        Check.True(sys.Files.ContainsKey(Src));

        // and with no owner window, null is passed on
        var quiet = new FakeSystem();
        quiet.Put(Src, "x");
        SelfInstall.CleanupOldCopy(Src, HashOf("x"), Target, quiet, false, null, 8, 500);
        Check.Equal(new nint?[] { null }, quiet.Owners.ToArray());
    }

    [UnitTest]
    public static void A_dev_instance_refuses_a_target_outside_its_dev_folder()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "exe");
        var devFolder = @"C:\dev\data";

        // The target folder lies outside devFolder, so the plan is refused. Nothing, not even the
        // folder, is created.
        var plan = SelfInstall.Plan(Src, Folder, false, Current, sys, devFolder);
        Check.Equal(RelocationKind.Refused, plan.Kind);
        var r = SelfInstall.Execute(plan, 1, null, sys);
        Check.Equal(RelocationOutcome.Refused, r.Outcome);
        Check.Equal(0, sys.Started.Count);
        Check.False(sys.Files.ContainsKey(Target));
        Check.False(sys.Directories.Contains(Folder));

        // a sibling folder with the same prefix is not the dev folder
        Check.Equal(RelocationKind.Refused,
            SelfInstall.Plan(Src, @"C:\dev\data2\Clink", false, Current, sys, devFolder).Kind, "a sibling with the same prefix");

        // under the dev folder it installs, and without a dev folder there is no such check
        Check.Equal(RelocationKind.Install,
            SelfInstall.Plan(Src, devFolder + @"\Programs", false, Current, sys, devFolder).Kind);
        Check.Equal(RelocationKind.Install,
            SelfInstall.Plan(Src, Folder, false, Current, sys).Kind);
    }

    [UnitTest]
    public static void An_exe_at_the_target_that_is_not_clink_is_neither_overwritten_nor_launched()
    {
        // The fake reports Foreign paths as not LooksLikeClink. Version 9.9.9 would otherwise make
        // the plan LaunchExisting.
        var sys = new FakeSystem();
        sys.Put(Src, "ours");
        sys.Put(Target, "someone else", "9.9.9"); // higher version, so the launch branch would otherwise fire
        sys.Foreign.Add(Target);

        var plan = PlanOf(sys);
        Check.Equal(RelocationKind.Refused, plan.Kind);
        var r = SelfInstall.Execute(plan, 1, null, sys);
        Check.Equal(RelocationOutcome.Refused, r.Outcome);
        Check.Equal("someone else", sys.Text(Target));
        Check.Equal(0, sys.Started.Count);

        // and Execute itself re-checks at copy time: planned as an install, but a foreign exe sits there
        var install = new RelocationPlan(RelocationKind.Install, Src, Target, null, null);
        var r2 = SelfInstall.Execute(install, 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r2.Outcome);
        Check.Equal("someone else", sys.Text(Target));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.new")
                    || sys.Files.ContainsKey(Folder + @"\Clink.exe.bak"));
    }

    [UnitTest]
    public static void A_locked_file_is_retried_briefly_and_a_read_only_copy_is_made_writable()
    {
        // scanners and the indexer release within the retry window
        var sys = new FakeSystem();
        sys.Put(Src, "exe");
        var fails = 3;
        // "fails-- > 0" compares before decrementing, and the "&&" evaluates it only for moves
        // into Target. So moves to Target throw for fails = 3, 2, 1 and succeed at 0: three
        // sleeps.
        sys.MoveFault = (_, to) => to == Target && fails-- > 0 ? new IOException("scanner has it open") : null;
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Moved, r.Outcome, r.Error);
        Check.Equal(3, sys.Sleeps);
        // Execute clears the read-only bit only on its ".new" copy, once in this run.
        Check.Equal(new[] { Folder + @"\Clink.exe.new" }, sys.ClearedReadOnly.ToArray());

        var sys2 = new FakeSystem();
        sys2.Put(Src, "exe");
        var fails2 = 1;
        // This fault hits any move once and uses UnauthorizedAccessException, which Execute also
        // retries.
        sys2.MoveFault = (_, _) => fails2-- > 0 ? new UnauthorizedAccessException("indexer") : null;
        Check.Equal(RelocationOutcome.Moved, SelfInstall.Execute(PlanOf(sys2), 1, null, sys2).Outcome);
        Check.Equal(1, sys2.Sleeps);

        // a lock that never releases fails cleanly, cleaning up the copy, and nothing else changes
        var sys3 = new FakeSystem();
        sys3.Put(Src, "exe");
        // Every move throws. There is no previous target, so all calls are the final rename: 20
        // attempts with a sleep between each pair, giving 19 sleeps.
        sys3.MoveFault = (_, _) => new IOException("locked");
        var r3 = SelfInstall.Execute(PlanOf(sys3), 1, null, sys3);
        Check.Equal(RelocationOutcome.Failed, r3.Outcome);
        Check.Equal(20, sys3.MoveCalls);
        Check.Equal(19, sys3.Sleeps);
        Check.False(sys3.Files.ContainsKey(Folder + @"\Clink.exe.new"), "the copy is cleaned up");
        Check.Equal("exe", sys3.Text(Src));
    }

    [UnitTest]
    public static void A_failed_final_move_restores_the_previous_target()
    {
        // the rename from the verified copy to Clink.exe fails even after retries: the backup is put back
        var sys = new FakeSystem();
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        // Only the final ".new" to Target rename fails. The backup move succeeds, and the ".bak"
        // to Target restore undoes it, so RollbackError stays null.
        sys.MoveFault = (from, to) => from == Folder + @"\Clink.exe.new" && to == Target
            ? new IOException("av lock") : null;
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.Null(r.RollbackError);
        Check.Equal("old", sys.Text(Target));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.bak")
                    || sys.Files.ContainsKey(Folder + @"\Clink.exe.new"));
        Check.Equal(0, sys.Started.Count);
    }

    [UnitTest]
    public static void A_rollback_that_does_not_fully_work_is_reported()
    {
        // the new copy fails to start (ThrowOnStart) and the previous copy cannot be put back either
        var sys = new FakeSystem { ThrowOnStart = true };
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        // Moves out of ".bak" fail, so the restore after the failed start cannot complete. The
        // error carries both the start failure and "Rollback incomplete", and ".bak" still holds
        // the old bytes.
        sys.MoveFault = (from, _) => from == Folder + @"\Clink.exe.bak" ? new IOException("backup is locked") : null;
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.NotNull(r.RollbackError);
        Check.Contains(r.RollbackError!, "backup is locked");
        Check.Contains(r.Error!, "Rollback incomplete");
        Check.Contains(r.Error!, "cannot start");
        Check.True(sys.Files.ContainsKey(Folder + @"\Clink.exe.bak"), "the old copy is still safe in the backup");
        Check.False(r.ShouldExit);
    }

    [UnitTest]
    public static void A_backup_that_cannot_go_to_the_recycle_bin_is_left_not_deleted()
    {
        // no hard drive, no recycle bin there, and the backup is never deleted permanently
        var sys = new FakeSystem();
        // Drive C is given a non-default type, so the backup is not recyclable. It stays as ".bak"
        // after a successful install rather than being deleted.
        sys.Drives['C'] = 2;
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Moved, r.Outcome, r.Error);
        Check.Equal("old", sys.Text(Folder + @"\Clink.exe.bak"));
        Check.Equal(0, sys.RecycleCalls);
        Check.False(sys.Deleted.Contains(Folder + @"\Clink.exe.bak"));

        // and with a stale backup there, the install fails and changes nothing
        var sys2 = new FakeSystem();
        sys2.Drives['C'] = 2;
        sys2.Put(Src, "new");
        sys2.Put(Target, "old", "0.1.0");
        // A stale ".bak" here can be neither recycled nor deleted. The install fails before moving
        // Target, and both files are left exactly as they were.
        sys2.Put(Folder + @"\Clink.exe.bak", "older"); // and a bad old backup blocks the new one
        var r2 = SelfInstall.Execute(PlanOf(sys2), 1, null, sys2);
        Check.Equal(RelocationOutcome.Failed, r2.Outcome);
        Check.Equal("old", sys2.Text(Target));
        Check.Equal("older", sys2.Text(Folder + @"\Clink.exe.bak"));
        Check.False(sys2.Files.ContainsKey(Folder + @"\Clink.exe.new"));
        Check.Equal(0, sys2.Started.Count);
    }

    [UnitTest]
    public static void A_stale_backup_goes_to_the_recycle_bin_before_a_new_one_is_made()
    {
        var sys = new FakeSystem();
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        // On an ordinary drive the stale backup is recycled once. The new ".bak" then holds the
        // replaced target.
        sys.Put(Folder + @"\Clink.exe.bak", "older");
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Moved, r.Outcome, r.Error);
        Check.Equal(1, sys.Recycled.Count(p => p == Folder + @"\Clink.exe.bak"));
        Check.Equal("old", sys.Text(Folder + @"\Clink.exe.bak"));
        Check.False(sys.Deleted.Contains(Folder + @"\Clink.exe.bak"));
    }

    [UnitTest]
    public static void A_rollback_retries_removing_the_failed_copy_and_reports_when_it_cannot()
    {
        // The first two Delete calls throw. The rollback retries removing the failed copy at
        // Target, then restores the backup with no RollbackError.
        var sys = new FakeSystem { ThrowOnStart = true, DeleteFailuresLeft = 2 };
        sys.Put(Src, "new");
        sys.Put(Target, "old", "0.1.0");
        var r = SelfInstall.Execute(PlanOf(sys), 1, null, sys);
        Check.Equal(RelocationOutcome.Failed, r.Outcome);
        Check.True(r.RollbackError is null, r.RollbackError); // restored after retries
        Check.Equal("old", sys.Text(Target));
        Check.False(sys.Files.ContainsKey(Folder + @"\Clink.exe.bak"));

        // a copy that never goes away is named in the result
        var stuck = new FakeSystem { ThrowOnStart = true, DeleteAlwaysFails = true };
        stuck.Put(Src, "new");
        stuck.Put(Target, "old", "0.1.0");
        var r2 = SelfInstall.Execute(PlanOf(stuck), 1, null, stuck);
        Check.Equal(RelocationOutcome.Failed, r2.Outcome);
        Check.NotNull(r2.RollbackError);
        Check.Contains(r2.RollbackError!, "could not remove " + Folder + @"\Clink.exe");
    }

    [UnitTest]
    public static void The_real_system_hashes_copies_and_swaps_inside_a_temp_folder()
    {
        // TempDir is disposed when the method ends; dir.File builds paths inside it.
        using var dir = new TempDir();
        var sys = new SelfInstallSystem();
        var a = dir.File("a.exe");
        var b = dir.File(@"sub\b.exe");
        File.WriteAllText(a, "hello");
        sys.CreateDirectory(Path.GetDirectoryName(b)!);
        sys.Copy(a, b);
        Check.Equal(sys.Sha256(a), sys.Sha256(b));
        // "hello"u8 gives the UTF-8 bytes. The real Sha256 must use the same upper-case hex format
        // as the fake.
        Check.Equal(Convert.ToHexString(SHA256.HashData("hello"u8.ToArray())), sys.Sha256(a));

        var c = dir.File("c.exe");
        // With overwrite false the move succeeds only because c did not exist yet.
        sys.Move(b, c, overwrite: false);
        Check.False(sys.FileExists(b));
        Check.True(sys.FileExists(c));

        File.SetAttributes(c, FileAttributes.ReadOnly);
        Check.True(sys.IsReadOnly(c));
        File.SetAttributes(c, FileAttributes.Normal);
        // StripZoneIdentifier must tolerate a file with no such stream.
        sys.StripZoneIdentifier(c); // no stream: must not throw

        // different spellings of one file are the same file; two files with equal bytes are not
        var d = dir.File(@"sub\..\c.exe");
        Check.True(sys.SameFile(c, d), "one file, two spellings");
        Check.False(sys.SameFile(a, c), "two files with the same bytes");
        // A missing file is never the same file, matching the fake's rule that both paths must
        // exist.
        Check.False(sys.SameFile(a, dir.File("missing.exe")));

        // the read-only bit is cleared, and clearing it is a no-op once it is ordinary
        sys.ClearReadOnly(c);
        File.SetAttributes(c, FileAttributes.ReadOnly);
        sys.ClearReadOnly(c);
        Check.False(sys.IsReadOnly(c));

        Check.False(sys.LooksLikeClink(c), "a text file is not Clink");

        // the drive type lookup must not throw, and Program Files folders are found
        sys.DriveTypeOf(Path.GetPathRoot(dir.Path)!);
        Check.True(sys.ProgramFilesFolders().Count > 0);

        sys.Delete(c);
        Check.False(sys.FileExists(c));
    }

    /// <summary>
    /// WaitForExit ignores the timeout and returns the fixed flag. True means the child ended
    /// during the wait, which Execute treats as a failed start.
    /// </summary>
    private sealed class FakeChild : IChildProcess
    {
        private readonly bool _exits;
        public FakeChild(bool exits) => _exits = exits;
        public bool WaitForExit(int milliseconds) => _exits;
        public void Dispose() { }
    }

    /// <summary>
    /// Every ISelfInstallSystem call works on these in-memory collections. Paths compare
    /// case-insensitively, like Windows paths, and the public lists let tests assert side effects
    /// directly.
    /// </summary>
    private sealed class FakeSystem : ISelfInstallSystem
    {
        public readonly Dictionary<string, byte[]> Files = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Versions are keyed by path and move with the file in Move. A path without an entry is
        /// unversioned.
        /// </summary>
        public readonly Dictionary<string, ReleaseVersion> Versions = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> ReadOnly = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Directories = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Recycled = [];
        public readonly List<string> Deleted = [];
        public readonly List<(string Exe, string[] Args)> Started = [];
        public readonly HashSet<string> Foreign = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a second spelling to its canonical path. Only SameFile consults it, one level deep.
        /// </summary>
        public readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by upper-case drive letter. Letters not listed report type 3.
        /// </summary>
        public readonly Dictionary<char, uint> Drives = [];
        public readonly List<string> ProgramFiles = [];
        public readonly List<nint?> Owners = [];
        public readonly List<string> ClearedReadOnly = [];
        public readonly List<string> Stripped = [];
        /// <summary>
        /// CorruptCopy spoils Copy, ThrowOnStart and ChildExits drive the launch paths,
        /// ThrowOnRecycle fails every recycle, and AbortRecycle throws the final
        /// RecycleAbortedException.
        /// </summary>
        public bool CorruptCopy, ThrowOnStart, ChildExits, ThrowOnRecycle, AbortRecycle;
        /// <summary>
        /// RecycleFailuresLeft counts down transient recycle failures. Sleeps counts Sleep calls,
        /// which never wait.
        /// </summary>
        public int RecycleFailuresLeft, Sleeps;
        public int RecycleCalls;

        public void Put(string path, string content, string? version = null)
        {
            Files[path] = Encoding.UTF8.GetBytes(content);
            // With no version given, any earlier version for that path is kept, since nothing
            // removes it.
            if (version is not null) Versions[path] = ReleaseVersion.Parse(version)!.Value;
        }
        /// <summary>
        /// Throws KeyNotFoundException for a missing path, which also makes a test fail when a file
        /// it expects is absent.
        /// </summary>
        public string Text(string path) => Encoding.UTF8.GetString(Files[path]);

        public bool FileExists(string path) => Files.ContainsKey(path);
        public bool IsReadOnly(string path) => ReadOnly.Contains(path);
        public void CreateDirectory(string path) => Directories.Add(path);
        /// <summary>
        /// Upper-case hex from Convert.ToHexString. A missing file throws rather than hashing to
        /// something.
        /// </summary>
        public string Sha256(string path) => Convert.ToHexString(SHA256.HashData(Files[path]));
        public void Copy(string from, string to)
            => Files[to] = CorruptCopy ? new byte[] { 1, 2, 3 } : Files[from].ToArray();
        public void Move(string from, string to, bool overwrite)
        {
            // The counter is raised before the fault check, so MoveCalls counts attempts,
            // including those that throw.
            MoveCalls++;
            var fault = MoveFault?.Invoke(from, to);
            if (fault is not null) throw fault;
            // Like File.Move without overwrite, an existing destination throws IOException.
            if (!overwrite && Files.ContainsKey(to)) throw new IOException("exists: " + to);
            Files[to] = Files[from];
            Files.Remove(from);
            if (Versions.TryGetValue(from, out var v)) { Versions[to] = v; Versions.Remove(from); }
        }
        public void Delete(string path)
        {
            // DeleteAlwaysFails wins over the countdown. A failing call neither removes the file
            // nor records it in Deleted.
            if (DeleteAlwaysFails) throw new IOException("scanner holds it");
            if (DeleteFailuresLeft > 0) { DeleteFailuresLeft--; throw new IOException("scanner holds it"); }
            Files.Remove(path);
            Deleted.Add(path);
        }
        /// <summary>
        /// Records every call, even on a file that was not read-only.
        /// </summary>
        public void ClearReadOnly(string path) { ClearedReadOnly.Add(path); ReadOnly.Remove(path); }
        private string Canon(string p) => Aliases.TryGetValue(p, out var c) ? c : p;
        public bool SameFile(string a, string b)
            => Files.ContainsKey(a) && Files.ContainsKey(b) && string.Equals(Canon(a), Canon(b), StringComparison.OrdinalIgnoreCase);
        public bool LooksLikeClink(string exePath) => !Foreign.Contains(exePath);
        /// <summary>
        /// Looks at the first character of the root only, upper-cased. A root starting with a
        /// backslash finds no entry and gets 3.
        /// </summary>
        public uint DriveTypeOf(string root) => Drives.TryGetValue(char.ToUpperInvariant(root[0]), out var t) ? t : 3;
        public IReadOnlyList<string> ProgramFilesFolders() => ProgramFiles;
        public ReleaseVersion? VersionOf(string exePath)
            => Versions.TryGetValue(exePath, out var v) ? v : null;
        public void StripZoneIdentifier(string path) => Stripped.Add(path);
        public IChildProcess Start(string exePath, IReadOnlyList<string> args)
        {
            // Throws before recording, so Started stays empty when ThrowOnStart is set.
            if (ThrowOnStart) throw new IOException("cannot start");
            // The arguments are copied, so later changes to the caller's list cannot alter what a
            // test sees.
            Started.Add((exePath, args.ToArray()));
            return new FakeChild(ChildExits);
        }
        public void Recycle(string path, nint? ownerHwnd)
        {
            // The call and the owner are recorded before any failure, so aborted and failed
            // attempts are counted too.
            RecycleCalls++;
            Owners.Add(ownerHwnd);
            if (AbortRecycle) throw new RecycleAbortedException("declined");
            if (ThrowOnRecycle) throw new IOException("busy");
            // Transient failures come after the abort and always-busy checks. Each throws
            // IOException once until the count reaches zero.
            if (RecycleFailuresLeft > 0) { RecycleFailuresLeft--; throw new IOException("in use"); }
            Recycled.Add(path);
            Files.Remove(path);
        }
        /// <summary>
        /// Never waits; tests assert the number of calls instead of elapsed time.
        /// </summary>
        public void Sleep(int milliseconds) => Sleeps++;
        public bool DeleteAlwaysFails;
        public int DeleteFailuresLeft;
        public int MoveCalls;
        /// <summary>
        /// Called on each Move with source and destination. A non-null exception is thrown before
        /// the move happens.
        /// </summary>
        public Func<string, string, Exception?>? MoveFault;
    }
}
