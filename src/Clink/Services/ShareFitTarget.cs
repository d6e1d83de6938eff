namespace Clink.Services;

internal sealed record ShareFitTarget(
    long LimitBytes,
    int MaxSeconds,
    string Label)
{
    private readonly string? _shortLabel;

    /// <summary>
    /// Defaults when a target is created without setting Service.
    /// </summary>
    public string Service { get; init; } = "Discord";

    /// <summary>Overlay string key for composable targets, else null and Label is literal.</summary>
    public string? NameKey { get; init; }

    public Note LabelNote =>
        NameKey is { } k
            ? Note.Of(k)
            : Note.Verbatim(Label);

    /// <summary>Short form of the label; falls back to Label when not set.</summary>
    public string ShortLabel
    {
        get => _shortLabel ?? Label;
        init => _shortLabel = value;
    }

    public Note ShortLabelNote =>
        _shortLabel == null ? LabelNote : Note.Verbatim(_shortLabel);
}
