namespace Clink.Screenshots;

/// <summary>What happens after a region is picked: "none" saves at once, "after" opens the
/// editor first, "before" edits right on the frozen screen.</summary>
internal static class ScreenshotModes
{
    public const string None = "none", Before = "before", After = "after";

    public static readonly string[] All = [None, Before, After];

    /// <summary>The settings tab's choices: the stored value and the English catalog keys of the
    /// label and the hint, which the tab translates.</summary>
    public static readonly (string Value, string Label, string Hint)[] Choices =
    [
        (None, "Save only", "Save the picture at once; the notification has an Edit button"),
        (After, "Open editor", "Open the editor on the picture first; Done saves it"),
        (Before, "Edit on screen", "Mark up the picture on the frozen screen before it is saved"),
    ];

    /// <summary>A known mode, tidied; anything else is "none".</summary>
    public static string Normalize(string? mode)
    {
        var m = mode?.Trim().ToLowerInvariant();
        return m is Before or After ? m : None;
    }
}
