namespace Clink.Engine;

// What a finished clip holds; AudioSamples counts the frames fed to each audio track.
internal sealed record ClipMuxResult(string Path, long Duration100ns, long SizeBytes, string[] AudioTracks, int VideoSamples, int[] AudioSamples);

// Where a clip goes while it is being written: a FastStart file at one path, or a progressive
// file written at one path and finished at another.
internal readonly record struct ClipOutput(string Path, string? FinalPath)
{
    public static ClipOutput FastStart(string path) => new(path, null);
    public static ClipOutput Progressive(string inProgressPath, string finalPath) => new(inProgressPath, finalPath);

    /// <summary>
    /// The mode depends on FinalPath alone: null means FastStart, any value means progressive.
    /// </summary>
    public bool IsProgressive => FinalPath is not null;
}
