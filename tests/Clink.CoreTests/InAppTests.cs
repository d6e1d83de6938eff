using System.Globalization;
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
    /// <summary>
    /// The tests left out here, by class (WindowsOnly.cs): those that need WPF's runtime or a
    /// Windows API, and the few that need what this machine or this source does not have.
    /// </summary>
    private static bool LeftOut(string type, string test) =>
        WindowsOnly.Tests.TryGetValue(type, out var entry) && (entry.Tests.Length == 0 || entry.Tests.Contains(test));

    private static readonly Assembly App = typeof(UnitTestAttribute).Assembly;

    static InAppTests()
    {
        // As Clink.exe --unittest starts: the guard on, the log in a scratch folder under temp.
        // TestGuard.Enable also hooks every WPF window as it loads; no window loads here, so only
        // its switch is thrown.
        typeof(TestGuard).GetProperty(nameof(TestGuard.Active), BindingFlags.Static | BindingFlags.NonPublic)!
            .SetValue(null, true);
        // A Windows user always has a regional format; this machine's C locale gives the invariant
        // one, which no Windows machine has. Run as an English (United States) machine does.
        if (CultureInfo.CurrentCulture.Name.Length == 0)
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        Log.Init(Path.Combine(Path.GetTempPath(), "clink-unittest"), Log.CliFile);
        // Under Clink.exe the app is the entry assembly; its build label is read from there.
        Assembly.SetEntryAssembly(App);
        s_before = TestRunner.Shared.Capture();
    }

    /// <summary>The seams as the suite found them, which every test starts from, as under TestRunner.Run.</summary>
    private static readonly TestRunner.Shared s_before;

    public static IEnumerable<object[]> Cases() =>
        Loadable()
            .Where(InTests)
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.GetCustomAttribute<UnitTestAttribute>() != null && !LeftOut(t.Name, m.Name))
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
        TestRunner.ResetSeams(s_before, scratch);
        TestGuard.CurrentTest = name;
        TestOutcome outcome;
        try { outcome = TestRunner.Execute(method, noSkip: false); }
        finally
        {
            TestGuard.CurrentTest = null;
            TestRunner.ResetSeams(s_before, scratch);
            try { Directory.Delete(scratch, recursive: true); }
            catch (IOException) { /* a file still open; temp is cleaned elsewhere */ }
        }
        Assert.True(outcome.State != TestState.Failed, name + ": " + outcome.Text);
    }
}
