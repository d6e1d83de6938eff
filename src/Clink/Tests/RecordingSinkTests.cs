using System.Buffers.Binary;
using System.Diagnostics;
using Clink.Audio;
using Clink.Encode;
using Clink.Engine;

namespace Clink.Tests;

internal static class RecordingSinkTests
{
    /// <summary>
    /// The track names are indexed by track number, so Descs and Cfg accept at most three tracks.
    /// </summary>
    private static readonly string[] Names = { "Mix", "Game", "Mic" };

    // ---- sample generation -------------------------------------------------

    // The probe's IDR, or a short inter frame.
    private static byte[] Frame(int i, bool key) => key
        ? (byte[])TimelineProbe.Idr.Clone()
        : new List<byte> { 0, 0, 0, 1, 0x41, 0x9A }
            .Concat(Enumerable.Range(0, 40 + i * 37 % 90).Select(n => (byte)(16 + (i * 13 + n * 7) % 200)))
            .ToArray();

    /// <summary>
    /// Every track gets the same config and rate. Only the name differs, so the read-back checks
    /// can tell tracks apart by name alone.
    /// </summary>
    private static List<AudioTrackDesc> Descs(int tracks) => Enumerable.Range(0, tracks)
        .Select(t => new AudioTrackDesc { Name = Names[t], AudioSpecificConfig = new byte[] { 0x11, 0x90 }, Bitrate = 192000, SampleRate = 48000, Channels = 2 })
        .ToList();

    /// <summary>
    /// The Clock value is far past every sample timestamp, so a clean stop with this default clock
    /// waits for nothing. Tests that need a stop point set their own clock.
    /// </summary>
    private static RecordingSinkConfig Cfg(TempDir dir, Written log, int tracks = 2, string name = "take") => new()
    {
        InProgressPath = dir.File(name + ".mp4.rec"),
        FinalPath = dir.File(name + ".mp4"),
        Video = new ClipVideoConfig("h264", 16, 16, 30),
        Audio = Descs(tracks),
        Game = "Test Game",
        Clock = () => 4_600_000_000,
        Written = log.Add
    };

    /// <summary>
    /// Timestamps are in 100 ns ticks, 10 000 000 to the second. T0 keeps every sample well away
    /// from zero.
    /// </summary>
    private const long T0 = 1_000_000_000;
    /// <summary>
    /// 10 000 000 / 30 is 333 333.33, truncated, so 30 frames span 9 999 990 ticks, just under a
    /// second.
    /// </summary>
    private const long Period = 333_333; // 10 000 000 / 30
    /// <summary>
    /// 1024 / 48 000 s is 21.333 ms, or 213 333 ticks after truncation.
    /// </summary>
    private const long AudioDur = 213_333; // 1024 samples at 48 kHz

    private static long VideoPts(int i) => T0 + i * Period;
    private static long AudioPts(int k) => T0 + k * AudioDur;

    private static void FeedVideo(RecordingSink s, int from, int to, int gop = 30)
    {
        // A frame is a keyframe exactly when i is a multiple of gop, and then its payload is the
        // probe's IDR. The flag and the bytes always agree.
        for (int i = from; i < to; i++) s.OnVideo(VideoPts(i), i % gop == 0, Frame(i, i % gop == 0));
    }

    private static void FeedAudio(RecordingSink s, int track, int from, int to)
    {
        // Payload sizes of 20 to 26 bytes vary by frame and track.
        for (int k = from; k < to; k++) s.OnAudio(track, new AacFrame(AudioPts(k), new byte[20 + (k + track) % 7]));
    }

    /// <summary>
    /// Every test sink is started before it is fed. The Abort and callback tests build their own
    /// sink to cover the unstarted case.
    /// </summary>
    private static RecordingSink Sink(RecordingSinkConfig cfg)
    {
        var s = new RecordingSink(cfg);
        s.Start();
        return s;
    }

    // The duration the muxer wrote in the 'mvhd' box (v0 or v1), in seconds.
    private static double MovieSeconds(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        // This takes the first "mvhd" bytes in the file. The stubbed payloads never contain those
        // bytes.
        int at = b.AsSpan().IndexOf("mvhd"u8);
        Check.True(at >= 0, "the file has a movie header");
        // full[0] is the version byte. The offsets below count from it: 4 bytes of version and
        // flags, then the creation and modification times.
        var full = b.AsSpan(at + 4); // after the fourcc: version(1) + flags(3) + creation + modification + timescale...
        // In version 1, creation and modification are 8 bytes each, so the timescale sits at 4 +
        // 16 = 20 and the 64-bit duration at 24. For example, a timescale of 1000 with a duration
        // of 1950 gives 1.95 s.
        if (full[0] == 1) return (double)BinaryPrimitives.ReadInt64BigEndian(full.Slice(24)) / BinaryPrimitives.ReadUInt32BigEndian(full.Slice(20));
        // In version 0 those times are 4 bytes each, so the timescale sits at 12 and the 32-bit
        // duration at 16.
        return (double)BinaryPrimitives.ReadUInt32BigEndian(full.Slice(16)) / BinaryPrimitives.ReadUInt32BigEndian(full.Slice(12));
    }

    private static RecordingResult Stopped(RecordingSink s, bool catchUp = false)
    {
        s.Stop(RecordingEndReason.UserStopped, catchUp);
        return Done(s);
    }

    private static RecordingResult Done(RecordingSink s)
    {
        // The 20 s bound keeps a sink that never finishes from hanging the run. Completion.Result
        // is only read after the wait succeeded.
        Check.True(s.Completion.Wait(20000), "the recording finishes");
        return s.Completion.Result;
    }

    // The finished file: it exists, the in-progress files are gone, the audio the muxer wrote is the given set.
    private static void ReadsBack(string? path, string[] names, string what)
    {
        Check.NotNull(path, what + ": a file");
        Check.True(File.Exists(path!), what + ": the file is there");
        // Both in-progress names derive from the final path, <final>.rec and <final>.rec.idx, so a
        // successful finish has to remove both.
        Check.False(File.Exists(path! + ".rec") || File.Exists(path! + ".rec.idx"), what + ": no in-progress files left");
        ClipTracks? t = Trimmer.ReadClipTracks(path!);
        Check.NotNull(t, what + ": reads back as a Clink file");
        // Only tracks that received audio count here. The over-budget and catch-up tests expect
        // fewer names than were declared.
        Check.Equal(names, t!.Audio.Select(a => a.Name).ToArray(), what + ": audio tracks");
    }

    // ---- the writer receives aligned files ----------------------------------

