using Clink.Audio;
using Clink.Encode;
using Clink.Engine;
using Clink.Native;
using System.Security.Cryptography;

namespace Clink.Tests;

/// <summary>
/// <see cref="ClipWriter"/> (the write-it-all-out-once path) and <see cref="ClipMuxWriter"/> (the progressive one
/// that recording uses) make the same clip from the same frames.
/// </summary>
internal static class ClipWriterTests
{
    /// <summary>
    /// These are audio start offsets in 48 kHz samples, and they are expected back unchanged as
    /// StartFrames. The first is negative, so that track starts before the video's Origin.
    /// </summary>
    private static readonly int[] Starts = { -480, 1_201, 2_400 };
    private static readonly string[] Names = { "Mix", "Game", "Mic" };
    /// <summary>
    /// This is in 100 ns units, so it is 100 s. A non-zero origin checks that times are written
    /// relative to it.
    /// </summary>
    private const long Origin = 1_000_000_000L;
    private const uint Fps = 30;

    // Golden hashes, captured from the ClipWriter that has always made these files. A change here is a change in what
    // every short clip this program writes looks like - update with care, never as a side effect.
    private const string GoldenAligned = "00B13FBC7E347B2975116BF421A18D409ED464064E80CC9FB0E6F4651D7E75DF";
    private const string GoldenNotAligned = "7F114916FC6EF09EE2389149D6DA7E283AC447E0D0A4A6320F3151E64F329253";
    private const string GoldenNoFps = "D4D5405D3BA3AF9DA255B4FAFF67508CBB014786A7C4B2792C7E3C6A1505CBFD";

    // --- inputs -----------------------------------------------------------------------------------------------

    private static byte[] Frame(int i, bool key) => key
        ? (byte[])TimelineProbe.Idr.Clone()
        : [0, 0, 0, 1, 0x41, 0x9A, .. Enumerable.Range(0, 40 + i * 37 % 90).Select(c => (byte)(16 + (i * 13 + c * 7) % 200))];

    /// <summary>96 frames at 30 fps off 1000000000, plus up to two milliseconds of jitter so the times are not the grid.</summary>
    private static List<VideoSample> MakeVideo(int count = 96, bool duplicates = false)
    {
        var video = new List<VideoSample>();
        for (var i = 0; i < count; i++)
        {
            // Each frame sits on the 30 fps grid off Origin, moved by (i*7%5-2) ms, which is
            // between -2 and +2 ms. Frame 0 is 20_000 early, and frame 1 is at 333_333 with no
            // jitter.
            var pts = Origin + (long)Math.Round(i * 10_000_000.0 / Fps) + (i * 7 % 5 - 2) * 10_000L;
            // Only frames with i%9==4 take the previous frame's time. The first of them is i=4, so
            // video[^1] always exists. Two samples with the same Pts are what the no-frame-rate
            // golden has to keep.
            if (duplicates && i % 9 == 4) pts = video[^1].Pts; // the source repeated a frame
            video.Add(new VideoSample
            {
                Pts = pts,
                Keyframe = i % 32 == 0,
                Data = Frame(i, i % 32 == 0),
            });
        }
        return video;
    }

    /// <summary>A description for each track, named after <see cref="Names"/>.</summary>
    private static List<AudioTrackDesc> MakeDescs(int tracks)
    {
        var descs = new List<AudioTrackDesc>();
        for (var t = 0; t < tracks; t++) descs.Add(new()
        {
            Name = Names[t],
            AudioSpecificConfig = [0x11, 0x90],
            Bitrate = 192_000 + t * 1000,
            SampleRate = 48000,
            Channels = 2,
        });
        return descs;
    }

