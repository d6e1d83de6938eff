using Clink.Audio;
using Clink.Encode;
using Clink.Engine;
using Clink.Native;

namespace Clink.Tests;

// Writes a real, playable clip out of synthetic pieces through the production
// path: a few packets per track pushed through AudioTrack exactly as the
// capture sessions do, then container, tracks, and offsets through the muxer.
internal static class SyntheticClip
{
    /// <summary>
    /// Each source gets its own frequency, so a track's content can be told apart from the others
    /// after mixing and decoding.
    /// </summary>
    public const double GameHz = 440, MicHz = 880, VoiceHz = 1320, DesktopHz = 220;
    private const int Rate = 48000, PacketFrames = 960;
    private const int FrameSamples = 1024;
    public const float Level = 0.2f;           // tone amplitude
    private const float Noise = 0.08f;         // broadband floor, as in real captures
    /// <summary>
    /// Ticks of 100 ns, so the clip origin is 100 seconds in, well clear of zero for any delay or
    /// negative shift.
    /// </summary>
    private const long Origin = 1_000_000_000;

    // One keyframe a second, from Origin through the clip's end.
    private const long PreRoll = 10_000_000;

    private static List<VideoSample> Video(double seconds)
    {
        var video = new List<VideoSample>();
        // Inclusive of the end, so a 3-second clip gets keyframes at 0, 1, 2 and 3 seconds.
        for (long i = 0; Origin + i * PreRoll <= Origin + (long)(seconds * 10_000_000); i++)
            video.Add(new VideoSample { Pts = Origin + i * PreRoll, Keyframe = true, Data = Idr });
        return video;
    }

    /// <summary>Five tracks (Mix, Game, Mic, Voice, Desktop), one tone per source,
    /// each source with its own skew. The voice track can be left out of the clip,
    /// stamps can be shifted per source, and the tone can be replaced by a wave.</summary>
    public static unsafe string[] Write(string path, double seconds, bool voiceTrack = true,
        float level = Level, double[] hz = null, double[] delays = null,
        double cutAt = 1, long[] offsets = null, bool marked = true,
        Func<int, long, float> tone = null)
    {
        hz ??= [GameHz, MicHz, VoiceHz, DesktopHz];
        // Per-source delays in seconds, in the same order as the sources below, and added to each
        // packet's stamp.
        delays ??= DefaultDelays;
        Mf.EnsureStarted();
        var game = new AudioTrack("Game"); var mic = new AudioTrack("Mic");
        var voice = new AudioTrack("Voice"); var desktop = new AudioTrack("Desktop");
        // The mix folds in game, mic and voice but not desktop, so desktop's tone should never
        // appear in the Mix track.
        var mix = new AudioTrack("Mix", [game, mic, voice]);
        AudioTrack[] tracks = [mix, game, mic, voice, desktop];
        try
        {
            (AudioTrack track, double f)[] sources =
                [(game, hz[0]), (mic, hz[1]), (voice, hz[2]), (desktop, hz[3])];
            // One LCG state per source, so each source's noise is repeatable and independent of
            // the others.
            uint[] seed = [0x9E3779B9, 0x85EBCA6B, 0xC2B2AE35, 0x27D4EB2F];
            var buffer = new float[PacketFrames * 2];
            // Capture starts a second before Origin so the snapshot at Origin begins on settled
            // audio, not on a ramp-up.
            long t0 = Origin - 10_000_000;
            // Fifty 960-frame packets make one second at 48 kHz; the extra two seconds cover the
            // lead-in and the tail past the clip's end.
            long frames = (long)Math.Ceiling((seconds + 2) * 50);
            for (long p = 0; p < frames; p++)
            {
                // 960 frames at 48 kHz is 200,000 ticks, an exact integer, so packet stamps never
                // drift.
                long pts = t0 + p * (PacketFrames * 10_000_000L / Rate);
                for (int si = 0; si < sources.Length; si++)
                {
                    var (track, f) = sources[si];
                    long packetPts = pts + (long)Math.Round(delays[si] * 10_000_000);
                    for (int j = 0; j < PacketFrames; j++)
                    {
                        // The floor is steady tape hiss, identical whatever the
                        // level: that is what a level controls, and it is the
                        // floor the gate closes to.
                        seed[si] = seed[si] * 1664525 + 1013904223;
                        float noise = ((seed[si] >> 8) / 16777216f - 0.5f) * Noise
                            * (level / Level) * (float)cutAt;
                        // The phase is taken modulo one second; for whole-hertz tones that repeats
                        // exactly and keeps the sine argument small.
                        long global = (p * PacketFrames + j) % Rate;
                        float shape = tone != null
                            ? tone(si, global)
                            : (float)Math.Sin(2 * Math.PI * f * global / Rate);
                        float sample = level * shape + noise;
                        buffer[j * 2] = sample;
                        buffer[j * 2 + 1] = sample;
                    }
                    // The buffer is interleaved stereo with identical channels; it is pinned only
                    // for the call, so OnPacket must copy it before returning.
                    fixed (float* data = buffer)
                        track.OnPacket(data, PacketFrames, packetPts, false);
                }
                // Fold and advance, as the capture loop does.
                if (p % 5 == 4)
                {
                    // Follow the traffic and stop three hundred milliseconds short
                    // of it, as the capture loop does: enough that every track's
                    // last packet is inside what the mix has been given.
                    long fold = pts + PacketFrames * 10_000_000L / Rate - 3_000_000;
                    // Every track is padded to the fold before any track is mixed, so the mix
                    // never reads a source that is still short of the fold.
                    foreach (var t in tracks) t.PadSilenceTo(fold);
                    foreach (var t in tracks) t.MixUpTo(fold);
                }
            }
            long endPts = Origin + (long)(seconds * 10_000_000);
            var descs = new List<(AudioTrackDesc, List<AacFrame>)>();
            foreach (var t in tracks)
            {
                // The voice track still feeds the mix when it is left out; only its own track is
                // dropped from the file.
                if (t == voice && !voiceTrack) continue;
                var frames2 = t.Snapshot(Origin, endPts);
                // Gives -1 for the mix, so the mix is never lagged.
                int source = Array.IndexOf(sources.Select(s => s.track).ToArray(), t);
                if (offsets != null && source >= 0 && offsets[source] != 0)
                {
                    // Lag is given in samples; stamps are in ticks.
                    long units = (long)Math.Round(offsets[source] * 10_000_000.0 / Rate);
                    frames2 = frames2.Select(f => new AacFrame(f.Pts + units, f.Data)).ToList();
                }
                descs.Add((new AudioTrackDesc
                {
                    Name = t.Name,
                    AudioSpecificConfig = t.AudioSpecificConfig,
                    Bitrate = t.Bitrate,
                    SampleRate = Rate,
                    Channels = 2,
                }, frames2));
            }
            // The video is only there to carry the clip's timeline; 16 by 16 is its size.
            return ClipWriter.Write(path, Video(seconds), "h264", 16, 16, null, descs,
                Origin, 0, marked);
        }
        finally
        {
            foreach (var t in tracks) t.Dispose();
        }
    }

