/*
 * Tests that a progressive recording made through Mp4Muxer.CreateProgressive ends in the same clip
 * a fast-start Mp4Muxer makes from the same input. A progressive recording is an in-progress data
 * file plus a journal, flushed while it is written. The tests also check that Recover rebuilds a
 * clip from what a crash, a torn write, a failed write or a failed move leaves behind. MakeInput
 * builds one Input of timestamped video samples and two audio tracks, and Feed interleaves them
 * into a muxer by timestamp while logging each write's track and size, which later tests use to
 * predict what recovery keeps. Boxes and Walk parse ISO BMFF boxes from raw bytes so that
 * RebasedMoov, SameMoov and Durations can compare moov boxes and read duration fields directly.
 */
using System.Buffers.Binary;
using Clink.Audio;
using Clink.Encode;
using Clink.Engine;

namespace Clink.Tests;

/// <summary>
/// What <see cref="Mp4Muxer.CreateProgressive"/> does, end to end.
/// </summary>
internal static class RecordingTests
{
    /// <summary>
    /// Audio track names in the order MakeInput adds the tracks; Recover's AudioTracks and
    /// Trimmer's names are compared against this array, so the order matters.
    /// </summary>
    private static readonly string[] Names = ["Mix", "Game"];
    /// <summary>
    /// Audio start offsets in 48 kHz samples relative to Origin, one negative and one positive, so
    /// both directions of start offset are exercised.
    /// </summary>
    private static readonly int[] Starts = [-480, 1201];

    /// <summary>
    /// Time of the first video sample in 100 ns units (100 seconds), and the origin every muxer in
    /// these tests is created with.
    /// </summary>
    private const long Origin = 1000000000;

    /// <summary>
    /// Video at 30 FPS and two stereo 48 kHz audio tracks, the Mix track starting 480
    /// samples early and the Game track 1201 samples late.
    /// </summary>
    private static Input MakeInput(int videoFrames, bool realAudio)
    {
        Input i = new();
        ParameterSets sets = new();
        // Every video sample is this one IDR access unit in length-prefixed form; the call is
        // given sets, whose Sps and Pps then build the avcC codec config.
        byte[] idr = Nal.ToLengthPrefixed(TimelineProbe.Idr, false, sets);
        i.Video.CodecConfig = Nal.BuildAvcC(sets.Sps, sets.Pps);
        // Frame n is at Origin + round(n × 10,000,000 / 30), so frame 1 is at +333,333 and frame 2
        // at +666,667. Frames 0, 10, 20 and so on are flagged key, and each sample gets its own
        // copy of the bytes so no two samples share an array.
        for (int n = 0; n < videoFrames; n++)
            i.Samples.Add((Origin + (long)Math.Round(n * 10000000.0 / 30), n % 10 == 0, (byte[])idr.Clone()));

        double unit = 10000000.0 / 48000;                              // 208.33... 100 ns units per sample, not an integer
        // With 45 video frames this is (int)(1.5 × 48000 / 1024) + 2 = (int)70.3125 + 2 = 72
        // frames per audio track.
        int count = (int)(videoFrames / 30.0 * 48000 / 1024) + 2;      // enough to cover the video and not much more

        for (int t = 0; t < 2; t++)
        {
            // Track start in 100 ns units: Mix gives Origin - round(480 × 208.33) = Origin -
            // 100,000 (10 ms early), and Game gives Origin + round(1201 × 208.33) = Origin +
            // 250,208.
            long start = Origin + (long)Math.Round(Starts[t] * unit);

            // The real encoder when asked for, so its AAC primer is in the file; otherwise
            // a synthetic track whose bytes are deliberately not a valid AAC bit stream.
            byte[] ascBytes = [0x11, 0x90];
            // Bitrate and config bytes used for the synthetic track; the real-encoder branch
            // replaces both with the encoder's own values.
            int bitrate = 192000;
            if (realAudio)
            {
                // Called before the encoder is constructed; the synthetic branch skips both.
                Native.Mf.EnsureStarted();
                using AacEncoder enc = new(48000, 2, 24000);
                // One block of zeros sized for 1024 frames of two channels at two bytes each, i.e.
                // 4,096 bytes of silence per Encode call.
                byte[] sil = new byte[1024 * 2 * 2];
                int k = 0;
                // count + 4 blocks are fed while the callback keeps only the first count output
                // frames, so there are frames to spare. Every kept frame is restamped at start
                // plus a whole number of 1024-sample frames, and the pts the encoder passes is not
                // used.
                for (int b = 0; b < count + 4; b++)
                    enc.Encode(sil, start, (pts, data) =>
                    {
                        // Frame k is at start + round(k × 1024 × 208.33): k = 1 gives +213,333 and
                        // k = 2 gives +426,667, so rounding never accumulates across frames.
                        if (k < count)
                            i.Frames[t].Add(new AacFrame(start + (long)Math.Round(k++ * 1024 * unit), data));
                    });
                // The file must describe the encoder's real output, so the track takes its
                // AudioSpecificConfig and a bitrate of BytesPerSecond × 8.
                ascBytes = enc.AudioSpecificConfig;
                bitrate = enc.BytesPerSecond * 8;
            }
            else
                for (int n = 0; n < count; n++)
                    i.Frames[t].Add(new AacFrame(start + (long)Math.Round(n * 1024 * unit), new byte[20 + (n + t) % 5]));

            // Descriptions are added in loop order, so i.Audio[t] matches i.Frames[t] and
            // Names[t].
            i.Audio.Add(new AudioTrackDesc
            {
                Name = Names[t],
                AudioSpecificConfig = ascBytes,
                Bitrate = bitrate,
                SampleRate = 48000,
                Channels = 2,
            });
        }
        // The returned Input is only read by the tests, so one instance can feed several muxers.
        return i;
    }

    /// <summary>
    /// Writes the first <paramref name="videoCount"/> video samples, each after the audio
    /// frames due by then, and the rest of the audio when that was all of the video;
    /// returns the track and size of every write, in order.
    /// </summary>
    private static List<(int Track, int Bytes)> Feed(Mp4Muxer mux, Input input, int videoCount, Action<int>? after = null)
    {
        // Track 0 is video and tracks 1 and 2 are audio tracks 0 and 1 (t + 1), one entry per
        // write in the order the muxer received it.
        List<(int Track, int Bytes)> order = [];
        // Index of the next unwritten frame in each audio track, carried across video samples.
        int[] next = [0, 0];
        for (int n = 0; n < videoCount; n++)
        {
            var v = input.Samples[n];
            // Audio frames at or before the video sample's pts go in first, so an equal timestamp
            // puts audio ahead of video. Mix starts 100,000 units early, so its first frame
            // precedes video sample 0; Game's first frame (+250,208) waits until video sample 1
            // (+333,333).
            for (int t = 0; t < 2; t++)
                while (next[t] < input.Frames[t].Count && input.Frames[t][next[t]].Pts <= v.Pts)
                {
                    AacFrame f = input.Frames[t][next[t]++];
                    mux.WriteAudio(t, f.Pts, f.Data);
                    order.Add((t + 1, f.Data.Length));
                }
            // The sample's pts is passed for both timestamp arguments.
            mux.WriteVideo(v.Pts, v.Pts, v.Key, v.Data);
            order.Add((0, v.Data.Length));
            // Callers get the index of the video sample just written, after it and its audio are
            // in; they flush or snapshot files there, so a partial feed's log always ends on that
            // video write.
            after?.Invoke(n);
        }
        // Leftover audio is written only when every video sample was fed. A partial feed stops
        // right after its last video sample, which the recovery tests rely on when they cut the
        // final write.
        if (videoCount == input.Samples.Count)
            for (int t = 0; t < 2; t++)
                while (next[t] < input.Frames[t].Count)
                {
                    AacFrame f = input.Frames[t][next[t]++];
                    mux.WriteAudio(t, f.Pts, f.Data);
                    order.Add((t + 1, f.Data.Length));
                }
        // The log is what the recovery tests use to predict the sample counts and byte totals a
        // recovered file must hold.
        return order;
    }

