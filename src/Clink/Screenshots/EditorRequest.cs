using Clink.Native;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots;

internal sealed class EditorRequest
{
    /// <summary>
    /// The document the editor opens; SaveAsync receives it together with the edited image.
    /// </summary>
    public required DocumentState Document { get; init; }
    public required string Title { get; init; }
    /// <summary>An explicit hint for the editor.</summary>
    public string? Hint { get; init; }
    public bool IsNewCapture { get; init; }
    public MonitorInfo? Monitor { get; init; }
    /// <summary>
    /// Defaults to true, so the editor is left out of captures unless the request turns this off.
    /// </summary>
    public bool ExcludeFromCapture { get; init; } = true;
    public required ScreenshotEditorOptions Options { get; init; }
    /// <summary>
    /// Null when chosen options are not kept.
    /// </summary>
    public Action<ScreenshotEditorOptions>? PersistOptions { get; init; }
    /// <summary>
    /// Other screenshots and the errors met reading them, fetched only when
    /// asked for.
    /// </summary>
    public Func<(IReadOnlyList<ScreenshotEntry> Entries, IReadOnlyList<string> Errors)>? Recent { get; init; }

    /// <summary>Saves the edited image for the document; true when it was saved.</summary>
    public required Func<BgraImage, DocumentState, bool, Task<bool>> SaveAsync { get; init; }
}