    [UnitTest]
    public static void RecordingSink_first_video_sample_is_a_keyframe_when_the_producers_start_mid_GOP()
    {
        // The video producer is already mid-GOP and the audio producers have been running for a while before the first
        // video frame: the file still begins on the first keyframe, and no audio before it.
        using var dir = new TempDir();
        var log = new Written();
        RecordingSink s = Sink(Cfg(dir, log, tracks: 3));
        FeedAudio(s, 0, 0, 100);
        FeedAudio(s, 1, 0, 100);
        FeedAudio(s, 2, 0, 100);
        // The frames start at 5, which is not a multiple of 30, so the first 25 frames carry no
        // keyframe and must be discarded.
        FeedVideo(s, 5, 75); // GOP 30: keyframes at 30 and 60
        FeedAudio(s, 0, 100, 110);
        FeedAudio(s, 1, 100, 110);
        FeedAudio(s, 2, 100, 110);
        RecordingResult r = Stopped(s);

        List<(long Pts, bool Key)> v = log.Video();
        Check.True(v.Count > 0 && v[0].Key, "the first video sample is a keyframe");
        Check.Equal(VideoPts(30), v[0].Pts, "and it is the first keyframe");
        // Frames 30 to 74 inclusive make 45 samples.
        Check.Equal(45, v.Count, "every sample from there");
        long origin = v[0].Pts;
        foreach (int t in new[] { 0, 1, 2 })
        {
            List<long> a = log.Audio(t);
            Check.True(a.Count > 0, "audio of track " + t);
            // p + AudioDur > origin still admits the one audio frame that straddles the keyframe.
            // Only frames that end at or before it must be gone.
            Check.True(a.All(p => p + AudioDur > origin), "no audio from before the first keyframe (track " + t + ")");
        }

        Check.Equal(RecordingEndReason.UserStopped, r.Reason);
        Check.Null(r.Error);
        Check.Equal("Test Game", r.Game);
        Check.Equal(0L, r.DroppedVideoFrames);
        Check.Equal(Names, r.AudioTracks, "the audio tracks are the enabled set");
        ReadsBack(r.Path, Names, "recording");
        Check.Equal(dir.File("take.mp4"), r.Path!);
        Check.True(r.SizeBytes == new FileInfo(r.Path!).Length && r.SizeBytes > 0);
        // 45 frames at 33.3 ms make 1.5 s, and the span between the first and last timestamps is
        // 44 periods, about 1.467 s, so the window accepts either measure.
        Check.True(r.DurationSeconds > 1.30 && r.DurationSeconds < 1.50, $"the duration is the video's span ({r.DurationSeconds})");
    }

    // ---- the interleaving keeps every track ordered -------------------------

    [UnitTest]
    public static void RecordingSink_timestamps_of_every_track_strictly_increase_in_the_output()
    {
        // Simulated producers that are not in lock-step and deliver timestamps out of order and repeated: the output
        // still has each timestamp once, in order.
        using var dir = new TempDir();
        var log = new Written();
        RecordingSink s = Sink(Cfg(dir, log, tracks: 2));
        // Each value appears once or twice and out of order. The expected output below is 0 to 8,
        // each exactly once, so repeats and late arrivals have to be dropped, not reordered.
        int[] order = { 0, 1, 2, 2, 1, 3, 4, 4, 0, 5, 6, 7, 7, 6, 8 };
        // Only frame 0 is a keyframe, so the file can start on the first value delivered.
        var v = new Thread(() => { foreach (int i in order) s.OnVideo(VideoPts(i), i == 0, Frame(i, i == 0)); });
        var a = new Thread(() => { foreach (int k in order) { s.OnAudio(0, new AacFrame(AudioPts(k), new byte[24])); s.OnAudio(1, new AacFrame(AudioPts(k), new byte[25])); } });
        v.Start();
        a.Start();
        v.Join();
        a.Join();
        RecordingResult r = Stopped(s);

        // Both threads run at once, so the interleaving with the audio thread varies from run to
        // run. The assertions only depend on per-track order.
        var sent = Enumerable.Range(0, 9).Select(VideoPts).ToList();
        List<long> gotV = log.Video().Select(x => x.Pts).ToList();
        Check.Equal(sent, gotV, "video: each timestamp once, in order");
        foreach (int t in new[] { 0, 1 })
            Check.Equal(Enumerable.Range(0, 9).Select(AudioPts).ToList(), log.Audio(t), "audio track " + t);

        ReadsBack(r.Path, Names[..2], "recording");
    }

    // ---- slow IO: the producers are not held -------------------------------