    /// <summary>
    /// Reference file: the same Input written by a plain muxer with no flushes, for the progressive
    /// file to be compared against.
    /// </summary>
    private static void WriteFastStart(string path, Input input)
    {
        using Mp4Muxer fast = new(path, input.Video, input.Audio, Origin, enableEditLists: true);
        Feed(fast, input, input.Samples.Count);
        fast.Finish();
    }

    private static void WriteProgressive(string path, Input input)
    {
        // The in-progress file is the final path plus ".rec"; the first test checks that it and
        // its ".rec.idx" journal are gone after Finish.
        string rec = path + ".rec";
        using Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, path, input.Video, input.Audio, Origin, enableEditLists: true);
        Feed(mux, input, input.Samples.Count, i =>
        {
            // Flushes after video samples 4, 9, 14 and so on up to 44. Of those, 9, 19, 29 and 39
            // (i % 10 == 9) are unconditional and the rest are not, so both kinds are mixed into a
            // file that must still match the fast-start one.
            if (i % 5 == 4) mux.Flush(unconditional: i % 10 == 9);
        });
        mux.Finish();
        // Nothing exists at path beforehand, so the finished clip keeps the requested name; the
        // test at the end of the file covers a taken name.
        Check.Equal(path, mux.FinalPath);
    }

    private static void SameResults(string a, string b, string what)
    {
        // ReadClipTracks gives null for a file it does not accept; the two NotNull checks turn
        // that into a named failure.
        ClipTracks? ka = Trimmer.ReadClipTracks(a), kb = Trimmer.ReadClipTracks(b);
        Check.NotNull(ka, what + ": the fast-start clip is a Clink file");
        Check.NotNull(kb, what + ": the progressive clip is a Clink file");
        Check.Equal(ka.Marked, kb.Marked, what + ": Marked");
        // Both files were written with edit lists enabled, so the progressive one must report
        // Marked; the line above only checks that the two agree.
        Check.True(kb.Marked, what + ": a recording says its edit lists are true");
        Check.Equal(ka.Audio.Select(x => x.Name).ToArray(), kb.Audio.Select(x => x.Name).ToArray(), what + ": names");
        Check.Equal(ka.Audio.Select(x => x.StartOffset).ToArray(), kb.Audio.Select(x => x.StartOffset).ToArray(), what + ": offsets");
        // Only the counts of edit boxes are compared here; their bytes are covered by SameMoov
        // below.
        Check.Equal(ka.AudioEditBoxes.Length, kb.AudioEditBoxes.Length, what + ": one edit list box per audio track");

        // Both files are probed with edit lists hidden, so the stream comparison sees the raw
        // sample timeline.
        var (da, sa) = MediaProbe.Probe(a, hideEditLists: true);
        var (db, sb) = MediaProbe.Probe(b, hideEditLists: true);
        // The moov compare comes first, so a layout difference fails with the moov message before
        // any stream mismatch.
        SameMoov(a, b, what);
        // Samples and timestamps per track, and the delta runs: the timeline has to be the
        // same too, not only the bytes.
        Check.Equal(3, sb.Count, what + ": video and two audio tracks");
        Check.Equal(da, db, what + ": duration");
        Check.Equal(sa, sb, what + ": streams (counts, first and last timestamps, deltas, keyframes, bytes)");
    }

    // ---------------------------------------------------------- the two files bytewise

    private static readonly HashSet<string> Containers = ["moov", "trak", "mdia", "minf", "stbl", "edts"];

    /// <summary>
    /// Type is the four-character code. Box is the offset of the size field, Body the offset just
    /// past the header (8 bytes, or 16 with a 64-bit size), and End one past the box's last byte,
    /// all offsets into the array the box was parsed from.
    /// </summary>
    private readonly record struct BoxAt(string Type, int Box, int Body, int End);

    /// <summary>
    /// Reads sibling boxes from start to end. For example, 00 00 00 10 followed by "free" at offset
    /// at gives Box = at, Body = at + 8 and End = at + 16, and parsing resumes at at + 16.
    /// </summary>
    private static List<BoxAt> Boxes(byte[] d, int start, int end)
    {
        List<BoxAt> r = [];
        // at + 8 <= end guarantees a whole size and type can be read before each box.
        for (int at = start; at + 8 <= end;)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at));
            string type = System.Text.Encoding.ASCII.GetString(d, at + 4, 4);
            int body = 8;
            // A size of 1 means the real size is the 64-bit value after the type, so the header
            // grows to 16 bytes.
            if (size == 1)
            {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(at + 8));
                body = 16;
            }
            else if (size == 0)
                size = end - at;
            // Requiring size >= body also guarantees at advances by at least a header each time,
            // so the loop always ends.
            if (size < body || at + size > end)
                break;                                 // a torn box ends the list
            r.Add(new BoxAt(type, at, at + body, (int)(at + size)));
            at += (int)size;
        }
        return r;
    }

    /// <summary>
    /// Depth-first and pre-order: each box is yielded before its children, so a trak is followed by
    /// everything inside it before the next trak. Children are parsed from b.Body to b.End of the
    /// same array, so their offsets stay absolute to d.
    /// </summary>
    private static IEnumerable<BoxAt> Walk(byte[] d, int start, int end)
    {
        foreach (BoxAt b in Boxes(d, start, end))
        {
            yield return b;
            if (Containers.Contains(b.Type))
                foreach (BoxAt child in Walk(d, b.Body, b.End))
                    yield return child;
        }
    }

    /// <summary>
    /// The file's moov with the offsets rebased so mdat starts at 0: a fast-start file
    /// puts the moov after the data and a progressive one in front of it, and every other
    /// rule - both edit lists, the movie duration, stss, the sample tables - is the same
    /// either way, so rebasing the offsets is all that stands in the way of one compare.
    /// </summary>
    private static byte[] RebasedMoov(string path)
    {
        // The whole file is read into memory, so offsets fit in an int; Single throws unless the
        // top level holds exactly one mdat and one moov.
        byte[] f = File.ReadAllBytes(path);
        List<BoxAt> top = Boxes(f, 0, f.Length);
        // Body is the first byte of sample data after mdat's header, which is what chunk offsets
        // are rebased to.
        long mdat = top.Single(b => b.Type == "mdat").Body;
        BoxAt moov = top.Single(b => b.Type == "moov");
        // A copy of the moov alone, so the rewrite below leaves f untouched and offsets found by
        // Walk are relative to m.
        byte[] m = f[moov.Box..moov.End];
        // Starting at 8 skips moov's own 8-byte header and walks its children.
        foreach (BoxAt box in Walk(m, 8, m.Length))
        {
            if (box.Type == "stco")
            {
                // stco is a full box: 4 bytes of version and flags, a 32-bit entry count at Body +
                // 4, then 32-bit offsets from Body + 8.
                uint n = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(box.Body + 4));
                for (int i = 0; i < n; i++)
                {
                    Span<byte> e = m.AsSpan(box.Body + 8 + 4 * i);
                    // Each chunk offset becomes its distance from the start of mdat's data. An
                    // entry of 1,200 with data starting at 1,048 becomes 152, whichever side of
                    // the moov the data sits on.
                    BinaryPrimitives.WriteUInt32BigEndian(e, (uint)(BinaryPrimitives.ReadUInt32BigEndian(e) - mdat));
                }
            }
            else if (box.Type == "co64")
            {
                // co64 has the same count at Body + 4, followed by 64-bit entries from Body + 8.
                uint n = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(box.Body + 4));
                for (int i = 0; i < n; i++)
                {
                    Span<byte> e = m.AsSpan(box.Body + 8 + 8 * i);
                    // Same rebasing as stco, in 64-bit arithmetic.
                    BinaryPrimitives.WriteUInt64BigEndian(e, BinaryPrimitives.ReadUInt64BigEndian(e) - (ulong)mdat);
                }
            }
        }
        return m;
    }

    private static void SameMoov(string fast, string prog, string what)
    {
        // Each file is rebased on its own mdat, so byte equality means the two differ only in
        // where their data sits.
        byte[] a = RebasedMoov(fast), b = RebasedMoov(prog);
        // Lengths are compared first so a size difference gets its own message.
        Check.Equal(a.Length, b.Length, what + ": moov size");
        Check.True(a.AsSpan().SequenceEqual(b), what + ": the moov boxes are byte for byte the same (tkhd, elst, mvhd, stbl)");
    }

    /// <summary>The movie duration and timescale, and each track's mdhd duration.</summary>
    private static (uint Movie, uint Timescale, uint[] Tracks) Durations(string path)
    {
        // Offsets below are absolute to f, because the walk runs over the moov's range inside the
        // whole file.
        byte[] f = File.ReadAllBytes(path);
        BoxAt moov = Boxes(f, 0, f.Length).Single(b => b.Type == "moov");
        List<BoxAt> all = Walk(f, moov.Box, moov.End).ToList();
        BoxAt mvhd = all.Single(b => b.Type == "mvhd");
        // The offsets below hold only for version 0: after 4 bytes of version and flags come
        // 32-bit creation and modification times, then the timescale at Body + 12 and the duration
        // at Body + 16.
        Check.Equal(0, f[mvhd.Body], "mvhd version 0");
        uint movie = BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(mvhd.Body + 16));
        uint timescale = BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(mvhd.Body + 12));
        // mdhd version 0 has the same layout, so each track's duration is read at Body + 16, in
        // trak order as Walk yields them; no version check is made here.
        uint[] tracks = all.Where(b => b.Type == "mdhd")
            .Select(b => BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(b.Body + 16))).ToArray();
        return (movie, timescale, tracks);
    }

    /// <summary>Copies a file that may still be open for writing.</summary>
    private static void CopyOpen(string from, string to)
    {
        using FileStream read = new(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using FileStream write = new(to, FileMode.Create, FileAccess.Write, FileShare.None);
        // Opening with FileShare.ReadWrite lets the copy run while the muxer's handle still
        // writes. The copy holds whatever bytes the file had at that moment, which the tests treat
        // as a crash snapshot.
        read.CopyTo(write);
    }

    /// <summary>
    /// Arrays of different length compare unequal, so this also covers a size mismatch.
    /// </summary>
    private static bool SameBytes(string a, string b) =>
        File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));

    [UnitTest]
    public static void Progressive_and_fast_start_files_read_back_the_same()
    {
        using TempDir dir = new();
        // The body runs inside MixRenderTests.OnMta, as in every test here that creates the real
        // AAC encoder.
        MixRenderTests.OnMta(() =>
        {
            Input input = MakeInput(videoFrames: 45, realAudio: true);        // the real encoder's primed tail is in the file

            string fast = dir.File("fast.mp4"), prog = dir.File("prog.mp4");
            // Both writers get the same Input, so any difference between the files comes from the
            // writing path: no flushes for fast-start, and flushes after every fifth video sample
            // for progressive.
            WriteFastStart(fast, input);
            WriteProgressive(prog, input);
            Check.False(File.Exists(prog + ".rec"), "the in-progress file is the final one now");
            Check.False(File.Exists(prog + ".rec.idx"), "and the journal is gone");

            // The label tags each failure message so a failure shows which test produced it.
            SameResults(fast, prog, "plain");
        });
    }

    [UnitTest]
    public static void Progressive_and_fast_start_files_read_back_the_same_under_edit_list_emulation()
    {
        using TempDir dir = new();
        MixRenderTests.OnMta(() =>
        {
            // New files under the same names in this test's own folder, compared first under one
            // emulation setting and then under another.
            Input input = MakeInput(videoFrames: 45, realAudio: true);
            string fast = dir.File("fast.mp4"), prog = dir.File("prog.mp4");
            WriteFastStart(fast, input);
            WriteProgressive(prog, input);

            // The same two files give the same timeline under either emulation.
            using (EditListEmulation.Apply(true, false, true, true, false))
                SameResults(fast, prog, "emulating");
            // Differs from the call above only in its first argument.
            using (EditListEmulation.Apply(false, false, true, true, false))
                SameResults(fast, prog, "emulating, not hiding");
        });
    }

    /// <summary>
    /// A recording that was never finished is recovered from copies of its files taken
    /// right after a flush, one with the journal's last record torn and one with the last
    /// sample torn: what comes back is every whole sample and nothing else.
    /// </summary>
    [UnitTest]
    public static void A_recording_that_was_never_finished_comes_back_with_every_whole_sample_and_nothing_else()
    {
        using TempDir dir = new();
        MixRenderTests.OnMta(() =>
        {
            Input input = MakeInput(videoFrames: 30, realAudio: true);        // the real encoder's primed tail is in the file
            string rec = dir.File("take.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
            string file = dir.File("take.mp4");
            // Two snapshot sets: a.mp4.rec with its journal gets a torn journal record and
            // b.mp4.rec gets a torn sample. f4 and f5 are where each is recovered to.
            string r4 = dir.File("a.mp4.rec"), j4 = Mp4Muxer.JournalPath(r4), f4 = dir.File("a.mp4");
            string r5 = dir.File("b.mp4.rec"), j5 = Mp4Muxer.JournalPath(r5), f5 = dir.File("b.mp4");

            // A crash right after a flush: copies of both files as they were then.
            int atFlush = 0;
            // Every write of the whole recording, used to find the writes that were in the files
            // when the snapshots were taken.
            List<(int Track, int Bytes)> finished;
            using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true))
            {
                // The flush comes after video sample index 19, i.e. after 20 video samples, and
                // the four copies are taken while the muxer still holds both files open.
                finished = Feed(mux, input, videoCount: 30, after: i =>
                {
                    if (i == 19)
                    {
                        mux.Flush(unconditional: true);
                        CopyOpen(rec, r4); CopyOpen(journal, j4);
                        CopyOpen(rec, r5); CopyOpen(journal, j5);
                    }
                });
                int videos = 0;
                // Counts the writes up to and including the 20th video write. An entry is kept
                // while fewer than 20 video writes came before it, so video index 19 is kept and
                // the first write after it is not, which matches where Feed's callback ran.
                atFlush = finished.TakeWhile(s =>
                {
                    bool before = videos < 20;
                    if (s.Track == 0) videos++;
                    return before;
                }).Count();
                // The live files are discarded; only the copies are recovered from.
                mux.Discard();
            }
            Check.False(File.Exists(rec) || File.Exists(journal), "Discard took the live recording away");
            // More than 20 because the 20 video writes come with audio writes; fewer than the
            // total because writes continued after the snapshot.
            Check.True(atFlush > 20 && atFlush < finished.Count, $"the flush came in the middle of the recording ({atFlush} of {finished.Count})");

            // The writes the snapshots hold, in order.
            List<(int Track, int Bytes)> flushed = finished.Take(atFlush).ToList();
            // The last flushed write is a video sample because Feed's callback runs right after
            // one.
            Check.True(flushed[^1].Track == 0 && flushed[^1].Bytes >= 2 && !(flushed[^2].Bytes < 2), "the samples the cuts land in are big enough to cut in the middle");

            // The first copy's journal loses the end of its last record and gets garbage after it.
            using (FileStream s = new(j4, FileMode.Open, FileAccess.Write))
            {
                // Cuts the last 13 bytes of the journal, then appends 40 bytes of 7, 14, 21 and so
                // on, wrapping as the byte cast does (37 × 7 = 259 becomes 3).
                s.SetLength(s.Length - 13);
                s.Seek(0, SeekOrigin.End);
                s.Write(Enumerable.Range(1, 40).Select(x => (byte)(x * 7)).ToArray());
            }

            // The second copy's last sample is torn in the middle, and its journal gets garbage after it.
            using (FileStream s = new(r5, FileMode.Open, FileAccess.Write))
                s.SetLength(s.Length - flushed[^1].Bytes / 2 - 1);
            // This journal keeps every record whole and only gains trailing bytes (11, 22, … with
            // the same byte wrap).
            using (FileStream s = new(j5, FileMode.Open, FileAccess.Write))
            {
                s.Seek(0, SeekOrigin.End);
                s.Write(Enumerable.Range(1, 40).Select(x => (byte)(x * 11)).ToArray());
            }

            // Both damaged copies must lose exactly the last write, the twentieth video sample,
            // and keep every write before it.
            List<(int Track, int Bytes)> whole = flushed.Take(flushed.Count - 1).ToList();

            foreach ((string data, string index, string path, string name) in new[]
            {
                (r4, j4, f4, "torn journal record"),
                (r5, j5, f5, "torn sample"),
            })
            {
                // Both pairs must give the same result, each written to its own target.
                Mp4Muxer.RecoveryResult? r = Mp4Muxer.Recover(data, index, path);
                Check.NotNull(r, name + ": recovered");
                Check.Equal(path, r.Path);
                // With the twentieth video sample gone, 19 video samples are expected.
                Check.Equal(whole.Count(s => s.Track == 0), r.VideoSamples, name + ": video samples");
                Check.Equal(Names, r.AudioTracks);
                Check.True(File.Exists(path) && !File.Exists(data) && !File.Exists(index), name + ": the clip is in place and the leftovers are gone");
                Check.Equal(new FileInfo(path).Length, r.SizeBytes);
                // Recovery must write the same edit-list marking a finished recording has.
                Check.True(Trimmer.ReadClipTracks(path).Marked, name + ": the recovered file is a marked Clink file");
                Check.Equal(Names, Trimmer.ReadAudioTrackNames(path));
                (long dur, List<ProbeStream> streams) = MediaProbe.Probe(path, true);
                Check.Equal(3, streams.Count);
                Check.Equal<long>(whole.Count(s => s.Track == 0), streams.Single(s => s.IsVideo).Count, name + ": video samples read back");
                // Audio is compared as sorted (count, bytes) pairs, so the check does not depend
                // on the order in which the probe lists the two audio streams.
                List<(int Count, long Bytes)> expected = new[] { 1, 2 }
                    .Select(t => (whole.Count(s => s.Track == t), whole.Where(s => s.Track == t).Sum(s => (long)s.Bytes))).OrderBy(x => x).ToList();
                List<(int Count, long Bytes)> au = streams.Where(s => !s.IsVideo).Select(s => ((int)s.Count, s.Bytes)).OrderBy(x => x).ToList();
                Check.Equal(expected, au, name + ": audio samples and bytes read back");
                // The probed duration must be within 100,000 units (10 ms) of the one Recover
                // reported.
                Check.True(Math.Abs(dur - r.Duration100ns) < 100000, $"{name}: the duration ({dur}) is the one reported ({r.Duration100ns})");
            }
        });
    }

    [UnitTest]
    public static void An_abandoned_recording_keeps_its_data_and_its_journal()
    {
        using TempDir dir = new();
        // Synthetic audio, so the real encoder and MTA wrapper are not needed.
        Input input = MakeInput(videoFrames: 10, realAudio: false);
        string rec = dir.File("take.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
        string file = dir.File("take.mp4");
        // The using disposes the muxer with neither Finish nor Discard, which is what an abandoned
        // recording is here.
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true))
            Feed(mux, input, 10);
        Check.True(File.Exists(rec) && File.Exists(journal), "an abandoned recording keeps its data and its journal");
        Check.False(File.Exists(file), "and is not a clip yet");

        // No flush was called, yet all 10 video samples come back.
        Mp4Muxer.RecoveryResult? back = Mp4Muxer.Recover(rec, journal, file);
        Check.NotNull(back, "and it comes back");
        Check.Equal(10, back.VideoSamples);
    }

    [UnitTest]
    public static void Progressive_moov_is_the_fast_start_moov_with_the_offsets_apart()
    {
        // Synthetic audio: only the box bytes are compared, never the audio stream.
        Input input = MakeInput(videoFrames: 45, realAudio: false);
        using TempDir dir = new();
        string fast = dir.File("fast.mp4"), prog = dir.File("prog.mp4");
        WriteFastStart(fast, input);
        WriteProgressive(prog, input);
        SameMoov(fast, prog, "synthetic");

        // The movie timescale is the 48 kHz audio's.
        Check.Equal(48000u, Durations(prog).Timescale, "a track that starts 1201 samples late puts the movie on the audio's timescale");

        // The progressive file must still carry the edit-list marking.
        Check.True(Trimmer.ReadClipTracks(prog)!.Marked);
    }

    [UnitTest]
    public static void A_recording_recovers_to_the_file_Finish_makes_even_when_Finish_got_as_far_as_the_moov_or_the_head_is_gone()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 45, realAudio: false);       // synthetic audio: not a valid stream, not that we probe it back
        string rec = dir.File("take.mp4.rec"), journal = Mp4Muxer.JournalPath(rec), file = dir.File("take.mp4");

        // Four snapshot targets taken at the same moment, each damaged differently below.
        string[] twins = new[] { "a", "b", "c", "d" }.Select(x => dir.File(x + ".mp4.rec")).ToArray();
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true))
        {
            // Flushes after video samples 6, 13, 20, 27, 34 and 41, of which 13, 27 and 41 (i % 14
            // == 13) are unconditional; the final unconditional flush makes the snapshots hold
            // every sample.
            Feed(mux, input, 45, i => { if (i % 7 == 6) mux.Flush(unconditional: i % 14 == 13); });
            mux.Flush(unconditional: true);
            foreach (string twin in twins)
            {
                CopyOpen(rec, twin);                               // a still-running writer: both files as a
                CopyOpen(journal, Mp4Muxer.JournalPath(twin));     // mid-write crash leaves them
            }
            // Finish runs after the snapshots, so the twins hold the state just before finishing.
            mux.Finish();
        }
        Check.True(File.Exists(file) && !File.Exists(journal));

        // Recover makes Finish's file from a copy taken before the finish, from one whose
        // data file was overwritten with the finished file, and from one whose head was zeroed.
        Mp4Muxer.RecoveryResult? got = Mp4Muxer.Recover(twins[0], Mp4Muxer.JournalPath(twins[0]), dir.File("ra.mp4"));
        // Recovery from the untouched pre-finish snapshot must equal Finish's output byte for
        // byte.
        Check.NotNull(got, "recovered");
        Check.True(File.ReadAllBytes(file).AsSpan().SequenceEqual(File.ReadAllBytes(dir.File("ra.mp4"))), "Recover and Finish make the same file");
        Check.Equal(45, got.VideoSamples);
        SameMoov(file, dir.File("ra.mp4"), "recovered");
        Check.Equal(Trimmer.ReadClipTracks(file).Audio.Select(x => x.StartOffset).ToArray(),
            Trimmer.ReadClipTracks(dir.File("ra.mp4")).Audio.Select(x => x.StartOffset).ToArray(), "offsets");

        // The data file becomes the finished clip, moov and all, while its journal stays the
        // pre-finish one.
        File.Copy(file, twins[1], true);
        Check.NotNull(Mp4Muxer.Recover(twins[1], Mp4Muxer.JournalPath(twins[1]), dir.File("rb.mp4")), "recovered over an old moov");
        Check.True(File.ReadAllBytes(file).AsSpan().SequenceEqual(File.ReadAllBytes(dir.File("rb.mp4"))), "and the file is the same again");

        {
            using FileStream gone = new(twins[2], FileMode.Open, FileAccess.Write);
            // The finished file's first 32-bit box size plus 16. Zeros are written over the start
            // of twins[2] for that many bytes, covering its first box and 16 bytes past it; the
            // length is not changed.
            int head = (int)BinaryPrimitives.ReadUInt32BigEndian(File.ReadAllBytes(file)) + 16;
            gone.Write(new byte[head]);
        }
        Check.NotNull(Mp4Muxer.Recover(twins[2], Mp4Muxer.JournalPath(twins[2]), dir.File("rc.mp4")), "recovered with the head gone");
        Check.True(File.ReadAllBytes(file).AsSpan().SequenceEqual(File.ReadAllBytes(dir.File("rc.mp4"))), "and the head is written again");

        // A journal whose contents were changed and sealed again with a valid checksum is not used.
        string j4 = Mp4Muxer.JournalPath(twins[3]);
        // The data file's size is kept to show afterwards that the refused recovery did not write
        // to it.
        long size = new FileInfo(twins[3]).Length;
        {
            byte[] b = File.ReadAllBytes(j4);
            // The test treats the little-endian value at offset 12 as the length of the hashed
            // region starting at 16, and the four bytes after that region as its checksum.
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(12));
            // Adds 4 to the 64-bit value at offset 17, inside the hashed region.
            BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(17), BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(17)) + 4);
            // 32-bit FNV-1a over the changed region, written back so the checksum matches and only
            // the changed contents can make Recover refuse.
            uint c = 0x811C9DC5;
            foreach (byte v in b.AsSpan(16, len)) c = unchecked((c ^ v) * 16777619u);
            BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(16 + len), c);
            File.WriteAllBytes(j4, b);
            Check.Null(Mp4Muxer.Recover(twins[3], j4, dir.File("rd.mp4")), "a journal of another layout is not used");
            Check.True(File.Exists(twins[3]) && File.Exists(j4) && !File.Exists(dir.File("rd.mp4")) && new FileInfo(twins[3]).Length == size, "and both files stay");
        }
    }

    /// <summary>
    /// Past 4 GiB the sample offsets go into 64-bit co64 tables, below it into stco.
    /// </summary>
    [UnitTest]
    public static void A_sample_far_out_in_a_big_recording_gets_a_64_bit_offset()
    {
        using TempDir dir = new();
        // Synthetic input; no file is finished, because the moov is built straight from the
        // muxer's tables.
        Input input = MakeInput(videoFrames: 20, realAudio: false);
        string rec = dir.File("big.mp4.rec"), file = dir.File("big.mp4");
        using Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true);
        Feed(mux, input, 20);

        long pastTheEdge = 5368709120L;         // 5 GiB: no 32-bit field can hold an offset this high
        // Builds a moov as if the data started at pastTheEdge, and reports whether it chose 64-bit
        // offsets.
        byte[] big = mux.BuildProgressiveMoov(pastTheEdge, out bool use64, out long end);
        Check.True(use64, "past 4 GiB");
        // Starting at 8 skips the moov header, so top-level children such as trak are listed.
        Check.True(Boxes(big, 8, big.Length).Any(b => b.Type == "trak"));

        // Every sample's absolute offset and size, over every track.
        List<(long Off, long Size)> spans = [];
        int tracks = 0;
        foreach (BoxAt trak in Boxes(big, 8, big.Length).Where(b => b.Type == "trak"))
        {
            tracks++;

            List<BoxAt> inside = Walk(big, trak.Body, trak.End).ToList();
            Check.False(inside.Any(b => b.Type == "stco"), "no 32-bit table");
            // Single also asserts each trak has exactly one co64 and one stsz.
            BoxAt table = inside.Single(b => b.Type == "co64"), sz = inside.Single(b => b.Type == "stsz");
            uint n = BinaryPrimitives.ReadUInt32BigEndian(big.AsSpan(table.Body + 4));
            // stsz holds a 4-byte default size at Body + 4, the sample count at Body + 8 and
            // per-sample sizes from Body + 12. The count must equal the co64 entry count, so each
            // sample is its own chunk.
            Check.Equal(n, BinaryPrimitives.ReadUInt32BigEndian(big.AsSpan(sz.Body + 8)), "one size per offset");
            for (int i = 0; i < n; i++)
                spans.Add((
                    (long)BinaryPrimitives.ReadUInt64BigEndian(big.AsSpan(table.Body + 8 + 8 * i)),
                    BinaryPrimitives.ReadUInt32BigEndian(big.AsSpan(sz.Body + 12 + 4 * i))));
        }
        Check.Equal(3, tracks);

        // The samples follow each other from the given offset without a gap.
        long at = pastTheEdge;
        // Sorted across tracks, the first sample must start at 5,368,709,120 and each next one
        // where the previous ended, so the tracks' samples interleave with no gap or overlap.
        foreach ((long Off, long Size) s in spans.OrderBy(s => s.Off))
        {
            Check.Equal(at, s.Off, "contiguous absolute offsets");
            at += s.Size;
        }

        // An offset of 1,000 keeps every entry within 32 bits.
        byte[] small = mux.BuildProgressiveMoov(1000, out bool small64, out long _);
        Check.False(small64, "a small file keeps the 32-bit table");
        // Walking from 0 yields the moov itself and then its contents, unlike the walk from 8
        // above.
        Check.True(Walk(small, 0, small.Length).Any(b => b.Type == "stco") && !Walk(small, 0, small.Length).Any(b => b.Type == "co64"));
    }

    [UnitTest]
    public static void A_recording_with_nothing_in_it_cannot_be_finished_and_is_discarded_cleanly()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 10, realAudio: false);
        string rec = dir.File("none.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
        string file = dir.File("none.mp4");
        // Not in a using: the test discards and disposes it explicitly below.
        Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true);
        AacFrame first = input.Frames[0][0];
        // One audio frame and no video, which the muxer must refuse to finish.
        mux.WriteAudio(0, first.Pts, first.Data);

        // Size before the refused Finish, to show that Finish wrote nothing.
        long before = new FileInfo(rec).Length;
        InvalidOperationException refused = Check.Throws<InvalidOperationException>(() => mux.Finish(), "nothing to finish");
        Check.Contains(refused.Message, "Nothing recorded");
        Check.True(File.Exists(rec) && File.Exists(journal) && !File.Exists(file), "no file was touched or made");
        Check.Equal(before, new FileInfo(rec).Length, "the in-progress file was not written to");

        // After the refusal Discard still removes both files.
        mux.Discard();
        Check.False(File.Exists(rec) || File.Exists(journal) || File.Exists(file), "Discard removes both files");
        // A second Discard and a Dispose after discarding must not throw.
        mux.Discard();
        mux.Dispose();

        // A fast-start file with no video sample is refused the same way, and no file is made.
        string fast = dir.File("none-fast.mp4");
        using Mp4Muxer fastMux = new(fast, input.Video, input.Audio, Origin, enableEditLists: true);
        // The same audio-only input for the fast-start path.
        fastMux.WriteAudio(0, first.Pts, first.Data);
        Check.Contains(Check.Throws<InvalidOperationException>(() => fastMux.Finish(), "nothing to finish fast").Message, "Nothing recorded");
        Check.False(File.Exists(fast), "no fast-start file was made");
    }

    [UnitTest]
    public static void A_new_recording_never_replaces_an_earlier_one_that_was_not_recovered()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 10, realAudio: false);
        string rec = dir.File("take.mp4.rec");
        string journal = Mp4Muxer.JournalPath(rec);
        string final = dir.File("take.mp4");
        // Left unfinished, so both files stay as a recording awaiting recovery.
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, final, input.Video, input.Audio, Origin, enableEditLists: true))
            Feed(mux, input, 10);
        // Snapshots of both files, to show the refused call changed neither.
        byte[] red = File.ReadAllBytes(rec), blue = File.ReadAllBytes(journal);

        // The existing data file makes creation throw.
        Check.Throws<IOException>(() => Mp4Muxer.CreateProgressive(rec, final, input.Video, input.Audio, Origin, true), "the data file is there");
        Check.True(File.ReadAllBytes(rec).AsSpan().SequenceEqual(red) && File.ReadAllBytes(journal).AsSpan().SequenceEqual(blue), "both files are as they were");

        // Only the journal remains now.
        File.Delete(rec);
        Check.Throws<IOException>(() => Mp4Muxer.CreateProgressive(rec, final, input.Video, input.Audio, Origin, true), "the journal is there");
        Check.True(File.ReadAllBytes(journal).AsSpan().SequenceEqual(blue), "the journal is as it was");
        // The data file the refused call created has been removed again.
        Check.False(File.Exists(rec), "and the data file made by the failed call is gone");
    }

    [UnitTest]
    public static void The_in_progress_file_and_the_final_file_have_to_be_on_one_volume()
    {
        Input input = MakeInput(videoFrames: 2, realAudio: false);
        // Different drive letters are refused.
        Check.Throws<ArgumentException>(() => Mp4Muxer.CreateProgressive(@"C:\clink-unittest-none\a.mp4.rec", @"D:\clink-unittest-none\a.mp4", input.Video, input.Audio, Origin, true));
        // A UNC path is refused too.
        Check.Throws<ArgumentException>(() => Mp4Muxer.CreateProgressive(@"C:\clink-unittest-none\a.mp4.rec", @"\\server\share\a.mp4", input.Video, input.Audio, Origin, true));
        // Neither refused call created the folder.
        Check.False(Directory.Exists(@"C:\clink-unittest-none"));
    }

    [UnitTest]
    public static void A_sample_that_could_not_be_written_stops_the_recording_from_being_finished_but_not_from_being_recovered()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 10, realAudio: false);
        string rec = dir.File("take.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
        string file = dir.File("take.mp4");
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true))
        {
            // Three video samples; only the first is key, since only frame 0 of these three is a
            // multiple of 10.
            for (int i = 0; i < 3; i++)
                mux.WriteVideo(input.Samples[i].Pts, input.Samples[i].Pts, input.Samples[i].Key, input.Samples[i].Data);
            // A flush that is not unconditional before the failing write.
            mux.Flush(unconditional: false);

            // The hook throws before sample 3 reaches the file, standing in for a full disk.
            mux.BeforeSampleWrite = () => throw new IOException("disk full");
            (long pts, _, byte[] data) = input.Samples[3];
            Check.Throws<IOException>(() => mux.WriteVideo(pts, pts, input.Samples[3].Key, data));

            // Clearing the hook does not make the muxer finishable again; Finish still refuses and
            // its message points to Recover.
            mux.BeforeSampleWrite = null;
            InvalidOperationException refused = Check.Throws<InvalidOperationException>(() => mux.Finish(), "the index lists a sample that is not in the file");
            Check.Contains(refused.Message, "Recover");
            Check.True(File.Exists(rec) && !File.Exists(file), "nothing was made");
        }

        // Recovery keeps the three samples written before the failure.
        Mp4Muxer.RecoveryResult? back = Mp4Muxer.Recover(rec, journal, file);
        Check.NotNull(back);
        Check.Equal(3, back.VideoSamples, "the three whole samples");
    }

    [UnitTest]
    public static void A_journal_with_no_whole_video_sample_recovers_nothing_and_deletes_nothing()
    {
        using TempDir dir2 = new();
        Input input = MakeInput(videoFrames: 10, realAudio: false);
        string rec = dir2.File("take.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
        string file = dir2.File("take.mp4");

        // Only one audio frame is written before the muxer is disposed.
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, true))
        {
            AacFrame first = input.Frames[0][0];
            mux.WriteAudio(0, first.Pts, first.Data);
        }
        // With no video sample, Recover returns null and touches neither file.
        Check.Null(Mp4Muxer.Recover(rec, journal, file), "audio only");
        Check.True(File.Exists(rec) && File.Exists(journal) && !File.Exists(file), "files untouched");

        // A journal too short to parse is refused the same way.
        File.WriteAllBytes(journal, [1, 2, 3]);
        Check.Null(Mp4Muxer.Recover(rec, journal, file), "not a journal");
        Check.True(File.Exists(rec) && File.Exists(journal) && !File.Exists(file), "files untouched, again");
    }

    [UnitTest]
    public static void Finishing_a_recording_never_replaces_a_file_and_leaves_no_journal()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 10, realAudio: false);
        string final = dir.File("take.mp4");
        // A different file already holds the final name.
        File.WriteAllText(final, "someone else's");
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(final + ".rec", final, input.Video, input.Audio, Origin, enableEditLists: true))
        {
            Feed(mux, input, 10);
            mux.Finish();
            // The clip goes to the first free name with " (2)" added, and the existing file keeps
            // its contents.
            Check.Equal(dir.File("take (2).mp4"), mux.FinalPath);
            Check.Equal("someone else's", File.ReadAllText(final));
            Check.True(Trimmer.ReadClipTracks(mux.FinalPath)!.Marked);
            Check.False(File.Exists(final + ".rec") || File.Exists(final + ".rec.idx"));
            // Dispose after a successful Finish; the using disposes it once more.
            mux.Dispose();
            Check.True(File.Exists(mux.FinalPath), "disposing a finished recording keeps it");
        }
    }

    /// <summary>
    /// A track's duration has to fit the file's 32-bit duration fields: writes past the
    /// limit are refused, and what was written up to it is finished and reads back with
    /// durations that did not wrap.
    /// </summary>
    [UnitTest]
    public static void A_track_cannot_pass_the_longest_duration_the_file_holds()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 2, realAudio: false);
        // For scale: a 32-bit count of 90,000 ticks per second holds at most 4,294,967,295 /
        // 90,000 ≈ 47,722 s ≈ 13.26 h, and the check requires 13.25 h within 0.01 h.
        long limit = Mp4Muxer.DurationLimit100ns(90000);
        Check.Near(13.25, limit / 1e7 / 3600, 0.01, "about 13 h 15 min for the 90 kHz video track");

        string file = dir.File("long.mp4");
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(file + ".rec", file, input.Video, input.Audio, Origin, enableEditLists: true))
        {
            // The muxer's own limit may be lower, as set by its slowest-ticking track.
            Check.True(mux.DurationLimit() <= limit);
            (long pts, _, byte[] data) = input.Samples[0];
            mux.WriteVideo(pts, pts, true, data);
            // The second sample sits exactly at the limit, so elapsed video time equals limit.
            mux.WriteVideo(pts + limit, pts + limit, true, data);
            Check.Equal(limit, mux.VideoElapsed100ns);
            // A sample 0.1 s (1,000,000 units) past the limit is refused.
            Check.Throws<Mp4Muxer.DurationLimitException>(() =>
                mux.WriteVideo(pts + limit + 1000000, pts + limit + 1000000, true, data), "past the limit");

            // An audio frame 30 hours after the first one is refused as well.
            AacFrame frame = input.Frames[0][0];
            // The first audio frame is accepted; one 30 hours later is refused.
            mux.WriteAudio(0, frame.Pts, frame.Data);
            long thirtyHours = 30L * 3600 * 10000000;
            Check.Throws<Mp4Muxer.DurationLimitException>(() =>
                mux.WriteAudio(0, frame.Pts + thirtyHours, frame.Data), "an audio frame that far");

            // Finishing what was accepted must still succeed.
            mux.Finish();

            // The file reads back, and the video track's and the movie's durations are the
            // limit and one more second, not wrapped.
            Check.NotNull(Trimmer.ReadClipTracks(mux.FinalPath), "the file up to the limit reads back");
            // limit plus one second in 90 kHz ticks, rounded; one second is 90,000 ticks.
            long elapsed = (long)Math.Round((limit + 10000000) * 90000 / 1e7);
            Check.True(elapsed <= uint.MaxValue, "the duration that should be written fits");
            (uint movie, uint movieTs, uint[] tracks) = Durations(mux.FinalPath);
            Check.Equal(elapsed, tracks[0], "the video track's mdhd duration is the limit and a second (not wrapped)");
            // The movie duration in the movie timescale, with integer division truncating.
            Check.Equal((limit + 10000000) * movieTs / 10000000, movie, "and the movie's");
        }
    }

    /// <summary>
    /// After a failed write the muxer refuses any further write, and the recovered file
    /// holds exactly the samples written before it, at the offsets its tables give.
    /// </summary>
    [UnitTest]
    public static void Writes_after_a_failed_write_are_refused_and_the_recovered_samples_are_the_ones_written()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 2, realAudio: false);
        string rec = dir.File("f.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
        string file = dir.File("f.mp4");
        // Stays -1 until a write fails, then holds the index of the failed sample.
        int fails = -1;
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true))
        {
            // Size of the in-progress file before any sample is written.
            long at = new FileInfo(rec).Length;
            using (FileStream hold = new(rec, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                hold.Lock(at + 500000, 10);     // the first write at `at` succeeds, the second reaches the locked range and fails
                // Writes 300,000-byte samples until one throws: the first spans at to at +
                // 300,000, and the second would span up to at + 600,000 across the locked bytes at
                // at + 500,000.
                for (int n = 0; n < 4 && fails < 0; n++)
                    try { mux.WriteVideo(Origin + n * 333333, Origin + n * 333333, true, SampleBytes(n)); }
                    catch (IOException) { fails = n; }
                // The lock is released before the further writes are tried.
                hold.Unlock(at + 500000, 10);
            }
            Check.True(fails > 0, "a write failed, after some whole samples");
            Check.Throws<InvalidOperationException>(() => mux.WriteVideo(Origin + 9 * 333333, Origin + 9 * 333333, true, SampleBytes(9)), "video after the fault");
            Check.Throws<InvalidOperationException>(() => mux.WriteAudio(0, Origin, new byte[20]), "audio after the fault");
            // Flushing is still allowed after the fault.
            mux.Flush(unconditional: false);
        }

        Mp4Muxer.RecoveryResult? r = Mp4Muxer.Recover(rec, journal, file);
        Check.NotNull(r);
        // Exactly the samples before the failed one come back.
        Check.Equal(fails, r.VideoSamples, "the samples before the fault");

        byte[] f = File.ReadAllBytes(file);
        BoxAt top = Boxes(f, 0, f.Length).Single(b => b.Type == "moov");
        List<BoxAt> inside = Walk(f, top.Box, top.End).ToList();
        // The first stco and stsz found are the first trak's; only video was written.
        BoxAt stco = inside.First(b => b.Type == "stco"), stsz = inside.First(b => b.Type == "stsz");
        Check.Equal(fails, (int)BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(stco.Body + 4)), "chunk count");
        for (int n = 0; n < fails; n++)
        {
            // Each chunk offset must point at that sample's bytes in the recovered file.
            int chunk = (int)BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(stco.Body + 8 + 4 * n));
            uint size = BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(stsz.Body + 12 + 4 * n));
            Check.Equal(SampleBytes(n).Length, (int)size, $"size of sample {n}");
            Check.True(f.AsSpan(chunk, SampleBytes(n).Length).SequenceEqual(SampleBytes(n)), $"the bytes of sample {n} are what was written");
        }
    }

    /// <summary>
    /// A recovery whose final folder does not exist keeps both files, and recovering
    /// them again gives the same file as a recovery of an identical copy that worked the
    /// first time.
    /// </summary>
    [UnitTest]
    public static void Recovering_again_after_a_recovery_that_failed_to_move_the_file_gives_the_same_file()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 30, realAudio: false);
        string rec = dir.File("take.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
        string file = dir.File("take.mp4");
        // Two identical snapshots of a finished feed.
        string r1 = dir.File("b1.mp4.rec"), r2 = dir.File("b2.mp4.rec");
        List<(int Track, int Bytes)> order;
        using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true))
        {
            order = Feed(mux, input, 30);
            mux.Flush(unconditional: true);
            CopyOpen(rec, r1); CopyOpen(journal, Mp4Muxer.JournalPath(r1));
            CopyOpen(rec, r2); CopyOpen(journal, Mp4Muxer.JournalPath(r2));
            mux.Discard();
        }

        // Both copies end in the middle of their last sample.
        foreach (string copy in new[] { r1, r2 })
        {
            using FileStream s = new(copy, FileMode.Open, FileAccess.Write);
            // Cuts Bytes / 2 + 1 bytes from the end, inside the last write's bytes.
            s.SetLength(s.Length - order[^1].Bytes / 2 - 1);
        }

        Mp4Muxer.RecoveryResult? first = Mp4Muxer.Recover(r1, Mp4Muxer.JournalPath(r1), dir.File("o1.mp4"));
        // A target in a folder that does not exist throws and leaves both files in place.
        Check.Throws<DirectoryNotFoundException>(() => Mp4Muxer.Recover(r2, Mp4Muxer.JournalPath(r2), Path.Combine(dir.File("nodir"), "o2.mp4")));
        Check.True(File.Exists(r2) && File.Exists(Mp4Muxer.JournalPath(r2)), "both files stay");
        // Retrying with a valid target must give the same file the first copy gave.
        Mp4Muxer.RecoveryResult? second = Mp4Muxer.Recover(r2, Mp4Muxer.JournalPath(r2), dir.File("o2.mp4"));

        Check.NotNull(first);
        Check.NotNull(second);
        Check.Equal(first.VideoSamples, second.VideoSamples, "video samples");
        Check.Equal(first.Duration100ns, second.Duration100ns, "duration");
        Check.Equal(first.SizeBytes, second.SizeBytes, "size");
        Check.True(RebasedMoov(dir.File("o1.mp4")).AsSpan().SequenceEqual(RebasedMoov(dir.File("o2.mp4"))), "the same moov");
        Check.True(SameBytes(dir.File("o1.mp4"), dir.File("o2.mp4")), "the same file, byte for byte (the torn sample and the old moov are not data)");
    }

    /// <summary>
    /// A <c>Finish</c> that cannot move the file keeps both files, so <c>Recover</c> can
    /// still make the clip, and <c>Discard</c> removes them.
    /// </summary>
    [UnitTest]
    public static void A_finish_whose_move_fails_keeps_both_files_for_recover_and_discard_removes_them()
    {
        using TempDir dir = new();
        Input input = MakeInput(videoFrames: 10, realAudio: false);
        string rec = dir.File("take.mp4.rec"), journal = Mp4Muxer.JournalPath(rec);
        string file = dir.File("take.mp4");

        // These settings are static and shared with other tests, so they are saved and restored in
        // finally.
        int saveAttempts = Mp4Muxer.MoveAttempts, savePause = Mp4Muxer.MovePauseMs;
        // Three attempts 10 ms apart, so a held file fails quickly.
        Mp4Muxer.MoveAttempts = 3;
        Mp4Muxer.MovePauseMs = 10;
        try
        {
            using (Mp4Muxer mux = Mp4Muxer.CreateProgressive(rec, file, input.Video, input.Audio, Origin, enableEditLists: true))
            {
                Feed(mux, input, 10);
                // Holding the data file open makes Finish's move fail.
                using (new FileStream(rec, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Check.Throws<IOException>(() => mux.Finish(), "the file is held");
                    Check.True(File.Exists(rec) && File.Exists(journal) && !File.Exists(file), "nothing moved, nothing deleted");
                }
                // Once the handle is released, Recover makes the clip from the files Finish left.
                Mp4Muxer.RecoveryResult? r = Mp4Muxer.Recover(rec, journal, file);
                Check.NotNull(r, "recoverable once the handle is released");
                Check.Equal(10, r.VideoSamples);
                Check.False(File.Exists(rec) || File.Exists(journal));

                // The same failure at the end of a Finish, then Discard.
                string rec2 = dir.File("two.mp4.rec"), file2 = dir.File("two.mp4");
                // A second recording, whose failed Finish is followed by Discard instead of
                // Recover.
                using (Mp4Muxer mux2 = Mp4Muxer.CreateProgressive(rec2, file2, input.Video, input.Audio, Origin, enableEditLists: true))
                {
                    Feed(mux2, input, 10);
                    using (new FileStream(rec2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        Check.Throws<IOException>(() => mux2.Finish());
                    }
                    mux2.Discard();
                    Check.False(File.Exists(rec2) || File.Exists(Mp4Muxer.JournalPath(rec2)) || File.Exists(file2), "discarded");
                }
            }
        }
        finally
        {
            Mp4Muxer.MoveAttempts = saveAttempts;
            Mp4Muxer.MovePauseMs = savePause;
        }
    }

    /// <summary>
    /// 300,000 bytes all set to i + 1, so each sample's bytes identify it: sample 0 is all 1s and
    /// sample 1 all 2s. i = 255 wraps to 0.
    /// </summary>
    internal static byte[] SampleBytes(int i)
    {
        byte[] b = new byte[300000];
        Array.Fill(b, (byte)(i + 1));
        return b;
    }

    /// <summary>
    /// Shared test input: the video description, one description and frame list per audio track,
    /// and the video samples.
    /// </summary>
    private sealed class Input
    {
        /// <summary>
        /// A 16 × 16 video description.
        /// </summary>
        public readonly VideoTrackDesc Video = new() { Width = 16, Height = 16 };
        public readonly List<AudioTrackDesc> Audio = [];
        /// <summary>
        /// One frame list per audio track, in the order of Audio and Names.
        /// </summary>
        public readonly List<AacFrame>[] Frames = [[], []];
        /// <summary>
        /// Video samples with their pts, key flag and length-prefixed bytes.
        /// </summary>
        public readonly List<(long Pts, bool Key, byte[] Data)> Samples = [];
    }
}
