using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Threading;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;
using Timer = System.Threading.Timer;

namespace Clink.Tests;

internal static class TestRunner
{
    private const string TestNamespace = "Clink.Tests";

    /// <summary>Set to 1 and CI turns a skip into a failure, so a test can never
    /// pass by not running.</summary>
    internal const string NoSkipVariable = "CLINK_TESTS_NO_SKIP";

    /// <summary>Seconds a test may run before the run counts it as hung and
    /// moves on, 120 by default, at least 1. A hung test prints itself instead
    /// of dying in silence, and the run goes on instead of stopping.</summary>
    internal const string TimeoutVariable = "CLINK_TEST_TIMEOUT_S";

    /// <summary>120 seconds, when no limit is asked for.</summary>
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(120);

    /// <summary>The lowest limit per test a value may ask for.</summary>
    internal static readonly TimeSpan MinimumTimeout = TimeSpan.FromSeconds(1);

    /// <summary>The longest any test may run once a test has timed out, be the
    /// limit what it may: the tests after it run beside a thread that is still
    /// busy.</summary>
    internal static readonly TimeSpan AfterTimeoutLimit = TimeSpan.FromSeconds(10);

    /// <summary>An update feed trusted under keys made for the run, built once.</summary>
    private static readonly Lazy<FeedTrust> TestFeed = new(
        () => FeedTrust.Create("https://cdn.example/clink/", [Key()], [Key()]));

    /// <summary>
    /// What went wrong besides the test's own result. A fake has to refuse
    /// anything nobody faked, or a test would be about its own assumption and
    /// pass whatever the code did.
    /// </summary>
    private static readonly List<string> s_strays = [];

    /// <summary>The public half of a fresh P-256 key, as Base64.</summary>
    internal static string Key()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A new key pair is made on every call, so each key in the test feed is a different one.
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Called by code only a test reaches, such as a fake when nobody supplied
    /// one, before it fails: the code under test can swallow the failure, and
    /// then nothing in the run points at what it did.
    /// </summary>
    internal static void RecordStray(string what)
    {
        lock (s_strays)
        {
            s_strays.Add(what);
        }
    }

    /// <summary>
    /// One test, then the work it left queued on the UI and its windows: any
    /// unfaked call recorded meanwhile fails the test. What was recorded before
    /// it is set aside and handed back afterwards.
    /// </summary>
    internal static TestOutcome ExecuteWatched(MethodInfo method, bool noSkip)
    {
        // Strays recorded before this test, for example by an earlier test's background work, are
        // set aside so they do not fail this test.
        List<string> inherited;
        lock (s_strays)
        {
            // This copies the list before clearing it, so the set-aside entries survive the Clear.
            inherited = [.. s_strays];
            s_strays.Clear();
        }
        // Leftovers already on this thread are not this test's doing.
        string[] before = TestGuard.TakeViolations();
        try
        {
            TestOutcome outcome = Execute(method, noSkip);

            // Work a test queued but never waited for runs after the body returns:
            // the UI drains first so an event handler still queued counts as part
            // of the test, not the next one, and the windows close too.
            DrainUi();
            TestGuard.SweepWindows();
            foreach (string violation in TestGuard.TakeViolations())
            {
                RecordStray(violation);
            }

            string[] strays;
            lock (s_strays)
            {
                strays = [.. s_strays];
            }
            // With no strays the test's own result stands, whether it passed, failed or was
            // skipped.
            if (strays.Length == 0) return outcome;

            // Say what it was, not only where: the same kind of error attributed
            // to a different test is otherwise read as an unrelated new failure.
            string detail = $"{strays.Length} unfaked call(s) ("
                + "swallowed by the code under test or not), first: " + strays[0];
            // A skip that made unfaked calls becomes a failure. An existing failure keeps its own
            // text, with the strays added after it.
            return new(TestState.Failed,
                outcome.State == TestState.Failed ? outcome.Text + "; also " + detail : detail);
        }
        finally
        {
            lock (s_strays)
            {
                s_strays.Clear();
                // The strays from this test are discarded; only the ones set aside beforehand come
                // back.
                s_strays.AddRange(inherited);
            }
            TestGuard.AddViolations(before);
        }
    }

