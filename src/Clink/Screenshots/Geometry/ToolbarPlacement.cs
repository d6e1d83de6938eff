using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Geometry;

/// <summary>
/// Where to put the in-editor toolbar so that it does not cover the thing being edited.
/// Priority: <br/>
/// 1. just below the selection's lower edge; <br/>
/// 2. just above the selection, if there is no room below; <br/>
/// 3. just inside the selection's lower edge.
/// </summary>
internal static class ToolbarPlacement
{
    /// <summary>The gap between the selection and the toolbar.</summary>
    public const int Gap = 8;

    /// <summary>
    /// <paramref name="toolbar"/> is the toolbar's <em>measured</em> size, never a guessed one: tab areas are DPI- and font-dependent. 
    /// Returns the position of its top-left corner (physical coordinates), clamped to the work area. 
    /// The top position is always at least <c>workArea.Y</c> even if the toolbar does not fit there.
    /// </summary>
    public static (int X, int Y) Place(RectI selection, (int Width, int Height) toolbar,
        RectI workArea, int gap = Gap)
    {
        // Clamped to the right edge first, then to the left, so a toolbar wider than the work area
        // starts at workArea.X. Example: work area 0..1920, toolbar 400 wide, selection at X 1700
        // gives x = 1520.
        int x = Math.Max(Math.Min(selection.X, workArea.Right - toolbar.Width), workArea.X);

        int y;
        // The toolbar fits below when its bottom stays inside the work area; a toolbar ending
        // exactly on workArea.Bottom still counts as fitting.
        if (selection.Bottom + gap + toolbar.Height <= workArea.Bottom)
            y = selection.Bottom + gap;
        else if (selection.Y - gap - toolbar.Height >= workArea.Y)
            y = selection.Y - gap - toolbar.Height;
        else
            y = selection.Bottom - gap - toolbar.Height;

        // The Min comes before the Max so that the top edge wins when the toolbar is taller than
        // the work area.
        y = Math.Min(y, workArea.Bottom - toolbar.Height);
        y = Math.Max(y, workArea.Y);
        return (x, y);
    }
}
