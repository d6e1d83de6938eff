/*
 * Reads a clip's audio back through a Media Foundation source reader, either as compressed frames
 * or converted to 48 kHz stereo float, always to the end of the stream. Decode, Timestamps and
 * Frames share Open and the same read loop, and each releases the reader and disposes its owner on
 * every exit. Decode keeps one float per stereo frame, the left channel, so its arrays count
 * frames at 48 kHz. Timeline lines that array up with the track's start offset, and the remaining
 * methods measure such arrays.
 */
using Clink.Engine;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;

namespace Clink.Tests;

// Decoding the clips these tests write is how a test asks what is actually in
// them — which tracks, how long, whether a file's audio is its own instead of
// silence.
internal static class TestAudio
{
    private const uint AllStreams = 0xFFFFFFFE;  // MF_SOURCE_READER_ALL_STREAMS

    public static int TrackCount(string path) => Trimmer.AudioStreamsOf(path).Count;

    /// <summary>
    /// Each track's start offset in frames, in the order ReadAudioTracks lists the tracks.
    /// </summary>
    public static long[] Offsets(string path) =>
        [.. Trimmer.ReadAudioTracks(path).Select(t => t.StartFrames)];

    /// <summary>
    /// Maps a zero-based audio track index to the reader's stream index; an index past the track
    /// count throws from the indexer.
    /// </summary>
    public static unsafe uint StreamOf(string path, int track) =>
        Trimmer.AudioStreamsOf(path)[track];

