namespace Clink.Engine;

using System.Diagnostics.CodeAnalysis;

using Clink.Audio;
using Clink.Encode;

// The one place a ClipOutput becomes a file. The container is born once the codec configuration
// is known (AV1 Sequence Header, or complete SPS/PPS and VPS for HEVC); until then video and
// audio samples are held back and written in order when it is created.
internal sealed class ClipMuxWriter : IDisposable
{
    private readonly ClipOutput _output;
    private readonly ClipVideoConfig _video;
    private readonly IReadOnlyList<AudioTrackDesc> _audio;
    private readonly long _origin;
    private readonly bool _aligned;
    private readonly bool _av1;
    private readonly bool _hevc;
    private readonly double _period;
    private readonly ParameterSets _ps = new();
    private readonly int[] _audioCount;
    private byte[]? _seqObu;
    private Mp4Muxer? _mux;
    private List<(int Track, long Pts, bool Keyframe, byte[] Data)>? _pending;
    private int _count;            // frames fed to the codec
    private bool _finished;

    // Bounds on what may accumulate before Mp4Muxer ever exists - video frames and audio frames
    // both: it is a span and a byte total because either alone is too blunt. An encoder that
    // never emits parameter sets would otherwise grow this without limit.
    private const long PendingMaxSpan100ns = 100_000_000;   // 10 s of video
    private const long PendingMaxBytes = 64L << 20;         // 64 MB
    private long? _pendingFirstVideo;
    private long _pendingBytes;

    private long _prev = long.MinValue;

    /// <summary>Why a recording whose disk budget ran out ended.</summary>
    public const string BudgetError = "The disk is nearly full: the recording ends with what it holds";
    // An extendable writer grows its file only while the disk keeps this much free; past it the
    // samples are refused and the file is finished with what it holds.
    private const long BudgetReserve = 256L << 20;
    private readonly bool _extendable;
    private long _budget;          // bytes that may be written before the free space is asked again

    /// <summary>An extendable writer ran out of disk and takes no more samples.</summary>
    public bool BudgetExhausted { get; private set; }

    public ClipMuxWriter(ClipOutput output, ClipVideoConfig video, IReadOnlyList<AudioTrackDesc> audio, long origin100ns, bool aligned = true, bool extendable = false)
    {
        _output = output; _video = video; _audio = audio; _origin = origin100ns; _aligned = aligned; _extendable = extendable;
        _av1 = video.Codec == "av1";
        _hevc = video.Codec == "hevc";
        // A frame rate of 0 gives no grid; Snap then only keeps timestamps strictly increasing.
        _period = video.Fps > 0 ? 10_000_000.0 / video.Fps : 0;
        _audioCount = new int[audio.Count];

        // Parameter sets already known up front are taken now.
        var ph = video.SequenceHeader;
        if (_av1)
        {
            if (ph != null) _seqObu = Av1.FindSequenceHeader(ph);
        }
        else if (ph != null)
        {
            // Parameter sets found in the up-front header are stored into _ps; the converted bytes
            // are not kept.
            Nal.ToLengthPrefixed(ph, _hevc, _ps);
        }
        // Otherwise they are read from the frames fed to AddVideo.
    }

    public bool HasVideo => _count > 0;          // needed for auto decision when recording stopped before first frame
    public long VideoElapsed100ns => _mux?.VideoElapsed100ns ?? 0;

    // Exposed so a producer that IS source data (RTC capture, remux) can bound itself to what the
    // container can name, instead of feeding duration into an exception or a wrapped header.
    public long DurationLimit100ns => _mux?.DurationLimit() ?? _audio.Aggregate(Mp4Muxer.DurationLimit100ns(new VideoTrackDesc().Timescale), (m, a) => Math.Min(m, Mp4Muxer.DurationLimit100ns(a.SampleRate)));

    // The instant a frame passed to AddVideo will actually be written: the writer snaps each frame
    // onto the nominal grid and keeps video strictly increasing in decode order. A capture source
    // that must imitate the finished file's sequence outside this process may ask rather than
    // reimplement the snapping rule.
    public long NextVideoPts(long pts100ns) => Snap(pts100ns);