    private static List<AacFrame> MakeFrames(int t, int count)
    {
        const double unit = 10_000_000.0 / 48000;
        // Starts are in 48 kHz samples, and one sample is about 208.33 units of 100 ns. So -480
        // starts 100_000 (10 ms) before Origin, 1201 starts at +250_208, and 2400 starts at
        // +500_000.
        var start = Origin + (long)Math.Round(Starts[t] * unit);
        return Enumerable.Range(0, count)
            .Select(i => new AacFrame(start + (long)Math.Round(i * 1024 * unit),
                Enumerable.Range(0, 20 + (i * 3 + t) % 11).Select(b => (byte)(i * 5 + t * 31 + b)).ToArray()))
            .ToList();
    }

    private static List<(AudioTrackDesc Desc, List<AacFrame> Frames)> MakeAudio(int tracks, bool emptyLast = false)
    {
        var descs = MakeDescs(tracks);
        return Enumerable.Range(0, tracks)
            .Select(t => (descs[t], emptyLast && t == tracks - 1 ? [] : MakeFrames(t, 152 - t)))
            .ToList();
    }

    /// <summary>
    /// Upper-case hex, the form the golden constants are written in.
    /// </summary>
    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Runs <paramref name="write"/>, reads the file back as a Clink file and checks every track comes back the way it went in.</summary>
    private static void Golden(string name, string expected, Func<string, string[]> write, bool aligned,
        string[] names, long[] offsets)
    {
        using var dir = new TempDir();
        var path = dir.File(name + ".mp4");
        var tracks = write(path);
        Check.Equal(names, tracks, $"{name}: tracks written");

        var read = Trimmer.ReadClipTracks(path);
        Check.NotNull(read, $"{name}: reads back as a Clink file");
        Check.Equal(aligned, read.Marked, $"{name}: Marked");
        Check.Equal(names, read.Audio.Select(a => a.Name).ToArray(), $"{name}: names");
        Check.Equal(offsets, read.Audio.Select(a => a.StartFrames).ToArray(), $"{name}: offsets");
        // ClipWriter writes to path + ".tmp" first. A finished write must not leave it.
        Check.False(File.Exists(path + ".tmp"), $"{name}: no temp file left");

        var sha = Sha(path);
        // The whole file is hashed, so any change in box layout, timing or sample bytes fails
        // here. The message gives the new hash.
        Check.True(sha == expected, $"{name}: SHA-256 is {sha}, not the golden {expected}");
    }

    [UnitTest]
    public static void Golden_aligned_clip_with_three_tracks_is_byte_for_byte_what_it_always_was()
        => Golden("aligned", GoldenAligned,
            p => ClipWriter.Write(p, MakeVideo(), "h264", 16, 16, null, MakeAudio(3), Origin, Fps, true),
            aligned: true, Names, offsets: [-480, 1201, 2400]);

    [UnitTest]
    public static void Golden_not_aligned_clip_with_an_empty_track_is_byte_for_byte_what_it_always_was()
        => Golden("notaligned", GoldenNotAligned,
            p => ClipWriter.Write(p, MakeVideo(), "h264", 16, 16, null, MakeAudio(3, emptyLast: true),
                Origin, Fps, false),
            aligned: false, Names[..2], offsets: [-480, 1201]);

    [UnitTest]
    public static void Golden_clip_without_a_frame_rate_keeps_the_captured_times()
        => Golden("nofps", GoldenNoFps,
            p => ClipWriter.Write(p, MakeVideo(duplicates: true), "h264", 16, 16, null, MakeAudio(2), Origin, 0, true),
            aligned: true, Names[..2], offsets: [-480, 1201]);

    // --- ClipMuxWriter: the progressive path ------------------------------------------------------------------

    private static ClipMuxWriter NewProgressive(TempDir dir, string name, int tracks,
        byte[]? sequenceHeader = null, bool aligned = true) =>
        new(ClipOutput.Progressive(dir.File(name + ".mp4.rec"), dir.File(name + ".mp4")),
            new ClipVideoConfig("h264", 16, 16, Fps, sequenceHeader), MakeDescs(tracks), Origin, aligned);