    /// <summary>One AAC-LC track per tone, each encoded independently, the way a
    /// codec that only makes mono makes Game, Mic, and Voice.</summary>
    public static string[] WriteTones(string path, double seconds,
        (string name, double hz, double startSeconds)[] tracks, out long[] firstFrames,
        float level = Level)
    {
        Mf.EnsureStarted();
        var recorded = new List<(AudioTrackDesc, List<AacFrame>)>();
        var starts = new List<long>();
        long endPts = Origin + (long)(seconds * 10_000_000);
        foreach (var (name, hz, startSeconds) in tracks)
        {
            // Each track gets its own encoder, so every track carries its own priming and
            // first-frame stamps.
            using var encoder = new AacEncoder(Rate, 2, 24000);
            var frames = new List<AacFrame>();
            long t = Origin + (long)(startSeconds * 10_000_000);
            // One frame of 1024 samples at 48 kHz, in whole ticks.
            long block = 213333;
            var pcm = new byte[FrameSamples * 2 * 2];
            for (long packet = 0; t + packet * block <= endPts; packet++)
            {
                for (int i = 0; i < FrameSamples; i++)
                {
                    long frame = packet * FrameSamples + i;
                    short v = (short)Math.Round(level * short.MaxValue *
                        Math.Sin(2 * Math.PI * hz * (frame % Rate) / Rate));
                    // 16-bit little-endian PCM, with the same value in left and right.
                    pcm[i * 4] = pcm[i * 4 + 2] = (byte)v;
                    pcm[i * 4 + 1] = pcm[i * 4 + 3] = (byte)(v >> 8);
                }
                long packetPts = t + packet * block;
                encoder.Encode(pcm, packetPts, (pts, data) => frames.Add(new AacFrame(pts, data)));
            }
            // Keeps any frame that ends after Origin, even one that starts before it, so the first
            // kept frame can begin at a negative offset.
            frames = frames.Where(f => f.Pts + block > Origin).ToList();
            // The first frame's start relative to Origin, in ticks, is what the caller compares
            // against the read-back offsets. It throws if no frame survives.
            starts.Add(frames[0].Pts - Origin);
            recorded.Add((new AudioTrackDesc
            {
                Name = name,
                AudioSpecificConfig = encoder.AudioSpecificConfig,
                Bitrate = encoder.BytesPerSecond * 8,
                SampleRate = Rate,
                Channels = 2,
            }, frames));
        }
        firstFrames = starts.ToArray();
        return ClipWriter.Write(path, Video(seconds), "h264", 16, 16, null, recorded, Origin,
            0, true);
    }

