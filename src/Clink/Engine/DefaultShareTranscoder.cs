/*
 * Implements IShareTranscoder by passing each call unchanged to the static ShareProbe.Read and
 * ShareTranscoder methods, so callers can depend on the interface and use the one shared Instance.
 */
namespace Clink.Engine;

// The production transcoder, delegating to the existing ShareProbe and
// ShareTranscoder.
internal sealed class DefaultShareTranscoder : IShareTranscoder
{
    /// <summary>
    /// The class holds no state, so this single instance can serve every caller.
    /// </summary>
    public static readonly DefaultShareTranscoder Instance = new();

    public ShareProbeResult Probe(string path, double keyframeSeconds) =>
        ShareProbe.Read(path, keyframeSeconds);

    public Task<ShareTranscodeResult> TranscodeAsync(
        string sourcePath, string outputPath, ShareTranscodeRequest request,
        IProgress<double> progress, CancellationToken ct) =>
        ShareTranscoder.TranscodeAsync(sourcePath, outputPath, request, progress, ct);

    public Task<ShareTranscodeResult> RemuxMixOnlyAsync(
        string sourcePath, string outputPath,
        IProgress<double> progress, CancellationToken ct) =>
        ShareTranscoder.RemuxMixOnlyAsync(sourcePath, outputPath, progress, ct);
}