    private long Snap(long pts)
    {
        if (_video.Fps > 0)
        {
            return SnapToGrid(pts, _prev, _origin, _period);
        }

        if (pts > _prev)
        {
            return pts;
        }

        // A timestamp at or before the previous one is pushed 1 tick past it, so decode order
        // stays strictly increasing.
        return _prev + 1;
    }

    // `aligned` controls whether the first sample sits at 0 or at its own PTS - see Mp4Muxer.
    public void AddVideo(long pts100ns, bool keyframe, ReadOnlySpan<byte> annexB)
    {
        ObjectDisposedException.ThrowIf(_finished, this);

        long snapped = Snap(pts100ns);
        // _prev is updated before the sample is converted, so a frame that throws later still
        // moves the grid forward.
        _prev = snapped;

        byte[] sample;
        if (_av1)
        {
            sample = Av1.ToSample(annexB);
            _seqObu ??= Av1.FindSequenceHeader(annexB);
        }
        else
        {
            sample = Nal.ToLengthPrefixed(annexB, _hevc, _ps);
        }
        _count++;

        if (_mux is null)
        {
            // AV1 needs only the Sequence Header, while HEVC and AVC wait until _ps says its set
            // is complete.
            bool ready = _av1 ? _seqObu != null : _ps.Complete(_hevc);
            if (!ready)
            {
                _pendingFirstVideo ??= snapped;
                _pendingBytes += sample.Length;
                (_pending ??= []).Add((-1, snapped, keyframe, sample));
                CheckPendingCap(snapped);
                return;
            }
            _mux = CreateMuxer();
            if (_pending != null)
            {
                // Held video and audio are written in the order they arrived, before the current
                // frame, so the file keeps arrival order.
                foreach (var p in _pending)
                {
                    // Held video is written with the same value as both its decode and
                    // presentation time, as live frames are.
                    if (!Spend(p.Data.Length)) continue;
                    if (p.Track < 0) _mux.WriteVideo(p.Pts, p.Pts, p.Keyframe, p.Data);
                    else _mux.WriteAudio(p.Track, p.Pts, p.Data);
                }
                _pending = null;
                _pendingBytes = 0;
            }
        }
        if (Spend(sample.Length)) _mux.WriteVideo(snapped, snapped, keyframe, sample);
    }

