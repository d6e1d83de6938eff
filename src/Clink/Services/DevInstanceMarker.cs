using System;
using System.Windows;

namespace Clink.Services;

/// <summary>Visual cues for a <c>--dev</c> test instance: badges with the sandbox folder
/// leaf, title suffix, tray prefix — so an operator always knows which Clink they're
/// looking at.</summary>
internal static class DevInstanceMarker
{
    public const string YellowHex = "#FFD400";

    public static string FolderLeaf(string folder)
    {
        var f = (folder ?? "").Trim();
        // A null or blank folder shows "dev".
        if (f.Length == 0) return "dev";
        // Trailing separators are stripped so that "C:\box\" yields "box". A path made only of
        // separators keeps its original text.
        var t = f.TrimEnd('\\', '/');
        if (t.Length == 0) t = f;
        var leaf = System.IO.Path.GetFileName(t);
        // If the path has no file-name part, the whole trimmed path is used as the label.
        if (string.IsNullOrEmpty(leaf)) leaf = t;
        leaf = leaf.Trim();
        if (leaf.Length == 0) return "dev";
        const int max = 28;
        if (leaf.Length <= max) return leaf;
        // Never split a surrogate pair: if the cut would leave a high surrogate without its
        // low half, back the cut off one char.
        var cut = max - 1;
        if (char.IsHighSurrogate(leaf[cut - 1])) cut--;
        // For example, a 40-char leaf becomes 27 chars plus the ellipsis, 28 in total, or 26 plus
        // the ellipsis if the cut was moved back.
        return leaf.Substring(0, cut) + "…";
    }

    /// <summary>Whether the given window's title gets the test tag.</summary>
    public static bool ShouldTagTitle(Window w) => ShouldTagTitle(w.GetType());

    /// <summary>The type test: the main window, toasts, the status dot and the screenshot
    /// region overlay are left untagged.</summary>
    public static bool ShouldTagTitle(Type windowType)
        => !typeof(MainWindow).IsAssignableFrom(windowType)
        && !typeof(UI.ToastWindow).IsAssignableFrom(windowType)
        && !typeof(UI.StatusDotWindow).IsAssignableFrom(windowType)
        && !typeof(UI.Screenshots.RegionOverlayWindow).IsAssignableFrom(windowType);

    /// <summary>Watch-tag the window so a later <c>Title</c> assignment re-tags and stops
    /// watching on close.</summary>
    public static void KeepTitleTagged(Window w)
    {
        if (!ShouldTagTitle(w)) return;
        var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            Window.TitleProperty, typeof(Window));
        EventHandler onChanged = (_, _) =>
        {
            var t = TagTitle(w.Title);
            // This guard stops the loop. Setting Title fires the handler again, and since TagTitle
            // leaves an already tagged title as it is, the second pass changes nothing.
            if (t != w.Title) w.Title = t;
        };
        dpd.AddValueChanged(w, onChanged);
        // Unhook on close, since the descriptor keeps a reference to the window for as long as the
        // handler is registered.
        w.Closed += (_, _) => dpd.RemoveValueChanged(w, onChanged);
        // Run once now, because the value-changed handler fires only on later changes, so a title
        // set before this call would otherwise stay untagged.
        onChanged(null, EventArgs.Empty);
    }

    public static string WindowTitle(string folder) => $"Clink TEST ({FolderLeaf(folder)})";

    public static string BadgeText(string folder, bool compact)
        => compact ? "TEST" : $"TEST · {FolderLeaf(folder)}";

    public static string BadgeTooltip(string folder)
        => $"Test instance (--dev {(folder ?? "").Trim()}). Your main Clink is separate.";

    public static string TrayText(string text) => $"TEST · {text}";

    private const string Tag = " [TEST]";

    /// <summary>Appends the test tag to a window title. Idempotent.</summary>
    public static string TagTitle(string? title)
        => string.IsNullOrEmpty(title) ? title ?? "" : title.EndsWith(Tag, StringComparison.Ordinal) ? title : title + Tag;

    /// <summary>Header layout rule: one line when the badge and the minimum status width fit
    /// beside the lead, two lines when only the badge fits, three lines otherwise. Without a
    /// badge the header is one line.</summary>
    public static (bool OneLine, bool ThreeLine) FitHeader(
        double available, double lead, double fullBadge, double minStatus, bool badge)
    {
        if (!badge) return (true, false);
        // The width left beside the lead. For example, 300 − 100 = 200 fits a 120 badge plus an 80
        // minimum status on one line.
        var a = available - lead;
        if (a >= fullBadge + minStatus) return (true, false);
        if (a >= fullBadge) return (false, false);
        return (false, true);
    }
}
