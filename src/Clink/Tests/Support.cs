/*
 * Gives tests bare assertion names under using static. Each method passes its arguments unchanged
 * to the matching Tests.Check method. Throws is the one method with logic of its own: it runs the
 * action itself and hands back the caught exception so the test can inspect it.
 */
namespace Clink.Support;

/// <summary>The assertions of <see cref="Clink.Tests.Check"/> for <c>using static</c>, so a test can say
/// <c>Equal(...)</c> bare.</summary>
internal static class Check
{
    public static void True(bool condition, string? what = null) => Tests.Check.True(condition, what);
    public static void False(bool condition, string? what = null) => Tests.Check.False(condition, what);
    public static void Null(object? actual, string? what = null) => Tests.Check.Null(actual, what);
    public static void NotNull(object? actual, string? what = null) => Tests.Check.NotNull(actual, what);
    public static void Equal<T>(T expected, T actual, string? what = null) => Tests.Check.Equal(expected, actual, what);
    public static void Contains(string? actual, string expected, string? what = null) => Tests.Check.Contains(actual, expected, what);
    public static void DoesNotContain(string? actual, string unexpected, string? what = null) => Tests.Check.DoesNotContain(actual, unexpected, what);

    /// <summary>The exception of type T that <paramref name="action"/> throws; any other outcome fails.</summary>
    public static T Throws<T>(Action action, string? what = null) where T : Exception
    {
        // catch (T) is tried first, so an exception of T or a type derived from it is returned;
        // any other type becomes a TestFailure naming both types.
        try { action(); }
        catch (T expected) { return expected; }
        catch (Exception other) { throw new Tests.TestFailure($"{what}: expected {typeof(T).Name} but {other.GetType().Name} was thrown: {other.Message}"); }
        // Reached only when the action returned normally.
        throw new Tests.TestFailure($"{what}: expected {typeof(T).Name} but nothing was thrown");
    }
}