    [UnitTest]
    public static void RecordingSink_producers_are_not_slowed_down_by_a_slow_writer()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 2);
        // A 3 ms sleep per sample against 200 calls fed back to back guarantees a backlog. The
        // test is meaningless without one.
        cfg.BeforeWrite = () => Thread.Sleep(3); // ~3 ms per sample: the writer falls behind
        RecordingSink s = Sink(cfg);

        // The producer thread's timing of its calls (the recorder calls OnVideo / OnAudio).
        var cost = new List<long>();
        // The frames are built before the timing loop so only the sink calls are measured.
        byte[][] frames = Enumerable.Range(0, 100).Select(i => Frame(i, i % 30 == 0)).ToArray();
        for (int i = 0; i < 100; i++)
        {
            long t0 = Stopwatch.GetTimestamp();
            s.OnVideo(VideoPts(i), i % 30 == 0, frames[i]);
            cost.Add(Stopwatch.GetTimestamp() - t0);          // the video frame
            t0 = Stopwatch.GetTimestamp();
            s.OnAudio(0, new AacFrame(AudioPts(i), new byte[24]));
            cost.Add(Stopwatch.GetTimestamp() - t0);          // the audio frame
        }
        // The queue size is read before Stop so it shows the backlog at its peak.
        long peak = s.QueueBytes;
        cost.Sort();
        double ms(int i) => cost[i] * 1000.0 / Stopwatch.Frequency;
        // With 200 timings, the p99 index is 198, the second largest. One outlier call still
        // passes.
        double median = ms(cost.Count / 2), p99 = ms((int)(cost.Count * 0.99));
        Check.True(peak > 0, "the writer is behind (that is the test)");
        Check.True(median < 1.0, $"a typical call takes under 1 ms (median {median:0.000} ms)");
        Check.True(p99 < 5.0, $"99% of the calls take under 5 ms (p99 {p99:0.000} ms)");

        RecordingResult r = Stopped(s);
        Check.Equal(100, log.Video().Count, "and nothing is lost");
        Check.Equal(0L, r.DroppedVideoFrames);
        Check.Equal(0L, s.QueueBytes, "the queue is empty at the end");
        // Track 1 is declared but never fed, so only "Mix" is expected back.
        ReadsBack(r.Path, Names[..1], "recording");
    }

    // ---- over budget: video keyframe-aligned, audio kept --------------------

    [UnitTest]
    public static void RecordingSink_over_budget_drops_video_until_the_next_keyframe_and_the_file_still_reads_back()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 2);
        // 5 000 bytes is far less than 90 queued frames, which are mostly above 40 bytes each plus
        // IDRs, so the budget is exceeded for certain.
        cfg.BudgetBytes = 5_000; // well under what the backlog will exceed
        using var open = new ManualResetEventSlim(false);
        // The writer blocks on its first sample until open is set. Everything fed meanwhile piles
        // up in the queue.
        cfg.BeforeWrite = () => open.Wait(10000);
        RecordingSink s = Sink(cfg);
        try
        {
            FeedAudio(s, 0, 0, 5);
            FeedVideo(s, 0, 90); // 3 s piled up while the writer is stuck
            Check.True(s.Status.Dropped > 0, "video was dropped");
            _ = s.DroppedVideoFrames;

            open.Set();
            var t = Stopwatch.StartNew();
            while (s.QueueBytes > 0 && t.ElapsedMilliseconds < 10000) Thread.Sleep(5);
            Check.Equal(0L, s.QueueBytes, "the queue drains");

            FeedVideo(s, 90, 120); // back on track: keyframes at 90 and 120
            // Track 1 only gets samples after the drain. Its 5 frames must still all be kept,
            // because audio is never dropped for budget.
            FeedAudio(s, 1, 0, 5); // a new track since (declared above; appears from now)
        }
        finally { open.Set(); }

        RecordingResult r = Stopped(s);
        List<(long Pts, bool Key)> v = log.Video();
        Check.True(r.DroppedVideoFrames > 0, "dropped frames are counted");
        // The last frame must survive, so dropping ends at the keyframe at 90 and resumes there.
        Check.Equal(VideoPts(119), v[^1].Pts, "the video runs to its end");
        Check.True(v.Count < 120, "frames are missing");
        int gaps = 0;
        for (int i = 1; i < v.Count; i++)
            if (v[i].Pts - v[i - 1].Pts > Period + (Period >> 1))
            {
                gaps++;
                Check.True(v[i].Key, "video resumes on a keyframe");
            }

        Check.True(gaps >= 1, "there is a gap");
        Check.True(log.Audio(0).Count == 5 && log.Audio(1).Count == 5, "the audio is not dropped");
        Check.Equal(RecordingEndReason.UserStopped, r.Reason);
        ReadsBack(r.Path, Names[..2], "recording");
    }

    // ---- limits and gaps end with what was taken ----------------------------

    [UnitTest]
    public static void RecordingSink_ends_at_MaxDuration_with_a_readable_file()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 2);
        cfg.MaxDuration = TimeSpan.FromSeconds(2);
        RecordingSink s = Sink(cfg);

        FeedAudio(s, 0, 0, 5);
        FeedAudio(s, 1, 0, 5);
        // 150 frames is 5 s. The limit is 2 s, so Done completes without a Stop.
        FeedVideo(s, 0, 150); // 5 s offered: the recorder stops by duration after two seconds of them

        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.MaxDuration, r.Reason);
        Check.Null(r.Error, "a limit is not an error");
        List<(long Pts, bool Key)> v = log.Video();
        // 2 s at 30 fps is 60 frames. 55 leaves room for the limit being checked on a span, 61 for
        // an inclusive end, and the last timestamp must be before T0 + 2 s.
        Check.True(v.Count >= 55 && v.Count <= 2 * 30 + 1 && v[^1].Pts < T0 + 2 * 10_000_000,
            $"two seconds of video ({v.Count} samples)");
        Check.True(r.DurationSeconds > 1.8 && r.DurationSeconds <= 2.0, $"duration {r.DurationSeconds}");
        ReadsBack(r.Path, Names[..2], "recording");
    }

    [UnitTest]
    public static void RecordingSink_ends_at_MaxBytes_with_a_readable_file()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        // 6 000 bytes is reached after a few tens of frames, since the IDR plus inter frames of 40
        // to 129 bytes each add up fast. The check below expects more than 10 and fewer than 150.
        cfg.MaxBytes = 6_000; // reached long before the end of what is offered
        RecordingSink s = Sink(cfg);
        FeedVideo(s, 0, 150); // 5 s offered

        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.MaxSize, r.Reason);
        Check.True(log.Video().Count < 150 && log.Video().Count > 10);
        // Audio is declared but never fed, so no audio tracks are expected back.
        ReadsBack(r.Path, Array.Empty<string>(), "recording");
    }

    [UnitTest]
    public static void RecordingSink_ends_at_a_gap_in_the_video_and_keeps_what_came_before()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSink s = Sink(Cfg(dir, log, tracks: 2));
        FeedAudio(s, 0, 0, 10);
        FeedAudio(s, 1, 0, 10);
        FeedVideo(s, 0, 60); // two seconds
        // This lands 60 000 000 ticks, 6 s, after frame 59, so it is treated as a discontinuity.
        // The frame itself is not written: 60 samples is the expected count.
        s.OnVideo(VideoPts(59) + 60_000_000, true, Frame(0, true)); // six seconds later: a break
        FeedVideo(s, 60, 70); // ignored: the sink has stopped taking video

        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.Discontinuity, r.Reason);
        Check.Equal(60, log.Video().Count, "the video before the gap is all there");
        ReadsBack(r.Path, Names[..2], "recording");
    }

    [UnitTest]
    public static void RecordingSink_ends_when_the_disk_runs_low()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        // free is read on the sink's thread and changed here, hence Interlocked on both sides.
        long free = long.MaxValue;
        cfg.FreeSpace = () => Interlocked.Read(ref free); // plenty of space at first
        // A 20 ms check interval with a 100 ms sleep gives several passes with plenty of space
        // before the drop.
        cfg.SpaceCheckInterval = TimeSpan.FromMilliseconds(20);
        RecordingSink s = Sink(cfg);
        FeedVideo(s, 0, 40);
        Thread.Sleep(100);
        // 100 << 20 is 104 857 600 bytes. The test expects this to be under the sink's reserve, so
        // the next check ends with DiskFull.
        Interlocked.Exchange(ref free, 100L << 20); // 100 MB - under the reserve: the check ends the recording
        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.DiskFull, r.Reason);
        // All 40 frames were queued before the space ran low and must still be written.
        Check.Equal(40, log.Video().Count);
        ReadsBack(r.Path, Array.Empty<string>(), "recording");
    }

    // ---- stopping: what was taken is kept, nothing is cut -------------------

    [UnitTest]
    public static void RecordingSink_clean_stop_keeps_the_audio_up_to_the_stop_and_drops_later_video()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 2);
        // The stop point is 20 000 000 ticks, 2 s after T0. Frame 59 is at T0 + 19 666 647, so
        // frames 0 to 59 are before it.
        long end = T0 + 20_000_000; // 2 s after the first sample
        cfg.Clock = () => end;
        // The 30 s catch-up is far longer than the test, so finishing can only come from the audio
        // passing the stop point.
        cfg.AudioCatchUp = TimeSpan.FromSeconds(30);
        RecordingSink s = Sink(cfg);

        FeedVideo(s, 0, 60);
        // Audio frame 89 ends at T0 + 90 * 213 333 = T0 + 19 199 970, short of the stop point, so
        // the sink keeps waiting.
        FeedAudio(s, 0, 0, 90); // audio up to just before the stop point
        FeedAudio(s, 1, 0, 90);
        s.Stop(RecordingEndReason.UserStopped, true);
        // This starts at 61 on purpose, beyond the stop point. None of these frames may appear.
        FeedVideo(s, 61, 90); // not taken: past the stop point
        Check.False(s.Completion.IsCompleted, "the sink waits for the audio to reach the stop");
        // Frame 93 starts at T0 + 19 839 969 and ends past T0 + 20 000 000. Frames 94 and later
        // start after the stop point and must be cut.
        FeedAudio(s, 0, 90, 100); // the audio passes the stop point: the sink finishes
        FeedAudio(s, 1, 90, 100);
        RecordingResult r = Done(s);

        Check.Equal(RecordingEndReason.UserStopped, r.Reason);
        Check.True(log.Video().All(v => v.Pts <= end), "no video after the stop");
        Check.Equal(60, log.Video().Count);
        foreach (int t in new[] { 0, 1 })
        {
            List<long> a = log.Audio(t);
            Check.True(a.Any(p => p + AudioDur >= end), "audio up to the stop point (track " + t + ")");
            // Together with the previous check: the last kept audio frame straddles the stop
            // point, and nothing starts at or after it.
            Check.True(a.All(p => p < end), "and none after it (track " + t + ")");
        }

        ReadsBack(r.Path, Names[..2], "recording");
        double movieSeconds = MovieSeconds(r.Path!);
        // The movie duration may run past the video by at most one audio frame, 0.0213 s, plus
        // 0.01 s of slack.
        Check.True(movieSeconds > 1.9 && movieSeconds < 2.0 + AudioDur / 10_000_000.0 + 0.01,
            $"the file ends with the video ({movieSeconds:0.000} s)");
    }

    [UnitTest]
    public static void RecordingSink_clean_stop_without_audio_tracks_still_takes_the_last_in_flight_frames()
    {
        // No audio: the stop time has to come from the frames, not an empty set - a short grace lets the video being
        // encoded land (the recorder does the same for the encoder's drain).
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 0);
        // The clock reads frame 35's timestamp, so frames 31 to 35 are still within the stop and
        // must be taken.
        cfg.Clock = () => VideoPts(35);
        using var hold = new ManualResetEventSlim(false);
        // Holding the writer keeps the first frames in the queue while the stop and the late
        // frames arrive.
        cfg.BeforeWrite = () => hold.Wait(10000);
        RecordingSink s = Sink(cfg);
        FeedVideo(s, 0, 31);
        var t = Stopwatch.StartNew();
        s.Stop(RecordingEndReason.UserStopped, true); // the narrow grace begins here
        FeedVideo(s, 31, 36); // arrives within the grace: still taken
        hold.Set(); // (BeforeWrite waits for this; the queue fills - no matter)
        RecordingResult r = Done(s);
        // 90 ms is the lower bound this test puts on the grace a stop without audio tracks waits.
        Check.True(t.ElapsedMilliseconds >= 90, $"it waits a moment ({t.ElapsedMilliseconds} ms)");
        Check.Equal(36, log.Video().Count, "and has them");
        ReadsBack(r.Path, Array.Empty<string>(), "recording");
    }

    [UnitTest]
    public static void RecordingSink_clean_stop_does_not_wait_long_for_audio_that_never_comes()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 2);
        // The stop point is 2 s in, but track 0's 20 frames end around 0.43 s and track 1 has
        // none. The stop can only end by the catch-up timeout.
        cfg.Clock = () => T0 + 20_000_000;
        cfg.AudioCatchUp = TimeSpan.FromMilliseconds(300);
        RecordingSink s = Sink(cfg);
        FeedVideo(s, 0, 30);
        FeedAudio(s, 0, 0, 20); // track 1 contributes nothing
        var t = Stopwatch.StartNew();
        s.Stop(RecordingEndReason.UserStopped, true);
        RecordingResult r = Done(s);
        // 280 ms against a 300 ms catch-up allows for timer coarseness. The 10 s bound catches a
        // wait that ignores the timeout.
        Check.True(t.ElapsedMilliseconds >= 280 && t.ElapsedMilliseconds < 10000, $"it gives up after the catch-up time ({t.ElapsedMilliseconds} ms)");
        ReadsBack(r.Path, Names[..1], "recording");
    }

    [UnitTest]
    public static void RecordingSink_stopping_an_empty_recording_discards_it_and_leaves_no_files()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingResult r = Stopped(Sink(Cfg(dir, log)));
        Check.Equal(RecordingEndReason.Empty, r.Reason);
        Check.Equal("Nothing recorded", r.Error);
        Check.Null(r.Path);
        // The sink was never fed, so even the in-progress files must be gone.
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "nothing left in the folder");

        // Audio but no video: still a discard (the check is on video, not on what the interleaver handed on).
        RecordingSink s = Sink(Cfg(dir, log));
        FeedAudio(s, 0, 0, 20);
        FeedAudio(s, 1, 0, 20);
        // Frames 1 to 24 with GOP 30 contain no keyframe, so no video sample is ever taken.
        FeedVideo(s, 1, 25); // no keyframe
        r = Stopped(s);
        Check.Equal(RecordingEndReason.Empty, r.Reason);
        Check.Null(r.Path);
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "nothing left in the folder");
    }

    // ---- writing fails: the data is kept, the end says so -------------------

    [UnitTest]
    public static void RecordingSink_a_failing_writer_ends_the_recording_with_WriteFailed_and_keeps_the_data()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        int calls = 0;
        // The exception fires inside the 20th write, so 19 samples reach the log, as checked
        // below.
        cfg.BeforeWrite = () => { if (++calls == 20) throw new IOException("the disk went away"); };
        RecordingSink s = Sink(cfg);
        FeedVideo(s, 0, 60);
        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.WriteFailed, r.Reason);
        Check.Contains(r.Error!, "the disk went away");
        Check.True((r.Path != null && File.Exists(r.Path))
                   || File.Exists(dir.File("take.mp4.rec")), "the data is kept (recovered at once, or left for the next start)");
        Check.Equal(19, log.Video().Count); // what was written before
    }

    [UnitTest]
    public static void RecordingSink_a_full_disk_error_is_reported_as_DiskFull()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        int calls = 0;
        // The test raises an IOException with this HResult and a disk-full message, and expects
        // DiskFull instead of WriteFailed.
        cfg.BeforeWrite = () => { if (++calls == 5) throw new IOException("There is not enough space on the disk.", unchecked((int)0x80070070)); };
        RecordingSink s = Sink(cfg);
        FeedVideo(s, 0, 30);
        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.DiskFull, r.Reason);
        Check.NotNull(r.Error);
    }

    // ---- the status ---------------------------------------------------------

    [UnitTest]
    public static void RecordingSink_status_counts_what_was_written()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSink s = Sink(Cfg(dir, log, tracks: 1));
        FeedVideo(s, 0, 31); // 31 frames = 1 s
        var t = Stopwatch.StartNew();
        while (s.QueueBytes > 0 && t.ElapsedMilliseconds < 5000) Thread.Sleep(5);
        t.Restart();
        while (s.Status.Seconds < 0.99 && t.ElapsedMilliseconds < 5000) Thread.Sleep(5); // the next batch may still be going
        RecordingStatus st = s.Status;
        Check.Equal(dir.File("take.mp4.rec"), st.PartialPath);
        // 31 frames span 30 periods, 9 999 990 ticks, so Seconds reaches just under 1. 0.99 is the
        // bound.
        Check.True(st.BytesWritten > 1000 && st.Seconds >= 0.99 && st.Dropped == 0, $"{st}");
        Stopped(s);
    }

    // ---- the writer does not come back in time: Overflow --------------------

    [UnitTest]
    public static void RecordingSink_ends_with_Overflow_when_the_writer_stays_stalled()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        // The 2 000 byte budget overflows within a few frames while the writer is blocked.
        cfg.BudgetBytes = 2_000;
        // The writer stays blocked far past 50 ms, so the sink ends with Overflow.
        cfg.OverflowLimit = TimeSpan.FromMilliseconds(50);
        using var open = new ManualResetEventSlim(false);
        cfg.BeforeWrite = () => open.Wait(20000);
        RecordingSink s = Sink(cfg);
        try
        {
            Stopwatch? since = null;
            // The loop stops as soon as the sink has finished. After that, feeding has no effect.
            for (int i = 0; i < 2000 && !s.IsFinished; i++)
            {
                s.OnVideo(VideoPts(i), i % 30 == 0, Frame(i, i % 30 == 0));
                if (s.DroppedVideoFrames > 0)
                {
                    since ??= Stopwatch.StartNew();
                    // 400 ms after the first drop is far past the 50 ms limit, so feeding stops
                    // here, finished or not.
                    if (since.ElapsedMilliseconds > 400) break;
                    Thread.Sleep(2); // give the sink's thread the time to notice the overflow
                }
            }

            Check.True(s.DroppedVideoFrames > 0, "video was dropped");
        }
        finally { open.Set(); }

        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.Overflow, r.Reason);
        Check.True(r.DroppedVideoFrames > 0);
        ReadsBack(r.Path, Array.Empty<string>(), "what was queued is still finished");
    }

    // ---- a stop with a backlog still writes everything it had ----------------

    [UnitTest]
    public static void RecordingSink_an_engine_stop_with_a_backlog_writes_everything_queued_and_does_not_wait_for_audio()
    {
        // EngineStopped writes every queued sample and does not wait for the audio to catch up.
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 2);
        cfg.BeforeWrite = () => Thread.Sleep(2); // the stop catches a real backlog
        cfg.AudioCatchUp = TimeSpan.FromSeconds(30);
        RecordingSink s = Sink(cfg);
        FeedVideo(s, 0, 100);
        // catchUp is false, so the 30 s AudioCatchUp must not apply. The 15 s bound below would
        // catch a wait for it.
        s.Stop(RecordingEndReason.EngineStopped, false);
        var t = Stopwatch.StartNew();
        RecordingResult r = Done(s);
        Check.True(t.ElapsedMilliseconds < 15000, "no catch-up wait");
        Check.Equal(RecordingEndReason.EngineStopped, r.Reason);
        Check.Equal(100, log.Video().Count, "the backlog is written");
        ReadsBack(r.Path, Array.Empty<string>(), "recording");
    }

    // ---- stops are race-safe -------------------------------------------------

    [UnitTest]
    public static void RecordingSink_concurrent_stops_share_one_result()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSink s = Sink(Cfg(dir, log, tracks: 1));
        FeedAudio(s, 0, 0, 5);
        FeedVideo(s, 0, 40);
        var tasks = new Task<RecordingResult>[8];
        using var start = new ManualResetEventSlim(false);
        // Each thread stores its Completion in its own slot. The event releases all 8 at once so
        // the Stop calls race.
        var ts = Enumerable.Range(0, tasks.Length).Select(n => new Thread(() =>
        {
            start.Wait();
            s.Stop(n % 2 == 0 ? RecordingEndReason.UserStopped : RecordingEndReason.EngineStopped);
            tasks[n] = s.Completion;
        })).ToList();
        ts.ForEach(t => t.Start());
        start.Set();
        ts.ForEach(t => t.Join());
        Check.True(tasks.All(t => ReferenceEquals(t, tasks[0])), "one task");
        RecordingResult r = Done(s);
        Check.True(ReferenceEquals(r, tasks[0].Result), "one result");
        // Either reason may win the race, but all callers see the same one.
        Check.True(r.Reason is RecordingEndReason.UserStopped or RecordingEndReason.EngineStopped, "the first stop's reason wins: " + r.Reason);
        Check.Equal(40, log.Video().Count);
        ReadsBack(r.Path, Names[..1], "recording");
    }

    // ---- audio before the first keyframe is bounded -------------------------

    [UnitTest]
    public static void RecordingSink_keeps_at_most_1500_audio_frames_while_waiting_for_a_keyframe()
    {
        var bad = new Written();
        using var dir = new TempDir();
        RecordingSink s = Sink(Cfg(dir, bad, tracks: 1));
        // 1700 frames is 200 over the cap of 1500.
        FeedAudio(s, 0, 0, 1700); // over the cap
        FeedVideo(s, 1, 25);      // no keyframe arrives at all
        RecordingResult r = Stopped(s);
        Check.Equal(RecordingEndReason.Empty, r.Reason);
        Check.Null(r.Path);
        // bad is a separate log, so its audio count only covers the sink with no keyframe.
        Check.Equal(0, bad.Audio(0).Count, "audio without video is not written");
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "nothing left");

        // And the cap itself: keyframe, then the oldest 200 of the 1700 are gone.
        var log = new Written();
        RecordingSink s2 = Sink(Cfg(dir, log, tracks: 1));
        FeedAudio(s2, 0, 0, 1700);
        // The keyframe at 30 arrives after all 1700 audio frames, so the capped buffer is what
        // gets written.
        FeedVideo(s2, 5, 40); // a keyframe arrives within it
        r = Stopped(s2);
        List<(long Pts, bool Key)> v = log.Video();
        Check.True(v.Count > 0 && v[0].Key, "the first video sample is a keyframe");
        Check.Equal(1500, log.Audio(0).Count, "the audio that waited is capped");
        // 1700 - 1500 = 200: the oldest 200 are dropped, so the first written is frame 200.
        Check.Equal(AudioPts(200), log.Audio(0)[0], "the oldest went");
        ReadsBack(r.Path, Names[..1], "recording");
    }

    // ---- noise frame before a parameter set ---------------------------------

    [UnitTest]
    public static void RecordingSink_gives_up_when_the_encoder_never_provides_parameter_sets()
    {
        // A keyframe without a sequence header and no config header: the recording must not wait forever for a
        // header - it ends with a clear message instead.
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        var gate = new object();
        var detached = false;
        // Detach and every OnVideo below share the gate, so no frame is offered once the sink has
        // given up.
        cfg.Detach = _ => { lock (gate) detached = true; }; // the recorder drops the video after the give-up
        RecordingSink s = Sink(cfg);
        // This IDR slice carries no SPS or PPS, and no provider is set, so no parameter sets can
        // ever be found.
        var noise = new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x00, 0x10 }; // a keyframe without SPS/PPS
        lock (gate)
            if (!detached) s.OnVideo(VideoPts(0), true, noise);
        for (int i = 1; i < 400; i++)
        {
            lock (gate)
            {
                if (detached) break;
                s.OnVideo(VideoPts(i), false, Frame(i, false));
            }
        }

        RecordingResult r = Done(s);
        Check.Equal(RecordingEndReason.WriteFailed, r.Reason);
        Check.Contains(r.Error!, "parameter sets");
        Check.Null(r.Path);
        // This repeats the Contains check in a form that prints the full error on failure.
        Check.True(r.Error!.Contains("parameter sets"), r.Error);
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "no file was ever made");
        Check.Equal(0L, s.QueueBytes, "the queue is released");

        // The muxer itself takes a run of frames without parameter sets and still closes.
        using var keep = new ClipMuxWriter(ClipOutput.FastStart(dir.File("clip.mp4")), new ClipVideoConfig("h264", 16, 16, 30), Descs(1), T0);
        keep.AddVideo(VideoPts(0), true, noise);
        for (int i = 1; i < 400; i++) keep.AddVideo(VideoPts(i), false, Frame(i, false));
    }

    [UnitTest]
    public static void RecordingSink_takes_the_parameter_sets_from_the_provider_when_the_config_has_none()
    {
        // The configured SPS/PPS are empty, the encoder's configuration header is handed in later through the
        // provider - the recording takes it at the first keyframe.
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        // The provider returns the probe's IDR, which has the parameter sets the plain keyframe
        // lacks.
        cfg.SequenceHeaderProvider = () => (byte[])TimelineProbe.Idr.Clone();
        RecordingSink s = Sink(cfg);
        var plain = new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x00, 0x10 }; // keyframe without SPS/PPS inline
        s.OnVideo(VideoPts(0), true, plain);
        for (int i = 1; i < 40; i++) s.OnVideo(VideoPts(i), false, Frame(i, false));
        RecordingResult r = Stopped(s);
        Check.Equal(RecordingEndReason.UserStopped, r.Reason);
        Check.Null(r.Error);
        Check.Equal(40, log.Video().Count);
        ReadsBack(r.Path, Array.Empty<string>(), "recording");
    }

    // ---- a detach callback the recorder runs does not self-deadlock ---------

    [UnitTest]
    public static void RecordingSink_callbacks_get_the_sink_even_when_it_ends_before_the_owner_has_stored_it()
    {
        // The sink invokes Detach while holding its own lock, so the callback must not walk back into the recorder -
        // it carries the sink instead. Both callbacks here run with no recorder state at all.
        using var dir = new TempDir();
        var log = new Written();
        RecordingSinkConfig cfg = Cfg(dir, log, tracks: 1);
        RecordingSink? detached = null, completed = null;
        cfg.Detach = x => detached = x;
        cfg.Completed = (x, _) => completed = x;
        var s = new RecordingSink(cfg);
        // Stop before Start is recorded but does not finish the sink, since the worker that ends
        // it is not running.
        s.Stop(RecordingEndReason.UserStopped); // a stop before Start
        Check.False(s.IsFinished, "it waits for Start");
        s.Start();
        // A second Start must not create a second worker or a second Completed call.
        s.Start(); // idempotent: one worker, one Completed call
        Done(s);
        Check.True(ReferenceEquals(detached, s) && ReferenceEquals(completed, s), "both callbacks got the sink");
    }

    // ---- Abort --------------------------------------------------------------

    [UnitTest]
    public static void RecordingSink_Abort_leaves_no_file_and_no_result_path()
    {
        using var dir = new TempDir();
        var log = new Written();
        RecordingSink s = Sink(Cfg(dir, log, tracks: 1));
        FeedVideo(s, 0, 40);
        var wait = Stopwatch.StartNew();
        while (log.Video().Count < 40 && wait.ElapsedMilliseconds < 10000) Thread.Sleep(5); // until the backlog is written
        Check.True(File.Exists(dir.File("take.mp4.rec")), "the file exists by now");
        s.Abort();
        Check.Null(Done(s).Path);
        Check.False(File.Exists(dir.File("take.mp4")), "no finished file");
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "nothing left");

        // Before the worker started: no worker is needed to close a file nothing ever opened.
        var s2 = new RecordingSink(Cfg(dir, new Written(), tracks: 1));
        FeedVideo(s2, 0, 10);
        s2.Abort(); // no Start
        Done(s2);
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "nothing left");
        Check.Equal(0L, s2.QueueBytes);
    }

    // ---- VideoFanOut ---------------------------------------------------------

    [UnitTest]
    public static void VideoFanOut_attaching_to_a_running_ring_leaves_no_gap_and_no_duplicate()
    {
        // A producer keeps pushing onto a RingStore; a recording attaches mid-stream: from the snapshot's keyframe on,
        // every ring sample exactly once and strictly increasing - the attach and a push never interleave.
        using var dir = new TempDir();
        var log = new Written();
        using var ring = new RingStore(32L << 20);
        var fan = new VideoFanOut();
        int pushed = 0;
        using var go = new ManualResetEventSlim(false);
        var producer = new Thread(() =>
        {
            for (int i = 0; i < 2400; i++) // plenty before, around and after the attach
            {
                // The producer pauses at 100 so the attach below lands while it is pushing.
                if (i == 100) go.Wait(10000); // a head start for the backlog
                fan.Push(ring, VideoPts(i), i % 30 == 0, Frame(i, i % 30 == 0));
                Volatile.Write(ref pushed, i + 1);
                // Stopwatch.Frequency / 20000 ticks is 50 µs. The busy wait keeps the producer at
                // a steady pace without sleeping.
                long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 20000; // 50 µs of the producer's own pacing
                while (Stopwatch.GetTimestamp() < deadline) Thread.SpinWait(10);
            }
        });
        producer.Start();
        while (Volatile.Read(ref pushed) < 100) Thread.Yield();
        RecordingSink s = Sink(Cfg(dir, log, tracks: 1));
        go.Set();
        long? opened = fan.Attach(ring, s); // concurrently with the producer
        int pushedAtAttach = Volatile.Read(ref pushed);
        Check.True(pushedAtAttach < 2400, $"the attach was mid-stream ({pushedAtAttach} of {2400} pushed)");
        // The ring holds 32 MiB, far more than 2400 small frames, so the producer never waits on
        // it.
        producer.Join(); // it finishes on its own - the ring has room and the attachment has not detached yet
        Check.True(fan.Detach(s));
        Check.False(fan.Detach(s), "detaching twice");
        RecordingResult r = Stopped(s);

        List<(long Pts, bool Key)> sent = log.Video();
        Check.NotNull(opened);
        Check.True(sent[0].Key && sent[0].Pts == opened, "starts on the snapshot's keyframe");
        // Keyframes are every 30 periods from T0, so the first sample's offset must be a multiple
        // of 30 * Period.
        Check.True((sent[0].Pts - T0) % (30 * Period) == 0, "the keyframe is the last one at the attach");
        for (int i = 1; i < sent.Count; i++)
            Check.Equal(sent[i - 1].Pts + Period, sent[i].Pts, $"sample {i} follows the one before");
        Check.Equal(VideoPts(2399), sent[^1].Pts, "and it runs up to the last sample pushed");
        Check.True(sent.Count(v => v.Pts >= VideoPts(pushedAtAttach)) > 0, "live frames reached the sink after the attach");
        Check.NotNull(r.Path);
    }

    [UnitTest]
    public static void VideoFanOut_without_a_keyframe_in_the_ring_the_recording_starts_at_the_first_live_one()
    {
        using var dir = new TempDir();
        var log = new Written();
        using var ring = new RingStore(32L << 20);
        var fan = new VideoFanOut();
        // Frames 1 to 9 contain no multiple of 30, so the ring has no keyframe.
        for (int i = 1; i < 10; i++) fan.Push(ring, VideoPts(i), i % 30 == 0, Frame(i, i % 30 == 0)); // keyframe 30 is not there
        RecordingSink s = Sink(Cfg(dir, log, tracks: 1));
        Check.Null(fan.Attach(ring, s), "no keyframe to start from");
        Check.Throws<InvalidOperationException>(() => fan.Attach(ring, s), "already attached");
        for (int i = 10; i < 70; i++) fan.Push(ring, VideoPts(i), i % 30 == 0, Frame(i, i % 30 == 0));
        Stopped(s);
        List<(long Pts, bool Key)> sent = log.Video();
        Check.True(sent[0].Key && sent[0].Pts == VideoPts(30), "the first live keyframe");
        // Frames 30 to 69 make 40 samples.
        Check.Equal(40, sent.Count);
    }

    // ---- audio tap -----------------------------------------------------------

    [UnitTest]
    public static unsafe void AudioTrack_attaching_a_tap_loses_and_repeats_no_frame()
    {
        MixRenderTests.OnMta(() =>
        {
            using var track = new AudioTrack("T", null);
            var gate = new object();
            var seen = new List<AacFrame>();
            List<AacFrame>? snapshot = null;
            int sent = 0;
            var producer = new Thread(() =>
            {
                fixed (float* buf = new float[2 * 480])
                    for (int n = 0; n < 700; n++)
                    {
                        // The lock around each packet keeps the attach below from landing in the
                        // middle of one.
                        lock (gate) track.OnPacket(buf, 480, T0 + n * 100_000, true);
                        Volatile.Write(ref sent, n + 1);
                        // A short sleep every 20 packets lets the attach acquire the gate.
                        if (n % 20 == 0) Thread.Sleep(1);
                    }
            });
            producer.Start();
            while (Volatile.Read(ref sent) < 300) Thread.Sleep(1);
            // The snapshot and the tap split the timeline at one point, checked below as snapshot
            // followed by tapped equals the whole.
            lock (gate) snapshot = track.AttachTap(0, seen.Add); // concurrently with the producer: each frame lands in exactly one of the two
            producer.Join();
            List<AacFrame> all = track.Snapshot(0, long.MaxValue);
            Check.True(snapshot.Count > 0 && seen.Count > 0, $"frames before ({snapshot.Count}) and after ({seen.Count}) the attach");
            Check.Equal(all.Select(f => f.Pts).ToArray(), snapshot.Concat(seen).Select(f => f.Pts).ToArray(),
                        "snapshot + tapped frames are the whole timeline");
            Check.True(all.Zip(all.Skip(1)).All(p => p.Second.Pts > p.First.Pts), "increasing");
            // Clearing the tap stops seen.Add from being called after the lists are checked.
            track.FrameTap = null;
        });
    }

    // ---- recovery ------------------------------------------------------------

    [UnitTest]
    public static void RecoverRecordings_finishes_abandoned_recordings_and_clears_the_leftovers()
    {
        using var dir = new TempDir();
        // A missing folder and an empty one both return no results and do not throw.
        Check.Equal(0, Engine.Engine.RecoverRecordings(dir.File("no such folder")).Count, "a missing folder");
        Check.Equal(0, Engine.Engine.RecoverRecordings(dir.Path).Count, "an empty folder");

        // An abandoned recording: pair written, never finished.
        string inProgress = dir.File("Game 2025-01-01 10-00-00.mp4.rec");
        string finalPath = dir.File("Game 2025-01-01 10-00-00.mp4");
        using (var writer = new ClipMuxWriter(ClipOutput.Progressive(inProgress, finalPath), new ClipVideoConfig("h264", 16, 16, 30), Descs(2), T0))
        {
            for (int i = 0; i < 20; i++) writer.AddVideo(VideoPts(i), i % 10 == 0, Frame(i, i % 10 == 0));
            for (int k = 0; k < 8; k++) { writer.AddAudio(0, new AacFrame(AudioPts(k), new byte[22])); writer.AddAudio(1, new AacFrame(AudioPts(k), new byte[23])); }
            // A synced flush without a finish leaves the .rec and its .idx as an abandoned pair.
            writer.Flush(sync: true);
        }
        Check.True(File.Exists(inProgress) && File.Exists(inProgress + ".idx"), "an abandoned recording");

        // Leftovers: an orphan journal, a header-only .rec, a young .rec, a foreign .rec.idx, a foreign .rec and an
        // unrecoverable pair.
        string orphan = dir.File("Lost.mp4.rec.idx");
        // The journal has the magic but no data file.
        File.WriteAllBytes(orphan, JournalStub(100));
        string headOnly = dir.File("Head.mp4.rec");
        File.WriteAllBytes(headOnly, FtypStub(48));
        // One hour old is past the grace period. Young below keeps the current time and must stay.
        File.SetLastWriteTimeUtc(headOnly, DateTime.UtcNow.AddHours(-1)); // well past the grace period
        string young = dir.File("Young.mp4.rec");
        File.WriteAllBytes(young, FtypStub(48));
        string foreignJournal = dir.File("Notes.mp4.rec.idx");
        // All zeros, so no magic: it is not the recorder's journal and is left alone.
        File.WriteAllBytes(foreignJournal, new byte[100]);
        string foreignData = dir.File("Other.mp4.rec");
        // It has no ftyp head, so it is not treated as a recording even though it is old.
        File.WriteAllBytes(foreignData, new byte[48]);
        File.SetLastWriteTimeUtc(foreignData, DateTime.UtcNow.AddHours(-1));
        string unfinished = dir.File("Bad.mp4.rec");
        File.WriteAllBytes(unfinished, new byte[3000]);
        // Its journal is filled with 7s, so recovery fails and the pair is reported as
        // Unrecoverable.
        File.WriteAllBytes(unfinished + ".idx", Enumerable.Repeat((byte)7, 500).ToArray());

        IReadOnlyList<RecordingResult> results = Engine.Engine.RecoverRecordings(dir.Path);
        Check.Equal(2, results.Count, "one recovered, one reported");
        RecordingResult recovered = results.Single(r => r.Path != null);
        Check.Equal(finalPath, recovered.Path);
        Check.Equal(RecordingEndReason.Recovered, recovered.Reason);
        Check.Equal(Names[..2], recovered.AudioTracks); // with the names, in order
        Check.True(recovered.DurationSeconds > 0.50 && File.Exists(finalPath) && new FileInfo(finalPath).Length == recovered.SizeBytes);
        Check.NotNull(Trimmer.ReadClipTracks(finalPath), "the recovered file reads back");
        Check.False(File.Exists(inProgress) || File.Exists(inProgress + ".idx"), "its in-progress files are gone");
        Check.False(File.Exists(orphan), "an orphan journal is deleted");
        Check.False(File.Exists(headOnly), "a header-only recording is deleted");
        Check.True(File.Exists(young), "a young header-only file stays");
        Check.True(File.Exists(foreignJournal), "a foreign .rec.idx stays (wrong magic)");
        Check.True(File.Exists(foreignData), "a foreign .rec stays (no ftyp head)");
        RecordingResult lost = results.Single(r => r.Path == null);
        Check.NotNull(lost.Error);
        Check.Equal(RecordingEndReason.Unrecoverable, lost.Reason);
        Check.True(File.Exists(unfinished) && File.Exists(unfinished + ".idx"), "what cannot be recovered is kept");

        // The same folder again: nothing left to do.
        Check.Equal(1, Engine.Engine.RecoverRecordings(dir.Path).Count); // the unrecoverable one is reported again
    }

    private static byte[] JournalStub(int length)
    {
        var b = new byte[length];
        "CLINKIDX"u8.CopyTo(b);
        return b;
    }

    private static byte[] FtypStub(int length)
    {
        var b = new byte[length];
        // The box size is a big-endian 32-bit value in bytes 0 to 3, and only the low byte is set.
        b[3] = 24;              // the first box: 24 bytes
        "ftyp"u8.CopyTo(b.AsSpan(4));
        return b;
    }

    // A recording that died before its first sample reached the file: the header and the journal's first record, no sample.
    private static (string InProgress, string Journal) EmptyPair(TempDir dir, string name)
    {
        string inProgress = dir.File(name + ".mp4.rec"), finalPath = dir.File(name + ".mp4");
        using (var writer = new ClipMuxWriter(ClipOutput.Progressive(inProgress, finalPath), new ClipVideoConfig("h264", 16, 16, 30), Descs(1), T0))
        {
            for (int i = 0; i < 5; i++) writer.AddVideo(VideoPts(i), i == 0, Frame(i, i == 0));
            writer.Flush(sync: true);
        }

        // Cut back to what is left when no sample was taken: the header and the journal's first record.
        string journal = Mp4Muxer.JournalPath(inProgress);
        // headerEnd from the full journal marks where the data file's header ends, and is used for
        // the cut below.
        Check.Equal(Mp4Muxer.JournalState.HasSamples, Mp4Muxer.InspectJournal(journal, out long headerEnd));
        byte[] ops = File.ReadAllBytes(journal);
        // This is the first record's length as this test computes it: 16 bytes, the 32-bit value
        // read at offset 12 with BitConverter's little-endian order on Windows, and 4 more. A
        // value of 100 keeps the first 120 bytes.
        int length = 16 + (int)BitConverter.ToUInt32(ops, 12) + 4;
        File.WriteAllBytes(journal, ops[..length]);                               // the first record alone
        using (var f = new FileStream(inProgress, FileMode.Open, FileAccess.Write))
            f.SetLength(headerEnd);                                                // the data file cut back to its header
        Check.Equal(Mp4Muxer.JournalState.Empty, Mp4Muxer.InspectJournal(journal, out _), "a header and no sample");
        // Both files are aged past the grace period, so only the ages set by callers decide what
        // is left alone.
        foreach (string p in new[] { inProgress, journal }) File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddHours(-1));
        return (inProgress, journal);
    }

    [UnitTest]
    public static void RecoverRecordings_deletes_a_recording_that_died_before_its_first_flush()
    {
        using var dir = new TempDir();

        // The process may die before its first flush ran, in which case no sample ever reaches the file and the
        // moov's sample table is empty.
        (string dead, string deadIdx) = EmptyPair(dir, "Dead");
        (string young, string youngIdx) = EmptyPair(dir, "Young");
        // Only the journal is refreshed. A young journal is enough to leave the pair alone.
        File.SetLastWriteTimeUtc(youngIdx, DateTime.UtcNow);                         // a fresh journal: left alone
        (string big, string bigIdx) = EmptyPair(dir, "Big");
        // 20 000 bytes beyond the header means the data file is kept and reported instead of
        // deleted.
        using (var f = new FileStream(big, FileMode.Append, FileAccess.Write)) f.Write(new byte[20_000]); // more than a head: kept
        // Appending refreshed the write time, so it is aged again to stay past the grace period.
        File.SetLastWriteTimeUtc(big, DateTime.UtcNow.AddHours(-1));

        IReadOnlyList<RecordingResult> results = Engine.Engine.RecoverRecordings(dir.Path);
        Check.False(File.Exists(dead) || File.Exists(deadIdx), "the empty pair is deleted");
        Check.True(File.Exists(young) && File.Exists(youngIdx), "a young one is left alone");
        Check.True(File.Exists(big) && File.Exists(bigIdx), "a data file with more than a head is kept");
        RecordingResult survivor = results.Single();
        Check.Equal(RecordingEndReason.Unrecoverable, survivor.Reason); // no video sample: nothing to finish
        Check.Null(survivor.Path);
        Check.Contains(survivor.Error!, "Big");
    }

    [UnitTest]
    public static void RecoverRecordings_skips_a_recording_that_is_live()
    {
        using var dir = new TempDir();
        string inProgress = dir.File("Live.mp4.rec"), finalPath = dir.File("Live.mp4");
        // The writer is not disposed inside the try. The pair stays open while recovery runs.
        var writer = new ClipMuxWriter(ClipOutput.Progressive(inProgress, finalPath), new ClipVideoConfig("h264", 16, 16, 30), Descs(1), T0);
        try
        {
            for (int i = 0; i < 20; i++) writer.AddVideo(VideoPts(i), i % 10 == 0, Frame(i, i % 10 == 0));
            writer.Flush(sync: true);
            long sizeBefore = new FileInfo(inProgress).Length;
            IReadOnlyList<RecordingResult> results = Engine.Engine.RecoverRecordings(dir.Path);
            Check.Equal(0, results.Count, "a live recording is neither recovered nor reported");
            Check.True(File.Exists(inProgress) && File.Exists(inProgress + ".idx"), "its files are untouched");
            Check.False(File.Exists(finalPath), "and it is not finished");
            Check.Equal(sizeBefore, new FileInfo(inProgress).Length, "same size");

            // Even once the pair looks old, a recording that is still open is left alone.
            foreach (string p in new[] { inProgress, inProgress + ".idx" }) File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddHours(-1));
            Check.Equal(0, Engine.Engine.RecoverRecordings(dir.Path).Count);
            Check.True(File.Exists(inProgress) && File.Exists(inProgress + ".idx"), "still there");
        }
        finally { writer.Discard(); }
        Check.False(File.Exists(inProgress) || File.Exists(inProgress + ".idx"), "discarded");
    }

    // ---- the engine starts no recording without a running pipeline ----------

    [UnitTest]
    public static void Engine_that_is_not_running_refuses_to_record()
    {
        using var dir = new TempDir();
        using Engine.Engine engine = new(); // nothing started
        Check.Throws<InvalidOperationException>(() => engine.StartRecording(new RecordingOptions(dir.Path)),
                    "no recording on an engine that is not running (the same check refuses one that is shutting down: _stop / IsRunning under the recording lock)");
        Check.False(engine.IsRecording);
        Check.Equal(0, Directory.GetFileSystemEntries(dir.Path).Length, "and leaves nothing behind");
        // With nothing to stop, the task is already faulted instead of throwing.
        Check.True(engine.StopRecordingAsync().IsFaulted, "there is nothing to stop");
    }

    // What the sink reports as written: video under a negative track, audio under its track index.
    private sealed class Written
    {
        public readonly List<(int Track, long Pts, bool Key)> Items = new();

        public void Add(int track, long pts, bool key)
        {
            // Add is called from the sink's writer thread while tests read, so every access locks
            // the list.
            lock (Items) Items.Add((track, pts, key));
        }

        public List<(int Track, long Pts, bool Key)> Snapshot()
        {
            lock (Items) return Items.ToList();
        }

        /// <summary>
        /// Video is reported under a negative track number and audio under its index from 0, so the
        /// two never mix.
        /// </summary>
        public List<(long Pts, bool Key)> Video() => Snapshot().Where(x => x.Track < 0).Select(x => (x.Pts, x.Key)).ToList();

        public List<long> Audio(int track) => Snapshot().Where(x => x.Track == track).Select(x => x.Pts).ToList();
    }
}