    /// <summary>
    /// Feeds the same inputs the way a recording does: the video as the encoder makes it, with the first track's
    /// audio fed <c>lateBy100ns</c> after the frame it belongs with.
    /// </summary>
    private static ClipMuxResult FeedLate(ClipMuxWriter w, List<VideoSample> video,
        List<(AudioTrackDesc Desc, List<AacFrame> Frames)> audio, long lateBy100ns)
    {
        var next = new int[audio.Count];
        foreach (var v in video)
        {
            // The cutoff comes from NextVideoPts, asked before AddVideo, not from v.Pts.
            var pts = w.NextVideoPts(v.Pts);
            // Tracks after the first are handed over up to the video time before the frame itself.
            // Track 0 only gets a frame once frame time plus lateBy100ns has passed. The writer
            // has to cope with audio that trails the video it belongs to.
            for (var t = 1; t < audio.Count; t++) // every track but the first comes in step with the video
                while (next[t] < audio[t].Frames.Count && audio[t].Frames[next[t]].Pts <= pts)
                    w.AddAudio(t, audio[t].Frames[next[t]++]);
            w.AddVideo(v.Pts, v.Keyframe, v.Data);
            while (next[0] < audio[0].Frames.Count && audio[0].Frames[next[0]].Pts + lateBy100ns <= pts)
                w.AddAudio(0, audio[0].Frames[next[0]++]);
        }
        // Whatever audio is still held once the video runs out is fed here, so every frame reaches
        // Finish. The sample counts rely on this.
        for (var t = 0; t < audio.Count; t++)
            while (next[t] < audio[t].Frames.Count) w.AddAudio(t, audio[t].Frames[next[t]++]);
        return w.Finish();
    }

    [UnitTest]
    public static void A_progressive_writer_fed_with_late_audio_makes_the_clip_ClipWriter_makes_from_the_same_input()
    {
        using var dir = new TempDir();

        // The file the old path wrote, from the same frames - the reference.
        var oldPath = dir.File("fast.mp4");
        ClipWriter.Write(oldPath, MakeVideo(), "h264", 16, 16, null, MakeAudio(3), Origin, Fps, true);

        // The progressive writer, audio fed 0.4 s late on one track.
        ClipMuxResult result;
        using (var w = NewProgressive(dir, "prog", 3))
        {
            Check.False(w.HasVideo);
            // 4_000_000 is 0.4 s of lateness on track 0.
            result = FeedLate(w, MakeVideo(), MakeAudio(3), 4_000_000);
            Check.True(w.HasVideo);
        }

        // What the library files look like once the real name is known, and nothing in progress is left behind.
        Check.Equal(dir.File("prog.mp4"), result.Path);
        Check.False(File.Exists(dir.File("prog.mp4.rec")) || File.Exists(dir.File("prog.mp4.rec.idx")),
            "the in-progress files are gone");
        Check.Equal(96, result.VideoSamples);
        // These are the per-track counts MakeAudio(3) makes. None may be dropped because of the
        // late feeding.
        Check.Equal([152, 151, 150], result.AudioSamples);
        Check.Equal(Names, result.AudioTracks);
        Check.Equal(new FileInfo(result.Path).Length, result.SizeBytes);
        // 96 frames at 30 fps is 3.2 s, which is 32_000_000. The window allows for jitter and for
        // how the last frame's length is counted.
        Check.True((result.Duration100ns > 31_000_000 && result.Duration100ns < 33_000_000),
            $"the duration is about 3.2 s ({result.Duration100ns})");

        // Reads back as a Clink file the way ClipWriter's does - marker, names, offsets and the edit list boxes.
        var old = Trimmer.ReadClipTracks(oldPath);
        var read = Trimmer.ReadClipTracks(result.Path);
        Check.NotNull(old);
        Check.NotNull(read);
        Check.Equal(old.Marked, read.Marked, "Marked");
        Check.Equal(old.Audio.Select(x => x.Name).ToArray(), read.Audio.Select(x => x.Name).ToArray(), "names");
        Check.Equal(old.Audio.Select(x => x.StartOffset).ToArray(), read.Audio.Select(x => x.StartOffset).ToArray(),
            "offsets");
        Check.Equal(old.AudioEditBoxes.Length, read.AudioEditBoxes.Length, "edit list boxes");
    }

