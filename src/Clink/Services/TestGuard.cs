using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;

namespace Clink.Services;

/// <summary>
/// The mirror-safety rule (doc/3-decisions.md D4) enforced in the running test binary: while a test
/// runs, neither Settings nor ClipLibrary may write the real settings folder. Settings.DirOverride /
/// RealDirOverride, ClipLibrary.IndexPathOverride and Updater.UpdatesDirOverride are set in unittest-mode
/// startup before any test runs; this class adds a backstop that catches a write that slips past a seam
/// (Settings.CheckNotReal, ClipLibrary.IndexPathResolved and Updater.UpdatesDir call Check with their
/// resolved target) and remembers it. The dev-half harness reads the recorded violations after the final
/// test and turns any into a failed test. Active is false in every other app mode, so nothing changes there.
/// </summary>
internal static class TestGuard
{
    private static readonly List<string> s_violations = [];
    internal static List<Window> AllowedWindows => WindowSets.Allowed;
    private static ConditionalWeakTable<Window, object> s_handled => WindowSets.Handled;

    // Kept apart so that Check and CheckLaunch run where WPF's runtime is absent (the Linux test
    // host): only code that touches a window loads these.
    private static class WindowSets
    {
        internal static readonly List<Window> Allowed = [];
        internal static readonly ConditionalWeakTable<Window, object> Handled = [];
    }

    internal static bool Active { get; private set; }

    /// <summary>The test running right now, named in a violation so the capture points at its cause.</summary>
    internal static string? CurrentTest { get; set; }

    /// <summary>The scratch folder unittest-mode startup pointed every settings override at, so the dev
    /// half can clean it up afterwards. Null until <see cref="Enable"/> has run.</summary>
    internal static string? StartupScratch { get; private set; }

    /// <summary>
    /// Arms the guard and diverts the settings-folder overrides into a fresh scratch folder under the
    /// temp folder, so not even an unguarded write lands in the real settings folder while the suite runs.
    /// </summary>
    internal static void Enable()
    {
        Active = true;
        // A fresh GUID-named folder per run, so parallel or leftover runs never share scratch
        // state.
        var scratch = Path.Combine(Path.GetTempPath(), "clink-unittest", "startup-" + Guid.NewGuid().ToString("N"));
        StartupScratch = scratch;
        Settings.DirOverride = scratch;
        // The real-folder override points inside the scratch too, so code that asks for the real
        // folder still lands in temp.
        Settings.RealDirOverride = Path.Combine(scratch, "RealClink");
        Settings.DefaultClipsFolderOverride = Path.Combine(scratch, "Clips");
        ClipLibrary.IndexPathOverride = Path.Combine(scratch, "clips.json");
        Updater.UpdatesDirOverride = Path.Combine(scratch, "updates");
        // Backstop for every window a test creates: a class handler fires on every later-loaded
        // window, whichever method shows it.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            (RoutedEventHandler)((s, _) => { if (s is Window w) OnWindowShown(w); }));
    }

    /// <summary>The true real settings folder in Roaming app data.</summary>
    internal static string TrueRealDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Clink");

