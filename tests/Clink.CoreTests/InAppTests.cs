using System.Reflection;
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
    };

    private static readonly Assembly App = typeof(Clink.Tests.UnitTestAttribute).Assembly;

    public static IEnumerable<object[]> Cases() =>
        Loadable()
            .Where(t => InTests(t) && !WindowsOnly.ContainsKey(t.Name))
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.GetCustomAttribute<Clink.Tests.UnitTestAttribute>() != null)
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

    [InAppTheory]
    [MemberData(nameof(Cases))]
    public void Run(string name)
    {
        int dot = name.IndexOf('.');
        MethodInfo method = App.GetType("Clink.Tests." + name[..dot])!
            .GetMethod(name[(dot + 1)..], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                | BindingFlags.Instance | BindingFlags.DeclaredOnly)!;
        Type runner = App.GetType("Clink.Tests.TestRunner")!;
        dynamic outcome = runner.GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [method, false])!;
        Assert.True(outcome.State.ToString() != "Failed", name + ": " + outcome.Text);
    }
}

/// <summary>Skips every case while Tests/TestRunner.cs is still out of the app's build.</summary>
internal sealed class InAppTheoryAttribute : TheoryAttribute
{
    public InAppTheoryAttribute()
    {
        if (typeof(Clink.Tests.UnitTestAttribute).Assembly.GetType("Clink.Tests.TestRunner") is null)
            Skip = "Tests/TestRunner.cs is not in the build yet";
    }
}
