using System;
using System.Collections.Generic;
using System.Linq;

namespace Clink.Engine;

/// <summary>Test probe: writes a clip with a mix track whose first packet is at <see cref="MixStart"/> ms and a
/// source track whose first packet is at <see cref="GameStart"/> ms, next to a single video keyframe.</summary>
internal static class TimelineProbe
{
    public const int MixStart = -480, GameStart = 1200;

    private const int Rate = 48000, Frames = 24;
    private const long Origin = 1_000_000_000;

    public static void Write(string path)
    {
        // Media Foundation has to be started before the AAC encoder is created below.
        Native.Mf.EnsureStarted();
        var tracks = new List<(Encode.AudioTrackDesc Desc, List<Audio.AacFrame> Frames)>();
        // Media Foundation time runs in 100 ns ticks, so one sample at 48 kHz is 10,000,000 /
        // 48,000 ≈ 208.33 ticks.
        double unit = 10_000_000 / (double)Rate;
        foreach (var (name, start) in new[] { ("Mix", MixStart), ("Game", GameStart) })
        {
            using var enc = new Encode.AacEncoder(Rate, 2, 24000);
            var frames = new List<Audio.AacFrame>();
            // Origin keeps even the negative MixStart clear of zero: -480 samples become -100,000
            // ticks, so the mix starts 100,000 ticks before the video keyframe.
            long first = Origin + (long)Math.Round(start * unit);
            byte[] silence = new byte[4096];
            int count = 0;
            // The encoder is fed more input than needed; only the first Frames packets are kept.
            for (int i = 0; i < 28; i++)
                enc.Encode(silence, first, (_, data) =>
                {
                    // An AAC packet holds 1024 samples, so packet k is stamped from the track's
                    // own first time and not from the encoder's output: packet 1 lands 1024 ×
                    // 208.33 ≈ 213,333 ticks after it.
                    if (count < Frames) frames.Add(new Audio.AacFrame(first + (long)Math.Round(count * 1024 * unit), data));
                    count++;
                });
            tracks.Add((new Encode.AudioTrackDesc
            {
                Name = name,
                AudioSpecificConfig = enc.AudioSpecificConfig,
                Bitrate = enc.BytesPerSecond * 8,
                SampleRate = Rate,
                Channels = 2
            }, frames));
        }
        var video = new[]
        {
            new VideoSample { Pts = Origin, Keyframe = true, Data = (byte[])Idr.Clone() },
        };
        // Both tracks and the keyframe share Origin as the base time, so the gap between the two
        // tracks is exactly the difference of MixStart and GameStart.
        ClipWriter.Write(path, video, "h264", 16, 16, null, tracks, Origin, 0, true);
    }

    // An H.264 keyframe for a 16x16 frame: SPS, PPS and an IDR slice.
    public static readonly byte[] Idr = BuildIdr();

    private static byte[] BuildIdr()
    {
        var bytes = new List<byte>();
        byte[] start = { 0, 0, 0, 1 };
        bytes.AddRange(start); bytes.AddRange([0x67, 0x42, 0xC0, 0x0A, 0xDA, 0x79]); // SPS
        bytes.AddRange(start); bytes.AddRange([0x68, 0xCE, 0x38, 0x80]);             // PPS
        bytes.AddRange(start); bytes.AddRange([0x65, 0x88, 0x84, 0x86, 0x80]);
        bytes.AddRange(Enumerable.Repeat<byte>(0x80, 384));
        bytes.Add(0x80); // RBSP stop bit + padding
        return bytes.ToArray();
    }
}