    /// <summary>
    /// On success the caller owns both the reader and owner; on any failure both are released here
    /// before the exception is rethrown.
    /// </summary>
    private static unsafe IMFSourceReader* Open(string path, uint stream, bool decoded,
        out IDisposable owner, bool hideEditLists = true)
    {
        var reader = ClipSource.Open(path, null, out owner, hideEditLists);
        try
        {
            // Deselecting everything first leaves the requested stream as the only one the reader
            // delivers.
            reader->SetStreamSelection(AllStreams, false);
            reader->SetStreamSelection(stream, true);
            if (decoded)
            {
                IMFMediaType* t = Mf.CreateMediaType();
                var attributes = (IMFAttributes*)t;
                Mf.SetGuid(attributes, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Audio);
                Mf.SetGuid(attributes, PInvoke.MF_MT_SUBTYPE, PInvoke.MFAudioFormat_Float);
                Mf.SetU32(attributes, PInvoke.MF_MT_AUDIO_BITS_PER_SAMPLE, 32);
                Mf.SetU32(attributes, PInvoke.MF_MT_AUDIO_SAMPLES_PER_SECOND, 48000);
                Mf.SetU32(attributes, PInvoke.MF_MT_AUDIO_NUM_CHANNELS, 2);
                // Two channels of 4-byte floats, so one frame is 8 bytes.
                Mf.SetU32(attributes, PInvoke.MF_MT_AUDIO_BLOCK_ALIGNMENT, 8);
                // 48000 frames a second times 8 bytes a frame.
                Mf.SetU32(attributes, PInvoke.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 384000);
                Mf.SetU32(attributes, PInvoke.MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
                HRESULT hr = reader->SetCurrentMediaType(stream, null, t);
                t->Release();  // Set... takes its own reference
                ComUtil.Check(hr, "SetCurrentMediaType(float)");
            }
            return reader;
        }
        catch
        {
            reader->Release();
            owner?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Places each sample at the frame its timestamp names, so gaps between samples come back as
    /// zeros and overlaps are not doubled.
    /// </summary>
    public static unsafe float[] Decode(string path, int track, bool hideEditLists = true)
    {
        uint stream = StreamOf(path, track);
        IMFSourceReader* reader = Open(path, stream, true, out IDisposable owner, hideEditLists);
        try
        {
            var samples = new List<float>();
            while (true)
            {
                uint index, flags;
                long timestamp;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(stream, 0, &index, &flags, &timestamp, &sample), "ReadSample");
                // Bit 1 is the reader's error flag and bit 2 is end of stream; either one ends the
                // loop, and a sample delivered alongside is released, not read.
                if ((flags & 3u) != 0) { if (sample != null) sample->Release(); break; }
                if (sample != null)
                {
                    try
                    {
                        byte[] bytes = Mf.ReadSampleBytes(sample);
                        // Ticks to frame index: a timestamp of 10_000_000 gives frame 48000.
                        long start = (long)Math.Round(timestamp / 10_000_000.0 * 48000);
                        while (samples.Count < start) samples.Add(0);  // a track's own hole
                        // When earlier samples already reach past this start, their overlap is
                        // skipped: with 1000 frames held and start 960, the first 40 frames of
                        // this sample are dropped.
                        int alreadyHave = (int)Math.Max(0, samples.Count - start);
                        // Each 8-byte frame contributes only the float at its start, the left
                        // channel.
                        for (int i = alreadyHave; i < bytes.Length / 8; i++)
                            samples.Add(BitConverter.ToSingle(bytes, i * 8));
                    }
                    finally { sample->Release(); }
                }
            }
            return samples.ToArray();
        }
        finally
        {
            reader->Release();
            owner?.Dispose();
        }
    }

    /// <summary>
    /// A positive offset prepends that many zero frames; a negative one drops that many leading
    /// frames, clamped so the result is empty at worst. For example, offset -100 on 1000 decoded
    /// frames leaves 900, and offset 50 gives 1050.
    /// </summary>
    public static float[] Timeline(string path, int track)
    {
        float[] decoded = Decode(path, track);
        long offset = Trimmer.ReadAudioTracks(path)[track].StartFrames;
        if (offset >= 0)
        {
            var timeline = new float[offset + decoded.Length];
            Array.Copy(decoded, 0, timeline, offset, decoded.Length);
            return timeline;
        }
        int skip = (int)Math.Min(-offset, decoded.Length);
        var cut = new float[decoded.Length - skip];
        Array.Copy(decoded, skip, cut, 0, cut.Length);
        return cut;
    }

    // The raw stream's timestamps: nothing the reader adjusted, decoded, or
    // resampled.
    public static unsafe List<long> Timestamps(string path, int track, bool exact = true)
    {
        uint stream = StreamOf(path, track);
        // Here exact is what decides whether edit lists are hidden.
        IMFSourceReader* reader = Open(path, stream, false, out IDisposable owner, exact);
        try
        {
            var times = new List<long>();
            while (true)
            {
                uint index, flags;
                long timestamp;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(stream, 0, &index, &flags, &timestamp, &sample), "ReadSample");
                if ((flags & 3) != 0) { if (sample != null) sample->Release(); break; }
                if (sample != null) { times.Add(timestamp); sample->Release(); }
            }
            return times;
        }
        finally
        {
            reader->Release();
            owner?.Dispose();
        }
    }

    // The raw stream, never decoded and never resampled: one entry per
    // compressed frame.
    public static unsafe List<byte[]> Frames(string path, int track, bool hideEditLists = true)
    {
        uint stream = StreamOf(path, track);
        IMFSourceReader* reader = Open(path, stream, false, out IDisposable owner, hideEditLists);
        try
        {
            var frames = new List<byte[]>();
            while (true)
            {
                uint index, flags;
                long timestamp;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(stream, 0, &index, &flags, &timestamp, &sample), "ReadSample");
                if ((flags & 3) != 0) { if (sample != null) sample->Release(); break; }
                if (sample != null)
                {
                    try
                    {
                        frames.Add(Mf.ReadSampleBytes(sample));
                    }
                    finally
                    {
                        sample->Release();
                    }
                }
            }
            return frames;
        }
        finally
        {
            reader->Release();
            owner?.Dispose();
        }
    }

