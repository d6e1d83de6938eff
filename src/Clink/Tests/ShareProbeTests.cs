using System;
using System.IO;
using System.Linq;
using Clink.Engine;
using Clink.UI;

namespace Clink.Tests;

/// <summary>
/// The header read, and what comes out of it: the length, the codec, the size, the
/// frame rate, the tracks, the GOP (the setting, passed through), and the label.
/// Reading writes nothing.
/// </summary>
internal static class ShareProbeTests
{
    [UnitTest]
    public static void The_probe_reads_length_codec_size_rate_and_audio_tracks_from_the_header()
    {
        using var dir = new TempDir();
        ShareTranscoderTests.OnMta(() =>
        {
            string clip = ShareTranscoderTests.MakeClip(dir, "src.mp4", 640, 360, 60, 2.0,
                "Mix", "Game", "Mic");
            long bytes = new FileInfo(clip).Length;

            // The second argument is the keyframe setting; it comes back as KeyframeSeconds
            // unchanged, not read from the file.
            ShareProbeResult r = ShareProbe.Read(clip, 2.0);
            Check.Near(2.0, r.DurationSeconds, 0.15, "MF_PD_DURATION");
            Check.Equal("h264", r.Codec);
            Check.Equal((640, 360), (r.Width, r.Height));
            Check.Near(60.0, r.Fps, 0.5, "the frame rate");
            // Three names were given to MakeClip, so three audio tracks are expected.
            Check.Equal(3, r.AudioTracks);
            Check.Near(2.0, r.KeyframeSeconds, 1e-9, "the setting passed in");
            Check.Equal("360p60", r.Label);
            // The length is taken before the read and compared after it, which would catch any
            // write to the clip.
            Check.Equal(bytes, new FileInfo(clip).Length, "nothing written");

            // Silent clips say zero tracks; the count is of the audio kind, not the
            // streams.
            ShareProbeResult silent = ShareProbe.Read(
                ShareTranscoderTests.MakeClip(dir, "silent.mp4", 320, 180, 30, 1.0,
                    System.Array.Empty<string>()), 1.0);
            Check.Equal(0, silent.AudioTracks, "no audio");
            Check.Near(30.0, silent.Fps, 0.5);
            Check.Equal((320, 180), (silent.Width, silent.Height));
        });
    }

    [UnitTest]
    public static void The_probe_gives_a_typed_reason_for_what_is_not_a_video()
    {
        // Nothing the container can tell is readable: garbage bytes, in a file with
        // the right name, and a file that is not there. Both are "this file is no
        // good", carried as the one typed exception.
        using var dir = new TempDir();
        // A name ending in .mp4 means the refusal has to come from the content, not the extension.
        string bad = dir.File("not a clip.mp4");
        // 4096 bytes of a repeating pattern: enough to look like a file, never a valid container.
        File.WriteAllBytes(bad, Enumerable.Range(0, 4096).Select(i => (byte)(i * 31))
            .ToArray());
        ShareTranscoderTests.OnMta(() =>
        {
            var garbage = Check.Throws<ShareTranscodeException>(() => ShareProbe.Read(bad, 1),
                "garbage");
            // The message is passed along so a failing check shows what the probe said.
            Check.Equal(ShareTranscodeFailure.Unsupported, garbage.Kind, garbage.Message);

            var missing = Check.Throws<ShareTranscodeException>(
                () => ShareProbe.Read(dir.File("gone.mp4"), 1), "missing");
            // A missing file gets the same Unsupported kind as garbage, not an IO exception of its
            // own.
            Check.Equal(ShareTranscodeFailure.Unsupported, missing.Kind, missing.Message);
        });
    }

    [UnitTest]
    public static void The_keyframe_interval_is_clamped_like_the_engines_GOP()
    {
        // The keyframe interval is clamped to 0.25-5 s; the probe shows the number
        // that will be applied, never a different one.
        Check.Equal(0.25, ShareProbe.ClampKeyframe(0));
        Check.Equal(0.25, ShareProbe.ClampKeyframe(-3));
        Check.Equal(1.0, ShareProbe.ClampKeyframe(1.0));
        Check.Equal(5.0, ShareProbe.ClampKeyframe(60));
        // NaN falls back to the 1 s default rather than being clamped to either end.
        Check.Equal(1.0, ShareProbe.ClampKeyframe(double.NaN),
            "unreadable = the 1 s default");
        // Positive infinity clamps to the top of the range, unlike NaN.
        Check.Equal(5.0, ShareProbe.ClampKeyframe(double.PositiveInfinity));
    }

    [UnitTest]
    public static void A_frame_rate_comes_from_the_header_or_the_first_sample_gap()
    {
        // Frames per second from the media type's numerator and denominator.
        Check.Equal(60.0, ShareProbe.RateOf(60, 1));
        Check.Near(59.94, ShareProbe.RateOf(60000, 1001), 0.001);
        // No rate in the media type: none, and none from a nonsense ratio.
        Check.Equal(0, ShareProbe.RateOf(0, 1), "no numerator");
        Check.Equal(0, ShareProbe.RateOf(30, 0), "no denominator");
        // 90000 over 1 is treated as no rate, so a timescale read as a rate is not shown as frames
        // per second.
        Check.Equal(0, ShareProbe.RateOf(90000, 1), "an absurd rate is no rate");
        // The first-sample fallback, in 100 ns ticks: a 16.67 ms gap is 60 fps, 33.3
        // is 30; a zero, negative or over-second gap is no frame rate.
        Check.Near(60.0, ShareProbe.FromDelta(166667), 0.01, "16.67 ms = 60 fps");
        // 333333 ticks is 33.33 ms, so 10,000,000 / 333333 gives about 30.
        Check.Near(30.0, ShareProbe.FromDelta(333333), 0.01);
        Check.Equal(0, ShareProbe.FromDelta(0), "the same time twice");
        Check.Equal(0, ShareProbe.FromDelta(-5), "going backwards");
        // 20,000,000 ticks is two seconds, past the one-second ceiling for a frame gap.
        Check.Equal(0, ShareProbe.FromDelta(20000000), "more than a second apart is no frame rate");
        // The label names the resolution by the short side and the rounded rate.
        Check.Equal("720p60", ShareProbe.LabelFor(1280, 720, 59.94));
        // The short side is taken whichever way round width and height are, so 1080x1920 is 1080p.
        Check.Equal("1080p30", ShareProbe.LabelFor(1080, 1920, 30), "a portrait clip is named by its short side");
    }
}