    /// <summary>
    /// Runs a test method: it must be static, take nothing and return nothing.
    /// A skip fails when <see cref="NoSkipVariable"/> says so.
    /// </summary>
    internal static TestOutcome Execute(MethodInfo method, bool noSkip)
    {
        // Instance or parameterized methods are still discovered, so they show up here as failures
        // instead of being silently left out.
        if (!method.IsStatic || method.GetParameters().Length != 0 || method.ReturnType != typeof(void))
        {
            return new(TestState.Failed, "a test must be `public static void Name()` with no parameters");
        }
        try
        {
            method.Invoke(null, null);
            return new(TestState.Passed, null);
        }
        catch (TargetInvocationException wrapped)
        {
            // Invoke wraps whatever the test throws, so the real exception is the inner one.
            Exception ex = wrapped.InnerException ?? wrapped;
            if (ex is TestSkipped skipped)
            {
                return noSkip
                    ? new(TestState.Failed, $"skipped ({skipped.Message}), and {NoSkipVariable}=1 says nothing may be")
                    : new(TestState.Skipped, skipped.Message);
            }
            if (ex is TestFailure)
            {
                return new(TestState.Failed, ex.Message);
            }
            // The first non-empty stack frame shows where the failure happened. With no stack
            // trace this is empty.
            string where = (ex.StackTrace ?? "").Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0) ?? "";
            // Line breaks are flattened so each result stays on one output line.
            return new(TestState.Failed, $"{ex.GetType().Name}: {ex.Message} {where}".Replace('\r', ' ').Replace('\n', ' '));
        }
        catch (Exception ex)
        {
            // This catches exceptions thrown by Invoke itself rather than by the test.
            return new(TestState.Failed, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>The last seam closed: work that nothing ever waited for is over
    /// before the console goes away, and the folder goes with the run.</summary>
    internal static void EndOfRun(string scratch)
    {
        DrainUi();
        try
        {
            // Deleting the whole tree also removes every seam folder a test created inside
            // scratch.
            Directory.Delete(scratch, recursive: true);
        }
        catch
        {
            // Left in TEMP: the next run has a new name.
        }
    }

    /// <summary>
    /// Runs what the UI dispatcher already holds, down to idle priority. Does
    /// nothing off the dispatcher's thread or once it is shutting down.
    /// </summary>
    internal static void DrainUi()
    {
        Dispatcher ui = System.Windows.Application.Current?.Dispatcher;
        // Pushing a frame from another thread would throw, and pushing one during shutdown would
        // never return.
        if (ui == null || !ui.CheckAccess() || ui.HasShutdownStarted) return;
        DispatcherFrame frame = new();
        // At ApplicationIdle priority the callback runs only after all higher-priority work
        // already queued, which then ends the frame.
        ui.BeginInvoke(DispatcherPriority.ApplicationIdle, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Puts the seams back the way a test starts with them, inside the current
    /// test's scratch folder.
    /// </summary>
    internal static void ResetSharedForTest()
    {
        // A null override means no test is in progress, so this reset has no folder to point at.
        string scratch = Settings.DirOverride
            ?? throw new TestFailure("ResetSharedForTest must run inside a test (no scratch folder)");
        // The current values serve as the "before" state, so seams that are not redirected to
        // scratch keep whatever the running test set.
        ResetShared(Shared.Capture(), scratch);
    }

    private static void ResetShared(Shared before, string? scratch)
    {
        ResetSeams(before, scratch);
        // No toast shows during a test.
        Toasts.ShowOverride = scratch is not null
            ? _ => { }
            : null;
    }

    /// <summary>Every seam but the toasts, which are WPF's: the part a run without WPF's runtime can set.</summary>
    internal static void ResetSeams(Shared before, string? scratch)
    {
        AppController.InstanceSuffix = before.InstanceSuffix;
        AppController.DevHotkeys = before.DevHotkeys;
        AppController.DevAcceptImport = before.DevAcceptImport;
        AppController.DevToken = before.DevToken;
        AppController.DevRecord = before.DevRecord;
        AppController.DevQuiet = before.DevQuiet;
        AppController.DevQuietRecord = before.DevQuietRecord;
        AppController.DevNoMarker = before.DevNoMarker;
        AppController.DevDemoStatus = before.DevDemoStatus;
        AppController.DevLanguage = before.DevLanguage;
        // Tests run in English; outside them the captured language comes back.
        if (scratch is not null)
        {
            // With a scratch folder the language is pinned, not restored, so text checks do not
            // depend on the machine's language.
            L.PinEnglish();
        }
        else
        {
            L.Restore(before.LState);
        }

        // The scratch folder goes back to the test: a test that changes a setting
        // must find it, and every other side of it - the index, the clips' home and
        // the Updater's cache - in the same place, not behind an unnamed leftover.
        Settings.DirOverride = scratch ?? before.SettingsDir;
        // This is the only seam that points into a subfolder of scratch rather than scratch
        // itself.
        Settings.RealDirOverride = scratch is null ? before.RealDir : Path.Combine(scratch, "RealClink");
        ClipLibrary.IndexPathOverride = scratch is null
            ? before.ClipIndex
            : Path.Combine(scratch, "clips.json");
        Settings.DefaultClipsFolderOverride = scratch is null
            ? before.DefaultClips
            : Path.Combine(scratch, "Clips");
        Updater.UpdatesDirOverride = scratch is null
            ? before.UpdatesDir
            : Path.Combine(scratch, "updates");
        // Replaced, never left in place: a test that reaches no fake fails
        // instead of riding the one a test before it left.
        Updater.HttpOverride = scratch is not null
            ? (request, _) =>
            {
                // The stray is recorded before throwing because the code under test may catch the
                // TestFailure.
                RecordStray("a request nobody faked: " + request.RequestUri);
                throw new TestFailure("a test must not reach the network: " + request.RequestUri);
            }
            : before.UpdaterHttp;
        // The clock and timeouts go back to whatever the suite arrived with,
        // never a test's own: a test that overrides one must not leave it in
        // place for whoever runs after.
        Updater.FeedOverride = scratch is not null ? TestFeed.Value : before.FeedTrust;
        Updater.FeedTimeoutOverride = before.FeedTimeout;
        Updater.ClockOverride = before.UpdaterClock;
        Updater.DownloadAnswerTimeoutOverride = before.DownloadAnswerTimeout;
        Updater.DownloadReadTimeoutOverride = before.DownloadReadTimeout;
        Updater.SendObserver = before.SendObserver;
        // Never the real browser.
        Updater.BrowserOverride = scratch is not null
            ? url =>
            {
                RecordStray("a browser nobody faked: " + url);
                throw new TestFailure("a test must not open a browser: " + url);
            }
            : before.Browser;
        // A pair of nulls clears any floor seeds, so tests start from none.
        Updater.FloorSeedOverride = scratch is not null
            ? (null, null)
            : before.FloorSeeds;
        Updater.DownloadTotalTimeoutOverride = before.DownloadTotalTimeout;
        Updater.DownloadMinRateOverride = before.DownloadMinRate;
        Updater.DownloadRateWindowOverride = before.DownloadRateWindow;
        Updater.PackagingOverride = scratch is not null ? Packaging.SelfContained : before.Packaging;
        // The default backstop, kept for the tests that set no preflight of
        // their own.
        Updater.PreflightOverride = scratch is not null
            ? (_, _) => new(0, false, null)
            : before.Preflight;
        // The runtimes: as found outside a test, a fixed one inside.
        DotNetRuntimes.Override = scratch is not null ? [new Version(10, 0, 0)] : before.Runtimes;
        // This is null both inside and outside a test, so a launch fake never outlives the test
        // that set it.
        Updater.LaunchOverride = null;
        Updater.IsElevatedOverride = before.Elevated;

        Settings.ThawSaves();
        // Defaults are seeded only outside the run; a test starts with an empty scratch folder.
        Settings.SeedDefaults = scratch is null;
        SettingsImport.Reset();
        // Under the run the packages live in the scratch folder; with no
        // scratch, the captured root is restored.
        SettingsImport.PackagesRoot = scratch is not null
            ? Path.Combine(scratch, "Packages")
            : before.PackagesRoot;
        AppDataRedirect.Reset();
    }

    /// <summary>
    /// Only "1" or "true" in any case counts as on; anything else, including null, is off.
    /// </summary>
    private static bool IsOn(string? value) =>
        value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Collects everything marked [UnitTest].</summary>
    private static List<(string Name, MethodInfo Method)> Discover() =>
    [
        .. typeof(TestRunner).Assembly.GetTypes()
            .Where(t => t.IsClass && t.Namespace == TestNamespace)
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.GetCustomAttribute<UnitTestAttribute>() != null)
                .Select(m => (Name: t.Name + "." + m.Name, Method: m)))
            .OrderBy(t => t.Name, StringComparer.Ordinal),
    ];

    /// <summary>
    /// Runs the tests whose name contains the first argument after the first
    /// that is not an option, or all of them. Every test gets the same state
    /// back before it runs, so a test that leaves one behind still ends.
    /// </summary>
    public static int Run(string[] args)
    {
        // The first argument is skipped, and options starting with "--" are never taken as the
        // filter.
        string? filter = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));

        List<(string Name, MethodInfo Method)> discovered = Discover();
        List<(string Name, MethodInfo Method)> tests = [.. discovered
            .Where(t => filter == null || t.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))];
        if (tests.Count == 0)
        {
            Print(discovered.Count == 0 ? "No tests found." : $"No test matches '{filter}' (of {discovered.Count}).");
            // An empty selection fails the run, so a mistyped filter cannot pass as "nothing
            // failed".
            return 1;
        }