    /// <summary>
    /// The acceptance test proper: the clip the progressive path leaves is played back through Media Foundation,
    /// and that reader sees the same streams, the same timestamps, the same keyframes and the same bytes in every
    /// stream as it sees on the file ClipWriter made. The counts, the timestamps and a hash of each sample are
    /// compared together, so a clip that keeps every byte in the same order but moves one timestamp or one keyframe
    /// flag does not get through this.
    /// </summary>
    [UnitTest]
    public static void A_progressive_writer_fed_with_late_audio_reads_back_through_Media_Foundation_like_the_clip()
    {
        using var dir = new TempDir();
        // The encoder and the probe run inside OnMta.
        MixRenderTests.OnMta(() =>
        {
            var audio = EncodeSilence();
            var oldPath = dir.File("fast.mp4");
            ClipWriter.Write(oldPath, MakeVideo(count: 64), "h264", 16, 16, null, audio, Origin, Fps, true);

            ClipMuxResult result;
            using (var w = new ClipMuxWriter(ClipOutput.Progressive(dir.File("p.mp4.rec"), dir.File("p.mp4")),
                new ClipVideoConfig("h264", 16, 16, Fps, null),
                audio.Select(a => a.Desc).ToList(), Origin, true))
            {
                result = FeedLate(w, MakeVideo(count: 64), audio, 4_000_000);
            }

            var (oldSpan, oldStreams) = MediaProbe.Probe(oldPath);
            var (span, streams) = MediaProbe.Probe(result.Path);
            // One video stream and the two audio tracks from EncodeSilence.
            Check.Equal(3, streams.Count);
            Check.Equal(oldSpan, span, "duration");
            // The fingerprints - counts, first and last timestamps, every delta, keyframes, and a hash of every sample.
            Check.Equal(oldStreams, streams, "streams (counts, first and last timestamps, deltas, keyframes, bytes)");
            Check.Equal(Trimmer.ReadClipTracks(oldPath)!.Audio.Select(x => x.StartOffset).ToArray(),
                Trimmer.ReadClipTracks(result.Path)!.Audio.Select(x => x.StartOffset).ToArray(), "offsets");
        });
    }

    internal static List<(AudioTrackDesc Desc, List<AacFrame> Frames)> EncodeSilence()
    {
        // Two tracks of silence through the real AAC encoder.
        Mf.EnsureStarted();
        var audio = new List<(AudioTrackDesc Desc, List<AacFrame> Frames)>();
        const double unit = 10_000_000.0 / 48000;
        for (var t = 0; t < 2; t++)
        {
            using var enc = new AacEncoder(48000, 2, 24000);
            var start = Origin + (long)Math.Round(Starts[t] * unit);
            var frames = new List<AacFrame>();
            // At most 76 frames are kept from 80 inputs. Their times come from their count and the
            // track start, not from the encoder, so both writers get the same times.
            const int want = 76;
            var f = new byte[4096];
            var n = 0;
            for (var k = 0; k < 80; k++)
                enc.Encode(f, start, (_, data) =>
                {
                    if (n < want)
                    {
                        // The callback's data array is kept as it is in the frame list.
                        frames.Add(new(start + (long)Math.Round(n * 1024 * unit), data));
                        n++;
                    }
                });
            audio.Add((new()
            {
                Name = Names[t],
                AudioSpecificConfig = enc.AudioSpecificConfig,
                Bitrate = enc.BytesPerSecond * 8,
                SampleRate = 48000,
                Channels = 2,
            }, frames));
        }
        return audio;
    }

