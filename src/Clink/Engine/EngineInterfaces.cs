using Windows.Win32.Media.MediaFoundation;

namespace Clink.Engine;

/// <summary>Probes and transcodes clips for sharing; <see cref="DefaultShareTranscoder"/> does it for real.</summary>
internal interface IShareTranscoder
{
    ShareProbeResult Probe(string path, double keyframeSeconds);
    Task<ShareTranscodeResult> TranscodeAsync(string sourcePath, string outputPath, ShareTranscodeRequest request,
        IProgress<double>? progress, CancellationToken ct);
    Task<ShareTranscodeResult> RemuxMixOnlyAsync(string sourcePath, string outputPath,
        IProgress<double>? progress, CancellationToken ct);
}

/// <summary>Stands between <see cref="ClipSource"/> and the readers it opens (the tests emulate edit-list handling with it).</summary>
internal unsafe interface IClipSourceHook
{
    /// <summary>Whether the file's audio edit lists are hidden from the reader.</summary>
    bool HideEditLists(string path);
    /// <summary>The reader to hand out in place of <paramref name="reader"/>; may replace the owner that must outlive it.</summary>
    IMFSourceReader* Wrap(string path, IMFSourceReader* reader, bool editListsHidden, ref IDisposable? owner);
}
