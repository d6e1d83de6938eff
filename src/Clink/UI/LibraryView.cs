using System.Collections.Generic;
using System.Linq;
using Clink.Services.Localization;

#nullable enable
namespace Clink.UI;

/// <summary>
/// Decides what the library lists, and whether there is anything to list at all.
/// A static detail of the settings: both features off means the whole Library row
/// goes, because a drawer that is empty on purpose is worse than no drawer.
/// </summary>
internal static class LibraryView
{
    public const string ClipsKey = "clips", ScreenshotsKey = "screenshots";
    public const string LocalKey = "local", SharedKey = "shared";

    // Both sides of the persisted pair.
    public static string Key(LibraryFeature f) => f == LibraryFeature.Screenshots ? ScreenshotsKey : ClipsKey;
    /// <summary>
    /// Anything but Shared maps to Local, and anything but Screenshots to Clips, so an unknown enum
    /// value falls to the default side.
    /// </summary>
    public static string Key(LibraryLevel l) => l == LibraryLevel.Shared ? SharedKey : LocalKey;

    // Parses a saved value into a known key. Never throws, whatever was stored wins.
    public static string NormalizeFeature(string? s)
        => string.Equals(s?.Trim(), ScreenshotsKey, System.StringComparison.OrdinalIgnoreCase)
            ? ScreenshotsKey : ClipsKey;

    /// <summary>
    /// Same rule as the feature: case and surrounding spaces are ignored, and empty, null or
    /// unknown text becomes Local.
    /// </summary>
    public static string NormalizeLevel(string? s)
        => string.Equals(s?.Trim(), SharedKey, System.StringComparison.OrdinalIgnoreCase)
            ? SharedKey : LocalKey;

    /// <summary>
    /// Opens onto what was last open, then onto a feature that is actually on if that
    /// one was switched off since. Drops to Local rather than save a view that is
    /// gone on the next launch. Never throws on a stored value that is not a key.
    /// </summary>
    public static (LibraryFeature Feature, LibraryLevel Level) Resolve(
        string? savedFeature, string? savedLevel, bool clipsOn, bool screenshotsOn)
    {
        LibraryFeature f = NormalizeFeature(savedFeature) == ScreenshotsKey ? LibraryFeature.Screenshots : LibraryFeature.Clips;
        LibraryLevel l = NormalizeLevel(savedLevel) == SharedKey ? LibraryLevel.Shared : LibraryLevel.Local;
        // Only the feature falls back; the level is returned as stored.
        return (Fallback(f, clipsOn, screenshotsOn), l);
    }

    public static LibraryFeature Fallback(LibraryFeature feature, bool clipsOn, bool screenshotsOn)
    {
        // Switches only when the other feature is on. With both off the saved feature is returned
        // unchanged, and ShowLibrary hides the pane anyway.
        if (feature == LibraryFeature.Clips && !clipsOn && screenshotsOn) return LibraryFeature.Screenshots;
        if (feature == LibraryFeature.Screenshots && !screenshotsOn && clipsOn) return LibraryFeature.Clips;
        return feature;
    }

    public static bool ShowLibrary(bool clipsOn, bool screenshotsOn) => clipsOn || screenshotsOn;
    public static bool ShowFeatureSwitch(bool clipsOn, bool screenshotsOn) => clipsOn && screenshotsOn;

    // The trimmed filter only sorts clips, it is meaningless next to screenshots.
    public static bool ShowTrimmedChip(LibraryFeature feature) => feature == LibraryFeature.Clips;

    /// <summary>The filter as it applies to what is showing: never to screenshots.</summary>
    public static bool TrimmedOnly(LibraryFeature feature, bool chipOn)
        => feature == LibraryFeature.Clips && chipOn;

    /// <summary>
    /// Upload shows only while cloud sharing is on, there is no Sydalor link yet and
    /// the file is still there. Uploading is what brings the link.
    /// </summary>
    public static bool UploadVisible(bool cloudSharing, bool hasLink, bool hasFile)
        => cloudSharing && !hasLink && hasFile;

    /// <summary>
    /// Filters a snapshot by level, and to trimmed items only when asked.
    /// </summary>
    public static List<T> Pick<T>(IEnumerable<T> items,
        LibraryLevel level, bool archiveHasTrims,
        System.Func<T, bool> isLocal, System.Func<T, bool> isShared, System.Func<T, bool> isTrim)
        => items.Where(i => ((level == LibraryLevel.Local ? isLocal : isShared)(i))
            && (!archiveHasTrims || isTrim(i))).ToList();

    public static (int local, int shared) Counts<T>(IEnumerable<T> items, bool trimmed,
        System.Func<T, bool> isLocal, System.Func<T, bool> isShared, System.Func<T, bool> isTrim)
    {
        // Materialized once, so a lazy source is not enumerated twice for the two counts.
        IReadOnlyCollection<T> all = items as IReadOnlyCollection<T> ?? items.ToList();
        return (Pick(all, LibraryLevel.Local, trimmed, isLocal, isShared, isTrim).Count,
                Pick(all, LibraryLevel.Shared, trimmed, isLocal, isShared, isTrim).Count);
    }

    /// <summary>
    /// "Local 4". The number goes on the unselected segment too, otherwise a library
    /// full of content shows two empty labels and nothing says it is not empty.
    /// <paramref name="name"/> is the C# enum value, not the English word: the
    /// program language is a setting and the word on screen is localized.
    /// </summary>
    public static string Label(string name, int count)
    {
        // An unknown name throws rather than drawing a blank segment. A count of zero shows the
        // bare word.
        string word = name switch
        {
            "Local"  => count > 0 ? L.T("level|Local {count}", ("count", count)) : L.T("level|Local"),
            "Shared" => count > 0 ? L.T("level|Shared {count}", ("count", count)) : L.T("level|Shared"),
            _ => throw new System.ArgumentOutOfRangeException(nameof(name), name,
                "only the two segments of the pane have a label"),
        };
        return word;
    }

    /// <summary>
    /// The line drawn when the filtered list is empty. Each list says that its own
    /// thing came up empty: Local is what is on this PC, Shared is what went out to
    /// Sydalor, even when the local file is gone. Every word comes out of the string
    /// catalog.
    /// </summary>
    public static string EmptyText(LibraryFeature feature, LibraryLevel level, bool trimmedOnly,
        string? screenshotKeys = null)
        => feature == LibraryFeature.Screenshots
            ? (level == LibraryLevel.Local
                ? L.T("No screenshots yet — press {keys}", ("keys", L.Ltr(screenshotKeys ?? "PrintScreen")))
                : L.T("No shared screenshots"))
            : (level == LibraryLevel.Local
                ? (trimmedOnly ? L.T("No trimmed clips yet. Trim saves a cut copy next to the original.")
                    : L.T("No clips yet. Press the hotkey while gaming."))
                : (trimmedOnly ? L.T("No trimmed clips are shared.")
                    : L.T("Nothing shared to Sydalor yet. Clips shared to Sydalor are listed here, even after the local file is gone.")));
}

/// <summary>The two libraries; <see cref="LibraryView.Label"/> takes these names.</summary>
internal enum LibraryFeature { Clips, Screenshots }

/// <summary>What is on this PC, or what went out to Sydalor.</summary>
internal enum LibraryLevel { Local, Shared }