    public static readonly double[] DefaultDelays = [0, 0.00371, 0.00793, 0.01181];

    private static readonly byte[] Idr = TimelineProbe.Idr;

    /// <summary>A 440 Hz tone plus hashed noise, indexed by absolute sample, so the
    /// same sample number always yields the same value.</summary>
    public static float Signal(long m)
    {
        // The sample number is hashed rather than fed through a running generator, so any track
        // starting at any frame gets the same noise for that frame.
        uint h = unchecked((uint)m * 2654435761u);
        uint n = unchecked((h ^ (h >> 15)) * 2246822519u);
        n = unchecked((n ^ (n >> 13)) * 3266489917u);
        float noise = (n ^ (n >> 16)) / 4294967296f * 2 - 1;
        // The constant is 2π·440 and the double modulo keeps negative sample numbers in the range
        // 0 to 47999.
        return Level * (float)Math.Sin(2764.601535159018 * (((m % 48000) + 48000) % 48000) / 48000.0) + 0.15f * noise;
    }

    /// <summary>LC tracks of the same signal, each starting at its own sample
    /// frame; with a jitter, every other frame's stamp runs late.</summary>
    public static string[] WriteSame(string path, double seconds,
        (string name, int firstFrame, float level)[] tracks, out long[] firstFrames,
        int jitter = 0, bool aligned = true)
    {
        Mf.EnsureStarted();
        var recorded = new List<(AudioTrackDesc, List<AacFrame>)>();
        var starts = new List<long>();
        long endPts = Origin + (long)(seconds * 10_000_000);
        double unit = 10_000_000.0 / Rate;
        foreach (var (name, firstFrame, level) in tracks)
        {
            using var encoder = new AacEncoder(Rate, 2, 24000);
            var frames = new List<AacFrame>();
            // Stamps are rounded from exact sample positions, so there is no per-frame drift,
            // unlike WriteTones.
            long first = Origin + (long)Math.Round(firstFrame * unit);
            int packets = 0;
            int emitted = 0;
            var pcm = new byte[FrameSamples * 2 * 2];
            while (first + (long)Math.Round(packets * FrameSamples * unit) <= endPts)
            {
                for (int i = 0; i < FrameSamples; i++)
                {
                    // The level scales the signal again on top of Signal's own amplitude, then
                    // converts to 16 bit.
                    short v = (short)Math.Round(level * Signal(firstFrame + packets * (long)FrameSamples + i) * 32767f);
                    pcm[i * 4] = pcm[i * 4 + 2] = (byte)v;
                    pcm[i * 4 + 1] = pcm[i * 4 + 3] = (byte)(v >> 8);
                }
                encoder.Encode(pcm, first + (long)Math.Round(packets * FrameSamples * unit),
                    (_, data) => frames.Add(new AacFrame(first +
                        (long)Math.Round(emitted++ * FrameSamples * unit), data)));
                packets++;
            }
            long block = (long)Math.Round(FrameSamples * unit);
            frames = frames.Where(f => f.Pts + block > Origin).ToList();
            starts.Add(frames[0].Pts - Origin);
            if (jitter != 0)
            {
                long late = (long)Math.Round(jitter * unit);
                // Only odd-numbered frames move, so the stamps alternate between exact and late by
                // jitter samples.
                frames = frames.Select((f, i) => i % 2 == 1
                    ? new AacFrame(f.Pts + late, f.Data)
                    : f).ToList();
            }
            recorded.Add((new AudioTrackDesc
            {
                Name = name,
                AudioSpecificConfig = encoder.AudioSpecificConfig,
                Bitrate = encoder.BytesPerSecond * 8,
                SampleRate = Rate,
                Channels = 2,
            }, frames));
        }
        firstFrames = starts.ToArray();
        return ClipWriter.Write(path, Video(seconds), "h264", 16, 16, null, recorded, Origin,
            0, aligned);
    }
}
