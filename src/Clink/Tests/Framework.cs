using System.Collections;
using System.Globalization;
using System.IO;

namespace Clink.Tests;

/// <summary>
/// Marks a public static method in a class under Clink.Tests as a test. Discovered by
/// reflection; nothing registers them.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
internal sealed class UnitTestAttribute : Attribute;

/// <summary>
/// A failed assertion. The runner catches this, and only this, to record a failure; any other
/// exception escaping a test is recorded as a crash instead.
/// </summary>
internal sealed class TestFailure(string message) : Exception(message);

/// <summary>
/// A test that could not run on this machine. Distinct from a failure, so that a check that
/// does not apply here does not make the suite read as broken.
/// </summary>
internal sealed class TestSkipped(string why) : Exception(why);

/// <summary>
/// Assertions. Each one throws <see cref="TestFailure"/> rather than returning, so execution stops
/// at the first broken expectation and the runner has exactly one failure per test to report.
///
/// The expected value always comes first. Every signature spells it out, because a reordered
/// assertion is a failure report with the wrong sentence in it rather than a compile error.
/// </summary>
internal static partial class Check
{
    /// <summary>Fails unconditionally. For the far side of an <c>if</c> that must not happen.</summary>
    public static void Fail(string message) => throw new TestFailure(message);

    /// <summary>
    /// Stops the test without failing it, for a check that cannot apply on this machine.
    /// </summary>
    public static void Skip(string why) => throw new TestSkipped(why);

    public static void True(bool condition, string? what = null)
    {
        if (!condition) throw new TestFailure(Say(what, "expected true but was false"));
    }

    public static void False(bool condition, string? what = null)
    {
        if (condition) throw new TestFailure(Say(what, "expected false but was true"));
    }

    /// <summary>
    /// Compared by reference with null. An empty collection or a default value type is not null
    /// and so fails here; use <see cref="Equal{T}"/> for those.
    /// </summary>
    public static void Null(object? actual, string? what = null)
    {
        if (actual is not null) throw new TestFailure(Say(what, "expected null but was " + Show(actual)));
    }

    public static void NotNull(object? actual, string? what = null)
    {
        if (actual is null) throw new TestFailure(Say(what, "expected a value but was null"));
    }

    /// <summary>
    /// Structural on collections: same length, same items in order. <c>IEnumerable</c> carries no
    /// equality of its own, so two different arrays holding the same trim points compared by
    /// reference would fail. An empty collection equals any empty collection.
    /// </summary>
    public static void Equal<T>(T expected, T actual, string? what = null)
    {
        var difference = Difference(expected, actual);
        if (difference is not null) throw new TestFailure(Say(what, difference));
    }

    /// <summary>The mirror of <see cref="Equal{T}"/>, structural on collections for the same reason.</summary>
    public static void NotEqual<T>(T notExpected, T actual, string? what = null)
    {
        if (Difference(notExpected, actual) is null)
            throw new TestFailure(Say(what, "expected anything but " + Show(actual)));
    }

    /// <summary>
    /// Floating-point work gets a tolerance, not <c>==</c>: a 78.999999999999986 left over from a
    /// sum is the kind of number those exist for.
    /// </summary>
    public static void Near(double expected, double actual, double tolerance = 1e-6, string? what = null)
    {
        // Written as !(<=) so a NaN on either side fails instead of passing.
        if (!(Math.Abs(expected - actual) <= tolerance))
            throw new TestFailure(Say(what,
                $"expected {Show(expected)} ± {Show(tolerance)} but was {Show(actual)}"));
    }

    /// <summary>
    /// Ordinal, and the whole of it: the culture-aware match ignores case and differs by locale,
    /// which is not what "the text says this" means.
    /// </summary>
    public static void Contains(string? actual, string expected, string? what = null)
    {
        if (actual is null || !actual.Contains(expected, StringComparison.Ordinal))
            throw new TestFailure(Say(what, "expected " + Show(actual) + " to contain " + Show(expected)));
    }

    public static void DoesNotContain(string? actual, string unexpected, string? what = null)
    {
        if (actual is not null && actual.Contains(unexpected, StringComparison.Ordinal))
            throw new TestFailure(Say(what, "expected " + Show(actual) + " not to contain " + Show(unexpected)));
    }

    /// <summary>The failure message, prefixed with the caller's description when there is one.</summary>
    private static string Say(string? what, string message) => what is null ? message : what + ": " + message;

    /// <summary>The first point of disagreement, or <c>null</c> when the two are equal.</summary>
    private static string? Difference(object? expected, object? actual, string at = "")
    {
        if (expected is null && actual is null) return null;
        if (expected is null || actual is null) return $"expected {Show(expected)} but was {Show(actual)}{at}";

        // Strings are IEnumerable of char; excluding them keeps them compared whole and reported
        // as text, not char by char.
        if (expected is not string && actual is not string
            && expected is System.Collections.IEnumerable a
            && actual is System.Collections.IEnumerable b)
        {
            var left = a.Cast<object?>().ToList();
            var right = b.Cast<object?>().ToList();
            for (var i = 0; i < Math.Min(left.Count, right.Count); i++)
            {
                // Item by item, so a nested collection is compared structurally too, and the
                // report names the first index that differs.
                var difference = Difference(left[i], right[i], $" (item {i})");
                if (difference is not null) return difference;
            }
            // Checked only after the shared prefix matches, so a short list that differs early
            // reports the differing item rather than the count.
            if (left.Count != right.Count)
                return $"expected {left.Count} item(s) {Show(expected)} but was {right.Count} item(s) {Show(actual)}{at}";
            return null;
        }

        return expected.Equals(actual) ? null : $"expected {Show(expected)} but was {Show(actual)}{at}";
    }

    /// <summary>
    /// Enough to read a failure without opening a debugger. Not the formatter anything in the app
    /// uses: this is for a reader of a failure line, not a user of the program.
    /// </summary>
    private static string Show(object? v) => v switch
    {
        null => "null",
        string s => "\"" + s + "\"",
        char c => "'" + c + "'",
        System.Collections.IEnumerable e => "[" + string.Join(", ", e.Cast<object?>().Select(Show)) + "]",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}

/// <summary>
/// A scratch folder that is removed when the test is done with it. Best effort: a file still held
/// open cannot be deleted, and a leaked folder under the temp directory is nothing to fail a test
/// over.
/// </summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Every TempDir sits under one clink-unittest folder with its own GUID, so tests run side by
    /// side never share a folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "clink-unittest", Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public override string ToString() => Path;

    public void Dispose()
    {
        // Recursive, because the tests leave subfolders such as app, new and StartMenu behind.
        try { Directory.Delete(Path, recursive: true); }
        catch (Exception) { /* best effort, as above */ }
    }
}
