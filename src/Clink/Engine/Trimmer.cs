using System.Buffers.Binary;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Clink.Audio;
using Clink.Encode;
using Clink.Native;
using static Clink.Native.ComUtil;

namespace Clink.Engine;

/// <summary>
/// Cuts a recording between two points without re-encoding its video. Audio
/// tracks are copied, or decoded, mixed and encoded again when their gain or
/// mix changes.
/// </summary>
internal static partial class Trimmer {
    static void Check(HRESULT hr, string what) => hr.Check(what);

    private const uint AnyStream = 0xFFFFFFFE;
    private const uint AllStreams = 0xFFFFFFFE;

    /// <summary>One output track while writing.</summary>
    private sealed class PlannedTrack {
        public uint Stream;
        public AudioTrackDesc Desc = null!;
        public float Gain;
        /// <summary>(source stream, gain, delay) per contributing track; empty when not reencoding.</summary>
        public (uint, float, long)[] Inputs = [];
        public bool Reencode;
        public bool Knee;
        /// <summary>How far the track leads the video, in ticks. Re-encoded
        /// tracks are shifted by the same amount while rendering, so this is
        /// also how far a pass-through track must be pushed to stay put.</summary>
        public long Shift;
    }

    public static string[] Trim(string src, string dst, double startSec, double endSec,
        string[]? audioNames = null) => Trim(src, dst, startSec, endSec, audioNames, null);

