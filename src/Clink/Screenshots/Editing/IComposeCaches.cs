namespace Clink.Screenshots.Editing;

/// <summary>
/// The caches the ops keep between composites (stroke masks, spotlight levels): the composer
/// brackets each composite with them, counts their bytes and learns which objects' cached state
/// went stale.
/// </summary>
internal interface IComposeCaches
{
    void BeginCompose(bool interactive);

    /// <summary>Drops what belongs to objects no longer in <paramref name="raster"/>.</summary>
    void EndCompose(IReadOnlyList<EditorObject> raster);

    /// <summary>Objects whose cached state is out of date with the picture.</summary>
    IReadOnlyCollection<int> StaleIds { get; }

    /// <summary>Objects whose cached state was rebuilt by the last composite.</summary>
    IReadOnlyCollection<int> FreshIds { get; }

    long Bytes { get; }

    long PeakBytes { get; }

    void Clear();
}
