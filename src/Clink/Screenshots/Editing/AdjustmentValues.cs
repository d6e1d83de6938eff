namespace Clink.Screenshots.Editing;

/// <summary>The picture adjustments of a document: brightness, contrast and sharpness.</summary>
internal sealed record AdjustmentValues(int Brightness = 0, int Contrast = 0, int Sharpness = 0)
{
    /// <summary>
    /// Matches a record built with its defaults; IsIdentity holds for it.
    /// </summary>
    public static readonly AdjustmentValues Identity = new(0, 0, 0);

    /// <summary>True when no adjustment changes the picture.</summary>
    public bool IsIdentity => Brightness == 0 && Contrast == 0 && Sharpness == 0;
}
