namespace Clink.Services;

/// <summary>
/// What a save-all left behind: Saved, the file count, and Total, the notes
/// asked for. Unreachable and Busy count the notes that were skipped.
/// </summary>
internal sealed record BulkSaveResult(
    int Saved, int Total, string Folder, string FirstError, bool Cancelled,
    int Unreachable = 0, int Busy = 0);
