using Clink.Screenshots.Editing;

namespace Clink.Screenshots;

/// <summary>What the overlay needs to edit a pick on the screen ("edit before sharing").</summary>
internal sealed class OverlayEditSetup
{
    /// <summary>The tool options the editing starts with.</summary>
    public required ScreenshotEditorOptions Options { get; init; }

    /// <summary>Keeps the tool options chosen while editing; null when they are not kept.</summary>
    public Action<ScreenshotEditorOptions>? PersistOptions { get; init; }

    /// <summary>Other screenshots for the insert-image picker, fetched only when asked for.</summary>
    public Func<(IReadOnlyList<ScreenshotEntry> Entries, IReadOnlyList<string> Errors)>? Recent { get; init; }
}
