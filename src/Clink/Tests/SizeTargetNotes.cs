namespace Clink.Tests;

/// <summary>
/// The notes shown beside a clip when something about its size or length needs saying. A
/// target the encoder cannot reach is one; the upload length limit is the other, so that once a
/// clip is past what uploads accept the note says why the upload will not go ahead.
/// </summary>
internal static class SizeTargetNotes
{
    // The two length limits, one per plan. One string each, so every place that shows the
    // limit says it the same way.
    private const string FreeLimitText =
        "Sydalor free uploads are limited to 10 min: trim a full-length clip "
        + "before sharing it, or shorten the replay length";
    /// <summary>
    /// The same wording as the free plan's text, so the shared marker below matches both notes.
    /// </summary>
    private const string PlusLimitText =
        "Sydalor Plus uploads are limited to 60 min: trim a full-length clip "
        + "before sharing it, or shorten the replay length";

    /// <summary>
    /// The leading " - " lets the note be appended straight after the text already shown beside a
    /// clip.
    /// </summary>
    public const string SydalorLengthNote = " - " + FreeLimitText;

    public const string SydalorPlusLengthNote = " - " + PlusLimitText;

    /// <summary>True for the notes worth repainting in the warning colour.</summary>
    public static bool IsWarningNote(string? note) =>
        note != null && (note.Contains("does not fit", StringComparison.Ordinal)
                         || note.Contains(LengthLimitMarker, StringComparison.Ordinal));

    // Shared by both length notes: one phrase marks "this is the length warning".
    private const string LengthLimitMarker = " uploads are limited to ";
}
