using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com.StructuredStorage;

namespace Clink.Engine;

/// <summary>One pass over a clip: stream choices, dimensions, rate.</summary>
internal sealed record ShareProbeResult(
    double DurationSeconds,
    string Codec,
    int Width,
    int Height,
    double Fps,
    int AudioTracks,
    double KeyframeSeconds)
{
    /// <summary>The short form a profile is named and chosen by, such as 1080p60.</summary>
    public string Label => ShareProbe.LabelFor(Width, Height, Fps);
}

/// <summary>
/// Reads a clip's shape back: the first video stream's codec, size and rate,
/// the number of audio streams, and the duration.
///
/// Width and height are those of the first video stream's native type. When the
/// type carries no usable rate, the spacing of the first two samples stands in.
/// </summary>
internal static class ShareProbe
{
    const uint AllStreams = 0xFFFF_FFFE;
    const uint MediaSource = 0xFFFF_FFFF;

    public static ShareProbeResult Read(string path, double keyframeSeconds)
    {
        if (!File.Exists(path))
            throw new ShareTranscodeException(
                ShareTranscodeFailure.Unsupported,
                Clink.Services.Note.Of("reason|the clip file is not there"));
        try { return ReadCore(path, keyframeSeconds); }
        catch (Exception e) when (e is not ShareTranscodeException and not OperationCanceledException)
        { throw ShareTranscoder.Classify(e); }
    }

    static unsafe ShareProbeResult ReadCore(string path, double keyframeSeconds)
    {
        var reader = ClipSource.Open(path, null, out var owner, true);
        try
        {
            var video = MediaSource;
            Guid codec = default;
            int w = 0, h = 0, audio = 0;
            double fps = 0;
            uint i = 0;
            // Each native type is read once and released before the next index. The loop ends at
            // the first index the reader rejects, so every stream is visited in order.
            while (reader->GetNativeMediaType(i, 0, out var type).Succeeded)
            {
                try
                {
                    var attrs = (Windows.Win32.Media.MediaFoundation.IMFAttributes*)type;
                    var major = Native.Mf.GetGuid(attrs, PInvoke.MF_MT_MAJOR_TYPE);
                    if (major == PInvoke.MFMediaType_Audio) audio++;
                    else if (major == PInvoke.MFMediaType_Video && video == MediaSource)
                    {
                        video = i;
                        codec = Native.Mf.GetGuid(attrs, PInvoke.MF_MT_SUBTYPE);
                        var size = Native.Mf.GetU64(attrs, PInvoke.MF_MT_FRAME_SIZE);
                        // MF_MT_FRAME_SIZE packs width in the high 32 bits and height in the low,
                        // so 0x00000780_00000438 gives 1920×1080.
                        w = (int)(size >> 32); h = (int)size;
                        var rate = Native.Mf.GetU64(attrs, PInvoke.MF_MT_FRAME_RATE);
                        // The rate is packed the same way, numerator high and denominator low. For
                        // example, 60000/1001 gives about 59.94.
                        fps = RateOf((uint)(rate >> 32), (uint)rate);
                    }
                }
                finally { type->Release(); }
                i++;
            }
            if (video == MediaSource)
                throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Clink.Services.Note.Of("reason|the clip has no video"));

            long durationHns = 0;
            PROPVARIANT pv = default;
            var dur = PInvoke.MF_PD_DURATION;
            // The duration counts only when it comes back as an unsigned 64-bit value. Any other
            // result leaves it at zero rather than failing the probe.
            if (reader->GetPresentationAttribute(MediaSource, &dur, &pv).Succeeded
                && pv.vt == Windows.Win32.System.Variant.VARENUM.VT_UI8)
                durationHns = (long)pv.uhVal;
            // This is cleared whether or not the read succeeded, so whatever the call put into the
            // variant is released.
            PInvoke.PropVariantClear(ref pv);

            // The sample fallback runs after the duration read because it changes stream selection
            // on the same reader.
            if (fps <= 0) fps = FirstSampleRate(reader, video);

            var name = codec == PInvoke.MFVideoFormat_H264 ? "h264"
                : codec == PInvoke.MFVideoFormat_HEVC ? "hevc"
                : codec == PInvoke.MFVideoFormat_AV1 ? "av1" : "";
            // The duration is in 100 ns units, so 600,000,000 gives 60 seconds.
            return new ShareProbeResult(durationHns / 10_000_000.0, name, w, h, fps,
                audio, ClampKeyframe(keyframeSeconds));
        }
        finally
        {
            reader->Release();
            owner?.Dispose();
        }
    }

    /// <summary>The rate from the first two samples' spacing, for a type that carries none.</summary>
    static unsafe double FirstSampleRate(Windows.Win32.Media.MediaFoundation.IMFSourceReader* reader, uint video)
    {
        // Only the video stream stays selected, so the reads below return its samples and not
        // interleaved audio.
        reader->SetStreamSelection(AllStreams, false);
        reader->SetStreamSelection(video, true);
        long first = long.MinValue;
        // This gives up after eight reads. Reads that return no sample, such as stream ticks,
        // still count toward the eight.
        for (var n = 0; n < 8; n++)
        {
            if (reader->ReadSample(video, 0, out _, out var flags, out var t, out var sample).Failed) return 0;
            if ((flags & (uint)(MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR
                             | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM)) != 0)
            { if (sample != null) sample->Release(); return 0; }
            if (sample == null) continue;
            sample->Release();
            // The first timestamp is held back, and the second one ends the search. At 60 fps the
            // gap is 166,666, which gives about 60.0.
            if (first == long.MinValue) first = t; else return FromDelta(t - first);
        }
        return 0;
    }

    /// <summary>frames/s from a MF_MT_FRAME_RATE ratio. Zero when it is absent or
    /// nonsense, which leaves the sample-spacing fallback to find it.</summary>
    internal static double RateOf(uint numerator, uint denominator) =>
        numerator > 0 && denominator > 0 && numerator / (double)denominator <= 1000
            ? numerator / (double)denominator : 0;

    /// <summary>frames/s from the gap between two consecutive 100&#160;ns
    /// timestamps. Zero for a gap that cannot be a rate.</summary>
    internal static double FromDelta(long delta100ns) =>
        delta100ns is > 0 and <= 10_000_000 ? 1e7 / delta100ns : 0;

    /// <summary>The keyframe interval held to a quarter second through five; NaN gives one second.</summary>
    internal static double ClampKeyframe(double seconds) =>
        double.IsNaN(seconds) ? 1 : Math.Clamp(seconds, .25, 5);

    /// <summary>The short name a profile is chosen and listed by.</summary>
    internal static string LabelFor(int width, int height, double fps) =>
        $"{Math.Min(width, height)}p{(int)Math.Round(fps, MidpointRounding.AwayFromZero)}";
}

