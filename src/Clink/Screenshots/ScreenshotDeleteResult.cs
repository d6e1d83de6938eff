namespace Clink.Screenshots;

/// <summary>How a screenshot's delete from the list ended.</summary>
internal enum ScreenshotDeleteResult
{
    /// <summary>The file went to the recycle bin and the entry left the list.</summary>
    Deleted,
    /// <summary>The file was already gone; its entry left the list.</summary>
    FileGone,
    /// <summary>The file is gone but the list could not be written.</summary>
    ListNotUpdated,
    /// <summary>The path is not one the service deletes.</summary>
    Refused,
    /// <summary>The editor has the file open.</summary>
    EditorOpen,
    /// <summary>The delete failed.</summary>
    Failed,
}
