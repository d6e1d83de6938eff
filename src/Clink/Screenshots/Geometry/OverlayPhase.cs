namespace Clink.Screenshots.Geometry;

/// <summary>Where the overlay's pick stands: selecting, editing the crop on the screen, or ended.</summary>
internal enum OverlayPhase
{
    Selecting,
    Editing,
    Done,
    Cancelled,
    /// <summary>The selection covers more than one monitor, so it is not edited on the screen.</summary>
    SplitAcrossMonitors,
    /// <summary>The picker's name for <see cref="SplitAcrossMonitors"/>.</summary>
    SpansMonitors = SplitAcrossMonitors,
}