/// <summary>What an encoder is asked for.</summary>
internal sealed record ShareTranscodeRequest(
    int Width,
    int Height,
    int Fps,
    long VideoBitrateBps,
    float GopSeconds = 2f)
{
    /// <summary>The graphics adapter to encode and compute on, or null for the default pick.</summary>
    public Windows.Win32.Foundation.LUID? Adapter { get; init; }
}

/// <summary>What came out, which is what the row gets registered with.</summary>
internal sealed record ShareTranscodeResult(
    string Path,
    long SizeBytes,
    TimeSpan Duration,
    int VideoFrames,
    int Width,
    int Height,
    int Fps,
    string[] AudioTracks,
    string Encoder)
{
    /// <summary>Input frames that never reached an output.</summary>
    public int DroppedInputFrames { get; init; }

    /// <summary>Frames the encoder accepted per second.</summary>
    public double MeasuredFps { get; init; }
}

/// <summary>
/// A transcode that failed on its own terms — the input would not read, the
/// encoder said no — as opposed to being asked to stop.
/// </summary>
internal sealed class ShareTranscodeException : Exception
{
    public ShareTranscodeFailure Kind { get; }
    public Clink.Services.Note Reason { get; }

    /// <summary>
    /// The message is the English wording, while Reason keeps the note for localized display.
    /// </summary>
    public ShareTranscodeException(ShareTranscodeFailure kind, Clink.Services.Note reason, Exception? inner = null)
        : base(reason.English, inner)
    {
        Kind = kind;
        Reason = reason;
        Clink.Services.Localization.UserText.Attach(this, reason);
    }

    /// <summary>
    /// For failures whose wording is built from runtime data.
    /// </summary>
    public ShareTranscodeException(ShareTranscodeFailure kind, string reason, Exception? inner = null)
        : this(kind, Clink.Services.Note.Verbatim(reason), inner) { }
}
