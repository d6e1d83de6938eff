using System.Diagnostics;
using System.IO;
using System.Windows;
using Clink.Screenshots;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The guard's own contract, so that the suite is not only promising that nothing reaches the
/// real settings folder but that it demonstrably cannot: a write under the real folder is
/// refused and records where it tried, a path resolved through Settings.Dir under a test is
/// not under the folder at all, and a genuine scratch write is untouched. Building the
/// InvalidOperationException the guard throws does not itself write anywhere, so asserting
/// that an attempt threw is enough — nothing has to exist to be clobbered.
///
/// These mutate the shared refusal log, so each one drains it before it leaves: otherwise a
/// recorded attempt would surface, correctly, as an unrelated test failing afterwards. The
/// window sweep records into the same log and gets the same treatment.
/// </summary>
internal static class TestGuardTests
{
    /// <summary>
    /// The guard only engages under <c>--unittest</c>, and the drain invariant means it starts
    /// empty.
    /// </summary>
    private static void Precondition()
    {
        // Outside test mode the guard refuses nothing, so every assertion below would fail for the
        // wrong reason.
        Check.True(TestGuard.Active, "--unittest turns test mode on; without it these tests must not run");
        // A leftover refusal belongs to an earlier test; draining it here would hide that test's
        // failure.
        Check.Equal(0, TestGuard.ViolationCount, "a refusal left over from before is not this test's to discard");
    }

    [UnitTest]
    public static void A_write_under_the_true_real_folder_is_refused_in_test_mode()
    {
        Precondition();
        var real = TestGuard.TrueRealDir;
        // A fresh GUID name means no real file can already be there for the cleanup below to
        // delete.
        var target = Path.Combine(real, "test-guard-" + Guid.NewGuid().ToString("N") + ".json");

        Check.Throws<InvalidOperationException>(() => TestGuard.Check(target));

        try
        {
            var refused = Check.Throws<InvalidOperationException>(() =>
                AtomicFile.WriteAllText(target, "{}"));
            Check.Contains(refused.Message, "real settings folder");
            Check.Contains(refused.Message, nameof(A_write_under_the_true_real_folder_is_refused_in_test_mode),
                "names the running test");
            // The temp file counts too, since an atomic write stages into target.tmp before it
            // moves.
            Check.False(File.Exists(target) || File.Exists(target + ".tmp"), "nothing was written");
        }
        finally
        {
            // If the guard ever let the write through, this keeps the real folder from collecting
            // test files.
            foreach (var stray in new[] { target, target + ".tmp", target + ".bak" })
                try { File.Delete(stray); } catch { /* best effort; nothing should be there */ }
        }

        // Files beside the settings and anything deeper count as under the folder.
        Check.Throws<InvalidOperationException>(() => TestGuard.Check(Path.Combine(real, "settings.pre-v3.json")));
        Check.Throws<InvalidOperationException>(() => TestGuard.Check(Path.Combine(real, "sub", "x.bak")));

        var recorded = TestGuard.TakeViolations();
        // Four refusals: the bare Check, the AtomicFile write and the two deeper paths. The first
        // one carries the stack.
        Check.Equal(4, recorded.Length);
        Check.Contains(recorded[0], "at Clink", "carries the stack trace");
    }