    /// <summary>
    /// A clip cut between keyframes puts a delta frame first. The writer has to wait for the parameter sets without
    /// refusing it.
    /// </summary>
    internal static List<VideoSample> VideoLeadingWithDeltaFrames()
    {
        var v = MakeVideo(40); // 40 frames at 30 fps off Origin, the keyframe third
        // The first two frames are delta frames with no parameter sets. The writer gets nothing it
        // can write a header from until frame 2.
        v[0].Keyframe = false; v[0].Data = Frame(1, false);
        v[1].Keyframe = false; v[1].Data = Frame(2, false);
        // Frame(0, true) is a copy of TimelineProbe.Idr, the same bytes passed as the sequence
        // header in the up-front case.
        v[2].Keyframe = true; v[2].Data = Frame(0, true);
        return v;
    }

    /// <summary>Frames arriving before the parameter sets are held, not dropped.</summary>
    [UnitTest]
    public static void Samples_before_the_parameter_sets_are_held_and_written_not_dropped()
    {
        using var dir = new TempDir();

        ClipMuxResult Feed(string name, byte[]? seq)
        {
            using var w = NewProgressive(dir, name, 2, seq);
            // No lateness here, so both runs feed the samples in exactly the same order and the
            // hashes can match.
            return FeedLate(w, VideoLeadingWithDeltaFrames(), MakeAudio(2), 0);
        }

        var deferred = Feed("deferred", null);
        Check.Equal(40, deferred.VideoSamples, "the frames before the keyframe are in the file");
        Check.Equal(152, deferred.AudioSamples[0], "and so is the audio that came before the parameter sets");
        // And the file is the same as one given the same parameter sets up front.
        var upFront = Feed("given", TimelineProbe.Idr);
        // Holding samples until the parameter sets arrive must not change a single byte against
        // giving them up front.
        Check.Equal(Sha(upFront.Path), Sha(deferred.Path), "deferred and up-front parameter sets make the same bytes");
        Check.True(Trimmer.ReadClipTracks(deferred.Path)!.Marked);
    }

    /// <summary>Nothing recorded, or no parameter sets, is an error before a file is made - not an empty or broken one.</summary>
    [UnitTest]
    public static void Finish_without_video_or_without_parameter_sets_throws_and_makes_no_file()
    {
        using var dir = new TempDir();

        using (var w = NewProgressive(dir, "none", 2, aligned: true))
        {
            // Audio alone leaves HasVideo false, and Finish must refuse it.
            w.AddAudio(0, MakeFrames(0, 1)[0]); // audio alone is not a clip
            Check.False(w.HasVideo);
            Check.Contains(Check.Throws<InvalidOperationException>(() => w.Finish()).Message, "Nothing recorded");
        }

        using (var w = NewProgressive(dir, "noparams", 2, aligned: true))
        {
            // A delta frame counts as video but gives no SPS/PPS. Finish must throw before a clip
            // is made.
            w.AddVideo(Origin, false, Frame(1, false));
            Check.True(w.HasVideo);
            Check.Contains(Check.Throws<InvalidOperationException>(() => w.Finish()).Message, "SPS/PPS");
        }

        // Both refused writers, and their .rec files, leave the directory empty once disposed.
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "no file was made");

