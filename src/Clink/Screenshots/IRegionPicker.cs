using Clink.Screenshots.Sources;

namespace Clink.Screenshots;

/// <summary>Lets the user pick an area of a frozen desktop (the overlay).</summary>
internal interface IRegionPicker
{
    /// <summary>
    /// The picked area, or null when the pick was cancelled. With <paramref name="edit"/> the
    /// pick may be edited on the screen before it ends, and the result carries the document.
    /// </summary>
    Task<RegionPickResult?> PickAsync(FrozenDesktop desktop, bool loupe, CancellationToken ct, OverlayEditSetup? edit = null);

    /// <summary>Ends a running pick as cancelled.</summary>
    void Cancel();

    /// <summary>Closes whatever the pick left open.</summary>
    void Close();
}