    [UnitTest]
    public static void A_write_under_the_true_local_folder_is_refused_in_test_mode()
    {
        Precondition();
        var local = TestGuard.TrueLocalDir;
        var target = Path.Combine(local, "updates", "test-guard-" + Guid.NewGuid().ToString("N") + ".json");

        Check.Throws<InvalidOperationException>(() => TestGuard.Check(target));

        try
        {
            Check.Contains(Check.Throws<InvalidOperationException>(() =>
                AtomicFile.WriteAllText(target, "{}")).Message, "real local Clink folder");
        }
        finally
        {
            foreach (var stray in new[] { target, target + ".tmp", target + ".bak" })
                try { File.Delete(stray); } catch { /* best effort */ }
        }

        Check.Throws<InvalidOperationException>(() => TestGuard.Check(local));
        // Three refusals: the bare Check, the AtomicFile write and the folder itself.
        Check.Equal(3, TestGuard.TakeViolations().Length);

        // The default updates folder in the real local tree.
        var defaultUpdates = Path.Combine(local, "updates");
        Check.Throws<InvalidOperationException>(() => TestGuard.Check(defaultUpdates));

        // A test that forgot to scratch the updater is stopped before the folder is touched.
        var saved = Updater.UpdatesDirOverride;
        try
        {
            // With no override, resolving UpdatesDir falls back to the real local folder and must
            // throw.
            Updater.UpdatesDirOverride = null;
            Check.Throws<InvalidOperationException>(() => _ = Updater.UpdatesDir);
        }
        finally
        {
            // Restored in finally, or every later updater test would reach the real folder.
            Updater.UpdatesDirOverride = saved;
        }
        // Two refusals: the default updates folder and the UpdatesDir getter.
        Check.Equal(2, TestGuard.TakeViolations().Length);

        // With the override back in place the updates folder is outside the real local tree.
        Check.False(TestGuard.IsUnderTrueRealDir(Updater.UpdatesDir, TestGuard.TrueLocalDir),
            "the runner's updates folder is scratch");
    }

    [UnitTest]
    public static void A_write_under_the_true_clips_folder_is_refused_in_test_mode()
    {
        Precondition();
        var clips = TestGuard.TrueClipsDir;
        Check.Throws<InvalidOperationException>(() => TestGuard.Check(
            Path.Combine(clips, "Clip " + Guid.NewGuid().ToString("N") + ".mp4")));
        Check.Throws<InvalidOperationException>(() => TestGuard.Check(
            Path.Combine(clips, "Screenshots", "a.png")));
        Check.Throws<InvalidOperationException>(() => TestGuard.Check(clips));
        Check.Equal(3, TestGuard.TakeViolations().Length);

        // The prefix does not swallow a sibling folder that starts the same way.
        Check.False(TestGuard.IsUnderTrueRealDir(clips + "-other", clips), "a sibling that starts the same is not inside");

        // The default folders a fresh Settings resolves to are not the real ones, and a copy
        // into the real clips folder is refused.
        var settings = new Settings();
        Check.False(TestGuard.IsUnderTrueRealDir(settings.ClipsFolder, clips),
            $"default clips folder: {settings.ClipsFolder}");
        Check.False(TestGuard.IsUnderTrueRealDir(ScreenshotService.FolderFor(settings), clips),
            $"default screenshots folder: {ScreenshotService.FolderFor(settings)}");
        // Source and destination both sit in the real clips folder; the copy is refused before the
        // missing source is ever opened.
        Check.Throws<InvalidOperationException>(() => SaveCopy.CopyAsync(
            Path.Combine(clips, "none.mp4"), Path.Combine(clips, "copy.mp4"),
            null, CancellationToken.None, true).GetAwaiter().GetResult());
        // One refusal for the copy, however many paths it checks.
        Check.Equal(1, TestGuard.TakeViolations().Length);
    }

    [UnitTest]
    public static void A_launch_is_refused_and_recorded_in_test_mode()
    {
        Precondition();
        using var dir = new TempDir();
        var nope = Path.Combine(dir.Path, "nope.exe");

        var refused = Check.Throws<InvalidOperationException>(() => TestGuard.CheckLaunch("a thing"));
        Check.Contains(refused.Message, "a thing");

        // The two forms the app really uses, and both are stopped before they get there.
        Check.Throws<InvalidOperationException>(() =>
            TestGuard.Start(new ProcessStartInfo(nope) { UseShellExecute = false }));
        // Besides the CheckLaunch call, each overload is refused and recorded, giving three in
        // all.
        Check.Throws<InvalidOperationException>(() => TestGuard.Start(nope, "--x"));

        var recorded = TestGuard.TakeViolations();
        Check.Equal(3, recorded.Length);
        Check.Contains(recorded[0], nameof(A_launch_is_refused_and_recorded_in_test_mode));
        Check.Contains(recorded[1], "nope.exe");
    }

