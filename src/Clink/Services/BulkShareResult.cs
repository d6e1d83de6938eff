namespace Clink.Services;

/// <summary>
/// What a share-all left behind: uploaded files, the links gathered, and the
/// counts of each outcome.
/// <para>FirstError is the human reason; StopError the reason the pass stopped.
/// NotTried counts the notes never asked, and Total the notes in the set.</para>
/// </summary>
internal sealed record BulkShareResult(
    int Uploaded, int AlreadyLinked, int Total, IReadOnlyList<string> Links,
    int Refused, int Busy, int Failed, string FirstError, bool Declined, bool Cancelled,
    string StopError = null, int NotTried = 0, bool NotCopied = false);