        // Created before the first test and removed after the last, not handed
        // to the last test.
        string scratch = Path.Combine(Path.GetTempPath(), "clink-unittest", "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);

        // This is captured once before any test, so every reset returns to the state the suite
        // started with.
        Shared before = Shared.Capture();
        bool noSkip = IsOn(Environment.GetEnvironmentVariable(NoSkipVariable));
        string? timeoutValue = Environment.GetEnvironmentVariable(TimeoutVariable);
        TimeSpan limit = ParseTimeout(timeoutValue, out string? timeoutNote);
        // Under a debugger no test times out unless a limit was asked for.
        bool watch = ShouldWatch(Debugger.IsAttached, timeoutValue);
        if (!watch)
        {
            Print("A debugger is attached: no time limit per test (set " + TimeoutVariable
                + " to have one).");
        }
        else if (timeoutNote != null)
        {
            Print(timeoutNote);
        }
        Session session = new(tests, noSkip, limit,
            before: () => ResetShared(before, scratch),
            after: () => ResetShared(before, scratch),
            cleanup: () => EndOfRun(scratch),
            print: Print, exit: code => Environment.Exit(code == 0 ? 0 : 1),
            watch: watch,
            leftovers: () => TestGuard.TakeViolations().Select(v => v.Replace("\r", "").Replace('\n', ' ')));
        return session.Run();
    }

