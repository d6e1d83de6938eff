using Clink.Encode;

namespace Clink.Audio;

/// <summary>
/// One audio track: a source device (or a mix of other tracks), a 48 kHz stereo AAC
/// encoder, and a rolling store of encoded frames in the global 100 ns timeline.
///
/// Each packet's timestamp is compared with the end of what has already been pushed. Small
/// drift adds or drops one sample. Moderate gaps are filled with silence. Overlap is dropped.
/// Very large jumps start a fresh timeline.
/// </summary>
internal sealed class AudioTrack : IDisposable
{
    public const int Rate = 48000;
    const int FrameSamples = 1024;           // AAC frame length
    const int HistoryFrames = Rate * 3;      // encoder-input history kept for mixing

    const long TicksPerSecond = 10_000_000;
    const long ClockTolerance = 300_000;     // 30 ms, 100 ns ticks
    const long ClockResetStep = 100_000_000; // 10 s, 100 ns ticks
    const long ClockNudge = 100_000;         // 10 ms, 100 ns ticks

    readonly string _name;
    public string Name => _name;
    public bool Enabled { get; set; } = true;

    public WasapiSource? Source { get; set; }
    /// <summary>Mix tracks (desktop) pull from these sources; local tracks come from the device.</summary>
    public IReadOnlyList<AudioTrack>? MixOf { get; }
    public bool IsMix => MixOf != null;

    readonly AacEncoder _enc = new(Rate, 2, 24000);
    readonly float[] _acc = new float[FrameSamples * 2];
    int _accFrames;
    long _basePts;                           // timeline position of input sample 0
    long _samplePos;                         // input samples produced so far (after conditioning)
    bool _started;

    // Encoder-input shadow for mixing; indexed by sample number mod HistoryFrames.
    readonly float[] _history = new float[HistoryFrames * 2];

    readonly object _gate = new();
    readonly List<AacFrame> _frames = [];
    long _frameIndex;
    Action<AacFrame>? _tap;
    public byte[] AudioSpecificConfig => _enc.AudioSpecificConfig;
    /// <summary>Encoded bitrate in bits per second.</summary>
    public int Bitrate => _enc.BytesPerSecond * 8;

    public AudioTrack(string name, IReadOnlyList<AudioTrack>? mixOf = null)
    {
        _name = name;
        MixOf = mixOf;
    }

    /// <summary>Whether the track has a timeline origin yet.</summary>
    public bool Started => _started;
    /// <summary>Timeline instant the next output frame starts, without changing encoder state.</summary>
    public long TimelineEnd => _started ? PtsAt(_samplePos) : 0;

    public long FrameCount { get { lock (_gate) return _frames.Count; } }

    // ---------------------------------------------------------------- timeline

    /// <summary>Timeline timestamp of local input sample position <paramref name="samplePos" />.</summary>
    long PtsAt(long samplePos) => _basePts + samplePos * TicksPerSecond / Rate;
    /// <summary>Local input sample position for timeline timestamp <paramref name="pts" />; may be negative or past the end.</summary>
    long PosAt(long pts) => (long)Math.Round((pts - _basePts) * (double)Rate / TicksPerSecond);

    /// <summary>
    /// Packet from WasapiSource. Its timestamp is compared with the end of what has already
    /// been pushed, and the packet is padded, trimmed or nudged to stay on the timeline.
    /// </summary>
    public unsafe void OnPacket(float* stereo, int frames, long qpc, bool silent)
    {
        if (IsMix) return;                 // mixes are generated, never pushed into

        // The first packet sets the timeline origin, so its own diff is zero and it is pushed
        // unchanged.
        if (!_started) { _basePts = qpc; _samplePos = 0; _started = true; }

        long expected = PtsAt(_samplePos);
        // The 30 ms tolerance is 1440 samples at 48 kHz. Inside it, only a one-sample nudge is
        // applied once drift passes 10 ms.
        long diff = qpc - expected;        // +: gap after what was pushed; −: part of the packet was already pushed
        // Large gap: pad with silence, or resync when the jump is very large.
        // Large overlap: drop the overlapping samples.
        // Small drift: add or drop one sample.
        if (diff > ClockTolerance)
        {
            // A gap over 10 s restarts the timeline instead of encoding that much silence.
            if (diff > ClockResetStep)
            {
                Log.Info($"Audio '{_name}': timeline jump {diff / 10000} ms, resyncing");
                ResetTimeline(qpc);
            }
            else
            {
                // For example, a 50 ms gap (500_000 ticks) becomes 2400 silent samples.
                PushSilence(diff * Rate / TicksPerSecond);
            }
        }
        else if (diff < -ClockTolerance)
        {
            // The overlap is converted to whole samples and skipped from the front of the packet,
            // so nothing already on the timeline is encoded twice.
            long drop = -diff * Rate / TicksPerSecond;
            if (drop >= frames) return;                          // whole packet is already behind
            // Each stereo sample is two floats, so the pointer advances by drop * 2.
            stereo += drop * 2; frames -= (int)drop;
        }
        else if (diff > ClockNudge)
        {
            // This pushes the packet's first sample once more. The full packet follows, so that
            // sample appears twice.
            Push(stereo, 1);                                   // repeat one sample to catch up
        }
        else if (diff < -ClockNudge && frames > 1)
        {
            // The frames > 1 check keeps a one-sample packet from being emptied.
            stereo += 2; frames--;                             // drop one sample to fall back
        }
        Push(stereo, frames);
    }

