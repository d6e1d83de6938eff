namespace Clink.Screenshots;

/// <summary>The editor window as the service sees it: one at a time.</summary>
internal interface IScreenshotEditor
{
    bool IsOpen { get; }

    /// <summary>Brings the open editor forward.</summary>
    void Activate();

    /// <summary>
    /// Opens the editor on the request; completes when the editor closes. False when no editor
    /// was opened because one is open already.
    /// </summary>
    Task<bool> EditAsync(EditorRequest request);
}
