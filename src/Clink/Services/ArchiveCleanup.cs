using Clink.Services.Localization;

namespace Clink.Services;

// The outcome of one archive pass.
internal sealed record ArchiveRunResult(
    int Eligible,
    int Moved,
    int InUse,
    int TooNew,
    int Failed,
    long BytesMoved,
    string? Problem,
    bool Cancelled);

// Where a running pass is: the file at Index of Count, and the overall percentage.
internal readonly record struct ArchiveProgress(int Index, int Count, string? File, int Percent);

// What a pass would move now, and what there is in total.
internal readonly record struct ArchivePreview(int DueCount, long DueBytes, int AllCount, long AllBytes);

// A problem message, in English and as shown to the user.
internal sealed record ArchiveProblem(string English, string Shown, bool Setting = false)
{
    /// <summary>
    /// Resolves the key twice: once in English for logs, once in the current UI language for
    /// display.
    /// </summary>
    public static ArchiveProblem Of(string key, params (string, object)[] args) =>
        new(L.TIn("en", key, args), L.T(key, args));

    /// <summary>
    /// Text with no translation key is used as both the English and the shown form.
    /// </summary>
    public static ArchiveProblem Raw(string text) => new(text, text);

    /// <summary>
    /// Returns a copy flagged as a settings problem; the original is left unchanged.
    /// </summary>
    public ArchiveProblem AsSetting() => this with { Setting = true };

    public override string ToString() => Shown;
}
