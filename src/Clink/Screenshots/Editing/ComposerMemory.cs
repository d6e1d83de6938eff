namespace Clink.Screenshots.Editing;

/// <summary>
/// The bytes a <see cref="RasterComposer"/> holds: its stack buffers, its
/// cache tiers and the placed images it composes.
/// </summary>
internal readonly record struct ComposerMemory(long Pictures, int PictureCount, long Caches, long PeakCaches, long Inserted)
{
    /// <summary>
    /// Peak cache bytes are left out of the total because they are a high-water mark, not bytes
    /// held now.
    /// </summary>
    public long Total => Pictures + Caches + Inserted;
}
