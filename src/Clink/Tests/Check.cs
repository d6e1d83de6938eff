namespace Clink.Tests;

internal static partial class Check
{
    /// <summary>
    /// Runs the action and hands back what it threw, for the test to look at further. A derived
    /// exception counts, as a catch of <typeparamref name="T"/> would take it; nothing thrown, or
    /// something else, fails.
    /// </summary>
    public static T Throws<T>(Action action, string? what = null) where T : Exception
    {
        try
        {
            action();
        }
        catch (T expected)
        {
            return expected;
        }
        catch (Exception other)
        {
            throw new TestFailure(Say(what, $"expected {typeof(T).Name} but {other.GetType().Name} was thrown: {other.Message}"));
        }
        throw new TestFailure(Say(what, $"expected {typeof(T).Name} but nothing was thrown"));
    }
}