    public static unsafe string[] Trim(string src, string dst,
        double startSec, double endSec, string[]? audioNames, TrackMix[]? mix) {
        Mf.EnsureStarted();
        // Seconds to 100-ns ticks, rounded; 1.5 s becomes 15_000_000.
        long start = (long)Math.Round(startSec * 1e7);
        long end = (long)Math.Round(endSec * 1e7);
        if (end <= start) throw new ArgumentException("End must be after start");

        var reader = ClipSource.Open(src, null, out var owner);
        try {
            int video = -1, w = 0, h = 0;
            bool hev1 = false;
            byte[]? extra = null;
            var audioIdx = new List<uint>();
            for (uint i = 0; ; i++) {
                if (reader->GetNativeMediaType(i, 0, out var mt).Failed) break;
                var attrs = (IMFAttributes*)mt;
                var major = Mf.GetGuid(attrs, PInvoke.MF_MT_MAJOR_TYPE);
                var sub = Mf.GetGuid(attrs, PInvoke.MF_MT_SUBTYPE);
                if (major == PInvoke.MFMediaType_Video && video < 0 &&
                    (sub == PInvoke.MFVideoFormat_H264 || sub == PInvoke.MFVideoFormat_HEVC)) {
                    video = (int)i;
                    hev1 = sub == PInvoke.MFVideoFormat_HEVC;
                    var size = Mf.GetU64(attrs, PInvoke.MF_MT_FRAME_SIZE);
                    w = (int)(size >> 32); h = (int)(size & 0xFFFFFFFFu);
                    extra = Mf.GetBlob(attrs, PInvoke.MF_MT_MPEG_SEQUENCE_HEADER);
                    reader->SetStreamSelection(i, true);
                } else if (major == PInvoke.MFMediaType_Audio && sub == PInvoke.MFAudioFormat_AAC) {
                    audioIdx.Add(i);
                } else {
                    reader->SetStreamSelection(i, false);
                }
                mt->Release();
            }
            if (video < 0) throw new InvalidOperationException("No H.264/HEVC video stream in file");
            // Track order must match both the names and the mix indexes, which count audio tracks
            // from 0.
            AudioInFileOrder(audioIdx, (uint)video);
            // Our writer numbers streams video-first; a file with audio before
            // the video stream would get them back the other way round and the
            // names would land on the wrong tracks.
            var names = audioNames != null && audioNames.Length == audioIdx.Count
                ? audioNames : ReadAudioTrackNames(src);
            // Names that do not match the number of audio streams are discarded, and the tracks
            // are given numbered names.
            if (names != null && names.Length != audioIdx.Count) names = null;

            var align = ClipAlignment.Read(src);
            // What a track must lead the video by to play in step with it.
            bool placed = align.OffsetFrames.Length == audioIdx.Count;
            // Without offsets for every track, no track is moved.
            long delayOf(int track) => placed ? align.OffsetFrames[track] : 0;

            // What the output holds, decided before decoding starts: which
            // source tracks and at what gain. A track whose gain is 1.0 and
            // that mixes nothing in is copied, not re-encoded.
            var planned = new List<PlannedTrack>();
            for (int i = 0; i < audioIdx.Count; i++) {
                uint t = audioIdx[i];
                // Tracks past the end of the mix, or all tracks when there is no mix, are copied
                // unchanged.
                TrackMix tm = mix != null && i < mix.Length ? mix[i] : new TrackMix(true, 1f, null);
                if (!tm.Include) { reader->SetStreamSelection(t, false); continue; }
                if (tm.Sum != null && align.Untrusted)
                    // A meeting whose capture clocks cannot be aligned is not
                    // remixed; a clip that is only cut still cuts.
                    throw new TrimAlignmentException(TrimAlignmentRefusal.Untrusted);
                if (tm.Sum != null && tm.Sum.Any(s => s.Track == 0) &&
                    tm.Sum.Any(s => align.Unlined.Contains(s.Track)))
                    // The microphone cannot be mixed with a track whose offset
                    // was never measured: they would not be in step.
                    throw new TrimAlignmentException(TrimAlignmentRefusal.OlderClink);
                Check(reader->GetNativeMediaType(t, 0, out var nmt), "GetNativeMediaType(audio)");
                try {
                    var nattrs = (IMFAttributes*)nmt;
                    // A gain within 0.001 of 1.0 counts as unchanged, so the track is copied as it
                    // is.
                    bool reencode = tm.Sum != null || Math.Abs(tm.Gain - 1f) >= 0.001f;
                    var inputs = !reencode ? Array.Empty<(uint, float, long)>()
                        : tm.Sum != null
                        ? [.. tm.Sum.Select(s => (StreamOf(audioIdx, s.Track), s.Gain, delayOf(s.Track)))]
                        : [(t, 1f, delayOf(i))];
                    var blob = Mf.GetBlob(nattrs, PInvoke.MF_MT_USER_DATA);
                    // The audio specific config is taken past the first 12 bytes of the user data;
                    // when the blob is missing or too short a fixed two-byte config is used.
                    byte[] asc = blob != null && blob.Length > 12 ? blob.AsSpan(12).ToArray() : [0x11, 0x90];
                    var desc = new AudioTrackDesc {
                        Name = names is { } nn && !string.IsNullOrWhiteSpace(nn[i]) ? nn[i] : $"Audio {i + 1}",
                        AudioSpecificConfig = asc,
                        SampleRate = (int)(reencode ? 48000u : Mf.GetU32(nattrs, PInvoke.MF_MT_AUDIO_SAMPLES_PER_SECOND, 48000)),
                        Channels = (int)(reencode ? 2u : Mf.GetU32(nattrs, PInvoke.MF_MT_AUDIO_NUM_CHANNELS, 2)),
                        Bitrate = (int)(reencode ? 192000u : Mf.GetU32(nattrs, PInvoke.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 24000u) * 8),
                    };
                    planned.Add(new PlannedTrack {
                        Stream = t, Desc = desc, Gain = tm.Gain,
                        Inputs = inputs, Reencode = reencode, Knee = tm.Sum != null,
                        Shift = ClipAlignment.To100ns(delayOf(i)),
                    });
                    // Re-encoded tracks are decoded by their own readers in RenderTrack, so this
                    // reader only carries the tracks that are copied.
                    reader->SetStreamSelection(t, !reencode);
                } finally { nmt->Release(); }
            }

            var videoFrames = new List<VideoSample>();
            var planFrames = planned.Select(_ => new List<AacFrame>()).ToList();

            var parameterSets = new ParameterSets();
            if (extra != null) Nal.ToLengthPrefixed(extra, hev1, parameterSets);

            // The video and every copied track must reach their end.
            int tracksDone = 0, tracksNeeded = 1 + planned.Count(s => !s.Reencode);

            // 1024 samples at 48 kHz is 21.333 ms, which is 213_333 ticks.
            long frameDur = 213333; // ~1024 samples @48k

            // Video since the last keyframe before the start, held until the
            // start is reached.
            var lookback = new List<VideoSample>();
            while (tracksDone < tracksNeeded) {
                Check(reader->ReadSample(AnyStream, 0, out var streamIdx, out var sflags, out var ts, out var sample), "ReadSample");
                // End-of-stream is counted once per stream; a sample can still come with this flag
                // and is handled below.
                if ((sflags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0) tracksDone++;
                // On a reader error the loop stops with what has been read so far.
                if ((sflags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0) {
                    if (sample != null) sample->Release();
                    break;
                }
                if (sample == null) continue;
                try {
                    int si = (int)streamIdx == video ? -1 : planned.FindIndex(s => s.Stream == streamIdx);
                    // A track's samples are moved by its shift onto the
                    // video's timeline.
                    long lead = si >= 0 ? planned[si].Shift : 0;
                    // A track that leads the video is pushed later by its shift; one with a
                    // negative shift is judged by its own time, so it keeps reading up to the same
                    // point.
                    long at = Math.Max(0, lead);
                    // Samples are read until one lands more than a second past the end, so frames
                    // still queued near the cut point are not lost; later samples are dropped
                    // without being copied.
                    if (ts + at > end + 10_000_000) continue;
                    var bytes = Mf.ReadSampleBytes(sample);
                    if (streamIdx == (uint)video) {
                        bool key = Mf.GetU32((IMFAttributes*)sample, PInvoke.MFSampleExtension_CleanPoint, 0) != 0
                            || Nal.ContainsKeyframe(bytes, hev1);
                        var vs = new VideoSample { Pts = ts, Keyframe = key, Data = bytes };
                        // Frames before the start are only kept from the latest keyframe on, since
                        // the cut cannot begin anywhere but a keyframe.
                        if (ts < start) {
                            if (key) lookback.Clear();
                            lookback.Add(vs);
                        } else if (ts <= end) {
                            // On the first kept frame, the held lookback becomes the head of the
                            // clip unless this frame is itself a keyframe, in which case the
                            // lookback is dropped.
                            if (videoFrames.Count == 0) {
                                if (key) lookback.Clear();
                                videoFrames.AddRange(lookback);
                                lookback.Clear();
                                // With no keyframe seen yet, nothing can be decoded from here, so
                                // frames are skipped until one arrives.
                                if (videoFrames.Count == 0 && !key) continue;
                            }
                            videoFrames.Add(vs);
                        }
                    } else if (si >= 0) {
                        if (ts + at <= end)
                            planFrames[si].Add(new AacFrame(ts + lead, bytes));
                    }
                } finally {
                    sample->Release();
                }
            }

            // Every output must start on a keyframe; reaching here without one means the file had
            // none at or before the start.
            if (videoFrames.Count == 0 || !videoFrames[0].Keyframe)
                throw new InvalidOperationException("Could not find a keyframe before the start time");

            // All audio and video times in the output are measured from the first kept keyframe,
            // which may lie before the requested start.
            long origin = videoFrames[0].Pts;
            var prebuilt = new List<(AudioTrackDesc, List<AacFrame>)>();
            for (int i = 0; i < planned.Count; i++) {
                var p = planned[i];
                if (!p.Reencode) {
                    // Frames that end before the first kept keyframe are
                    // dropped; a track shifted earlier keeps `slack` more.
                    long slack = Math.Max(0, p.Shift) - p.Shift;
                    // A frame is kept when any part of it, taken as one frame duration long,
                    // reaches past the origin.
                    prebuilt.Add((p.Desc, planFrames[i].Where(f => f.Pts + slack + frameDur > origin).ToList()));
                    continue;
                }
                prebuilt.Add((p.Desc, RenderTrack(src, p.Inputs, p.Gain, origin, end, p.Knee, out var asc)));
                p.Desc.AudioSpecificConfig = asc;
            }
            // Output times are written relative to origin.
            return ClipWriter.Write(dst, videoFrames, hev1, w, h, extra, prebuilt, origin, 0,
                // The alignment is carried over only when the source's
                // offsets fit its tracks and are trusted.
                placed && align.Aligned);
        } finally {
            reader->Release();
            owner?.Dispose();
        }
    }

    /// <summary>Puts the audio streams in the order the tracks are named in,
    /// reversing them when the video stream comes after all of them.</summary>
    internal static void AudioInFileOrder(List<uint> audio, uint videoIndex) {
        // When the video index is unknown (uint.MaxValue) the order is left as read.
        if (audio.Count > 1 && videoIndex != uint.MaxValue && videoIndex > audio[^1])
            audio.Reverse();
    }

    /// <summary>
    /// A file's audio streams, in the order <see cref="Trim(string, string, double, double, string[], TrackMix[])"/>
    /// names them.
    /// </summary>
    internal static unsafe List<uint> AudioStreamsOf(string path) {
        Mf.EnsureStarted();
        var reader = ClipSource.Open(path, null, out var owner);
        try { return AudioStreamsOf(reader); }
        finally { reader->Release(); owner?.Dispose(); }
    }

    /// <summary>An open reader's audio streams, in the same order.</summary>
    internal static unsafe List<uint> AudioStreamsOf(IMFSourceReader* reader) {
        var audio = new List<uint>();
        uint video = uint.MaxValue;
        for (uint i = 0; ; i++) {
            if (reader->GetNativeMediaType(i, 0, out var mt).Failed) break;
            var major = Mf.GetGuid((IMFAttributes*)mt, PInvoke.MF_MT_MAJOR_TYPE);
            mt->Release();
            if (major == PInvoke.MFMediaType_Video && video == uint.MaxValue) video = i;
            else if (major == PInvoke.MFMediaType_Audio) audio.Add(i);
        }
        AudioInFileOrder(audio, video);
        return audio;
    }

    /// <summary>The names our recordings keep, in their order; null when there are none.</summary>
    internal static string[]? ReadAudioTrackNames(string path)
        => ReadAudioTracks(path) is { } tracks ? tracks.Select(t => t.Name).ToArray() : null;

    /// <summary>Our recordings' audio track names and start offsets, in track order.</summary>
    internal static AudioTrackInfo[]? ReadAudioTracks(string path)
        => ReadClipTracks(path)?.Audio;

    internal static ClipTracks? ReadClipTracks(string path) {
        try {
            using var fs = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess);
            return ReadClipTracks(fs, Path.GetFileName(path));
        } catch (Exception ex) {
            Log.Warn($"Track names of {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Both facts out of one pass over the boxes: our own branding mark,
    /// and the audio tracks with their timelines.</summary>
    internal static ClipTracks? ReadClipTracks(Microsoft.Win32.SafeHandles.SafeFileHandle fs, string fileName) {
        try {
            // Whether the file carries our own brand in its ftyp box.
            bool mine = false;
            var top = Boxes(fs, 0, RandomAccess.GetLength(fs));
            var moov = top.FirstOrDefault(b => b.Type == "moov");
            if (moov.Type == null) return null;
            var ftyp = top.FirstOrDefault(b => b.Type == "ftyp");
            if (ftyp.Type != null && ftyp.Size - ftyp.Body is >= 8 and <= 1024) {
                var bytes = new byte[(int)(ftyp.Size - ftyp.Body)];
                ReadAt(fs, ftyp.Body, bytes);
                const string our = "clk1";
                // Compatible brands follow the major brand and minor version.
                for (int o = 8; o + 4 <= bytes.Length && !mine; o += 4)
                    mine = Encoding.ASCII.GetString(bytes, o, 4) == our;
            }
            var box = Boxes(fs, moov.Body, moov.Size);
            var mvhd = box.FirstOrDefault(b => b.Type == "mvhd");
            // The timescale field sits 20 bytes into a version 1 mvhd and 12 into version 0,
            // because the two time fields before it are 64-bit in version 1; 1000 is used when
            // there is no mvhd.
            long movieScale = mvhd.Type == null ? 1000 : ReadU32(fs, mvhd.Body + (ReadU8(fs, mvhd.Body) == 1 ? 20 : 12));

            var audio = new List<AudioTrackInfo>();
            // Where each audio track's edts box sits in the file.
            var starts = new List<long>();
            bool hasVideo = false;
            foreach (var trak in box.Where(b => b.Type == "trak").ToList()) {
                var mdiaBox = Boxes(fs, trak.Body, trak.Size);
                var mdia = mdiaBox.FirstOrDefault(b => b.Type == "mdia");
                if (mdia.Type == null) return null;
                var children = Boxes(fs, mdia.Body, mdia.Size);
                var hdlr = children.FirstOrDefault(b => b.Type == "hdlr");
                // A hdlr body shorter than 24 bytes has no room for the handler type and name, so
                // the file is not read as one of ours.
                if (hdlr.Type == null || hdlr.Size - hdlr.Body < 24) return null;
                var hb = new byte[(int)Math.Min(hdlr.Size - hdlr.Body, 512)];
                ReadAt(fs, hdlr.Body, hb);
                // The handler type follows the 4-byte version and flags and the 4-byte pre-defined
                // field.
                string handler = Encoding.ASCII.GetString(hb, 8, 4);
                int nul = Array.IndexOf(hb, (byte)0, 24);
                // The name starts at byte 24 and runs to the first NUL, or to the end of what was
                // read, capped at 512 bytes.
                string name = Encoding.UTF8.GetString(hb, 24, (nul < 0 ? hb.Length : nul) - 24).Trim();
                if (handler == "vide") {
                    // Our recordings name their video track "Video".
                    hasVideo |= name == "Video";
                } else if (handler == "soun") {
                    audio.Add(new AudioTrackInfo(name, StartOffset(fs, mdiaBox, children, movieScale)));
                    foreach (var e in mdiaBox.Where(b => b.Type == "edts"))
                        starts.Add(e.Start + 4);
                }
            }
            // Files without a video track named "Video" are not taken as ours, and no track
            // information is returned.
            return hasVideo ? new ClipTracks(mine, audio.ToArray(), starts.ToArray()) : null;
        } catch (Exception ex) {
            Log.Warn($"Track names of {fileName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Where in movie time, in 100 ns ticks, this track's media begins: leading
    /// empty edits delay it, and the first real edit's media time pulls it
    /// earlier.
    /// </summary>
    private static long StartOffset(SafeFileHandle fs,
            List<(string Type, long Body, long Size, long Start)> trak, List<(string Type, long Body, long Size, long Start)> mdia, long movieScale) {
        var edts = trak.FirstOrDefault(b => b.Type == "edts");
        var mdhd = mdia.FirstOrDefault(b => b.Type == "mdhd");
        if (edts.Type == null || mdhd.Type == null) return 0;
        var elst = Boxes(fs, edts.Body, edts.Size).FirstOrDefault(b => b.Type == "elst");
        if (elst.Type == null) return 0;
        long timescale = ReadU32(fs, mdhd.Body + (ReadU8(fs, mdhd.Body) == 1 ? 20 : 12));
        if (timescale <= 0 || movieScale <= 0) return 0;
        bool v1 = ReadU8(fs, elst.Body) == 1;
        // At most eight edit entries are looked at.
        long count = Math.Min(ReadU32(fs, elst.Body + 4), 8);
        long total = 0;
        for (int i = 0; i < count; i++) {
            long at = elst.Body + 8 + i * (v1 ? 20 : 12);
            long duration, media;
            if (v1) { duration = ReadI64(fs, at); media = ReadI64(fs, at + 8); }
            else { duration = ReadU32(fs, at); media = (int)ReadU32(fs, at + 4); }
            // An empty edit delays the track by its duration, in movie timescale; at a timescale
            // of 1000 a duration of 500 adds 5_000_000 ticks.
            if (media < 0) { total += duration * 10_000_000 / movieScale; continue; }
            // The first real edit ends the walk: its media time, in the track's own timescale,
            // pulls the start earlier by that much.
            return total - media * 10_000_000 / timescale;
        }
        return total;
    }

    private static void ReadAt(SafeFileHandle fs, long at, Span<byte> buffer) {
        for (; !buffer.IsEmpty; ) {
            int n = RandomAccess.Read(fs, buffer, at);
            if (n <= 0) throw new EndOfStreamException("the file ends inside a box");
            buffer = buffer[n..]; at += n;
        }
    }

    private static int ReadU8(SafeFileHandle fs, long at) { Span<byte> b = stackalloc byte[1]; ReadAt(fs, at, b); return b[0]; }
    private static long ReadU32(SafeFileHandle fs, long at) { Span<byte> b = stackalloc byte[4]; ReadAt(fs, at, b); return BinaryPrimitives.ReadUInt32BigEndian(b); }
    private static long ReadI64(SafeFileHandle fs, long at) { Span<byte> b = stackalloc byte[8]; ReadAt(fs, at, b); return BinaryPrimitives.ReadInt64BigEndian(b); }

    /// <summary>
    /// Boxes of [<paramref name="from"/>, <paramref name="to"/>): the type, where the body
    /// starts, where the box ends and where it starts. Only each box's header is read.
    /// </summary>
    private static List<(string Type, long Body, long Size, long Start)> Boxes(
            SafeFileHandle fs, long from, long to) {
        var result = new List<(string, long, long, long)>();
        Span<byte> head = stackalloc byte[16];
        long at = from;
        while (at + 8 <= to) {
            ReadAt(fs, at, head[..8]);
            // A 32-bit size of 1 means a 64-bit size follows the type; 0 means the box runs to the
            // end of the range.
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            int skip = 8;
            if (size == 1) {
                if (at + 16 > to) break;
                ReadAt(fs, at + 8, head.Slice(8, 8));
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
                skip = 16;
            } else if (size == 0) size = to - at;
            // A box too small for its own header or reaching past the range ends the walk, keeping
            // the boxes already read.
            if (size < skip || size > to - at) break; // truncated tail
            result.Add((Encoding.ASCII.GetString(head.Slice(4, 4)), at + skip, at + size, at));
            at += size;
        }
        return result;
    }

    private static uint StreamOf(List<uint> audioIdx, int track) {
        if (track < 0 || track >= audioIdx.Count)
            throw new ArgumentException($"The mix uses audio track {track + 1}, but the clip has {audioIdx.Count}");
        return audioIdx[track];
    }

    /// <summary>Time of the k-th re-encoded AAC frame: 1024 samples at 48 kHz
    /// each, counted from origin.</summary>
    internal static long FramePts(long origin, long k)
        // ticks per sample at 48k is 10_000_000/48_000.
        => origin + (long)Math.Round(k * 1024d * 1e7 / 48000);

    /// <summary>
    /// One track of the cut file as re-encoded AAC: the source tracks summed
    /// with their gains, scaled by the master and limited, from origin to end.
    /// </summary>
    private static List<AacFrame> RenderTrack(string src,
            (uint Stream, float Gain, long Delay)[] inputs, float master,
            long origin, long end, bool knee, out byte[] asc) {
        var frames = new List<AacFrame>();
        // One source stream may feed several of the tracks this renders
        // together; they share a reader.
        var readers = new List<(PcmTrackReader Reader, float Gain)>();
        try {
            // 100-ns ticks to 48 kHz frames: 48000 / 10_000_000 = 0.0048, so a 2 s origin
            // (20_000_000 ticks) starts decoding at frame 96_000.
            long decodeStart = (long)Math.Round(origin * 0.0048);
            long decodeEnd = (long)Math.Round(end * 0.0048);
            // Inputs from the same stream share one reader, each with its own gains summed, and
            // the first entry's delay is used for the group.
            foreach (var group in inputs.GroupBy(x => x.Stream))
                readers.Add((new PcmTrackReader(src, group.Key, group.First().Delay,
                    decodeStart, decodeEnd), group.Sum(x => x.Gain)));
            using var enc = new AacEncoder(48000, 2, 24000);
            asc = enc.AudioSpecificConfig;
            var acc = new float[1024 * 2];
            var micro = new float[1024 * 2];
            var pcmOut = new byte[1024 * 4];
            long inBlocks = 0, outIndex = 0;
            void push() {
                for (int j = 0; j < acc.Length; j++) {
                    float x = acc[j] * master;
                    // Without the knee, any sample whose size is over 1 is scaled back to exactly
                    // ±1 before it is turned into 16-bit PCM.
                    x = knee ? AudioTrack.SoftKnee(x) : x / MathF.Max(1, MathF.Abs(x));
                    int s = (int)MathF.Round(x * 32767);
                    // 16-bit little-endian samples; the 4096-byte buffer holds 1024 stereo frames.
                    pcmOut[j * 2] = (byte)s; pcmOut[j * 2 + 1] = (byte)(s >> 8);
                }
                enc.Encode(pcmOut, FramePts(origin, inBlocks++), (_, data) => {
                    // Output times are counted per encoded frame, not taken from the input block,
                    // so the encoder's delay does not move them.
                    long pts = FramePts(origin, outIndex++);
                    // Frames past the end are dropped, including those from the flush blocks.
                    if (pts <= end) frames.Add(new AacFrame(pts, data));
                });
            }
            // A reader that has run dry adds nothing; the track ends when
            // none of them has audio left.
            for (long block = decodeStart; block < decodeEnd + 1024; block += 1024) {
                Array.Clear(acc);
                // With no readers at all, blocks of silence run to the end instead of stopping at
                // once.
                bool any = readers.Count == 0;
                foreach (var (reader, gain) in readers) {
                    if (reader.ReadBlock(micro) == 0) continue;
                    any = true;
                    for (int j = 0; j < acc.Length; j++) acc[j] += gain * micro[j];
                }
                if (!any) break;
                push();
            }
            // Three silent blocks flush the encoder's delay.
            Array.Clear(acc);
            for (int i = 0; i < 3; i++) push();
            return frames;
        } finally {
            foreach (var (reader, _) in readers) reader.Dispose();
        }
    }

    /// <summary>
    /// One source file audio track's samples as a 48 kHz stereo PCM sequence on its own
    /// timeline, with silence where the source has a gap.
    /// </summary>
    internal sealed partial class PcmTrackReader : IDisposable {
        public const int Rate = 48000;
        public const int Block = 1024;
        /// <summary>Up to this many frames off the expected position, samples
        /// are taken as they come; a larger jump is treated as a gap.</summary>
        private const int Jitter = 48; // 1 ms

        unsafe IMFSourceReader* _reader;
        IDisposable? _owner;
        readonly uint _stream;
        readonly long _offset, _end;
        long _next; // next 48k frame index to produce
        int _pcmPos, _pcmCount;
        long _silence; // frames of silence owed before _pcm
        bool _eos;
        bool _running;
        float[] _pcm = [];

        /// <summary>Reads the next 1024 frames into <paramref name="dst"/> (interleaved stereo);
        /// returns the number of frames that carried decoded audio rather than padding.</summary>
        public int ReadBlock(Span<float> dst) {
            int filled = 0;
            while (filled < Block) {
                if (_silence > 0) {
                    int n = (int)Math.Min(_silence, Block - filled);
                    dst.Slice(filled * 2, n * 2).Clear();
                    _silence -= n; filled += n;
                } else if (_pcmCount > 0) {
                    int n = Math.Min(_pcmCount, Block - filled);
                    _pcm.AsSpan(_pcmPos * 2, n * 2).CopyTo(dst[(filled * 2)..]);
                    _pcmPos += n; _pcmCount -= n; filled += n;
                } else if (_eos || !Fill()) break;
            }
            // A short block is padded with silence, which the returned count leaves out.
            if (filled < Block) dst.Slice(filled * 2, (Block - filled) * 2).Clear();
            return filled;
        }

        unsafe bool Fill() {
            while (true) {
                Check(_reader->ReadSample(_stream, 0, out _, out var flags, out var ts, out var sample),
                    "ReadSample(audio)");
                const MF_SOURCE_READER_FLAG stop = MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR
                    | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM;
                if ((flags & (uint)stop) != 0) {
                    if (sample != null) sample->Release();
                    _eos = true;
                    return false;
                }
                if (sample == null) continue;
                try {
                    // 100-ns ticks to 48 kHz frames.
                    long pts = (long)Math.Round(ts * 0.0048) + _offset;
                    // Decoding stops a second past the end, like the video read.
                    if (pts > _end + Rate) { _eos = true; return false; }

                    var bytes = Mf.ReadSampleBytes(sample);
                    int n = bytes.Length / 8; // float32 stereo
                    if (n == 0) continue;

                    long gap = pts - _next;
                    // A sample that ends before the next wanted frame is dropped whole.
                    if (gap <= -n) continue; // wholly before the next frame wanted
                    int skip = 0;
                    // Once running, a drift within Jitter frames is ignored and samples follow on;
                    // the first sample, or a larger jump, resets the position.
                    if (!_running || Math.Abs(gap) > Jitter) {
                        if (gap > 0) {
                            // A gap up to 480_000 frames (10 s) is filled with silence; a longer
                            // one is skipped over, and the timeline jumps forward.
                            if (gap < 480_000) _silence += gap; // up to 10 s
                            _next = pts;
                        }
                        else if (gap < 0) skip = (int)-gap;
                    }
                    n -= skip;
                    if (_pcm.Length < n * 2) _pcm = new float[n * 2];
                    // Each stereo float frame is 8 bytes, so `skip` frames start at byte skip × 8.
                    MemoryMarshal.Cast<byte, float>(bytes.AsSpan(skip * 8, n * 8)).CopyTo(_pcm);
                    _pcmPos = 0; _pcmCount = n; _next += n;
                    _running = true;
                    return true;
                } finally {
                    sample->Release();
                }
            }
        }

        public unsafe void Dispose() {
            ComUtil.Release(ref _reader);
            _owner?.Dispose();
            _owner = null;
        }
    }

    /// <summary>
    /// Keyframe times, in seconds, of a file's first video stream.
    /// </summary>
    public static unsafe List<double> GetKeyframeTimes(string path) {
        Mf.EnsureStarted();
        var times = new List<double>();
        Check(PInvoke.MFCreateSourceReaderFromURL(path, null, out var reader), "MFCreateSourceReaderFromURL");
        try {
            uint videoStream = uint.MaxValue;
            bool hevc = false;
            for (uint i = 0; ; i++) {
                if (reader->GetNativeMediaType(i, 0, out var mt).Failed) break;
                var major = Mf.GetGuid((IMFAttributes*)mt, PInvoke.MF_MT_MAJOR_TYPE);
                var sub = Mf.GetGuid((IMFAttributes*)mt, PInvoke.MF_MT_SUBTYPE);
                mt->Release();
                bool wanted = major == PInvoke.MFMediaType_Video && videoStream == uint.MaxValue;
                if (wanted) { videoStream = i; hevc = sub == PInvoke.MFVideoFormat_HEVC; }
                reader->SetStreamSelection(i, wanted);
            }
            if (videoStream == uint.MaxValue) return times;
            while (true) {
                const MF_SOURCE_READER_FLAG stop = MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR
                    | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM;
                // A failed read ends the list with the times found so far.
                if (reader->ReadSample(videoStream, 0, out _, out var flags, out var ts, out var sample).Failed) break;
                if ((flags & (uint)stop) != 0) {
                    if (sample != null) sample->Release();
                    break;
                }
                if (sample == null) continue;
                try {
                    bool key = Mf.GetU32((IMFAttributes*)sample, PInvoke.MFSampleExtension_CleanPoint, 0) != 0;
                    if (!key && sample->ConvertToContiguousBuffer(out var buffer).Succeeded) {
                        if (buffer->Lock(out var ptr, out _, out var len).Succeeded) {
                            // Only the first 64 bytes are scanned for a keyframe NAL unit when the
                            // sample has no clean-point mark.
                            key = Nal.ContainsKeyframe(new ReadOnlySpan<byte>(ptr, (int)Math.Min(len, 64u)), hevc);
                            buffer->Unlock();
                        }
                        buffer->Release();
                    }
                    if (key) times.Add(ts / 1e7);
                } finally { sample->Release(); }
            }
        } finally { reader->Release(); }
        return times;
    }
}