    // True when `part` occurs in `whole` frame for frame: one source of truth for
    // keeping a range is that its frames appear there unchanged, not that some
    // encoder approximated them.
    public static bool IsSlice(List<byte[]> whole, List<byte[]> part)
    {
        // An empty part, or one longer than whole, never counts as a slice.
        if (part.Count == 0 || part.Count > whole.Count) return false;
        for (int off = 0; off + part.Count <= whole.Count; off++)
        {
            bool equal = true;
            for (int i = 0; i < part.Count && equal; i++)
                equal = whole[off + i].AsSpan().SequenceEqual(part[i]);
            if (equal) return true;
        }
        return false;
    }

    /// <summary>
    /// A single-bin Fourier sum over one second of input centred on its middle, or over all of it
    /// when shorter. The phase uses the absolute index, and 2·|sum|/n gives the peak amplitude: a
    /// clean sine of level 0.2 over whole cycles returns about 0.2.
    /// </summary>
    public static double Amplitude(float[] x, int rate, double hz)
    {
        int start = Math.Max(0, x.Length / 2 - rate / 2);
        int n = Math.Min(rate, x.Length - start);
        if (n <= 0) return 0;
        double re = 0, im = 0;
        double w = 2 * Math.PI * hz / rate;
        for (int i = 0; i < n; i++)
        {
            re += x[start + i] * Math.Cos(w * (start + i));
            im += x[start + i] * Math.Sin(w * (start + i));
        }
        return 2 * Math.Sqrt(re * re + im * im) / n;
    }

    public static double Rms(float[] x) => Rms(x, 0, x.Length);

    public static double Rms(float[] x, int start, int length)
    {
        // Clamps the window to what the array holds; a start at or past the end returns 0.
        int n = Math.Min(length, x.Length - start);
        if (n <= 0) return 0;
        double acc = 0;
        for (int i = 0; i < n; i++) acc += (double)x[start + i] * x[start + i];
        return Math.Sqrt(acc / n);
    }

    public static double Seconds(float[] x) => x.Length / 48000.0;

    // Best lag of `a` against `b` over [aStart, aStart + length), and the largest
    // normalized cross-correlation across all lags in range. Only every second
    // sample is summed, so only the left channel is compared.
    public static int BestLag(float[] a, int aStart, float[] b, int bStart, int length, int range)
    {
        // The strict comparison keeps the earliest lag on ties, starting from -range.
        int best = 0; double bestScore = double.MinValue;
        for (int lag = -range; lag <= range; lag++)
        {
            double d = Dot(a, aStart, b, bStart + lag, length);
            if (d > bestScore) { bestScore = d; best = lag; }
        }
        return best;
    }

    /// <summary>
    /// Takes the largest absolute normalized cross-correlation over lags -range..range, a value
    /// from 0 to 1. A lag where either window sums to zero is skipped, so silence scores 0.
    /// </summary>
    public static double Correlation(float[] a, float[] b, int length, int aStart, int bStart, int range = 4)
    {
        double best = 0;
        for (int lag = -range; lag <= range; lag++)
        {
            double cross = Dot(a, aStart, b, bStart + lag, length);
            double aa = Dot(a, aStart, a, aStart, length);
            double bb = Dot(b, bStart + lag, b, bStart + lag, length);
            if (aa > 0 && bb > 0)
                best = Math.Max(best, Math.Abs(cross) / Math.Sqrt(aa * bb));
        }
        return best;
    }

    /// <summary>
    /// Indices that fall outside either array contribute nothing, which lets lags run past the ends
    /// of a track without throwing. Only every second index is summed.
    /// </summary>
    private static double Dot(float[] a, int aStart, float[] b, int bStart, int length)
    {
        const int Stride = 2;
        double acc = 0;
        for (int i = 0; i < length; i += Stride)
        {
            int ai = aStart + i, bi = bStart + i;
            if (ai >= 0 && bi >= 0 && ai < a.Length && bi < b.Length)
                acc += (double)a[ai] * b[bi];
        }
        return acc;
    }
}
