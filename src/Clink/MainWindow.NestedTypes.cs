namespace Clink;

public partial class MainWindow
{
    /// <summary>The archive rule sentence split at its two boxes: the text before, between and after them, and whether the days box comes first.</summary>
    internal readonly record struct ArchiveRuleParts(string Before, string Between, string After, bool DaysFirst);

    /// <summary>
    /// Replaceable delegates that stand in for the list source and a text transform; both stay null
    /// until assigned.
    /// </summary>
    private static class Hooks
    {
        public static System.Func<System.Collections.Generic.IReadOnlyList<string>> ListProvider;
        public static System.Func<string, string> TextTransform;
    }
}