    // Whether an extendable writer may still write this many bytes; the free space is asked again
    // only once what it allowed last time is spent.
    private bool Spend(int bytes)
    {
        if (!_extendable) return true;
        if (BudgetExhausted) return false;
        if (bytes > _budget)
        {
            long free;
            try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_output.Path))!).AvailableFreeSpace; }
            catch { free = long.MaxValue; }
            _budget = free == long.MaxValue ? long.MaxValue : free - BudgetReserve;
            if (bytes > _budget) { BudgetExhausted = true; return false; }
        }
        if (_budget != long.MaxValue) _budget -= bytes;
        return true;
    }

    private void CheckPendingCap(long? videoPts)
    {
        // The cap applies only to progressive output; a FastStart clip holds any amount until
        // parameter sets arrive.
        if (!_output.IsProgressive) return;
        bool overBytes = _pendingBytes > PendingMaxBytes;
        bool overSpan = _pendingFirstVideo is { } first && videoPts is { } last && last - first > PendingMaxSpan100ns;
        if (overBytes || overSpan)
        {
            throw new InvalidOperationException($"Encoder did not provide parameter sets within {PendingMaxSpan100ns / 10_000_000} s of video or {PendingMaxBytes >> 20} MB");
        }
    }

    public void AddAudio(int track, in AacFrame frame)        // per-track PTS is already on this recording's own timeline, so no alignment value is needed
    {
        ObjectDisposedException.ThrowIf(_finished, this);
        if ((uint)track >= (uint)_audio.Count) throw new ArgumentOutOfRangeException(nameof(track));

        _audioCount[track]++;

        if (_mux is null)
        {
            _pendingBytes += frame.Data.Length;
            (_pending ??= []).Add((track, frame.Pts, false, frame.Data));
            // Audio passes no video time, so for audio frames only the byte total is checked.
            CheckPendingCap(null);
            return;
        }
        if (Spend(frame.Data.Length)) _mux.WriteAudio(track, frame.Pts, frame.Data);
    }

    private Mp4Muxer CreateMuxer()
    {
        var desc = new VideoTrackDesc
        {
            Codec = _video.Codec, Width = _video.Width, Height = _video.Height,
            CodecConfig = _av1
                ? Av1.BuildAv1C(_seqObu)
                : _hevc ? Nal.BuildHvcC(_ps.Vps, _ps.Sps, _ps.Pps) : Nal.BuildAvcC(_ps.Sps, _ps.Pps),
        };
        return _output.IsProgressive
            ? Mp4Muxer.CreateProgressive(_output.Path, _output.FinalPath!, desc, _audio, _origin, _aligned)
            : new Mp4Muxer(_output.Path, desc, _audio, _origin, _aligned);
    }

    // Only a progressive file is pushed towards disk before Finish.
    public void Flush(bool sync)
    {
        if (!_output.IsProgressive || _finished)
        {
            return;
        }
        _mux?.Flush(sync);
    }

    public ClipMuxResult Finish()
    {
        ObjectDisposedException.ThrowIf(_finished, this);

        if (_mux is null)
        {
            // Finishing with no frames at all raises the nothing-recorded error, not the missing
            // parameter set one.
            if (_count == 0) throw Engine.NothingRecordedError();
            throw new InvalidOperationException(_av1 ? "AV1 encoder did not provide a Sequence Header OBU (no keyframe yet?)" : "Encoder did not provide SPS/PPS (no keyframe yet?)");
        }

        _mux.Finish();
        // This is set only after the muxer finishes, so a failed Finish still lets Discard remove
        // the file.
        _finished = true;
        string file = _output.IsProgressive ? _mux.FinalPath! : _output.Path;
        // The counts are cloned so the result cannot change if this writer is used later.
        return new(file, _mux.VideoElapsed100ns, new FileInfo(file).Length, _mux.WrittenAudioTracks, _count, (int[])_audioCount.Clone());
    }

    // Aborts without leaving a file behind.
    public void Discard()
    {
        if (_finished)
        {
            return;
        }

        _mux?.Discard();
        Dispose();
    }

    public void Dispose()
    {
        // Marking the writer finished first makes every later Add, Flush or Finish throw or return
        // early.
        _finished = true;
        _mux?.Dispose();
        _mux = null;
        _pending = null;
    }

    [SuppressMessage("Info Code Smell", "S1066:Mergeable if statements should be combined", Justification = "Easier to follow this way.")]
    private static long SnapToGrid(long pts, long prev, long origin100ns, double period)
    {
        // Example with a 30 fps period of 333333.33: pts 1_000_100 past origin gives index 3,
        // which snaps to origin + 1_000_000.
        long index = (long)Math.Round((pts - origin100ns) / period);
        long snapped = origin100ns + (long)Math.Round(index * period);
        if (snapped > prev) return snapped;                           // common case: one regular step

        // Snapped frames landed on or before the previous one.
        // Advance to the first grid point strictly after `prev`.
        index = (long)Math.Floor((prev - origin100ns) / period) + 1;
        long next = origin100ns + (long)Math.Round(index * period);

        if (next <= prev)
        {
            // Float edge: re-entrant rounding put `next` back on/before `prev`, so advance one more.
            next = origin100ns + (long)Math.Round((index + 1) * period);
        }

        // If a frame is more than 0.75 of a period short of the next grid point, it keeps its own
        // time, or prev+1 if that is later.
        return next - pts <= 0.75 * period          // only hop to the next grid point if we're already within
            ? next                                   // a whisker of it
            : Math.Max(prev + 1, pts);
    }
}

// The video stream as the writer needs to know it: codec, size, nominal frame rate and any
// parameter sets known before the first frame.
internal sealed record ClipVideoConfig(string Codec, int Width, int Height, uint Fps, byte[]? SequenceHeader = null);
