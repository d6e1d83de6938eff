namespace Clink.Screenshots.Imaging;
/// <summary>
/// A ladder of level images for a Spotlight dimming mask, with its size, radius and per-level flags.
/// </summary>
internal sealed class SpotlightLevels
{
    /// <summary>
    /// The arrays are wrapped, not copied, so the caller must not change them afterwards.
    /// </summary>
    internal SpotlightLevels(int width, int height, int radius, bool gradient, BgraImage[] levels, bool[] half, bool opaque)
    {
        Width = width; Height = height; Radius = radius; Gradient = gradient;
        Levels = Array.AsReadOnly(levels); Half = Array.AsReadOnly(half); Opaque = opaque;
    }
    public int Width { get; }
    public int Height { get; }
    public int Radius { get; }
    public bool Gradient { get; }
    /// <summary>The level images; entries may be null.</summary>
    public IReadOnlyList<BgraImage> Levels { get; }
    public IReadOnlyList<bool> Half { get; }
    public bool Opaque { get; }
    /// <summary>This pyramid's total size in bytes: the sum of the level bitmaps' pixel buffers.</summary>
    public long Bytes => Levels.Sum(l => l == null ? 0L : l.Pixels.Length);
    /// <summary>
    /// This is the only mutable member and is not set by the constructor.
    /// </summary>
    public long Version { get; set; }
}