    /// <summary>The seconds from a CLINK_TEST_TIMEOUT_S value, for tests; an
    /// unrecognized value is the default, like every other suite setting.</summary>
    internal static TimeSpan TimeoutFrom(string? value) => ParseTimeout(value, out _);

    /// <summary>
    /// A value that is not a number of seconds above 0 is replaced together
    /// with its warning, one under the watchdog's floor at the floor the same
    /// way - what ran is what the warning names.
    /// </summary>
    internal static TimeSpan ParseTimeout(string? value, out string? note)
    {
        if (string.IsNullOrEmpty(value))
        {
            note = null;
            return DefaultTimeout;
        }
        // The invariant culture makes "1.5" mean one and a half seconds under every locale.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double seconds)
            || !(seconds > 0) || seconds > 86_400)
        {
            note = $"Warning: {TimeoutVariable}='{value}' is not a number of seconds above 0, "
                + "up to 86400: using the default of " + Secs(DefaultTimeout) + " per test.";
            return DefaultTimeout;
        }
        TimeSpan limit = TimeSpan.FromSeconds(seconds);
        // Example: "0.5" is accepted but raised to 1 s, and the note names 1 s, so the printed
        // limit is the one that applies.
        if (limit < MinimumTimeout)
        {
            note = $"Time limit per test: {Secs(MinimumTimeout)} ({TimeoutVariable}='{value}' "
                + "is below the minimum of " + Secs(MinimumTimeout) + ").";
            return MinimumTimeout;
        }
        note = $"Time limit per test: {Secs(limit)} ({TimeoutVariable}).";
        return limit;
    }

    /// <summary>A time limit applies unless a debugger is attached and none
    /// was asked for.</summary>
    internal static bool ShouldWatch(bool debuggerAttached, string? timeoutValue) =>
        !debuggerAttached || !string.IsNullOrEmpty(timeoutValue);

    private static string Secs(TimeSpan t) =>
        t.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " s";

    private static void Print(string line)
    {
        // There may be no console to write the line to.
        try { Console.WriteLine(line); } catch { }
        Log.Info("[unittest] " + line);
    }

    /// <summary>
    /// Runs the tests one after the other under a watch that writes off a test
    /// past its limit and goes on with the next one on a thread of its own.
    /// </summary>
    internal sealed class Session(List<(string Name, MethodInfo Method)> tests, bool noSkip, TimeSpan limit,
        Action before, Action after, Action cleanup, Action<string> print, Action<int> exit,
        Action? restore = null, bool watch = true, TimeSpan? afterTimeoutLimit = default,
        Func<IEnumerable<string>>? leftovers = null)
    {
        private int _current = -1;
        private int _passed, _failed, _skipped;
        private readonly Stopwatch _total = Stopwatch.StartNew();
        /// <summary>
        /// An explicit value replaces the 10 s default, which lets a test of the session use a
        /// short limit.
        /// </summary>
        private readonly TimeSpan afterLimit = afterTimeoutLimit ?? AfterTimeoutLimit;

        /// <summary>The limit in effect, tightened for whoever runs once a test
        /// has been declared hung, which is why it must not be read without the
        /// session lock: the watch thread can write it at any moment.</summary>
        public TimeSpan CurrentLimit
        {
            // The lock is needed because the watch thread writes the limit when it tightens it.
            get { lock (gate) return limit; }
        }

        /// <summary>The watch checks four times per limit, every 10 ms at the
        /// least and every second at the most.</summary>
        private static TimeSpan PeriodFor(TimeSpan limit) => TimeSpan.FromMilliseconds(
            Math.Clamp(limit.TotalMilliseconds / 4, 10d, 1000d));

        private Timer? watchdog;
        private readonly ManualResetEventSlim done = new();
        private readonly object gate = new();
        private int generation;
        private int ranAfterTimeout;
        // When the current test started, read by the watch under the lock.
        private long startedAt;
        private bool finished;

        /// <summary>Set once the run has finished.</summary>
        public WaitHandle Done => done.WaitHandle;

        /// <summary>The failures so far.</summary>
        public int Failed => _failed;

        /// <summary>
        /// Runs every test and returns the number of failures.
        /// <paramref name="exit"/> fires only when a thread that took over after
        /// a timeout finishes the run.
        /// </summary>
        public int Run()
        {
            // The watch starts before the first test.
            if (watch)
            {
                TimeSpan period = PeriodFor(limit);
                // The first check comes one period after start. Example: a 120 s limit gives 30 s,
                // clamped to 1 s; a 1 s limit gives 250 ms.
                watchdog = new Timer(_ => Watch(), null, period, period);
            }
            bool all;
            try
            {
                // The first thread runs as generation 0. Any timeout moves the run to a higher
                // generation.
                all = Loop(0, 0);
            }
            catch
            {
                // A crash of the loop ends the run here, unless a thread that
                // took over after a timeout already owns it: then that one ends it.
                if (!Finish(takeover: false, summary: false, unlessSuperseded: true))
                {
                    // A takeover thread already owns the run, so this thread waits for it to
                    // finish instead of rethrowing.
                    done.Wait();
                    return _failed;
                }
                throw;
            }
            // A false result means a takeover thread has the rest of the run; this thread waits
            // until that thread calls Finish.
            if (all) Finish(takeover: false, summary: true);
            else done.Wait();
            return _failed;
        }

        /// <summary>
        /// Runs from <paramref name="from"/> as long as the run's generation is
        /// the one this thread was given. False when a timeout handed the run
        /// to another thread.
        /// </summary>
        private bool Loop(int from, int generation)
        {
            for (int i = from; i < tests.Count; i++)
            {
                (string name, MethodInfo method) = tests[i];
                lock (gate)
                {
                    // A timeout since the last test hands the remaining tests to a new thread with
                    // a higher generation, so this thread stops before starting another.
                    if (this.generation != generation) return false;
                    _current = i;
                    // This is read by the watch under the same lock, so the timer never sees a
                    // test index paired with an older start time.
                    startedAt = Stopwatch.GetTimestamp();
                    // Every test run by a takeover thread is counted here, so the summary can say
                    // how many results came from a non-UI thread.
                    if (generation != 0) ranAfterTimeout++;
                }
                // The seams are reset before each test. A test that died on a previous thread
                // therefore cannot hand its fakes or folders to the next one.
                before();

                Stopwatch sw = Stopwatch.StartNew();

                // The test's name for whatever it runs, put back afterwards.
                string? onThreadBefore = TestGuard.CurrentTest;
                TestGuard.CurrentTest = name;
                TestOutcome outcome;
                try { outcome = TestRunner.ExecuteWatched(method, noSkip); }
                finally { TestGuard.CurrentTest = onThreadBefore; }
                lock (gate)
                {
                    // A thread the run wrote off cannot go on past the
                    // generation its own timeout started: whatever it does
                    // from here belongs to no test.
                    if (this.generation != generation) return false;
                    // Setting this to -1 means no test is running, so the watch cannot time out
                    // the gap between tests or the after() step.
                    _current = -1;
                }
                after();
                switch (outcome.State)
                {
                    case TestState.Passed:
                        _passed++;
                        print($"PASS  {name}  ({sw.ElapsedMilliseconds} ms)");
                        break;
                    case TestState.Skipped:
                        _skipped++;
                        print($"SKIP  {name}  {outcome.Text}");
                        break;
                    default:
                        _failed++;
                        print($"FAIL  {name}  {outcome.Text}");
                        break;
                }
            }
            return true;
        }

        private void Watch()
        {
            // Settled under the lock, so the timer cannot race the only step
            // that moves between tests.
            int next;
            int generation;
            lock (gate)
            {
                // Nothing is timed out once the run has finished, or while no test is running.
                if (finished || _current < 0) return;
                if (Stopwatch.GetElapsedTime(startedAt) < limit) return;
                // The hung test is not run again; the takeover thread starts with the test after
                // it.
                next = _current + 1;
                // Raising the generation is what makes the hung thread's Loop return false if it
                // ever comes back, so its result is never counted.
                generation = ++this.generation;
                // The hung test is counted as failed here, under the lock, because its own thread
                // will never reach the counting code.
                _failed++;
                print($"FAIL  {tests[_current].Name}  timed out after "
                    + limit.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    + " s (the test is left running on its thread; the run goes on with the next test)");
                // This stops the next tick from timing out the same test again before the new
                // thread has started its first test.
                _current = -1;

                // Tightened after the first timeout: the tests after it run
                // beside a thread that is still busy.
                TimeSpan tightened = limit < afterLimit ? limit : afterLimit;
                limit = tightened;
                if (watchdog is not null)
                {
                    TimeSpan period = PeriodFor(tightened);
                    // The period is recomputed so the check rate follows the new limit. For 10 s
                    // that is 2.5 s, clamped to 1 s.
                    watchdog.Change(period, period);
                }
            }

            // The run does not wait for the hung test: the tests after it run
            // on a thread of their own.
            Thread runner = new(() =>
            {
                try
                {
                    // A takeover thread that reaches the end owns the summary and the exit code.
                    // The first thread is still stuck inside the hung test.
                    if (Loop(next, generation)) Finish(takeover: true, summary: true);
                }
                catch (Exception ex)
                {
                    // Counted only while this thread still owns the run.
                    lock (gate)
                    {
                        // A takeover thread that was itself superseded by a later timeout must not
                        // add a failure or finish the run.
                        if (this.generation != generation) return;
                        _failed++;
                    }
                    print("the runner crashed after a timeout: " + ex);
                    Finish(takeover: true, summary: false);
                }
            })
            { IsBackground = true, Name = "unittest-after-timeout" };
            // Tests that open windows need an STA thread.
            runner.SetApartmentState(ApartmentState.STA);
            runner.Start();
        }

        /// <summary>One result line and one exit code, taken by whoever first
        /// has a reason: a clean run, a written-off test, or a runner that
        /// died.</summary>
        private bool Finish(bool takeover, bool summary, bool unlessSuperseded = false)
        {
            // Whoever sets finished first prints the summary and reports the exit code; any later
            // caller does nothing.
            bool runNow;
            lock (gate)
            {
                // A crash on the first thread ends nothing once a thread that
                // took over after a timeout owns the run.
                if (unlessSuperseded && generation != 0) return false;
                if (finished) return true;
                finished = true;
                // Once any timeout has happened, a thread is still stuck in a test, so the process
                // has to exit instead of returning normally.
                runNow = takeover || generation != 0;
            }
            watchdog?.Dispose();
            // A run that goes on in this process gets its state back.
            if (!runNow)
            {
                // The captured state is restored only when control returns to the caller; before
                // exit() there is nothing left to restore it for.
                try { restore?.Invoke(); } catch { }
            }
            try { cleanup(); } catch { }
            if (leftovers != null)
            {
                // What is left after the last test is reported without
                // crediting it to the test that happens to be last.
                try
                {
                    foreach (string finding in leftovers())
                    {
                        // Each leftover finding counts as a failure of its own, so it also affects
                        // the exit code.
                        _failed++;
                        print("FAIL  (after the last test)  " + finding);
                    }
                }
                catch
                {
                }
            }
            if (summary)
            {
                print($"{_passed} passed, {_failed} failed, {_skipped} skipped ({_total.ElapsedMilliseconds} ms)");
                if (ranAfterTimeout > 0)
                {
                    print($"{ranAfterTimeout} tests ran after a timeout on a non-UI thread; "
                        + "their results are best effort");
                }
            }
            if (runNow) exit(_failed);
            // This releases any thread waiting in Run, including the first thread after a
            // takeover, once the result is final.
            done.Set();
            return true;
        }
    }

    /// <summary>
    /// The seams as found before the run, which ResetShared puts back.
    /// </summary>
    internal sealed record Shared(
        string? SettingsDir,
        string? ClipIndex,
        string? UpdatesDir,
        string? InstanceSuffix,
        bool DevHotkeys,
        bool DevAcceptImport,
        bool DevToken,
        bool DevRecord,
        bool DevQuiet,
        bool DevQuietRecord,
        bool DevNoMarker,
        string? DevDemoStatus,
        string? DevLanguage,
        string? RealDir,
        string? PackagesRoot,
        Func<HttpRequestMessage, CancellationToken, Task<System.Net.Http.HttpResponseMessage>>? UpdaterHttp,
        FeedTrust FeedTrust,
        TimeSpan? FeedTimeout,
        Packaging?   Packaging,
        Func<string, TimeSpan, Updater.PreflightResult>? Preflight,
        IReadOnlyList<Version>? Runtimes,
        bool? Elevated,
        Func<DateTimeOffset>? UpdaterClock,
        TimeSpan? DownloadAnswerTimeout,
        TimeSpan? DownloadReadTimeout,
        Action<string>? SendObserver,
        Action<string>? Browser,
        TimeSpan? DownloadTotalTimeout,
        long? DownloadMinRate,
        TimeSpan? DownloadRateWindow,
        (string?, string?)? FloorSeeds,
        string? DefaultClips,
        object? LState)
    {
        public static Shared Capture() => new(
            Settings.DirOverride,
            ClipLibrary.IndexPathOverride,
            Updater.UpdatesDirOverride,
            AppController.InstanceSuffix,
            AppController.DevHotkeys,
            AppController.DevAcceptImport,
            AppController.DevToken,
            AppController.DevRecord,
            AppController.DevQuiet,
            AppController.DevQuietRecord,
            AppController.DevNoMarker,
            AppController.DevDemoStatus,
            AppController.DevLanguage,
            Settings.RealDirOverride,
            SettingsImport.PackagesRoot,
            Updater.HttpOverride,
            Updater.FeedOverride,
            Updater.FeedTimeoutOverride,
            Updater.PackagingOverride,
            Updater.PreflightOverride,
            DotNetRuntimes.Override,
            Updater.IsElevatedOverride,
            Updater.ClockOverride,
            Updater.DownloadAnswerTimeoutOverride,
            Updater.DownloadReadTimeoutOverride,
            Updater.SendObserver,
            Updater.BrowserOverride,
            Updater.DownloadTotalTimeoutOverride,
            Updater.DownloadMinRateOverride,
            Updater.DownloadRateWindowOverride,
            Updater.FloorSeedOverride,
            Settings.DefaultClipsFolderOverride,
            L.Capture());
    }
}