    [UnitTest]
    public static void A_window_that_gets_a_handle_in_test_mode_is_recorded_and_closed_unless_allowed()
    {
        Precondition();

        var stray = new Window { Width = 10, Height = 10, ShowActivated = false, ShowInTaskbar = false };
        // Measure and Arrange give a layout but no window handle, so the sweep must not see this
        // one.
        stray.Measure(new Size(10, 10));
        stray.Arrange(new Rect(0, 0, 10, 10));
        TestGuard.SweepWindows();
        Check.Equal(0, TestGuard.ViolationCount, "a window that was only measured and arranged is not shown");

        var shown = new Window
        {
            Width = 10, Height = 10, Title = "guard-test-window",
            ShowActivated = false, ShowInTaskbar = false,
        };
        var allowed = new Window
        {
            Width = 10, Height = 10, Title = "guard-test-allowed",
            ShowActivated = false, ShowInTaskbar = false,
        };
        try
        {
            // The handle is what the sweep looks for; nothing has to be shown. A window that
            // is meant to stay is added to TestGuard.AllowedWindows.
            new System.Windows.Interop.WindowInteropHelper(shown).EnsureHandle();
            new System.Windows.Interop.WindowInteropHelper(allowed).EnsureHandle();
            // Must be added before the sweep, or the allowed window is recorded and closed like
            // the other.
            TestGuard.AllowedWindows.Add(allowed);

            TestGuard.SweepWindows();

            var recorded = TestGuard.TakeViolations();
            Check.Equal(1, recorded.Length);
            Check.Contains(recorded[0], "guard-test-window");
            Check.Contains(recorded[0], nameof(
                A_window_that_gets_a_handle_in_test_mode_is_recorded_and_closed_unless_allowed),
                "names the running test");
        }
        finally
        {
            // Taken out of the list so a later test's sweep does not treat this window as allowed.
            TestGuard.AllowedWindows.Remove(allowed);
            try { shown.Close(); } catch { /* already closed */ }
            try { allowed.Close(); } catch { /* already closed */ }
            try { stray.Close(); } catch { /* never shown */ }
        }
    }

    [UnitTest]
    public static void A_window_that_cancels_its_close_is_recorded_once_and_hidden()
    {
        Precondition();

        var window = new Window
        {
            Width = 10, Height = 10, Title = "guard-test-stubborn",
            ShowActivated = false, ShowInTaskbar = false,
        };
        var cancel = true;
        // The flag is captured, so finally can clear it and let the real close go through.
        window.Closing += (_, e) => e.Cancel = cancel;

        try
        {
            new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
            TestGuard.SweepWindows();
            Check.Equal(1, TestGuard.TakeViolations().Length);
            // When the close is cancelled the sweep hides the window, so it no longer shows.
            Check.False(window.IsVisible, "hidden after the cancelled close");

            // Not asked again on the next sweep: one window is one record.
            TestGuard.SweepWindows();
            Check.Equal(0, TestGuard.ViolationCount, "a second sweep does not record it again");
        }
        finally
        {
            // Cleared first, or the Closing handler would cancel this close as well.
            cancel = false;
            try { window.Close(); } catch { /* already closed */ }
        }
    }

    /// <summary>
    /// Run through the watched runner by the test below; not a test of its own. Its refusal
    /// fails it.
    /// </summary>
    public static void NestedProbe()
    {
        // Passes as an assertion; the refusal it records is what makes the watched runner fail the
        // probe.
        Check.Throws<InvalidOperationException>(() => TestGuard.CheckLaunch("the nested probe"));
    }