    /// <summary>True when <paramref name="path"/> resolves inside (or being) <paramref name="trueRealDir"/>, by default the true real settings folder.</summary>
    internal static bool IsUnderTrueRealDir(string path, string? trueRealDir = null)
    {
        // Trailing separators are trimmed on both sides so "Clink\" and "Clink" compare equal.
        var root = Path.GetFullPath(trueRealDir ?? TrueRealDir).TrimEnd('\\', '/');
        var p = Path.GetFullPath(path).TrimEnd('\\', '/');
        return p.Equals(root, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The local Clink folder that holds the updates; lives in Local AppData, never under Roaming.
    /// </summary>
    internal static string TrueLocalDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Clink");

    /// <summary>
    /// The Videos\Clink folder where clips and screenshots are saved by default.
    /// </summary>
    internal static string TrueClipsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        "Clink");

    /// <summary>
    /// Refuses a write under the true real settings folder, the local updates folder or the clips folder
    /// while the guard is active, records it, and throws so the caller fails loudly rather than quietly
    /// writing the live settings (the mirror-safety promise, D4).
    /// </summary>
    internal static void Check(string path)
    {
        if (!Active) return;
        var roots = new (string What, string Root)[]
        {
            ("settings folder", TrueRealDir),
            ("local Clink folder (updates)", TrueLocalDir),
            ("clips or screenshots folder", TrueClipsDir),
        };
        foreach (var (what, root) in roots)
        {
            // Despite its name, IsUnderTrueRealDir is given each root in turn here, so all three
            // folders share one containment test.
            if (!IsUnderTrueRealDir(path, root)) continue;
            // Refuse throws, so the first matching root ends the loop.
            Refuse($"a write to the real {what} was refused: {path}", "write to the real settings folder");
        }
    }

    /// <summary>
    /// The process-launch backstop: refuses a process or URL launch while the guard is active by
    /// recording it as a violation and throwing, so nothing a test touches can start a process or open
    /// a browser tab. <paramref name="what"/> describes the launch for the log and the violation text.
    /// No-op outside the guard, so every other app mode launches normally.
    /// </summary>
    internal static void CheckLaunch(string what)
    {
        if (!Active) return;
        Refuse($"{what} was refused: nothing may be launched or shown from a test; give it a test seam",
            "launch from a test");
    }

    /// <summary>
    /// The single production process-start choke point: every app <c>Process.Start</c> routes here, so
    /// the guard backstop above applies to all of them. While the guard is active the launch is recorded
    /// as a violation and throws (<see cref="CheckLaunch"/>).
    /// </summary>
    internal static Process? Start(ProcessStartInfo psi)
    {
        if (Active)
            CheckLaunch($"starting {psi.FileName} " +
                        $"{string.Join(' ', psi.ArgumentList)}{psi.Arguments}");
        return Process.Start(psi);
    }

    /// <summary><see cref="Start(ProcessStartInfo)"/> for the <c>Process.Start(file, arguments)</c> overload.</summary>
    internal static Process? Start(string fileName, string arguments)
    {
        if (Active) CheckLaunch($"starting {fileName} {arguments}");
        return Process.Start(fileName, arguments);
    }

    // ---- the window backstop: a window shown from a test is recorded, closed and hidden ----

    /// <summary>
    /// Whether a window counts as shown: WPF's visibility, or (for Win32 dialogs, whose
    /// IsVisible can stay false) a realised native handle. False when neither can be read.
    /// </summary>
    private static bool IsShown(Window w)
    {
        // The Win32 handle test catches dialogs whose IsVisible stays false; any exception reads
        // as not shown.
        try { return w.IsVisible || new WindowInteropHelper(w).Handle != nint.Zero; }
        catch { return false; }
    }

    private static void OnWindowShown(Window w)
    {
        // ConditionalWeakTable marks a window handled without keeping it alive after the test
        // drops it.
        if (!Active || AllowedWindows.Contains(w) || s_handled.TryGetValue(w, out _)) return;
        // The marker is added before Close, so a Loaded event raised again during closing does not
        // record a second violation.
        s_handled.Add(w, s_handled);
        Record($"a window was shown from a test: {w.GetType().Name} \"{w.Title}\"",
            "window shown from a test");
        // Close first, then collapse whatever is still shown; hide it if that fails.
        try { w.Close(); } catch { }
        // Close may fail or be cancelled; collapsing afterwards keeps a still-shown window off
        // screen.
        try { if (IsShown(w)) w.Visibility = Visibility.Collapsed; }
        catch { try { w.Hide(); } catch { } }
    }

    /// <summary>
    /// The sweep net for windows the Loaded handler misses: walks Application.Current.Windows for shown
    /// windows that no handler claimed. Dispatcher-thread only (Application.Current.Windows must not be
    /// enumerated cross-thread); does nothing when called from another thread.
    /// </summary>
    internal static void SweepWindows()
    {
        if (!Active) return;
        var app = System.Windows.Application.Current;
        if (app is null || !app.Dispatcher.CheckAccess()) return;
        // ToArray snapshots the collection, since closing a window inside the loop changes
        // Application.Windows.
        foreach (var w in app.Windows.Cast<Window>().ToArray())
        {
            if (AllowedWindows.Contains(w) || s_handled.TryGetValue(w, out _) || !IsShown(w)) continue;
            OnWindowShown(w);
        }
    }

    /// <summary>
    /// Records a violation and logs it (the dev half reads the log's [unittest] lines, so the logged
    /// violation also reaches the failed test's message), naming the currently running test, or
    /// "none running". Returns the recorded text so a caller can use it as its exception message.
    /// </summary>
    private static string Record(string what, string exceptionText)
    {
        var who = CurrentTest ?? "none running";
        // The stack trace is captured here, so the record points at the offending call, not at the
        // harness.
        var text = $"test guard: {what} (test: {who})\n{Environment.StackTrace}";
        // Locked because Check and Start may run on any thread while the harness reads the list.
        lock (s_violations) s_violations.Add(text);
        Log.Error("[unittest] " + text, new InvalidOperationException(exceptionText));
        return text;
    }

    /// <summary>Records then throws, for a refused operation the caller cannot swallow.</summary>
    private static void Refuse(string what, string exceptionText) =>
        throw new InvalidOperationException(Record(what, exceptionText));

    /// <summary>How many violations are recorded right now.</summary>
    internal static int ViolationCount
    {
        get { lock (s_violations) return s_violations.Count; }
    }

    /// <summary>All violations recorded in this process, removed as they are returned.</summary>
    internal static string[] TakeViolations()
    {
        lock (s_violations)
        {
            var all = s_violations.ToArray();
            s_violations.Clear();
            return all;
        }
    }

    /// <summary>
    /// Puts violations back at the front of the accumulator, so a second take returns the same record
    /// rather than whatever the first take left behind.
    /// </summary>
    internal static void AddViolations(IEnumerable<string> violations)
    {
        // Inserted at index 0, so restored records come before any violation added since the take.
        lock (s_violations) s_violations.InsertRange(0, violations);
    }
}
