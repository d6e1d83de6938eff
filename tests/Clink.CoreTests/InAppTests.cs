using System.Reflection;
using Clink;
using Clink.Services;
using Clink.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Clink.CoreTests;

/// <summary>
/// One xunit case for each in-app <c>[UnitTest]</c> of Clink.exe that can run here, executed by the
/// app's own runner with the seams it sets for every test.
/// </summary>
public class InAppTests
{
    /// <summary>Classes whose tests need WPF's runtime or a Windows API, with the reason.</summary>
    internal static readonly Dictionary<string, string> WindowsOnly = new()
    {
        ["AppTabTests"] = "builds the App tab's WPF controls",
        ["BulkActionsTests"] = "drives the library's bulk bar, a WPF control",
        ["HotkeyEditorTests"] = "drives the hotkey editor, a WPF UserControl",
        ["L10nCrossSliceTests"] = "shows texts in WPF windows",
        ["L10nTreeHarness"] = "walks the element trees of WPF windows",
        ["LocalizationBidiTests"] = "lays out text with WPF's FlowDirection",
        ["ScreenshotEditorTests"] = "runs the editor on WPF's canvas and bitmaps",
        ["ScreenshotOverlayEditTests"] = "uses WPF's geometry types (Point, Rect) and the overlay window",
        ["ScreenshotServiceTests"] = "encodes PNGs with WPF's imaging and calls GDI",
        ["ShareCopyJobTests"] = "its settings carry WPF colours (PresentationCore)",
        ["ShareSydalorFitTests"] = "opens the share window, a WPF window",
        ["ShareTests"] = "opens the share windows, WPF windows",
        ["ShareWindowTests"] = "opens the share window, a WPF window",
        ["SydalorSignInTests"] = "its settings carry WPF colours (PresentationCore)",
        ["WindowBoundsTests"] = "places WPF windows on the work area",
        ["TestRunnerTests"] = "runs the suite's watchdog, which puts its thread in a COM apartment",
    };

    private static readonly Assembly App = typeof(UnitTestAttribute).Assembly;

    static InAppTests()
    {
        // As Clink.exe --unittest starts: the guard on, the log in a scratch folder under temp.
        // TestGuard.Enable also hooks every WPF window as it loads; no window loads here, so only
        // its switch is thrown.
        typeof(TestGuard).GetProperty(nameof(TestGuard.Active), BindingFlags.Static | BindingFlags.NonPublic)!
            .SetValue(null, true);
        Log.Init(Path.Combine(Path.GetTempPath(), "clink-unittest"), Log.CliFile);
    }

    public static IEnumerable<object[]> Cases() =>
        Loadable()
            .Where(t => InTests(t) && !WindowsOnly.ContainsKey(t.Name))
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.GetCustomAttribute<UnitTestAttribute>() != null)
                .Select(m => t.Name + "." + m.Name))
            .OrderBy(n => n, StringComparer.Ordinal)
            .Select(n => new object[] { n });

    /// <summary>The app's types that load without WPF's runtime; its windows do not.</summary>
    private static IEnumerable<Type> Loadable()
    {
        try { return App.GetTypes(); }
        catch (ReflectionTypeLoadException partial) { return partial.Types.OfType<Type>(); }
    }

    /// <summary>A class of Clink.Tests; a type nested in a WPF window cannot even say its namespace.</summary>
    private static bool InTests(Type type)
    {
        try { return type.IsClass && type.Namespace == "Clink.Tests"; }
        catch (FileNotFoundException) { return false; }
    }

    [Theory]
    [MemberData(nameof(Cases))]
    public void Run(string name)
    {
        int dot = name.IndexOf('.');
        MethodInfo method = App.GetType("Clink.Tests." + name[..dot])!
            .GetMethod(name[(dot + 1)..], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                | BindingFlags.Instance | BindingFlags.DeclaredOnly)!;

        // Each test gets a scratch folder of its own, and the seams TestRunner.Run sets before a
        // test point into it.
        string scratch = Path.Combine(Path.GetTempPath(), "clink-unittest", "core-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        Settings.DirOverride = scratch;
        TestRunner.ResetSharedForTest(toasts: false);
        TestGuard.CurrentTest = name;
        TestOutcome outcome;
        try { outcome = TestRunner.Execute(method, noSkip: false); }
        finally
        {
            TestGuard.CurrentTest = null;
            TestRunner.ResetSharedForTest(toasts: false);
            try { Directory.Delete(scratch, recursive: true); }
            catch (IOException) { /* a file still open; temp is cleaned elsewhere */ }
        }
        Assert.True(outcome.State != TestState.Failed, name + ": " + outcome.Text);
    }
}