    /// <summary>
    /// A refusal recorded by a method run through the watched runner stays with that run: the
    /// test that started it drains only its own.
    /// </summary>
    [UnitTest]
    public static void A_nested_run_does_not_consume_the_refusals_of_the_test_that_started_it()
    {
        Precondition();

        // A refusal of our own before the nested run: if the nested probe's refusal landed in
        // the same log this test would drain, the assertion below would see two and name the
        // wrong one.
        Check.Throws<InvalidOperationException>(() => TestGuard.CheckLaunch("the outer test's own refusal"));

        // The runner keeps the nested run's refusals apart, so the outer log is left with only its
        // own.
        var outcome = TestRunner.ExecuteWatched(
            typeof(TestGuardTests).GetMethod(nameof(NestedProbe))!, false);

        Check.Equal(TestState.Failed, outcome.State, "the probe's own refusal fails the probe");
        Check.Contains(outcome.Text ?? "", "the nested probe");

        var recorded = TestGuard.TakeViolations();
        Check.Equal(1, recorded.Length);
        Check.Contains(recorded[0], "the outer test's own refusal");
    }

    [UnitTest]
    public static void A_write_outside_the_true_real_folder_is_not_refused()
    {
        // The other half of the contract: a write to scratch goes through.
        using var dir = new TempDir();
        var ok = dir.File("a.json");
        AtomicFile.WriteAllText(ok, "{}");
        Check.True(File.Exists(ok));
        // No Precondition here, but a nonzero count still shows the scratch write was refused.
        Check.Equal(0, TestGuard.ViolationCount, "a write to scratch is not refused");
    }

    [UnitTest]
    public static void The_real_folder_check_is_a_plain_path_comparison()
    {
        // Exact folder, and anything deeper in it.
        Check.True(TestGuard.IsUnderTrueRealDir(@"C:\Users\Someone\AppData\Roaming\Clink",
            @"C:\Users\Someone\AppData\Roaming\Clink"));
        Check.True(TestGuard.IsUnderTrueRealDir(
            @"C:\Users\Someone\AppData\Roaming\Clink\settings.json",
            @"C:\Users\Someone\AppData\Roaming\Clink"));
        // Case and dot segments are normalised first, so an upper-cased path through a\.. still
        // counts as inside.
        Check.True(TestGuard.IsUnderTrueRealDir(
            @"C:\Users\Someone\AppData\Roaming\Clink".ToUpperInvariant() + @"\a\..\b.json",
            @"C:\Users\Someone\AppData\Roaming\Clink"));

        // A sibling folder that starts with the same name is not inside it.
        Check.False(TestGuard.IsUnderTrueRealDir(
            @"C:\Users\Someone\AppData\Roaming\Clink-dev\settings.json",
            @"C:\Users\Someone\AppData\Roaming\Clink"), "a sibling that starts the same is not inside");
        Check.False(TestGuard.IsUnderTrueRealDir(
            @"C:\Users\Someone\AppData\Roaming\settings.json",
            @"C:\Users\Someone\AppData\Roaming\Clink"));

        // The path resolves to Roaming\x.json, which is outside the folder.
        Check.False(TestGuard.IsUnderTrueRealDir(
            @"C:\Users\Someone\AppData\Roaming\Clink\..\x.json",
            @"C:\Users\Someone\AppData\Roaming\Clink"), "dot segments are resolved");
    }

    [UnitTest]
    public static void In_test_mode_the_settings_folders_never_resolve_to_the_true_real_folder()
    {
        // Under test, every settings path resolves away from the real folder.
        var realUser = TestGuard.TrueRealDir;
        Check.True(TestGuard.Active);
        Check.False(TestGuard.IsUnderTrueRealDir(Settings.Dir), $"Settings.Dir: {Settings.Dir}");
        Check.False(TestGuard.IsUnderTrueRealDir(Settings.RealDir), $"Settings.RealDir: {Settings.RealDir}");
        Check.False(TestGuard.IsUnderTrueRealDir(Settings.FilePath), $"Settings.FilePath: {Settings.FilePath}");

        Check.NotEqual(realUser, Settings.Dir);
        Check.NotEqual(realUser, Settings.RealDir);

        // And what a Settings save does reach is this run's scratch folder.
        Check.NotNull(TestGuard.StartupScratch);
        // The startup scratch is where a Settings save lands under test.
        Check.False(TestGuard.IsUnderTrueRealDir(TestGuard.StartupScratch!), $"startup scratch: {TestGuard.StartupScratch}");
    }
}
