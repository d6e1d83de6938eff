/*
 * Checks the Share planner by feeding ShareFit.Plan and ShareFit.NextAttempt hand-worked inputs
 * and comparing each ShareFitResult field with an exact expected value. Sizes are in decimal
 * bytes. Each expected byte estimate here equals (video bps + audio bps) × seconds / 8, for
 * example (3,100,000 + 192,000) × 45 / 8 = 18,517,500. The retry tests start from FirstPlan and
 * pass a plan back into NextAttempt with the size the copy actually reached, so the attempt count,
 * limit and duration carry from one call to the next. The last test reruns a fixed set of samples
 * under de-DE and restores the thread's cultures afterwards.
 */
using System;
using System.Globalization;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The Share planner, on numbers worked out by hand.
/// </summary>
internal static class ShareFitTests {
    /// <summary>
    /// A decimal megabyte, so 20 * Mb is the 20,000,000 that plans report back as LimitBytes.
    /// </summary>
    private const long Mb = 1_000_000;

    /// <summary>Plans an H.264 copy with the default audio settings.</summary>
    private static ShareFitResult PlanH264(int w, int h, double fps, double seconds, long sourceBytes, long limit)
        => ShareFit.Plan(w, h, fps, seconds, sourceBytes, limit);

    /// <summary>
    /// Fails the test unless the result is of kind Plan and carries a plan, then returns that plan;
    /// the ! relies on the NotNull check above having passed.
    /// </summary>
    private static ShareFitPlan Planned(ShareFitResult r) {
        Check.Equal(ShareFitKind.Plan, r.Kind);
        Check.NotNull(r.Plan);
        return r.Plan!;
    }

    /// <summary>
    /// Checks label, size, rate and bitrate together. Mbps is compared with a tolerance, while the
    /// integer bps must equal Mbps × 1e6 after Math.Round, which absorbs any binary fraction the
    /// product leaves.
    /// </summary>
    private static void Expect(ShareFitPlan p, int w, int h, int fps, double mbps, string label) {
        Check.Equal(label, p.Label);
        Check.Equal(w, p.Width);
        Check.Equal(h, p.Height);
        Check.Equal(fps, p.Fps);
        Check.Near(mbps, p.VideoMbps, 1e-9, "video Mbps");
        Check.Equal((long)Math.Round(mbps * 1e6), p.VideoBitrateBps, "video bps");
    }

    /// <summary>
    /// The budget is 20,000,000 × 8 / 45 ≈ 3.56 Mbps for video and audio together. 3.1 Mbps of
    /// video plus 192 kbps of audio gives 18,517,500 bytes, which is under the limit.
    /// </summary>
    [UnitTest] public static void Twenty_MB_over_45_s_of_1080p60_with_the_Mix_is_720p60_at_3_1_Mbps() {
        ShareFitPlan p = Planned(PlanH264(1920, 1080, 60, 45, 110 * Mb, 20 * Mb));
        Expect(p, 1280, 720, 60, 3.1, "720p60");
        Check.Equal("h264", p.Codec);
        Check.Equal(18_517_500, p.EstimatedBytes);
        Check.Equal(1, p.Attempt);
        Check.Equal(45.0, p.DurationSeconds);
        Check.Equal(192, p.AudioKbps);
        // 1.0 s is the source keyframe interval a plan records when none is passed in.
        Check.Equal(1.0, p.SourceKeyframeSeconds);
        Check.Equal(20_000_000, p.LimitBytes);
    }

    [UnitTest] public static void A_source_at_or_under_the_limit_needs_no_copy() {
        // A source at or under the limit gets NoCopyNeeded, so equality counts as fitting.
        Check.Equal(ShareFitKind.NoCopyNeeded, PlanH264(1920, 1080, 60, 45, 20 * Mb - 100_000, 20 * Mb).Kind, "under");
        Check.Equal(ShareFitKind.NoCopyNeeded, PlanH264(1920, 1080, 60, 45, 20 * Mb, 20 * Mb).Kind, "exactly at the limit");
        // No limit set: any size is fine, even with no duration.
        Check.Equal(ShareFitKind.NoCopyNeeded, PlanH264(1920, 1080, 60, 0, 99 * Mb, 0).Kind, "no limit");
        // A limit of 0 means no limit, and it is tested before any input is validated, so even
        // all-zero input is not refused.
        Check.Equal(ShareFitKind.NoCopyNeeded, PlanH264(0, 0, 0, 0, 0, 0).Kind, "no limit, nothing known");
        // A result that needs no copy carries no plan.
        Check.Null(PlanH264(1920, 1080, 60, 45, 10 * Mb, 20 * Mb).Plan);
    }

