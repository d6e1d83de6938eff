namespace Clink.Tests;

/// <summary>
/// Links a folder to another for the tests that need a second path to one folder. A directory
/// link stands in for a junction (both are reparse points that a path check must see through);
/// where none may be made, the test is reported skipped rather than passing silently.
/// </summary>
internal static class TestJunction
{
    public static bool TryMake(string link, string target, out string why)
    {
        try
        {
            Directory.CreateSymbolicLink(link, target);
            why = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            why = ex.Message;
            return false;
        }
    }

    public static void Skipped(string test, string why) => Check.Skip($"{test}: no folder link could be made here ({why})");

    /// <summary>Removes the link itself, never what it points at.</summary>
    public static void Remove(string link)
    {
        try
        {
            if (new DirectoryInfo(link).LinkTarget is not null) Directory.Delete(link);
        }
        catch (IOException) { }
    }
}
