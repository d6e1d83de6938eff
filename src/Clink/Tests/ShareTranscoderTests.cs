using System.Runtime.ExceptionServices;
using Clink.Audio;
using Clink.Encode;
using Clink.Engine;

namespace Clink.Tests;

/// <summary>The helpers of the tests that run the real encoders: they run only where
/// CLINK_TESTS_GPU=1 says a GPU is there to use.</summary>
internal static class ShareTranscoderTests
{
    internal static bool GpuTestsOn => Environment.GetEnvironmentVariable("CLINK_TESTS_GPU") == "1";

    /// <summary>Reports the calling test as not run: GPU tests are off.</summary>
    internal static void NotRun(string? test = null) =>
        Check.Skip((test is null ? "" : test + ": ") + "GPU tests are off (set CLINK_TESTS_GPU=1)");

    /// <summary>Runs <paramref name="work"/> on a multithreaded-apartment thread, as Media
    /// Foundation wants, and rethrows what it threw.</summary>
    internal static void OnMta(Action work)
    {
        ExceptionDispatchInfo? failure = null;
        var thread = new Thread(() =>
        {
            try { work(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
        });
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
        failure?.Throw();
    }

    /// <summary>
    /// Writes a real clip: moving H.264 video of the given size, rate and length, and one AAC
    /// tone track per name. Returns its path.
    /// </summary>
    internal static unsafe string MakeClip(TempDir dir, string name, int width, int height, int fps,
        double seconds, params string[] tracks)
    {
        const long Origin = 1_000_000_000;
        const int Rate = 48000, PacketFrames = 960;
        string path = dir.File(name);
        var frame = new byte[width * height * 3 / 2];
        int frameCount = (int)Math.Round(seconds * fps);
        using var enc = new SoftwareH264Encoder(width, height, (uint)fps, 8_000_000, 1.0);
        for (int f = 0; f < frameCount; f++)
        {
            // A diagonal ramp that moves each frame, over grey chroma.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    frame[y * width + x] = (byte)(x + y + f * 4);
            Array.Fill(frame, (byte)128, width * height, width * height / 2);
            enc.Encode(frame, Origin + (long)Math.Round(f * 1e7 / fps));
        }
        var video = enc.Finish();

        var audio = new List<(AudioTrackDesc, List<AacFrame>)>();
        var buffer = new float[PacketFrames * 2];
        long end = Origin + (long)(seconds * 10_000_000);
        for (int t = 0; t < tracks.Length; t++)
        {
            using var track = new AudioTrack(tracks[t]);
            double hz = 220 * (t + 1);
            // From a second before the clip to a second past it, so the snapshot is whole.
            long packets = (long)Math.Ceiling((seconds + 2) * Rate / PacketFrames);
            for (long p = 0; p < packets; p++)
            {
                long pts = Origin - 10_000_000 + p * (PacketFrames * 10_000_000L / Rate);
                for (int j = 0; j < PacketFrames; j++)
                    buffer[j * 2] = buffer[j * 2 + 1] =
                        0.2f * (float)Math.Sin(2 * Math.PI * hz * ((p * PacketFrames + j) % Rate) / Rate);
                fixed (float* data = buffer) track.OnPacket(data, PacketFrames, pts, false);
                if (p % 5 == 4)
                {
                    long fold = pts + PacketFrames * 10_000_000L / Rate - 3_000_000;
                    track.PadSilenceTo(fold);
                    track.MixUpTo(fold);
                }
            }
            audio.Add((new AudioTrackDesc
            {
                Name = track.Name, AudioSpecificConfig = track.AudioSpecificConfig,
                Bitrate = track.Bitrate, SampleRate = Rate, Channels = 2,
            }, track.Snapshot(Origin, end)));
        }
        ClipWriter.Write(path, video, "h264", width, height, enc.SequenceHeader, audio, Origin, (uint)fps, true);
        return path;
    }
}