    /// <summary>
    /// Width or height of 1 is refused, matching the rule that planned sides are even and at least
    /// 2.
    /// </summary>
    [UnitTest] public static void Input_that_cant_be_planned_for_is_refused_when_a_copy_is_needed() {
        // Each is submitted with a source that exceeds the limit; the planner must refuse rather than guess.
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1080, 60, 0, 99 * Mb, 20 * Mb), "duration 0");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1080, 60, double.NaN, 99 * Mb, 20 * Mb), "duration NaN");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1080, 0, 45, 99 * Mb, 20 * Mb), "fps 0");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1080, double.NaN, 45, 99 * Mb, 20 * Mb), "fps NaN");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1080, double.PositiveInfinity, 45, 99 * Mb, 20 * Mb), "fps infinite");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(0, 1080, 60, 45, 99 * Mb, 20 * Mb), "width 0");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 0, 60, 45, 99 * Mb, 20 * Mb), "height 0");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1, 1080, 60, 45, 99 * Mb, 20 * Mb), "width 1");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1, 60, 45, 99 * Mb, 20 * Mb), "height 1");
        // Source bytes must be positive once a copy is needed.
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1080, 60, 45, 0, 20 * Mb), "source bytes 0");
        Check.Throws<ArgumentOutOfRangeException>(() => PlanH264(1920, 1080, 60, 45, -5, 20 * Mb), "source bytes negative");
    }

    [UnitTest] public static void Dimensions_stay_even_and_at_least_2() {
        Expect(Planned(PlanH264(2, 1000, 60, 45, 150 * Mb, 20 * Mb)), 2, 1000, 60, 3.1, "2p60");
        // Odd sides are rounded down to the even number below (3 → 2, 1001 → 1000). The label uses
        // the short side, hence 2p60.
        Expect(Planned(PlanH264(3, 1001, 60, 45, 150 * Mb, 20 * Mb)), 2, 1000, 60, 3.1, "2p60");
    }

    [UnitTest] public static void A_30_fps_source_gets_30_fps_rungs() {
        // At 20 MB a 30 fps source keeps 1080p at 3.1 Mbps, where the 60 fps source in the first
        // test had to drop to 720p. At 14 MB it falls to 720p at 2.1 Mbps, and 24 fps is kept as
        // it is.
        Expect(Planned(PlanH264(1920, 1080, 30, 45, 110 * Mb, 20 * Mb)), 1920, 1080, 30, 3.1, "1080p30");
        Expect(Planned(PlanH264(1920, 1080, 30, 45, 110 * Mb, 14 * Mb)), 1280, 720, 30, 2.1, "720p30");
        Expect(Planned(PlanH264(1920, 1080, 24, 45, 110 * Mb, 14 * Mb)), 1280, 720, 24, 2.1, "720p24");
        // Standard non-integer rates count as their integer neighbours.
        Expect(Planned(PlanH264(1920, 1080, 29.97, 45, 110 * Mb, 20 * Mb)), 1920, 1080, 30, 3.1, "1080p30");
        // 59.94 counts as 60, so it follows the 60 fps ladder down to 720p60.
        Expect(Planned(PlanH264(1920, 1080, 59.94, 45, 110 * Mb, 20 * Mb)), 1280, 720, 60, 3.1, "720p60");
    }

    [UnitTest] public static void Sources_over_60_fps_are_cut_evenly_and_odd_rates_keep_their_own_rate_on_the_fast_rungs() {
        // Anything above 60 is divided evenly: 120 → 60, 144 → 48, 90 → 60; 50 keeps its own rate.
        Expect(Planned(PlanH264(1920, 1080, 50, 45, 110 * Mb, 20 * Mb)), 1280, 720, 50, 3.1, "720p50");
        Expect(Planned(PlanH264(1920, 1080, 120, 45, 110 * Mb, 20 * Mb)), 1280, 720, 60, 3.1, "720p60");
        Expect(Planned(PlanH264(1920, 1080, 144, 45, 110 * Mb, 20 * Mb)), 1280, 720, 48, 3.1, "720p48");
        Expect(Planned(PlanH264(1920, 1080, 90, 45, 110 * Mb, 20 * Mb)), 1280, 720, 60, 3.1, "720p60");
        // On the bottom rung the rate drops to 25, 24 or 30.
        Expect(Planned(PlanH264(1920, 1080, 50, 139, 700 * Mb, 20 * Mb)), 854, 480, 25, 0.9, "480p25");
        Expect(Planned(PlanH264(1920, 1080, 48, 139, 700 * Mb, 20 * Mb)), 854, 480, 24, 0.9, "480p24");
        Expect(Planned(PlanH264(1920, 1080, 120, 139, 700 * Mb, 20 * Mb)), 854, 480, 30, 0.9, "480p30");
        Expect(Planned(PlanH264(1920, 1080, 144, 139, 700 * Mb, 20 * Mb)), 854, 480, 24, 0.9, "480p24");
        Expect(Planned(PlanH264(1920, 1080, 165, 139, 700 * Mb, 20 * Mb)), 854, 480, 30, 0.9, "480p30");
    }

    [UnitTest] public static void The_60_fps_ladder_ends_at_480p60_then_480p30() {
        // At 100 s the 60 fps ladder has reached 480p60 at 1.3 Mbps. At 139 s even that is too
        // much, and the rate halves to 480p30 at 0.9 Mbps.
        Expect(Planned(PlanH264(1920, 1080, 60, 100, 110 * Mb, 20 * Mb)), 854, 480, 60, 1.3, "480p60");
        Expect(Planned(PlanH264(1920, 1080, 60, 139, 110 * Mb, 20 * Mb)), 854, 480, 30, 0.9, "480p30");
    }

    [UnitTest] public static void An_ultrawide_gets_even_dimensions_and_a_higher_floor() {
        ShareFitPlan p = Planned(PlanH264(3440, 1440, 60, 45, 150 * Mb, 20 * Mb));
        // Scaled to 480 high, the width is 3440 × 480 / 1440 = 1146.67, kept as the even 1146. At
        // 720 and 1080 the widths come out exact (1720 and 2580).
        Expect(p, 1146, 480, 60, 3.1, "480p60");
        Check.Near(1.6125, p.FloorMbps, 1e-9);
        // At 33 MB a 16:9 source keeps 1080p60 at 5.3 Mbps, while the ultrawide on the same budget
        // is held to 720p60.
        Expect(Planned(PlanH264(1920, 1080, 60, 45, 150 * Mb, 33 * Mb)), 1920, 1080, 60, 5.3, "1080p60");
        Expect(Planned(PlanH264(3440, 1440, 60, 45, 150 * Mb, 33 * Mb)), 1720, 720, 60, 5.3, "720p60");
        Expect(Planned(PlanH264(3440, 1440, 60, 45, 150 * Mb, 50 * Mb)), 2580, 1080, 60, 8.2, "1080p60");
    }

    [UnitTest] public static void The_floor_of_an_ultrawide_is_rounded_up_to_a_tenth_for_the_trim_hint() {
        // Most this source can go is 126 s.
        Check.Equal(126, ShareFit.MaxSecondsFor(3440, 1440, 60, 20 * Mb, "h264", 192));
        // 127 s is past the 126 s hint and still fits: the 480p30 floor of 0.940625 Mbps is
        // rounded up to 1.0, the bitrate chosen here. At 128 s the result is CantFit.
        ShareFitPlan p = Planned(PlanH264(3440, 1440, 60, 127, 700 * Mb, 20 * Mb));
        Expect(p, 1146, 480, 30, 1.0, "480p30");
        Check.Near(0.940625, p.FloorMbps, 1e-9);
        // 128 s no longer fits
        Check.Equal(ShareFitKind.CantFit, PlanH264(3440, 1440, 60, 128, 700 * Mb, 20 * Mb).Kind);
    }

    [UnitTest] public static void A_4_3_source_has_lower_floors() {
        // At 25 MB a 4:3 source keeps 1080p60 at 4.0 Mbps with a 3.75 floor, where a 16:9 source
        // on the same budget drops to 720p60. At 20 MB the 4:3 source reaches 720p60 as 960 × 720.
        ShareFitPlan p = Planned(PlanH264(1440, 1080, 60, 45, 150 * Mb, 25 * Mb));
        Expect(p, 1440, 1080, 60, 4.0, "1080p60");
        Check.Near(3.75, p.FloorMbps, 1e-9);
        Expect(Planned(PlanH264(1920, 1080, 60, 45, 150 * Mb, 25 * Mb)), 1280, 720, 60, 4.0, "720p60");
        Expect(Planned(PlanH264(1440, 1080, 60, 45, 150 * Mb, 20 * Mb)), 960, 720, 60, 3.1, "720p60");
    }

    [UnitTest] public static void A_720p_source_is_never_upscaled() {
        // Even with budget for 8.2 Mbps the 720p source stays 720p, and 1281 × 721 is rounded down
        // to 1280 × 720.
        Expect(Planned(PlanH264(1280, 720, 60, 45, 150 * Mb, 50 * Mb)), 1280, 720, 60, 8.2, "720p60");
        Expect(Planned(PlanH264(1281, 721, 60, 45, 150 * Mb, 50 * Mb)), 1280, 720, 60, 8.2, "720p60");
        // A source below 480p is kept at its own size
        Expect(Planned(PlanH264(640, 360, 60, 45, 150 * Mb, 20 * Mb)), 640, 360, 60, 3.1, "360p60");
    }

    [UnitTest] public static void An_in_between_source_keeps_its_own_size_when_the_limit_allows() {
        // At 50 MB the 1600 × 900 source stays whole, with a 3.90625 floor. At 1000 MB it gets the
        // same 168.6 Mbps as a 1080p copy, and at 20 MB and 60 fps it drops to 720p60.
        ShareFitPlan p = Planned(PlanH264(1600, 900, 60, 45, 150 * Mb, 50 * Mb));
        Expect(p, 1600, 900, 60, 8.2, "900p60");
        Check.Near(3.90625, p.FloorMbps, 1e-9);
        Expect(Planned(PlanH264(1600, 900, 60, 45, 1200 * Mb, 1000 * Mb)), 1600, 900, 60, 168.6, "900p60");
        Expect(Planned(PlanH264(1600, 900, 60, 45, 150 * Mb, 20 * Mb)), 1280, 720, 60, 3.1, "720p60");
        // at 30 fps the same source is kept whole
        Expect(Planned(PlanH264(1600, 900, 30, 45, 150 * Mb, 20 * Mb)), 1600, 900, 30, 3.1, "900p30");
        // A source just short of 1080 high (1920 × 1078) gets a floor of about 5.0093 Mbps.
        Check.Near(5.0093, Planned(PlanH264(1920, 1078, 60, 45, 150 * Mb, 50 * Mb)).FloorMbps, 1e-3);
    }

    [UnitTest] public static void Odd_sizes_under_480p_are_made_even_and_have_a_30_fps_rung() {
        // A landscape source is made even: 641x361 → 640 wide, 360 high.
        Expect(Planned(PlanH264(641, 361, 60, 45, 150 * Mb, 20 * Mb)), 640, 360, 60, 3.1, "360p60");
        // 639x359: both odd sides made even → 638x358. A taller-than-wide clip is named by its short side.
        Expect(Planned(PlanH264(639, 359, 60, 45, 150 * Mb, 20 * Mb)), 638, 358, 60, 3.1, "358p60");
        // At 200 s even these small frames drop to 30 fps at 0.5 Mbps. The portrait case swaps the
        // sides and keeps the same label.
        Expect(Planned(PlanH264(641, 361, 60, 200, 700 * Mb, 20 * Mb)), 640, 360, 30, 0.5, "360p30");
        Expect(Planned(PlanH264(361, 641, 60, 200, 700 * Mb, 20 * Mb)), 360, 640, 30, 0.5, "360p30");
    }

    [UnitTest] public static void A_portrait_source_is_named_by_its_short_side() {
        // In portrait, 720p60 is 720x1280
        Expect(Planned(PlanH264(1080, 1920, 60, 45, 110 * Mb, 20 * Mb)), 720, 1280, 60, 3.1, "720p60");
        // With 50 MB the portrait source keeps its full 1080 × 1920.
        Expect(Planned(PlanH264(1080, 1920, 60, 45, 110 * Mb, 50 * Mb)), 1080, 1920, 60, 8.2, "1080p60");
    }

    [UnitTest] public static void A_clip_too_long_for_the_limit_cant_fit_and_says_how_long_would() {
        // 600 s can't fit in 20 MB on any rung, so no plan comes back, only the 169 s hint, which
        // MaxSecondsFor gives as well.
        ShareFitResult r = PlanH264(1920, 1080, 60, 600, 700 * Mb, 20 * Mb);
        Check.Equal(ShareFitKind.CantFit, r.Kind);
        Check.Null(r.Plan);
        // the most this source can go
        Check.Equal(169, r.MaxSeconds);
        Check.Equal(169, ShareFit.MaxSecondsFor(1920, 1080, 60, 20 * Mb, "h264", 192));
        // …and a clip of about that length still fits
        Expect(Planned(PlanH264(1920, 1080, 60, 170, 700 * Mb, 20 * Mb)), 854, 480, 30, 0.7, "480p30");
        // The 169 s hint sits one second below the longest clip that still plans (170 s, at 480p30
        // and 0.7 Mbps); 171 s is refused.
        Check.Equal(ShareFitKind.CantFit, PlanH264(1920, 1080, 60, 171, 700 * Mb, 20 * Mb).Kind);
    }

    [UnitTest] public static void The_trim_hint_allows_for_the_source_keyframe_interval() {
        // A longer keyframe interval shortens the hint.
        ShareFitResult r = ShareFit.Plan(1920, 1080, 60, 600, 700 * Mb, 20 * Mb, "h264", 192, keyframeSeconds: 2.5);
        // Hints by keyframe interval from these cases: 0 s → 170, 1 s (the default, also used for
        // NaN) → 169, 2.5 s → 167, 10 s → 165.
        Check.Equal(167, r.MaxSeconds);
        Check.Equal(167, ShareFit.MaxSecondsFor(1920, 1080, 60, 20 * Mb, "h264", 192, keyframeSeconds: 2.5));
        // …a clip a little past it still fits, one further on doesn't
        Check.Equal(ShareFitKind.Plan, ShareFit.Plan(1920, 1080, 60, 169.5, 700 * Mb, 20 * Mb, "h264", 192, keyframeSeconds: 2.5).Kind);
        // With a 2.5 s interval a 169.5 s clip still plans and a 170.5 s clip does not, although
        // the hint says 167.
        Check.Equal(ShareFitKind.CantFit, ShareFit.Plan(1920, 1080, 60, 170.5, 700 * Mb, 20 * Mb, "h264", 192, keyframeSeconds: 2.5).Kind);
        // A 10 s keyframe interval shortens it further
        Check.Equal(165, ShareFit.MaxSecondsFor(1920, 1080, 60, 20 * Mb, "h264", 192, keyframeSeconds: 10));
        // No keyframe spacing at all
        Check.Equal(170, ShareFit.MaxSecondsFor(1920, 1080, 60, 20 * Mb, "h264", 192, keyframeSeconds: 0));
        // A corrupt reading falls back to the default rather than invalidating the plan
        Check.Equal(169, ShareFit.MaxSecondsFor(1920, 1080, 60, 20 * Mb, "h264", 192, keyframeSeconds: double.NaN));
    }

    [UnitTest] public static void One_GB_over_45_s_of_a_1440p60_source_is_capped_at_1080p60() {
        ShareFitPlan p = Planned(PlanH264(2560, 1440, 60, 45, 1200 * Mb, 1000 * Mb));
        Expect(p, 1920, 1080, 60, 168.6, "1080p60");
        // (168,600,000 + 192,000) × 45 / 8 = 949,455,000. The 1440p source is held at 1080p even
        // though the budget is large.
        Check.Equal(949_455_000, p.EstimatedBytes);
    }

    [UnitTest] public static void HEVC_and_AV1_floors_are_70_percent_of_the_H264_ones() {
        // At 25 MB H.264 passes over 1080p60 and settles on 720p60 at 4.0 Mbps. HEVC and AV1,
        // whose 1080p60 floor is 3.5 Mbps, keep 1080p60 at the same rate, and HEVC's lower floors
        // also lengthen the 20 MB hint to 218 s against H.264's 169.
        Expect(Planned(PlanH264(1920, 1080, 60, 45, 110 * Mb, 25 * Mb)), 1280, 720, 60, 4.0, "720p60");
        foreach (string codec in new[] { "hevc", "av1" }) {
            ShareFitPlan p = Planned(ShareFit.Plan(1920, 1080, 60, 45, 110 * Mb, 25 * Mb, codec));
            Expect(p, 1920, 1080, 60, 4.0, "1080p60");
            Check.Equal(codec, p.Codec);
            Check.Near(3.5, p.FloorMbps, 1e-9);
        }
        // Max duration uses the codec's own floors
        Check.Equal(218, ShareFit.MaxSecondsFor(1920, 1080, 60, 20 * Mb, "hevc", 192));
        Check.Equal("h264", Planned(ShareFit.Plan(1920, 1080, 60, 45, 110 * Mb, 25 * Mb, "vp9")).Codec); // unsupported → h264
    }

    [UnitTest] public static void A_different_audio_rate_changes_the_budget() {
        // The positional arguments are target codec, audio kbps, source audio streams, source
        // codec and keyframe seconds. With 576 kbps of audio the video share shrinks from 3.1 to
        // 2.8 Mbps at 20 MB.
        Expect(Planned(ShareFit.Plan(1920, 1080, 60, 45, 110 * Mb, 20 * Mb, "h264", 576, 1, null, 1.0, allowRemux: true)), 1280, 720, 60, 2.8, "720p60");
    }

    // ---- Source codec and the remux shortcut -------------------------------------------------------

    // A 45 s source of 22.275 MB with five audio tracks.
    private const long FiveTrackBytes = 22_275_000;

    [UnitTest] public static void An_H264_source_whose_video_fits_with_just_the_Mix_is_only_remuxed() {
        // Dropping the extra audio tracks is enough; re-encoding would only lose quality.
        ShareFitResult r = ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "h264", 192, sourceAudioStreams: 5,
                                          sourceCodec: "h264");
        Check.Equal(ShareFitKind.RemuxOnly, r.Kind);
        Check.Null(r.Plan);
        // RemuxOnly carries no plan, only an estimate. That estimate is the source less four of
        // its five tracks at 192 kbps: 22,275,000 − 4 × 192,000 × 45 / 8 = 17,955,000, under 20
        // MB.
        Check.Equal(17_955_000, r.EstimatedBytes);

        // "H264" is still an H.264 source.
        Check.Equal(ShareFitKind.RemuxOnly,
            ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "h264", 192, 5, "H264").Kind);
        // A source and target that are both HEVC also qualify for a remux; an HEVC source sent to
        // H.264 further down is re-encoded instead.
        Check.Equal(ShareFitKind.RemuxOnly,
            ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "hevc", 192, 5, "hevc").Kind);

        // A larger source, or one whose audio is not kept, is re-encoded.
        long oneTrack = (long)27.9e6;
        // 27.9 MB less the same 4,320,000 bytes of extra audio is 23,580,000, still over 20 MB, so
        // a re-encode is planned.
        Check.Equal(ShareFitKind.Plan,
            ShareFit.Plan(1920, 1080, 60, 45, oneTrack, 20 * Mb, "h264", 192, 5, "h264").Kind);
        // allowRemux: false forces a re-encode even when a remux would fit.
        Check.Equal(ShareFitKind.Plan,
            ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "h264", 192, 5, "h264", 1, allowRemux: false).Kind);
    }

    [UnitTest] public static void A_source_in_another_codec_is_re_encoded_at_no_more_than_its_own_bitrate() {
        // An HEVC source going to H.264 gets the ordinary 720p60 at 3.1 Mbps, with the same
        // estimate as the first test.
        ShareFitPlan p = Planned(ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "h264", 192, 5, "hevc"));
        Expect(p, 1280, 720, 60, 3.1, "720p60");
        Check.Equal(3_100_000, p.VideoBitrateBps);
        Check.Equal(18_517_500, p.EstimatedBytes);
        // An unknown or unsupported source codec
        p = Planned(ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "h264", 192, 5, null));
        // 3.0 Mbps equals the video part of the remux estimate: 17,955,000 × 8 / 45 = 3,192,000
        // bps, less 192,000 for the audio.
        Expect(p, 1280, 720, 60, 3.0, "720p60");
        p = Planned(ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "h264", 192, 5, "vp9"));
        Expect(p, 1280, 720, 60, 3.0, "720p60");
        // …and HEVC from an H.264 source
        p = Planned(ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "hevc", 192, 5, "h264"));
        // The same 3.0 Mbps limit applies to an HEVC copy of an H.264 source.
        Expect(p, 1280, 720, 60, 3.0, "720p60");
        Check.Equal("hevc", p.Codec);
    }

    // The first plan for 110 MB of 1080p60 at a 20 MB limit.
    private static ShareFitPlan FirstPlan() => Planned(PlanH264(1920, 1080, 60, 45, 110 * Mb, 20 * Mb));

    [UnitTest] public static void An_overshoot_within_the_rung_lowers_the_bitrate_by_the_formula() {
        // A 21 MB result on a 20 MB limit keeps the rung and lowers video from 3.1 to 2.7 Mbps, so
        // (2,700,000 + 192,000) × 45 / 8 = 16,267,500. Limit and duration carry over, and the
        // attempt count rises to 2.
        ShareFitPlan p = Planned(ShareFit.NextAttempt(FirstPlan(), 21 * Mb));
        Expect(p, 1280, 720, 60, 2.7, "720p60");
        Check.Equal(2, p.Attempt);
        Check.Equal(16_267_500, p.EstimatedBytes);
        Check.Equal(20 * Mb, p.LimitBytes);
        Check.Equal(45.0, p.DurationSeconds);
    }

    [UnitTest] public static void An_overshoot_below_the_floor_steps_down_a_rung() {
        // A 26 MB overshoot calls for a bitrate below the 720p60 floor, so the plan moves to
        // 480p60 at 2.1 Mbps, giving 12,892,500 bytes. 60 MB drives it past 480p60 to 480p30.
        ShareFitPlan p = Planned(ShareFit.NextAttempt(FirstPlan(), 26 * Mb));
        Expect(p, 854, 480, 60, 2.1, "480p60");
        Check.Equal(12_892_500, p.EstimatedBytes);
        Check.Equal(2, p.Attempt);

        Expect(Planned(ShareFit.NextAttempt(FirstPlan(), 60 * Mb)), 854, 480, 30, 0.9, "480p30");
    }

    [UnitTest] public static void A_30_fps_source_steps_down_to_720p30_on_a_retry() {
        ShareFitPlan first = Planned(PlanH264(1920, 1080, 30, 45, 110 * Mb, 20 * Mb));
        Expect(first, 1920, 1080, 30, 3.1, "1080p30");
        // A 30 fps source steps from 1080p30 to 720p30 at 2.7 Mbps, with the same bitrate and
        // estimate as the 60 fps retry above.
        ShareFitPlan p = Planned(ShareFit.NextAttempt(first, 21 * Mb));
        Expect(p, 1280, 720, 30, 2.7, "720p30");
        Check.Equal(16_267_500, p.EstimatedBytes);
    }

    [UnitTest] public static void A_retry_that_would_need_less_than_the_lowest_floor_cant_fit() {
        // At 200 MB, ten times the limit, no rung is left, so the result is CantFit with a 17 s
        // hint instead of a plan.
        ShareFitResult r = ShareFit.NextAttempt(FirstPlan(), 200 * Mb);
        Check.Equal(ShareFitKind.CantFit, r.Kind);
        Check.Null(r.Plan);
        Check.Equal(17, r.MaxSeconds);
    }

    [UnitTest] public static void The_hint_after_a_failed_retry_allows_for_the_overshoot_and_stays_under_the_clips_length() {
        ShareFitPlan plan = Planned(PlanH264(1920, 1080, 60, 170, 700 * Mb, 20 * Mb));
        Expect(plan, 854, 480, 30, 0.7, "480p30");
        ShareFitResult r = ShareFit.NextAttempt(plan, 20_100_000);
        Check.Equal(ShareFitKind.CantFit, r.Kind);
        // The 170 s plan overshot by 100,000 bytes. The new 159 s hint is shorter than both the
        // 169 s first-pass hint and the clip itself.
        Check.Equal(159, r.MaxSeconds);
    }

    [UnitTest] public static void The_fourth_attempt_fails() {
        ShareFitPlan first = Planned(ShareFit.NextAttempt(FirstPlan(), 26 * Mb));
        ShareFitPlan second = Planned(ShareFit.NextAttempt(first, 20_500_000));
        Expect(second, 854, 480, 60, 1.8, "480p60");
        Check.Equal(3, second.Attempt);
        Check.Equal(11_205_000, second.EstimatedBytes);
        // Two retries bring the plan to attempt 3 at 480p60 and 1.8 Mbps. One more overshoot
        // yields Failed rather than a fourth plan, with a 43 s hint below the 45 s clip.
        ShareFitResult last = ShareFit.NextAttempt(second, 21 * Mb);
        Check.Equal(ShareFitKind.Failed, last.Kind);
        Check.Null(last.Plan);
        Check.Equal(43, last.MaxSeconds);
    }

    /// <summary>
    /// NextAttempt returns CopyFits when the reported size is at or under the limit, and it refuses
    /// a size of zero or less.
    /// </summary>
    [UnitTest] public static void A_copy_that_fits_is_reported_as_CopyFits_and_a_bad_size_is_refused() {
        // A copy under the limit fits
        Check.Equal(ShareFitKind.CopyFits, ShareFit.NextAttempt(FirstPlan(), 20 * Mb - 500_000).Kind);
        // …up to and including the target itself: a limit is a maximum, not a target to exceed
        Check.Equal(ShareFitKind.CopyFits, ShareFit.NextAttempt(FirstPlan(), 20 * Mb).Kind, "exactly at the limit");
        // A source already under the limit needs no copy at all
        Check.Equal(ShareFitKind.NoCopyNeeded, ShareFit.Plan(1920, 1080, 60, 45, 20 * Mb - 500_000, 20 * Mb).Kind);
        // …and the two kinds cannot be mistaken for one another
        Check.NotEqual(ShareFitKind.NoCopyNeeded, ShareFitKind.CopyFits);
        // Garbage in, ArgumentOutOfRangeException out
        Check.Throws<ArgumentOutOfRangeException>(() => ShareFit.NextAttempt(FirstPlan(), 0), "zero bytes");
        Check.Throws<ArgumentOutOfRangeException>(() => ShareFit.NextAttempt(FirstPlan(), -1), "negative bytes");
    }

    private static ShareFitResult[] SampleResults() {
        // The samples cover plans, frame-rate labels, CantFit, remux, a codec change and two
        // retries. first is planned from the same inputs as element 0, so both retries start from
        // a known plan.
        ShareFitPlan first = Planned(PlanH264(2560, 1440, 59.94, 73.5, 300 * Mb, 50 * Mb));
        return new[] {
            PlanH264(2560, 1440, 59.94, 73.5, 300 * Mb, 50 * Mb),
            PlanH264(1920, 1080, 29.97, 45, 110 * Mb, 20 * Mb),
            PlanH264(1920, 1080, 144, 139, 700 * Mb, 20 * Mb),
            PlanH264(1920, 1080, 60, 600, 700 * Mb, 20 * Mb),
            ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "h264", 192, 5, "h264"),
            ShareFit.Plan(1920, 1080, 60, 45, FiveTrackBytes, 20 * Mb, "av1", 192, 5, sourceCodec: "hevc"),
            ShareFit.NextAttempt(first, 55 * Mb),
            ShareFit.NextAttempt(first, 400 * Mb),
        };
    }

    [UnitTest] public static void The_planner_gives_the_same_answer_every_time_in_any_culture() {
        ShareFitResult[] reference = SampleResults();
        // Element 1 is the 29.97 fps case, whose label must read 1080p30.
        Check.Equal("1080p30", Planned(reference[1]).Label);

        // Rerunning proves determinism; the culture swap proves there is no culture anywhere in it.
        Check.Equal(reference, SampleResults(), "same culture");
        // Both cultures are saved so the finally block can put them back; otherwise de-DE would
        // stay set on this thread for the tests that follow.
        CultureInfo original = CultureInfo.CurrentCulture, originalUi = CultureInfo.CurrentUICulture;
        try {
            var de = new CultureInfo("de-DE");
            // Checks that de-DE really uses a decimal comma; without one the culture swap would
            // prove nothing about number formatting.
            Check.Equal(",", de.NumberFormat.NumberDecimalSeparator, "the test culture uses a decimal comma");
            CultureInfo.CurrentCulture = de;
            CultureInfo.CurrentUICulture = de;
            ShareFitResult[] inDe = SampleResults();
            Check.Equal(reference, inDe, "de-DE");
            Check.Equal("1080p30", Planned(inDe[1]).Label);
            // Element 2 is the 144 fps, 139 s case, labelled 480p24 as in the frame-rate test.
            Check.Equal("480p24", Planned(inDe[2]).Label);
        } finally {
            CultureInfo.CurrentCulture = original;
            CultureInfo.CurrentUICulture = originalUi;
        }
    }
}