        // And the batch version agrees, writing to a temp file it removes.
        Check.Throws<InvalidOperationException>(() => ClipWriter.Write(dir.File("clip.mp4"), [], "h264", 16, 16,
            null, MakeAudio(2), Origin, Fps, true), "ClipWriter with no video");
        // The empty video list makes ClipWriter throw after its temp file is made or before, but
        // either way nothing is left.
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "and no temp file");
    }

    /// <summary>
    /// Discarding a recording removes both files of the pair, and a writer nobody finishes (the app closing between
    /// the frames) leaves the pair for <see cref="Mp4Muxer.Recover"/> - which is what it is there for.
    /// </summary>
    [UnitTest]
    public static void Discard_removes_a_progressive_recording_and_Dispose_keeps_it_for_recovery()
    {
        using var dir = new TempDir();
        var rec = dir.File("d.mp4.rec");
        var journal = Mp4Muxer.JournalPath(rec);
        var video = MakeVideo(count: 20);
        var audio = MakeAudio(2);

        // A recording thrown away while frames are still being fed.
        using (var w = NewProgressive(dir, "d", 2))
        {
            foreach (var v in video) w.AddVideo(v.Pts, v.Keyframe, v.Data);
            w.AddAudio(0, audio[0].Frames[0]);
            // Flush(false) is enough to put both the .rec file and its journal on disk. The check
            // below depends on that.
            w.Flush(false);
            Check.True(File.Exists(rec) && File.Exists(journal),
                "the recording is on disk");

            w.Discard();
            Check.False(File.Exists(rec) || File.Exists(journal)
                || File.Exists(dir.File("d.mp4")), "Discard took it away");
            // After Discard the writer counts as disposed for adding.
            Check.Throws<ObjectDisposedException>(() => w.AddVideo(Origin, true, Frame(0, true)),
                "nothing is added to a discarded writer");
            // A second Discard must not throw, because Dispose at the end of the using block runs
            // after it as well.
            w.Discard(); // twice is fine
        }

        // The other case: a recording that is simply left open, the way the app is closed over an open one. The
        // files stay for the next launch to find, and what is on disk is a file Mp4Muxer.Recover makes a clip out of.
        var oldRec = dir.File("e.mp4.rec");
        var oldIdx = Mp4Muxer.JournalPath(oldRec);
        using (var w = NewProgressive(dir, "e", 2))
        {
            foreach (var v in MakeVideo(count: 20)) w.AddVideo(v.Pts, v.Keyframe, v.Data);
            for (var i = 0; i < 10; i++) { w.AddAudio(0, audio[0].Frames[i]); w.AddAudio(1, audio[1].Frames[i]); }
            // Flush(true) is the checkpoint Recover has to work from. Dispose without Finish keeps
            // both files.
            w.Flush(true); // the recorder's periodic checkpoint; no Finish
        }

        Check.True(File.Exists(oldRec) && File.Exists(oldIdx), "Dispose keeps the in-progress file and its journal");
        Check.False(File.Exists(dir.File("e.mp4")), "and it is not a clip yet");
        // Recover writes the clip to the final name and removes the .rec file and the journal.
        var recovered = Mp4Muxer.Recover(oldRec, oldIdx, dir.File("e.mp4"));
        Check.NotNull(recovered, "recovered");
        // All 20 flushed frames come back.
        Check.Equal(20, recovered.VideoSamples);
        Check.Equal(Names[..2], recovered.AudioTracks);
        Check.True(Trimmer.ReadClipTracks(dir.File("e.mp4"))!.Marked);
        Check.False(File.Exists(oldRec) || File.Exists(oldIdx), "the leftovers are gone");
    }

    /// <summary>
    /// A writer nobody finishes leaves no clip and no file of its own - the <see cref="ClipMuxWriter"/> container is
    /// temporary, and only ever removed, never left behind.
    /// </summary>
    [UnitTest]
    public static void A_clip_writer_without_a_finish_leaves_nothing_and_flush_is_a_no_op()
    {
        using var dir = new TempDir();
        using (var w = new ClipMuxWriter(ClipOutput.FastStart(dir.File("c.mp4")), new ClipVideoConfig("h264", 16, 16,
            Fps, null), MakeDescs(1), Origin, true))
        {
            // For a FastStart output Flush is called after each frame and must change nothing on
            // disk.
            foreach (var v in MakeVideo(count: 5)) { w.AddVideo(v.Pts, v.Keyframe, v.Data); w.Flush(true); }
            Check.True(w.VideoElapsed100ns > 0);
            // 360_000_000_000 units of 100 ns is 10 h. The limit only has to be above that.
            Check.True(w.DurationLimit100ns > 360_000_000_000, "about 13 h");
        }
        // FastStart's temp file is removed on Dispose without Finish, unlike the progressive pair.
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "the temp file is gone, and no clip was made");
    }
}
