/*
 * Inspects media files through Media Foundation source readers opened by ClipSource. Probe selects
 * every native stream and reads every sample. It builds per-stream counts, timestamp bounds, delta
 * ranges, keyframes, bytes and out-of-order samples, and also reads the container duration. Report
 * formats that result and, when Trimmer finds audio edit boxes, probes a second time with the edit
 * lists hidden. DecodeFrame has the reader convert the first video stream to RGB32, seeks, and
 * returns one frame that SavePng can write. Levels reads each audio track through
 * Trimmer.PcmTrackReader and reports RMS and peak in dBFS.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com.StructuredStorage;

namespace Clink.Engine;

/// <summary>
/// Timestamps and deltas are in Media Foundation's 100 ns units. FirstTs and LastTs stay
/// long.MinValue until a sample arrives. MinDelta stays long.MaxValue and MaxDelta stays
/// long.MinValue until the stream has a second sample.
/// </summary>
internal sealed record ProbeStream(int Index, bool IsVideo, string Subtype, int Width, int Height, int Channels, int SampleRate,
    long Count, long FirstTs, long LastTs, long MinDelta, long MaxDelta, long Keyframes, long Bytes, long OutOfOrder);

internal static class MediaProbe
{
    /// <summary>
    /// These are the source reader's special stream indexes: any stream, and the media source
    /// itself.
    /// </summary>
    private const uint AnyStream = 0xFFFFFFFE;
    private const uint MediaSource = 0xFFFFFFFF;
    private const uint FirstVideo = 0xFFFFFFFC; // MF_SOURCE_READER_FIRST_VIDEO_STREAM

    public static (long Duration, List<ProbeStream> Streams) Probe(string path) => Probe(path, false);

    // hideEditLists opens the same way Clink reads the file, with no edit list applied.
    public static unsafe (long Duration, List<ProbeStream> Streams) Probe(string path, bool hideEditLists)
    {
        Mf.EnsureStarted();
        // The reader is released before owner is disposed, in the finally block at the end.
        IMFSourceReader* reader = ClipSource.Open(path, null, out var owner, hideEditLists);
        try
        {
            var streams = new List<ProbeStream>();
            var tracks = new Dictionary<uint, (ProbeStream Info, long PrevTs)>();
            uint index = 0;
            // Streams are enumerated by index until GetNativeMediaType fails, which happens past
            // the last stream.
            while (true)
            {
                IMFMediaType* type;
                if (reader->GetNativeMediaType(index, 0, &type).Failed)
                    break;
                var attrs = (IMFAttributes*)type;

                var major = Mf.GetGuid(attrs, PInvoke.MF_MT_MAJOR_TYPE);
                var sub = Mf.GetGuid(attrs, PInvoke.MF_MT_SUBTYPE);
                bool isVideo = major == PInvoke.MFMediaType_Video;
                // The frame size packs the width into the high 32 bits and the height into the low
                // 32. For example, 1920x1080 is 0x0000078000000438. Audio types have no frame
                // size, so they get 0x0.
                ulong frame = Mf.GetU64(attrs, PInvoke.MF_MT_FRAME_SIZE, 0);

                var info = new ProbeStream((int)index, isVideo, SubtypeName(sub),
                    (int)(frame >> 32), (int)(frame & 0xFFFFFFFF),
                    (int)Mf.GetU32(attrs, PInvoke.MF_MT_AUDIO_NUM_CHANNELS, 0),
                    (int)Mf.GetU32(attrs, PInvoke.MF_MT_AUDIO_SAMPLES_PER_SECOND, 0),
                    0, long.MinValue, long.MinValue, long.MaxValue, long.MinValue, 0, 0, 0);

                // long.MinValue as the previous timestamp marks that no sample has been seen yet.
                tracks[index] = (info, long.MinValue);
                type->Release();
                // Every stream is selected so that ReadSample on AnyStream delivers samples from
                // all of them.
                reader->SetStreamSelection(index, true);
                index++;
            }

            // Container duration, read before any sample is decoded.
            long duration = 0;
            {
                PROPVARIANT dv = default;
                var dk = PInvoke.MF_PD_DURATION;
                // The duration stays 0 unless the attribute is present and holds an unsigned
                // 64-bit value.
                if (reader->GetPresentationAttribute(MediaSource, &dk, &dv).Succeeded
                    && dv.vt == Windows.Win32.System.Variant.VARENUM.VT_UI8)
                    duration = (long)dv.uhVal;
                PInvoke.PropVariantClear(ref dv);
            }

            // Decode - bounds and delta statistics per stream, until every stream
            // has seen ENDOFSTREAM or the reader reports an error.
            int ended = 0;
            // ended counts ENDOFSTREAM flags, and the loop stops once there is one per enumerated
            // track.
            while (ended < tracks.Count)
            {
                uint stream, flags;
                long ts;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(AnyStream, 0, &stream, &flags, &ts, &sample), "ReadSample");
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0)
                    ended++;
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0)
                {
                    if (sample != null)
                        sample->Release();
                    break;
                }
                // A null sample without the error flag, for example on end of stream, has nothing
                // to measure.
                if (sample == null)
                    continue;
                try
                {
                    var (info, prev) = tracks[stream];
                    // The first sample of a stream has no delta, so it is left out of the delta
                    // range and the out-of-order count.
                    long delta = prev == long.MinValue ? long.MinValue : ts - prev;
                    uint bytes = 0;
                    IMFMediaBuffer* buf;
                    if (sample->ConvertToContiguousBuffer(&buf).Succeeded)
                    {
                        buf->GetCurrentLength(&bytes);
                        buf->Release();
                    }
                    // Samples marked as clean points are counted as keyframes.
                    bool cleanPoint = Mf.GetU32((IMFAttributes*)sample, PInvoke.MFSampleExtension_CleanPoint, 0) != 0;
                    // For example, timestamps 0, 400000 and 200000 give deltas 400000 and -200000.
                    // That makes MinDelta -200000, MaxDelta 400000 and OutOfOrder 1.
                    info = info with
                    {
                        Count = info.Count + 1,
                        FirstTs = info.FirstTs == long.MinValue ? ts : info.FirstTs,
                        LastTs = ts,
                        MinDelta = delta == long.MinValue ? info.MinDelta : Math.Min(info.MinDelta, delta),
                        MaxDelta = delta == long.MinValue ? info.MaxDelta : Math.Max(info.MaxDelta, delta),
                        Keyframes = info.Keyframes + (cleanPoint ? 1 : 0),
                        Bytes = info.Bytes + bytes,
                        OutOfOrder = info.OutOfOrder + (delta != long.MinValue && delta < 0 ? 1 : 0)
                    };
                    // The timestamp is stored as the previous one even when it went backwards, so
                    // the next delta is measured from it.
                    tracks[stream] = (info, ts);
                }
                finally
                {
                    sample->Release();
                }
            }

            // Dictionary order is not guaranteed, so the streams are sorted by index to keep them
            // in file order.
            foreach (var kv in tracks.OrderBy(k => k.Key))
                streams.Add(kv.Value.Info);
            return (duration, streams);
        }
        finally
        {
            reader->Release();
            owner?.Dispose();
        }
    }

    /// <summary>
    /// The first video frame at or after <paramref name="at100ns"/>, decoded to packed 32-bit BGRA; null when the
    /// file has no video or nothing decodes there.
    /// </summary>
    public static unsafe (int W, int H, byte[] Bgra)? DecodeFrame(string path, long at100ns)
    {
        Mf.EnsureStarted();
        // The attribute store is only needed while the reader is opened. It is released in the
        // finally block even if Open throws.
        var attrs = Mf.CreateAttributes(1);
        IMFSourceReader* reader;
        IDisposable? owner;
        try
        {
            // The reader's own video processor turns the decoder's output into RGB32.
            Mf.SetU32(attrs, PInvoke.MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING, 1);
            reader = ClipSource.Open(path, attrs, out owner);
        }
        finally { attrs->Release(); }
        try
        {
            // All streams are deselected first, so ReadSample on FirstVideo decodes nothing else.
            // If the file has no video stream, the method returns null.
            reader->SetStreamSelection(AnyStream, false);
            if (reader->SetStreamSelection(FirstVideo, true).Failed) return null;
            var mt = Mf.CreateMediaType();
            try
            {
                Mf.SetGuid((IMFAttributes*)mt, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
                Mf.SetGuid((IMFAttributes*)mt, PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_RGB32);
                ComUtil.Check(reader->SetCurrentMediaType(FirstVideo, null, mt), "SetCurrentMediaType(RGB32)");
            }
            finally { mt->Release(); }
            IMFMediaType* current;
            // The frame size is read back from the type the reader actually settled on, not taken
            // from the request.
            ComUtil.Check(reader->GetCurrentMediaType(FirstVideo, &current), "GetCurrentMediaType");
            ulong size = Mf.GetU64((IMFAttributes*)current, PInvoke.MF_MT_FRAME_SIZE, 0);
            current->Release();
            int w = (int)(size >> 32), h = (int)(size & 0xFFFFFFFF);
            if (w <= 0 || h <= 0) return null;
            // Time 0 and negative times read from the start without seeking. Guid.Empty as the
            // time format means the position is given in 100 ns units.
            if (at100ns > 0)
            {
                var position = new PROPVARIANT();
                position.Anonymous.Anonymous.vt = Windows.Win32.System.Variant.VARENUM.VT_I8;
                position.Anonymous.Anonymous.Anonymous.hVal = at100ns;
                var format = Guid.Empty;
                ComUtil.Check(reader->SetCurrentPosition(&format, &position), "SetCurrentPosition");
            }
            while (true)
            {
                uint stream, flags;
                long ts;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(FirstVideo, 0, &stream, &flags, &ts, &sample), "ReadSample");
                // An error or the end of the stream: nothing more decodes.
                if ((flags & (uint)(MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM)) != 0) { if (sample != null) sample->Release(); return null; }
                if (sample == null) continue;
                try
                {
                    // A seek lands on the keyframe before the time asked for; frames before it are passed over.
                    if (ts < at100ns) continue;
                    var bytes = Mf.ReadSampleBytes(sample);
                    // RGB32 uses 4 bytes per pixel, so 1920x1080 needs 8,294,400 bytes. A shorter
                    // buffer yields null, and a longer one is cut to exactly that length.
                    return bytes.Length < w * h * 4 ? null : (w, h, bytes[..(w * h * 4)]);
                }
                finally { sample->Release(); }
            }
        }
        finally
        {
            reader->Release();
            owner?.Dispose();
        }
    }

    // Writes a packed BGRA buffer as a PNG, overwriting any existing file.
    public static void SavePng(string pngPath, int w, int h, byte[] bgra)
    {
        // Bgr32 ignores the fourth byte of each pixel. The stride is one row of w * 4 bytes, and
        // the image is tagged as 96 DPI.
        var bitmap = BitmapSource.Create(w, h, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, bgra, w * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(pngPath);
        encoder.Save(stream);
    }

    public static string Report(string path)
    {
        var (duration, streams) = Probe(path);
        var sb = new System.Text.StringBuilder();
        // Duration in 100 ns units is divided by 1e7 to give seconds, so 305000000 prints as
        // 30.500s. The file size is divided by 1048576 to give MB.
        sb.AppendLine($"{Path.GetFileName(path)}: duration {duration / 1.0e7:0.000}s, {new FileInfo(path).Length / 1048576.0:0.0} MB");
        foreach (var s in streams)
            sb.AppendLine(Line(s));

        // Where the file has audio edit lists, the audio streams again as Clink
        // reads them, with those lists hidden from Media Foundation.
        try
        {
            // Only this second pass is inside the try block. If it fails, the report still
            // returns, with the error text as its last line.
            var tracks = Trimmer.ReadClipTracks(path);
            if (tracks?.AudioEditBoxes is { Length: > 0 })
            {
                sb.AppendLine("  as Clink reads it (the audio edit lists hidden from Media Foundation):");
                var hidden = Probe(path, true).Streams;
                // Only the audio streams are listed again, since the hidden edit lists concern
                // audio.
                foreach (var s in hidden.Where(s => !s.IsVideo))
                    sb.AppendLine(Line(s));
            }
        }
        catch (Exception e)
        {
            sb.AppendLine($"  (it could not be read that way: {e.Message})");
        }
        return sb.ToString();
    }

    private static string Line(ProbeStream s)
    {
        string kind = s.IsVideo
            ? $"video {s.Subtype} {s.Width}x{s.Height}"
            : $"audio {s.Subtype} {s.Channels}ch {s.SampleRate}Hz";
        // Dividing by 10000 turns 100 ns units into milliseconds, so a delta of 333333 prints as
        // 33.33ms.
        return $"  #{s.Index} {kind}: {s.Count} samples, first={s.FirstTs / 10000.0:0.0}ms last={s.LastTs / 10000.0:0.0}ms " +
               $"delta {s.MinDelta / 10000.0:0.00}..{s.MaxDelta / 10000.0:0.00}ms" +
               (s.IsVideo ? $", {s.Keyframes} keyframes" : "") +
               $", {s.Bytes / 1024} KB, outOfOrder={s.OutOfOrder}";
    }

    // Decoded level of each audio track, as Clink reads them.
    public static string Levels(string path)
    {
        var all = Trimmer.AudioStreamsOf(path);
        // The names are used only when they line up with the audio streams.
        var named = Trimmer.ReadAudioTracks(path);
        // If the name count differs from the stream count, names could be paired with the wrong
        // streams. In that case every track falls back to "Audio n" and a start of 0.
        if (named != null && named.Length != all.Count)
            named = null;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Path.GetFileName(path)}: audio levels (dBFS of the decoded audio, RMS / peak)");
        var block = new float[2048];
        for (int i = 0; i < all.Count; i++)
        {
            string name = named != null ? named[i].Name : $"Audio {i + 1}";

            using var r = new Trimmer.PcmTrackReader(path, all[i],
                named != null ? named[i].StartFrames : 0, 0, long.MaxValue / 4);
            double sumSq = 0;
            double peak = 0;
            long frames = 0;
            int n;
            // Each returned frame is treated as two interleaved values, so n frames add n * 2
            // values to the sums.
            while ((n = r.ReadBlock(block)) > 0)
            {
                for (int k = 0; k < n * 2; k++)
                {
                    double v = block[k];
                    sumSq += v * v;
                    peak = Math.Max(peak, Math.Abs(v));
                }
                frames += n;
            }
            // The RMS is taken over every value read. For example, one frame of 0.5 and -0.5 gives
            // sqrt(0.5 / 2) = 0.5. A track with no frames reports 0, which prints as silent.
            double rms = frames > 0 ? Math.Sqrt(sumSq / (frames * 2)) : 0;

            // The length in seconds is the frame count divided by 48000.
            sb.AppendLine($"  track {i + 1} {name,-9} {Db(rms),9} / {Db(peak),-9}  {frames / 48000.0:0.00} s");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Levels below 1e-6, which is -120 dB, print as silent. Otherwise 20·log10 of the level is
    /// shown, so 0.5 prints as -6.0 dB.
    /// </summary>
    private static string Db(double linear) => linear < 1e-6 ? "silent" : $"{20 * Math.Log10(linear):0.0} dB";

    private static string SubtypeName(Guid g)
    {
        if (g == PInvoke.MFVideoFormat_H264) return "H264";
        if (g == PInvoke.MFVideoFormat_HEVC) return "HEVC";
        if (g == PInvoke.MFAudioFormat_AAC) return "AAC";
        if (g == PInvoke.MFAudioFormat_PCM) return "PCM";
        // Subtypes not listed above print as their GUID.
        return g.ToString();
    }
}
