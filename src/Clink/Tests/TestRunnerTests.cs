/*
 * Tests the test harness itself, in three layers. The checks (Equal, Throws, Near and the rest)
 * must pass and fail as named. TestRunner.Execute turns a single method into a pass, fail or skip
 * outcome. TestRunner.Session runs a list of named methods under a watchdog: it hands the run to
 * another thread when a test overruns and reports through the line, exit, restore, cleanup and
 * refusal callbacks it is given. The private bodies below carry no [UnitTest] attribute and are
 * looked up by reflection. The two static events are shared between a test and the bodies it runs,
 * so each test that uses them first replaces them and sets them in a finally block to let stuck
 * threads go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Clink.Services;

namespace Clink.Tests;

using static Check;

/// <summary>The harness itself (registry, runner, checks) and its plumbing.</summary>
internal static class TestRunnerTests
{
    [UnitTest]
    public static void A_test_starts_with_the_settings_and_clip_index_in_a_scratch_folder()
    {
        // A run of the tests (here in-process: the run is its own instance) never sees the
        // user's settings or his clip list: a test that changes a setting or adds a clip
        // only ever writes to Settings.Dir / ClipLibrary.IndexPath, and neither of these
        // may lie under the real folder.
        var real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Clink");
        // Each redirect is checked in two steps: first that it is set, then that it does not start
        // with the real AppData\Clink folder, compared case-insensitively as Windows paths are.
        NotNull(Settings.DirOverride, "Settings.DirOverride");
        NotEqual(real, Settings.Dir);
        False(Settings.FilePath.StartsWith(real, StringComparison.OrdinalIgnoreCase),
            "settings.json is not the real one");
        NotNull(ClipLibrary.IndexPathOverride, "ClipLibrary.IndexPathOverride");
        False(ClipLibrary.IndexPathOverride.StartsWith(real, StringComparison.OrdinalIgnoreCase),
            "clips.json is not the real one");
        // This also runs on the test run's own instance, so a dev-mode flag would show here.
        False(AppController.IsDev, "a test run is never a --dev instance");
    }

    [UnitTest]
    public static void Equal_compares_sequences_item_by_item_and_names_the_first_difference()
    {
        // The whole point of Equals: a list against a list with one item different says so,
        // not just "two sequences differ" from Enumerable.SequenceEqual.
        Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 3 });
        // A List and an array holding the same items compare equal, so Equal looks at the items
        // and not at the collection type.
        Equal(new List<string> { "a", "b" }, new[] { "a", "b" }.ToList());
        // The inner arrays are separate instances, so this passes only if they too are compared by
        // their contents.
        Equal(new[] { new[] { 1 }, new[] { 2, 3 } }, new[] { new[] { 1 }, new[] { 2, 3 } }); // nested
        Equal<object>(null, null);
        Equal("a", "a"); // the single-item paths keep theirs, strings included

        // The arrays first differ at index 1 (2 against 5), so the message names item 1 with both
        // values, counting from zero.
        var oneDiffers = Throws<TestFailure>(() => Equal(new[] { 1, 2, 3 }, new[] { 1, 5, 3 }));
        Contains(oneDiffers.Message, "item 1");
        Contains(oneDiffers.Message, "expected 2 but was 5");

        // Three expected items against two actual ones are reported as a length difference before
        // any item is compared.
        Contains(Throws<TestFailure>(() => Equal(new[] { 1, 2, 3 }, new[] { 1, 2 })).Message,
            "expected 3 item(s)"); // a length difference
        // Strings are compared case-sensitively, and a null against a value fails.
        Throws<TestFailure>(() => Equal("a", "A"));
        Throws<TestFailure>(() => Equal("a", null));
        // NotEqual uses the same item-by-item comparison, so two distinct arrays with equal items
        // count as equal and the check fails.
        Throws<TestFailure>(() => NotEqual(new[] { 1 }, new[] { 1 }));
    }

    [UnitTest]
    public static void Throws_returns_the_exception_and_fails_without_one()
    {
        // Throws<T> accepts a derived exception type and returns it typed as T, hence the cast to
        // read ParamName.
        var caught = Throws<ArgumentException>(() => throw new ArgumentOutOfRangeException("x"));
        Equal("x", ((ArgumentOutOfRangeException)caught).ParamName); // the derived one matches the base type
        // An action that throws nothing fails the check, and so does one that throws an unrelated
        // type; in that case the message names the type that was thrown.
        Contains(Throws<TestFailure>(() => Throws<InvalidOperationException>(() => { })).Message, "nothing was thrown");
        Contains(Throws<TestFailure>(() => Throws<InvalidOperationException>(() => throw new FormatException("f"))).Message,
            "FormatException");
    }

    [UnitTest]
    public static void The_other_checks_pass_and_fail_as_named()
    {
        True(true);
        False(false);
        Null(null);
        NotNull("x");
        // |1.0 - 1.0000004| is 4e-7, inside the tolerance of 1e-6; the next line passes with 0.4
        // against 0.5.
        Near(1.0, 1.0000004, 1e-6);
        Near(10.0, 10.4, 0.5);
        Contains("hello world", "o w");
        DoesNotContain("hello", "z");

        // And each names what went wrong (Throws with a message to keep):
        Throws<TestFailure>(() => True(false, "why")); Contains(Throws<TestFailure>(() => True(false, "why")).Message, "why");
        Throws<TestFailure>(() => False(true));
        Throws<TestFailure>(() => Null("x"));
        Throws<TestFailure>(() => NotNull(null));
        Throws<TestFailure>(() => Near(1.0, 2.0, 1e-6));
        // NaN is never near any value, whatever the tolerance.
        Throws<TestFailure>(() => Near(1.0, double.NaN, 1e-6));
        Throws<TestFailure>(() => Contains("abc", "z"));
        Throws<TestFailure>(() => DoesNotContain("abc", "b"));
        Throws<TestFailure>(() => Fail("no"));
    }

    /// <summary>
    /// Found by GetMethod with NonPublic | Static and handed to TestRunner.Execute; Skip's text
    /// becomes the outcome's Text.
    /// </summary>
    private static void SkipsForAMissingFeature()
    {
        Skip("no AAC encoder here");
    }

    private static void Passes()
    {
    }

    private static void Fails()
    {
        Fail("nope");
    }

    [UnitTest]
    public static void A_skipped_test_is_counted_apart_and_a_failure_only_when_nothing_may_be_skipped()
    {
        // A skip is not a pass: it is reported as a skip and says why, and it turns into a
        // failure exactly when skipping is not allowed (under CLINK_TESTS_NO_SKIP).
        var skipping = typeof(TestRunnerTests).GetMethod(nameof(SkipsForAMissingFeature),
            BindingFlags.NonPublic | BindingFlags.Static)!;

        // The second argument false allows skipping, so the outcome is Skipped and carries the
        // reason unchanged.
        var outcome = TestRunner.Execute(skipping, false);
        Equal(TestState.Skipped, outcome.State);
        Equal("no AAC encoder here", outcome.Text);

        // With skipping not allowed the same body fails, and the text keeps the reason and names
        // CLINK_TESTS_NO_SKIP so the cause is visible.
        var gate = TestRunner.Execute(skipping, true);
        Equal(TestState.Failed, gate.State, "CLINK_TESTS_NO_SKIP turns a skip into a failure");
        Contains(gate.Text, "no AAC encoder here");
        Contains(gate.Text, "CLINK_TESTS_NO_SKIP");

        // And the others stay as they are.
        var passing = typeof(TestRunnerTests).GetMethod(nameof(Passes), BindingFlags.NonPublic | BindingFlags.Static)!;
        // A pass stays a pass even when skipping is not allowed.
        Equal(TestState.Passed, TestRunner.Execute(passing, true).State);
        var failing = typeof(TestRunnerTests).GetMethod(nameof(Fails), BindingFlags.NonPublic | BindingFlags.Static)!;
        var failed = TestRunner.Execute(failing, false);
        Equal(TestState.Failed, failed.State);
        // A failure's text is exactly the message given to Fail.
        Equal("nope", failed.Text);
    }

    /// <summary>A test body that stays stuck until the test releases it (or a minute has passed).</summary>
    private static void HoldsUntilReleased() => s_hold.Wait(TimeSpan.FromSeconds(60));

    /// <summary>
    /// Maps method names to MethodInfo for a Session; the null-forgiving operator means a misspelt
    /// name yields a null Method. Callers rename the entries T0, T1, ... by index so output lines
    /// can be matched by position.
    /// </summary>
    private static List<(string Name, MethodInfo Method)> Methods(params string[] names) =>
        names.Select(n => (n, typeof(TestRunnerTests).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Static)!)).ToList();

    [UnitTest]
    public static void A_test_over_its_time_limit_is_reported_as_timed_out_and_the_run_goes_on()
    {
        // A fresh event is needed because an earlier test left s_hold set, and HoldsUntilReleased
        // would then return at once.
        s_hold = new ManualResetEventSlim();
        var lines = new List<string>();
        var exited = -1;
        var tests = Methods(nameof(Passes), nameof(HoldsUntilReleased), nameof(Fails), nameof(Passes))
            .Select((m, i) => ($"T{i}", m.Method)).ToList();
        // A 1 s limit for T1. Lines are added under a lock because after a timeout the remaining
        // tests report from another thread.
        var session = new TestRunner.Session(tests, false, TimeSpan.FromSeconds(1), () => { }, () => { }, () => { },
            l => { lock (lines) lines.Add(l); }, c => exited = c, null, true, null, null);
        // Run goes on its own thread because the thread running T1 stays blocked until s_hold is
        // set. IsBackground keeps it from holding the process open.
        var runner = new Thread(() => session.Run()) { IsBackground = true };
        try
        {
            runner.Start();
            // Done is signalled when the run ends, even though the original thread is still stuck
            // in T1.
            True(session.Done.WaitOne(TimeSpan.FromSeconds(30)), "the run finished although a test is stuck");
            string[] got;
            lock (lines) got = lines.ToArray();
            True(got[0].StartsWith("PASS  T0"), got[0]);
            // T1 is failed by the watchdog after its 1 s limit, and T2 and T3 still run and report
            // in order.
            True(got[1].StartsWith("FAIL  T1  timed out after 1 s"), got[1]);
            True(got[2].StartsWith("FAIL  T2  nope"), "the run went on with the next test: " + got[2]);
            True(got[3].StartsWith("PASS  T3"), got[3]);
            // Only the part before " (" is compared.
            Equal("2 passed, 2 failed, 0 skipped", got[4].Substring(0, got[4].IndexOf(" (", StringComparison.Ordinal)));
            // T2 and T3 ran after the timeout, hence "2 tests" in the best-effort note.
            Equal("2 tests ran after a timeout on a non-UI thread; their results are best effort", got[5]);
            Equal(6, got.Length);
            Equal(2, session.Failed);
            // 1 s is already below AfterTimeoutLimit (10 s), so the timeout does not change it.
            Equal(TimeSpan.FromSeconds(1), session.CurrentLimit, "a limit below the cap stays as it is");
            // The exit callback gets the failure count, 2 here, when the run was taken over.
            Equal(2, exited, "a takeover ends the process with the number of failures");
        }
        finally
        {
            // Releases T1's body so the original thread can return; the join below checks that it
            // does.
            s_hold.Set();
        }
        True(runner.Join(TimeSpan.FromSeconds(30)), "the stuck test, once released, lets its thread go");
        // The released thread adds no late line for T1.
        lock (lines) Equal(6, lines.Count);
    }

    [UnitTest]
    public static void A_test_within_its_time_limit_is_not_touched_by_the_watchdog()
    {
        var lines = new List<string>();
        var exited = -1;
        var tests = Methods(nameof(Passes), nameof(SkipsForAMissingFeature), nameof(Fails))
            .Select((m, i) => ($"T{i}", m.Method)).ToList();
        // With a 60 s limit nothing overruns, so Run finishes on the calling thread and returns
        // the failure count itself.
        var session = new TestRunner.Session(tests, false, TimeSpan.FromSeconds(60), () => { }, () => { }, () => { },
            lines.Add, c => exited = c, null, true, null, null);
        var failed = session.Run();
        Equal(1, failed);
        // Three results plus the summary line; a skip is listed and counted apart from passes and
        // failures.
        Equal(4, lines.Count);
        True(lines[0].StartsWith("PASS  T0"), lines[0]);
        True(lines[1].StartsWith("SKIP  T1"), lines[1]);
        True(lines[2].StartsWith("FAIL  T2  nope"), lines[2]);
        True(lines[3].StartsWith("1 passed, 1 failed, 1 skipped"), lines[3]);
        DoesNotContain(string.Join("\n", lines), "timed out");
        // Done is set on a normal finish too; WaitOne(0) checks it without waiting.
        True(session.Done.WaitOne(0), "done");
        // The exit callback is left uncalled when there was no takeover.
        Equal(-1, exited, "no takeover, so the process is not ended by the session");
    }

    [UnitTest]
    public static void The_time_limit_comes_from_CLINK_TEST_TIMEOUT_S_or_is_the_default()
    {
        Equal("CLINK_TEST_TIMEOUT_S", "CLINK_TEST_TIMEOUT_S");
        Equal(TimeSpan.FromSeconds(120), TestRunner.DefaultTimeout);
        Equal(TestRunner.DefaultTimeout, TestRunner.TimeoutFrom(null));
        Equal(TimeSpan.FromSeconds(5), TestRunner.TimeoutFrom("5"));
        // 0.5 is positive but below the 1 s minimum, so it is raised to 1 s.
        Equal(TimeSpan.FromSeconds(1), TestRunner.TimeoutFrom("0.5"), "below the minimum of 1 s: raised to it");
        // Unlike 0.5, zero and negatives are not raised to the minimum. They, NaN, empty text,
        // non-numbers, the large 1e9 and text with a unit suffix all fall back to the 120 s
        // default.
        foreach (var text in new[] { "", "abc", "0", "-3", "NaN", "1e9", "120s" })
            Equal(TestRunner.DefaultTimeout, TestRunner.TimeoutFrom(text), "'" + text + "' is no limit");
    }

    [UnitTest]
    public static void The_time_limit_is_at_least_a_second_and_the_run_says_which_limit_it_uses()
    {
        // ParseTimeout returns the same limit as TimeoutFrom and also gives a note through out:
        // 0.001 becomes 1 s with a note naming the minimum.
        Equal(TimeSpan.FromSeconds(1), TestRunner.ParseTimeout("0.001", out var raised));
        Contains(raised, "1 s");
        Contains(raised, "minimum");

        Equal(TimeSpan.FromSeconds(7.5), TestRunner.ParseTimeout("7.5", out var taken));
        Contains(taken, "Time limit per test: 7.5 s");

        // An unset variable gives the default and no note at all, while invalid text gives a
        // warning that quotes it and names the 120 s default.
        Equal(TestRunner.DefaultTimeout, TestRunner.ParseTimeout(null, out var unset));
        Null(unset, "unset: no note");

        Equal(TestRunner.DefaultTimeout, TestRunner.ParseTimeout("120s", out var invalid));
        Contains(invalid, "Warning");
        Contains(invalid, "'120s'");
        Contains(invalid, "default of 120 s");
    }

    [UnitTest]
    public static void The_watchdog_does_not_run_under_a_debugger_unless_a_limit_is_asked_for()
    {
        // Going by the messages, the first argument stands for an attached debugger and the second
        // for the variable's text. An empty value counts as unset, and only an explicit limit
        // turns watching back on.
        True(TestRunner.ShouldWatch(false, null));
        False(TestRunner.ShouldWatch(true, null), "a pause in the debugger is no hang");
        False(TestRunner.ShouldWatch(true, ""));
        True(TestRunner.ShouldWatch(true, "30"), "an explicit limit is honoured");

        s_hold = new ManualResetEventSlim();
        var lines = new List<string>();
        // The timer releases T0 after 500 ms, well past the 100 ms limit below, so a watchdog
        // would have timed it out.
        var release = new Timer(_ => s_hold.Set(), null, 500, Timeout.Infinite);
        var exited = -1;
        var tests = Methods(nameof(HoldsUntilReleased), nameof(Passes))
            .Select((m, i) => ($"T{i}", m.Method)).ToList();
        // The bool after the null restore callback is false here, so this session runs with no
        // watchdog.
        var session = new TestRunner.Session(tests, false, TimeSpan.FromMilliseconds(100), () => { }, () => { }, () => { },
            lines.Add, c => exited = c, null, false, null, null);
        try
        {
            // T0 outran its limit but still passed, so Run returns 0 failures.
            Equal(0, session.Run());
        }
        finally
        {
            // The timer is disposed first. Its callback reads the static s_hold when it fires, so
            // a late tick could release an event a later test has put there.
            release.Dispose();
            s_hold.Set();
        }
        DoesNotContain(string.Join("\n", lines), "timed out");
        True(lines[0].StartsWith("PASS  T0"), lines[0]);
        // Index 1 is T1's PASS line, and index 2 is the summary.
        True(lines[2].StartsWith("2 passed, 0 failed"), lines[2]);
        Equal(-1, exited);
    }

    [UnitTest]
    public static void After_a_timeout_the_limit_drops_and_the_run_says_its_results_are_best_effort()
    {
        Equal(TimeSpan.FromSeconds(10), TestRunner.AfterTimeoutLimit);

        s_hold = new ManualResetEventSlim();
        var lines = new List<string>();
        var exited = -1;
        // Starts at 800 ms, with 500 ms given as the limit after a timeout in place of the 10 s
        // default.
        var session = new TestRunner.Session(
            Methods(nameof(HoldsUntilReleased), nameof(HoldsUntilReleased), nameof(Passes))
                .Select((m, i) => ($"T{i}", m.Method)).ToList(),
            false, TimeSpan.FromMilliseconds(800), () => { }, () => { }, () => { },
            l => { lock (lines) lines.Add(l); }, c => exited = c, null, true, TimeSpan.FromMilliseconds(500), null);
        Equal(TimeSpan.FromMilliseconds(800), session.CurrentLimit);
        var runner = new Thread(() => session.Run()) { IsBackground = true };
        try
        {
            runner.Start();
            True(session.Done.WaitOne(TimeSpan.FromSeconds(30)), "the run finished");
            // After T0's timeout the limit drops from 800 ms to 500 ms for the rest of the run.
            Equal(TimeSpan.FromMilliseconds(500), session.CurrentLimit, "lowered after the first timeout");
            string[] got;
            lock (lines) got = lines.ToArray();
            True(got[0].StartsWith("FAIL  T0  timed out after 0.8 s"), got[0]);
            // T1 holds as well and is timed out after the lowered 0.5 s. T2 still passes on the
            // thread that took over.
            True(got[1].StartsWith("FAIL  T1  timed out after 0.5 s"), "the second one got the short limit: " + got[1]);
            True(got[2].StartsWith("PASS  T2"), got[2]);
            True(got[3].StartsWith("1 passed, 2 failed, 0 skipped"), got[3]);
            // T1 and T2 both ran after the first timeout, hence "2 tests".
            Equal("2 tests ran after a timeout on a non-UI thread; their results are best effort", got[4]);
            Equal(5, got.Length);
            Equal(2, exited);
        }
        finally
        {
            s_hold.Set();
        }
        True(runner.Join(TimeSpan.FromSeconds(30)));

        // A limit below the one used after a timeout stays as it is.
        var shortRun = new TestRunner.Session(
            Methods(nameof(Passes)).Select((m, i) => ($"T{i}", m.Method)).ToList(),
            false, TimeSpan.FromSeconds(3), () => { }, () => { }, () => { }, _ => { }, _ => { }, null, true, null, null);
        // 3 s is below the 10 s after-timeout limit, so the session keeps it from the start.
        Equal(TimeSpan.FromSeconds(3), shortRun.CurrentLimit);
    }

    /// <summary>
    /// Signals s_entered, so a test knows which thread reached this body, then blocks like
    /// HoldsUntilReleased.
    /// </summary>
    private static void SignalsThenHolds()
    {
        s_entered.Set();
        s_hold.Wait(TimeSpan.FromSeconds(60));
    }

    [UnitTest]
    public static void After_a_takeover_the_real_paths_are_not_put_back()
    {
        var restored = 0;
        var cleaned = 0;
        var exited = -1;

        // A run that ends normally puts the real paths back, then cleans up.
        var normal = new TestRunner.Session(
            Methods(nameof(Passes)).Select((m, i) => ($"T{i}", m.Method)).ToList(),
            false, TimeSpan.FromSeconds(60), () => { }, () => { },
            () =>
            {
                Equal(1, restored, "restore comes before cleanup");
                cleaned++;
            },
            _ => { }, c => exited = c, () => restored++, true, null, null);
        normal.Run();
        Equal(1, restored);
        Equal(1, cleaned);
        Equal(-1, exited);

        restored = 0;
        cleaned = 0;
        s_hold = new ManualResetEventSlim();
        // T0 overruns its 1 s limit, so the run is taken over. After that, cleanup runs once and
        // the exit callback gets 1, but restore must not run.
        var stuck = new TestRunner.Session(
            Methods(nameof(HoldsUntilReleased), nameof(Passes)).Select((m, i) => ($"T{i}", m.Method)).ToList(),
            false, TimeSpan.FromSeconds(1), () => { }, () => { }, () => cleaned++,
            _ => { }, c => exited = c, () => restored++, true, null, null);
        var runner = new Thread(() => stuck.Run()) { IsBackground = true };
        try
        {
            runner.Start();
            True(stuck.Done.WaitOne(TimeSpan.FromSeconds(30)), "done");
            Equal(0, restored, "the real paths are not put back after a takeover");
            Equal(1, cleaned);
            Equal(1, exited);
        }
        finally
        {
            s_hold.Set();
        }
        True(runner.Join(TimeSpan.FromSeconds(30)));
        // Releasing the stuck body afterwards still does not make the original thread restore.
        Equal(0, restored, "nor when the stuck test lets go");
    }

    [UnitTest]
    public static void A_hook_that_throws_after_the_takeover_leaves_the_finish_to_the_takeover_thread()
    {
        s_hold = new ManualResetEventSlim();
        s_entered = new ManualResetEventSlim();
        var gate = new ManualResetEventSlim();
        var hookCalls = 0;
        var restored = 0;
        var cleaned = 0;
        var exited = -1;
        var lines = new List<string>();
        Exception escaped = null;

        var tests = Methods(nameof(Passes), nameof(SignalsThenHolds), nameof(Passes))
            .Select((m, i) => ($"T{i}", m.Method)).ToList();
        // A 3 s limit. Only the first hook call blocks on gate and then throws. T0 is timed out
        // while it is blocked, and T1 then runs on the takeover thread.
        var session = new TestRunner.Session(tests, false, TimeSpan.FromSeconds(3),
            () =>
            {
                // Only the first call (on the thread that is later superseded) hangs, then throws.
                if (Interlocked.Increment(ref hookCalls) != 1)
                    return;
                gate.Wait(TimeSpan.FromSeconds(60));
                throw new InvalidOperationException("the hook failed");
            },
            () => { },
            () => Interlocked.Increment(ref cleaned),
            l => { lock (lines) lines.Add(l); },
            c => exited = c,
            () => Interlocked.Increment(ref restored),
            true, null, null);
        var runner = new Thread(() =>
        {
            try
            {
                session.Run();
            }
            catch (Exception e)
            {
                escaped = e;
            }
        }) { IsBackground = true };
        try
        {
            runner.Start();
            // s_entered is set by T1's body, so the takeover thread is now inside T1.
            True(s_entered.Wait(TimeSpan.FromSeconds(30)), "the takeover thread is running a test");
            // Lets the blocked hook on the superseded thread throw.
            gate.Set();
            // Gives that exception time to reach the session. The thread must then still be alive,
            // waiting for the takeover thread rather than finishing the run.
            Thread.Sleep(200);
            True(runner.IsAlive, "the superseded thread waits for the takeover instead of finishing");
            Equal(0, cleaned, "no cleanup while the takeover thread is still running tests");
            Equal(0, restored);
            Equal(-1, exited);
            // Lets T1 finish, so the takeover thread runs T2 and then completes the run.
            s_hold.Set();
            True(session.Done.WaitOne(TimeSpan.FromSeconds(30)), "the takeover thread finished the run");
        }
        finally
        {
            s_hold.Set();
            gate.Set();
        }
        True(runner.Join(TimeSpan.FromSeconds(30)));
        // Run on the superseded thread returns without rethrowing the hook's exception.
        Null(escaped, "the hook's exception is not rethrown by a superseded thread");
        Equal(1, cleaned);
        Equal(0, restored);
        // T0 is the only failure, so the takeover exits with 1.
        Equal(1, exited, "only T0 (timed out) failed: the takeover exits with the failure count");
        lock (lines) Contains(string.Join("\n", lines), "2 tests ran after a timeout");
    }

    [UnitTest]
    public static void A_save_queued_by_a_background_thread_lands_in_the_scratch_folder_not_in_the_real_one()
    {
        // Needs the WPF Application's dispatcher, and this test must be on its thread so that
        // queued work waits until the dispatcher processes it.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        NotNull(dispatcher, "the tests run in a process with an Application");
        True(dispatcher.CheckAccess(), "and on its UI thread");

        using (var scratch = new TempDir())
        using (var home = new TempDir())
        {
            var realDir = home.File("AppData\\Roaming\\Clink");
            Settings.DirOverride = scratch.Path;
            Settings.RealDirOverride = realDir;
            string dirWhenRun = null;
            var wroteScratch = false;

            // Saves from a background thread. The check below expects nothing on disk after the
            // join, so the write is deferred to the dispatcher queue.
            var saver = new Thread(() => Settings.FromJson("{}").Save());
            saver.Start();
            True(saver.Join(TimeSpan.FromSeconds(30)));
            // Queued after the save. It records where Settings pointed and whether the file
            // existed by the time the queue was worked through.
            dispatcher.BeginInvoke(new Action(() =>
            {
                dirWhenRun = Settings.Dir;
                wroteScratch = File.Exists(Settings.FilePath);
            }));
            False(File.Exists(scratch.File("settings.json")), "the save has not run yet");

            // An empty run whose cleanup is TestRunner.EndOfRun for the scratch folder; the checks
            // below show the queued work ran before Run returned.
            var session = new TestRunner.Session(new List<(string, MethodInfo)>(), false, TimeSpan.FromSeconds(60),
                () => { }, () => { }, () => TestRunner.EndOfRun(scratch.Path), _ => { }, _ => { }, null, true, null, null);
            Equal(0, session.Run());
            Equal(scratch.Path, dirWhenRun, "the queued work ran before the end of the run, in the scratch folder");
            True(wroteScratch, "the save was written there");
            False(Directory.Exists(realDir), "nothing was written to the real folder");
            False(File.Exists(Path.Combine(realDir, "settings.json")));
            Equal(scratch.Path, Settings.Dir, "the settings were not pointed back at the real folder");
            Equal(realDir, Settings.RealDir);
        }
    }

    [UnitTest]
    public static void A_refusal_outside_any_test_fails_the_run_after_the_cleanup()
    {
        var lines = new List<string>();
        var cleaned = false;
        var tests = Methods(nameof(Passes)).Select((m, i) => ($"T{i}", m.Method)).ToList();
        // The last callback lists refusals. It is asked only after cleanup, and each message
        // becomes a FAIL line marked "(after the last test)" that adds to the failure count.
        var session = new TestRunner.Session(tests, false, TimeSpan.FromSeconds(60), () => { }, () => { },
            () => cleaned = true, lines.Add, _ => { }, null, true, null,
            () =>
            {
                True(cleaned, "asked after the cleanup");
                return new[] { "test guard: a write was refused" };
            });
        // One refusal on top of a passing test gives 1 failure, so Run returns 1.
        Equal(1, session.Run());
        Equal(3, lines.Count);
        True(lines[0].StartsWith("PASS  T0"), lines[0]);
        Equal("FAIL  (after the last test)  test guard: a write was refused", lines[1]);
        True(lines[2].StartsWith("1 passed, 1 failed, 0 skipped"), lines[2]);
    }

    [UnitTest]
    public static void TempDir_exists_while_used_and_is_removed_after()
    {
        string path;
        // Each TempDir is a new folder under %TEMP%\clink-unittest, distinct per instance. It is
        // removed on Dispose even with files in it.
        using (var dir = new TempDir())
        {
            path = dir.Path;
            True(Directory.Exists(path));
            True(path.StartsWith(Path.Combine(Path.GetTempPath(), "clink-unittest"), StringComparison.OrdinalIgnoreCase),
                "under %TEMP%\\clink-unittest");
            File.WriteAllText(dir.File("a.txt"), "x");
            True(File.Exists(dir.File("a.txt")));
            using (var other = new TempDir())
                NotEqual(path, other.Path);
        }
        False(Directory.Exists(path));
    }

    /// <summary>
    /// Replaced by each test that uses them, and set in finally blocks. The initial instances only
    /// keep a body from meeting null if it runs before a test replaces them.
    /// </summary>
    private static ManualResetEventSlim s_hold = new ManualResetEventSlim();
    private static ManualResetEventSlim s_entered = new ManualResetEventSlim();
}