    /// <summary>
    /// After a large timeline jump, restart the timeline at <paramref name="pts" /> and drop the
    /// rolling history and stored frames.
    /// </summary>
    void ResetTimeline(long pts)
    {
        // Partly filled accumulator input is discarded, so the first frame after a reset starts
        // exactly at the new origin.
        _basePts = pts; _samplePos = 0; _accFrames = 0; _frameIndex = 0;
        Array.Clear(_history);
        lock (_gate) _frames.Clear();
    }

    /// <summary>
    /// Pads the track with silence so it reaches timeline position <paramref name="until" />.
    /// A track that has not started yet takes <paramref name="until" /> as its origin.
    /// </summary>
    public void PadSilenceTo(long until)
    {
        if (IsMix) return;
        // An unstarted track only takes the origin here. No samples are pushed until a packet or a
        // later pad arrives.
        if (!_started) { _basePts = until; _samplePos = 0; _started = true; return; }
        long expected = PtsAt(_samplePos);
        long diff = until - expected;
        // Padding only moves forward. An until at or behind the current end does nothing.
        if (diff <= 0) return;
        if (diff > ClockResetStep) { ResetTimeline(until); return; }
        PushSilence(diff * Rate / TicksPerSecond);
    }

    /// <summary>
    /// Fill a mix track up to <paramref name="until" />. Each output frame is the sum of its
    /// source frames (each read back by PTS), with soft limiting, through the same
    /// accumulating encoder path as a local track.
    /// </summary>
    public unsafe void MixUpTo(long until)
    {
        if (MixOf == null) return;

        // A new mix starts one frame before the requested position.
        if (!_started)
        {
            // One frame is 1024 * 10_000_000 / 48000 = 213333 ticks, so the first mixed frame can
            // be produced immediately at until.
            _basePts = until - FrameSamples * TicksPerSecond / Rate;
            _samplePos = 0; _started = true;
        }
        // This resync applies only while the mix has produced nothing yet.
        if (until - _basePts > ClockResetStep && _samplePos == 0) ResetTimeline(until - FrameSamples * TicksPerSecond / Rate);

        float* buf = stackalloc float[FrameSamples * 2], src = stackalloc float[FrameSamples * 2];
        Span<float> b = new(buf, FrameSamples * 2), s = new(src, FrameSamples * 2);
        int guard = 0;
        // One frame is produced only when its whole span ends at or before until. The guard caps a
        // single call at 2000 frames (about 42 s).
        while (PtsAt(_samplePos + FrameSamples) <= until && guard++ < 2000)
        {
            long at = PtsAt(_samplePos);
            b.Clear();
            // Sources are summed at the same timeline instant. The sum can exceed 1.0 before
            // SoftClip limits it.
            foreach (var track in MixOf) { track.ReadPcm(at, FrameSamples, s); for (int i = 0; i < FrameSamples * 2; i++) buf[i] += src[i]; }
            SoftClip(b);
            Push(buf, FrameSamples);                            // an exact 1024-sample AAC input frame, needs no conditioning
        }
    }

    /// <summary>
    /// Soft limiting: knee at 0.8 into tanh saturation. Small signals are unchanged. Two tracks
    /// peaking together stay under 1.0 instead of becoming a square wave.
    /// </summary>
    static void SoftClip(Span<float> s)
    {
        for (int i = 0; i < s.Length; i++) s[i] = SoftKnee(s[i]);
    }

    /// <summary>Saturation curve for one sample. <paramref name="v"/> in stereo sum space.</summary>
    public static float SoftKnee(float v)
    {
        float a = Math.Abs(v);
        // Above the knee, t reaches 1 at a magnitude of 1.0, which gives 0.8 + 0.2 * tanh(1) ≈
        // 0.952. The output approaches 1.0 but never reaches it.
        if (a <= 0.8f) return v;
        float t = (a - 0.8f) / 0.2f;
        float o = 0.8f + 0.2f * MathF.Tanh(t);
        return v < 0 ? -o : o;
    }

    /// <summary>
    /// Write this track's AAC-input PCM for timeline [pts, pts + frames) into <paramref name="dst" />.
    /// Used by desktop mixes. Gaps and pre-start spans are silence; spans already pushed forward use the rolling encoder-input history.
    /// </summary>
    public void ReadPcm(long pts, int frames, Span<float> dst)
    {
        // The span is cleared first, so every sample that is not copied below reads as silence.
        dst[..(frames * 2)].Clear();
        if (!_started || IsMix) return;
        long from = PosAt(pts);
        // Only the last 144000 samples (3 s) are still held in the ring.
        long floor = Math.Max(0, _samplePos - HistoryFrames);
        for (int n = 0; n < frames; )
        {
            long p = from + n;
            if (p >= _samplePos) break;                          // beyond what this track has produced yet
            // Samples that have aged out are skipped in one step and stay silent.
            if (p < floor) { n += (int)Math.Min(frames - n, floor - p); continue; }  // aged out
            // Each run stops at the ring's end so the copy never wraps. The next pass continues
            // from index 0.
            int i = (int)(p % HistoryFrames), run = (int)Math.Min(frames - n, Math.Min(HistoryFrames - i, _samplePos - p));
            _history.AsSpan(i * 2, run * 2).CopyTo(dst.Slice(n * 2, run * 2));
            n += run;
        }
    }

