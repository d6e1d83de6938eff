namespace Clink.Screenshots;

/// <summary>What asked for a screenshot.</summary>
internal enum ScreenshotTrigger
{
    Hotkey,
    /// <summary>The tray menu: its fade-out is waited for, so the menu is not in the picture.</summary>
    Tray,
    /// <summary>The command line (--screenshot).</summary>
    Cli,
}