    unsafe void PushSilence(long frames)
    {
        // The buffer holds 1024 floats, which is 512 stereo samples. That is why each chunk is
        // capped at FrameSamples / 2.
        float* z = stackalloc float[FrameSamples];
        new Span<float>(z, FrameSamples).Clear();
        while (frames > 0)
        {
            int n = (int)Math.Min(FrameSamples / 2, frames);     // keep the stack buffer bounded
            Push(z, n); frames -= n;
        }
    }

    unsafe void Push(float* stereo, int frames)
    {
        while (frames > 0)
        {
            // Input is split at frame boundaries so each flush gets exactly 1024 samples.
            int n = Math.Min(frames, FrameSamples - _accFrames);
            var src = new ReadOnlySpan<float>(stereo, n * 2);
            src.CopyTo(_acc.AsSpan(_accFrames * 2));
            if (!IsMix)                                          // mix tracks are read back, never re-mixed
            {
                // The ring slot is the absolute sample number mod 144000, which matches the
                // indexing in ReadPcm.
                int i = (int)(_samplePos % HistoryFrames), run = Math.Min(n, HistoryFrames - i);
                src[..(run * 2)].CopyTo(_history.AsSpan(i * 2));
                if (run < n) src.Slice(run * 2, (n - run) * 2).CopyTo(_history.AsSpan(0));
            }
            // _samplePos advances before any flush, so FlushFrame sees the end of the finished
            // frame.
            _accFrames += n; stereo += n * 2; frames -= n; _samplePos += n;
            if (_accFrames == FrameSamples) FlushFrame();
        }
    }

    void FlushFrame()
    {
        // The frame's timestamp is that of its first sample, 1024 samples behind the current end.
        long pts = PtsAt(_samplePos - FrameSamples);

        // Convert to interleaved 16-bit little-endian PCM for the encoder.
        Span<byte> pcm = stackalloc byte[FrameSamples * 2 * 2];
        for (int i = 0; i < FrameSamples * 2; i++)
        {
            // Samples are clamped to [-1, 1] and scaled by 32767, so -1.0 maps to -32767 and 1.0
            // to 32767. Each value is written low byte first.
            int v = (int)MathF.Round(Math.Clamp(_acc[i], -1f, 1f) * 32767f);
            pcm[i * 2] = (byte)v; pcm[i * 2 + 1] = (byte)(v >> 8);
        }

        // The accumulator is reset before Encode, so it is ready for the next frame.
        _accFrames = 0;
        _frameIndex++;
        _enc.Encode(pcm, pts, (encPts, data) =>
        {
            var f = new AacFrame(encPts, data);
            // The frame is stored before the tap runs, so a snapshot taken after a tap call
            // includes that frame.
            lock (_gate) _frames.Add(f);
            // The tap is read once, so a concurrent change to FrameTap cannot take effect between
            // the null check and the call.
            var tap = _tap;
            if (tap != null)
            {
                try { tap(f); }
                catch (Exception ex) { Log.Warn("Audio '" + _name + "' tap: " + ex.Message); }
            }
        });
    }

    /// <summary>Receives each newly encoded frame; its exceptions are logged.</summary>
    public Action<AacFrame>? FrameTap { get => Volatile.Read(ref _tap); set => Volatile.Write(ref _tap, value); }

    /// <summary>
    /// Snapshot the frames from <paramref name="from" /> on, then install the tap.
    /// </summary>
    public List<AacFrame> AttachTap(long from, Action<AacFrame> tap)
    {
        var backlog = Snapshot(from, long.MaxValue);
        FrameTap = tap;
        return backlog;
    }

    public void Trim(long olderThan)
    {
        // Frames are assumed to be stored in ascending Pts order. Removal stops at the first frame
        // at or after olderThan.
        lock (_gate) { int i = 0; while (i < _frames.Count && _frames[i].Pts < olderThan) i++; if (i > 0) _frames.RemoveRange(0, i); }
    }

    /// <summary>Frames whose presentation interval overlaps [from, to].</summary>
    public List<AacFrame> Snapshot(long from, long to)
    {
        // This is 213333 ticks, the same frame length used by MixUpTo.
        long frameDur = FrameSamples * TicksPerSecond / Rate;
        // A frame that starts before from is still returned when its end passes from.
        lock (_gate) return _frames.Where(f => f.Pts + frameDur > from && f.Pts <= to).ToList();
    }

    public void Dispose() { Source?.Dispose(); _enc.Dispose(); }
}
