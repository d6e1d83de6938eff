using System;
using System.Collections.Generic;
using System.Globalization;
using Clink.Engine;

namespace Clink.Services;

/// <summary>
/// Plans a size-capped copy of a clip on a resolution/frame-rate/bitrate
/// ladder, and re-plans from the measured output size when an attempt
/// comes out too large.
/// </summary>
internal static class ShareFit
{
	/// <summary>
	/// Caps the attempt counter: NextAttempt returns Failed once a retry would be attempt 4, so at
	/// most three plans are made per clip.
	/// </summary>
	public const int MaxAttempts = 3;

	/// <summary>
	/// Bitrate floor factor of HEVC and AV1 relative to H.264's 1.0.
	/// </summary>
	public const double ModernCodecFloorFactor = 0.7;

	/// <summary>Extra margin applied to the retry bitrate.</summary>
	public const double RetryMargin = 0.97;
	public const double DefaultKeyframeSeconds = 1.0;

	/// <summary>
	/// Tolerance for float noise in floor comparisons and tenth rounding, so a budget of exactly a
	/// rung's floor still selects that rung.
	/// </summary>
	private const double Epsilon = 1e-9;

	private sealed record Rung(int Width, int Height, int Fps, double FloorMbps, string Label);

	private sealed record Ctx(
		int Width,
		int Height,
		double Fps,
		string Codec,
		double Seconds,
		int AudioKbps,
		double KeyframeSeconds,
		long Limit);

	// Fixed short-side tiers with their high-rate and standard-rate
	// floors in Mbps, largest first.
	private static readonly (int SideP, double HighFpsFloor, double BaseFloor)[] s_sides =
	[
		(1080, 5.0, 3.0),
		(720, 2.5, 1.5),
		(480, 1.2, 0.7),
	];

	public static ShareFitResult Plan(
		int sourceWidth,
		int sourceHeight,
		double sourceFps,
		double durationSeconds,
		long sourceBytes,
		long limitBytes,
		string codec = ShareFitModel.Codec,
		int audioKbps = Capabilities.AudioKbps,
		int sourceAudioStreams = 1,
		string? sourceCodec = null,
		double keyframeSeconds = DefaultKeyframeSeconds,
		bool allowRemux = true)
	{
		// No limit: nothing to meet. Already small enough: nothing to fit.
		if (limitBytes <= 0)
		{
			// A non-positive limit means no cap, checked before source size so a zero-byte source
			// with no limit is not an error.
			return ShareFitResult.NoCopyNeeded;
		}

		if (sourceBytes <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(sourceBytes), "source size must be above 0");
		}

		// Size alone decides this, before dimensions, rate and duration are checked, so a fitting
		// source with bad metadata still succeeds.
		if (sourceBytes <= limitBytes)
		{
			return ShareFitResult.NoCopyNeeded;
		}

		if (sourceWidth < 2 || sourceHeight < 2)
		{
			throw new ArgumentOutOfRangeException(nameof(sourceWidth), "source size must be at least 2x2");
		}

		if (!(sourceFps > 0) || double.IsInfinity(sourceFps))
		{
			throw new ArgumentOutOfRangeException(nameof(sourceFps), "frame rate must be above 0");
		}

		if (!(durationSeconds > 0) || double.IsInfinity(durationSeconds))
		{
			throw new ArgumentOutOfRangeException(nameof(durationSeconds), "duration must be above 0");
		}

		codec = NormalizeCodec(codec);
		audioKbps = Math.Max(0, audioKbps);
		var keyframe = ClampKeyframe(keyframeSeconds);
		// Bytes of one audio stream, e.g. 192 kbps for 30 s gives 720,000 bytes.
		double audioBytes = audioKbps * 1000.0 * durationSeconds / 8.0;

		// Remux-only: when the source video plus one re-encoded audio
		// stream fits, the video needs no re-encode.
		double sourceAudioBytes = Math.Max(0, sourceAudioStreams) * audioBytes;
		// Every source audio track is assumed to be at audioKbps, and the rest is counted as
		// video; the result never goes below zero.
		double videoBytesForRemux = Math.Max(0.0, sourceBytes - sourceAudioBytes);
		if (allowRemux && KnownCodec(sourceCodec) == codec)
		{
			double remuxedBytes = videoBytesForRemux + audioBytes;
			// Remux keeps a 5% margin for container overhead, the same margin the budget uses.
			if (remuxedBytes <= limitBytes * Capabilities.TargetHeadroom)
			{
				return new(ShareFitKind.RemuxOnly, null, 0, (long)Math.Round(remuxedBytes));
			}
		}

		var ladder = BuildLadder(sourceWidth, sourceHeight, sourceFps, codec);
		double budgetMbps = BudgetMbps(limitBytes, durationSeconds, audioKbps);

		// Never spend more than the source's own video rate. An HEVC or
		// AV1 source re-encoded to H.264 needs proportionally more bits
		// for the same picture, so its ceiling is scaled up accordingly.
		string? native = KnownCodec(sourceCodec);
		double sourceFloor = (native == "hevc" || native == "av1") && codec == "h264"
			? 1.0 / ModernCodecFloorFactor
			: 1.0;
		// Source video rate floored to 0.1 Mbps, with a 0.5 Mbps minimum; the planned rate never
		// exceeds it on the first attempt.
		double nativeTopMbps = Math.Max(0.5, FloorToTenth(videoBytesForRemux * sourceFloor * 8.0 / durationSeconds / 1e6));

		var ctx = new Ctx(sourceWidth, sourceHeight, sourceFps, codec, durationSeconds, audioKbps, keyframe, limitBytes);
		for (int i = 0; i < ladder.Count; i++)
		{
			// Rungs are ordered best first, so the first whose floor the budget meets is the
			// highest quality that fits.
			if (budgetMbps >= ladder[i].FloorMbps - Epsilon)
			{
				return Planned(ladder, i, Math.Min(budgetMbps, nativeTopMbps), ctx, 1);
			}
		}

		// No rung fits: report the longest length that would fit at the lowest rung.
		return new(ShareFitKind.CantFit, null, MaxSecondsAtLowest(ladder, limitBytes, audioKbps, keyframe, 1.0), 0);
	}

	/// <summary>
	/// The share copy's first step for a probed clip, or (first false) the step after a stream
	/// copy that came out too big, which must re-encode. remuxBytes is the source's audio, which
	/// the planner reckons again from the probed tracks.
	/// </summary>
	public static ShareFitResult Begin(
		double durationSeconds,
		long sourceBytes,
		int audioKbps,
		double remuxBytes,
		long limitBytes,
		bool first,
		double fps,
		ShareProbeResult probe)
	{
		return Plan(probe.Width, probe.Height, fps, durationSeconds, sourceBytes, limitBytes, ShareFitModel.Codec,
			audioKbps, probe.AudioTracks, probe.Codec, probe.KeyframeSeconds, allowRemux: first);
	}

	public static ShareFitResult NextAttempt(ShareFitPlan previous, long actualBytes)
	{
		if (actualBytes <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(actualBytes), "actual size must be above 0");
		}

		// Measured output within the limit ends retries, whatever the attempt number.
		if (actualBytes <= previous.LimitBytes)
		{
			return ShareFitResult.CopyFits;
		}

		var ladder = BuildLadder(previous.SourceWidth, previous.SourceHeight, previous.SourceFps, previous.Codec);
		int attempt = previous.Attempt + 1;
		double durationSeconds = previous.DurationSeconds;
		int audioKbps = previous.AudioKbps;
		double audioBytes = audioKbps * 1000.0 * durationSeconds / 8.0;
		double actualVideoBytes = Math.Max(1.0, actualBytes - audioBytes);
		double previousVideoBytes = previous.VideoBitrateBps * durationSeconds / 8.0;
		// Ratio of measured to planned video bytes, never below 1, so an undershoot never enlarges
		// the length estimate.
		double overshoot = previousVideoBytes > 0.0 ? Math.Max(1.0, actualVideoBytes / previousVideoBytes) : 1.0;
		// The suggested length is also kept under the clip itself: 30 s with a 1 s keyframe
		// interval gives at most 28 s.
		int retryCapSeconds = Math.Min(
			MaxSecondsAtLowest(ladder, previous.LimitBytes, audioKbps, previous.SourceKeyframeSeconds, overshoot),
			(int)Math.Max(
				0,
				Math.Min(
					int.MaxValue,
					Math.Ceiling(durationSeconds - previous.SourceKeyframeSeconds) - 1)));

		if (attempt > MaxAttempts)
		{
			return new(ShareFitKind.Failed, null, retryCapSeconds, 0);
		}

		// Retarget to 95% of the limit, scaled by the measured overshoot
		// and RetryMargin, never higher than the previous rate.
		double retargetVideoBytes = previous.LimitBytes * Capabilities.TargetHeadroom - audioBytes;
		// Example: 2.0 Mbps, 10,000,000-byte limit, 30 s, 192 kbps audio, 11,000,000 bytes out
		// gives 8,780,000 / 10,280,000 x 2.0 x 0.97, floored to 1.6 Mbps.
		double retryMbps = FloorToTenth(previous.VideoMbps * (Math.Max(0.0, retargetVideoBytes) / actualVideoBytes) * RetryMargin);
		retryMbps = Math.Min(retryMbps, previous.VideoMbps);
		// Retries only move down the ladder from the previous rung, never back up.
		int at = Math.Clamp(previous.RungIndex, 0, ladder.Count - 1);
		while (at < ladder.Count && retryMbps < ladder[at].FloorMbps - Epsilon)
		{
			at++;
		}

		if (at >= ladder.Count)
		{
			return new(ShareFitKind.CantFit, null, retryCapSeconds, 0);
		}

		var ctx = new Ctx(previous.SourceWidth, previous.SourceHeight, previous.SourceFps, previous.Codec, durationSeconds, audioKbps, previous.SourceKeyframeSeconds, previous.LimitBytes);
		return Planned(ladder, at, retryMbps, ctx, attempt);
	}

	/// <summary>
	/// Longest clip length whose lowest-rung plan fits the limit.
	/// Zero when even the lowest rung fits for no length.
	/// </summary>
	public static int MaxSecondsFor(
		int sourceWidth,
		int sourceHeight,
		double sourceFps,
		long limitBytes,
		string codec,
		int audioKbps = Capabilities.AudioKbps,
		double keyframeSeconds = DefaultKeyframeSeconds)
	{
		if (sourceWidth < 2 ||
			sourceHeight < 2 ||
			!(sourceFps > 0) ||
			double.IsInfinity(sourceFps) ||
			limitBytes <= 0)
		{
			return 0;
		}

		var ladder = BuildLadder(sourceWidth, sourceHeight, sourceFps, NormalizeCodec(codec));
		return MaxSecondsAtLowest(ladder, limitBytes, Math.Max(0, audioKbps), ClampKeyframe(keyframeSeconds), 1.0);
	}

	private static ShareFitResult Planned(
		IReadOnlyList<Rung> ladder,
		int index,
		double mbps,
		Ctx c,
		int attempt)
	{
		var rung = ladder[index];

		// Video rate capped at 200 Mbps, in whole bits per second.
		long bitsPerSecond = (long)Math.Round(Math.Min(Capabilities.MaxTargetMbps, mbps) * 1e6);

		// Expected output size: video plus audio over the duration.
		long epsilonBytes = (long)Math.Round((bitsPerSecond + (c.AudioKbps * 1000.0)) * c.Seconds / 8.0);

		var plan = new ShareFitPlan(
			rung.Width,
			rung.Height,
			rung.Fps,
			bitsPerSecond / 1e6,
			bitsPerSecond,
			c.Codec,
			epsilonBytes,
			rung.Label,
			c.Width,
			c.Height,
			c.Fps,
			index,
			rung.FloorMbps,
			attempt,
			c.Seconds,
			c.AudioKbps,
			c.KeyframeSeconds,
			c.Limit);
		// The plan carries all source inputs so NextAttempt can rebuild the same ladder without
		// the caller resupplying them.
		return new(ShareFitKind.Plan, plan, 0, 0);
	}

	// Usable video rate for the limit: 95% of it over the duration,
	// minus the audio, floored to 0.1 Mbps and capped at 200 Mbps.
	private static double BudgetMbps(long limitBytes, double seconds, int audioKbps)
	{
		double videoMbps = Capabilities.BitrateMbpsFor((long)(limitBytes * Capabilities.TargetHeadroom), 0, seconds) - (audioKbps / 1000.0);
		return Math.Min(Capabilities.MaxTargetMbps, Math.Max(0.0, FloorToTenth(videoMbps)));
	}

	private static double FloorToTenth(double mbps)
	{
		// Epsilon keeps values like 2.9999999 from flooring to 2.9.
		return Math.Floor((mbps * 10.0) + Epsilon) / 10.0;
	}

	private static double ClampKeyframe(double seconds)
	{
		// NaN falls back to the default; any other value, infinities included, is clamped to 0.25
		// to 5 seconds.
		return double.IsNaN(seconds) ? DefaultKeyframeSeconds : Math.Clamp(seconds, 0.25, 5.0);
	}

	private static int MaxSecondsAtLowest(
		IReadOnlyList<Rung> ladder,
		long limitBytes,
		int audioKbps,
		double keyframeSeconds,
		double overshoot)
	{
		// Solve against the lowest rung's floor rate, scaled by the
		// measured overshoot.
		double lowestMbps = Math.Ceiling((ladder[^1].FloorMbps * 10.0) - Epsilon) / 10.0;
		double bitsPerSecond = (lowestMbps * 1e6 * overshoot) + (audioKbps * 1000.0);
		double usableBits = (long)(limitBytes * Capabilities.TargetHeadroom) * 8.0;
		// One keyframe interval is subtracted as slack. Example: 10,000,000-byte limit, 0.7 Mbps
		// floor, 192 kbps audio, 1 s keyframe gives floor(76,000,000 / 892,000 - 1) = 84 s.
		double maxSeconds = Math.Floor(usableBits / bitsPerSecond - keyframeSeconds);
		return (int)Math.Min(int.MaxValue, Math.Max(0, maxSeconds));
	}

	private static string NormalizeCodec(string codec)
	{
		var normalized = KnownCodec(codec);
		// Unknown or null codecs become h264.
		return normalized is "hevc" or "av1"
			? KnownCodec(codec)!
			: "h264";
	}

	private static string? KnownCodec(string? codec)
	{
		return (codec ?? "").Trim().ToLowerInvariant() switch
		{
			"h264" or "avc" => "h264",
			"hevc" or "h265" => "hevc",
			"av1" => "av1",
			_ => null,
		};
	}

	private static int OutputFps(int rate, int max, int min)
	{
		if (rate <= max)
		{
			return rate;
		}

		// Prefer an exact integer divisor of the source rate that lands
		// between min and max; otherwise fall back to max.
		for (int n = (rate + max - 1) / max; rate / n >= min; n++)
		{
			if (rate % n == 0)
			{
				return rate / n;
			}
		}

		return max;
	}

	private static List<Rung> BuildLadder(
		int width,
		int height,
		double fps,
		string codec)
	{
		// The smaller dimension picks the tier, the larger one follows
		// the source aspect, so a portrait recording keeps its tall shape.
		int shortSide = Math.Max(width, height);
		int longSide = Math.Min(width, height);
		bool portrait = height > width;
		int sourceFps = Math.Max(1, (int)Math.Round(Math.Min(fps, 100000.0), MidpointRounding.AwayFromZero));
		double floorFactor = codec == "h264" ? 1.0 : ModernCodecFloorFactor;
		// Floors scale with this ratio; 1920x1080 gives 1920*9 / (1080*16) = 1.0.
		double aspect = (double)shortSide * 9.0 / ((double)longSide * 16.0);

		// The source's own size becomes an extra tier when below 1080
		// and not one of the fixed tiers; its floors scale with pixel
		// count from the next lower tier, capped at the next higher one.
		int own = Math.Max(2, longSide & -2);
		var tiers = new List<(int Side, double Floor, double Scale)>();
		if (own < 1080 && Array.FindIndex(s_sides, x => x.SideP == own) < 0)
		{
			int below = Array.FindIndex(s_sides, x => x.SideP < own);
			if (below < 0)
			{
				// Below the tiers: scale off the lowest one.
				double q = (double)own / 480 * ((double)own / 480);
				// Floors scale with the square of the side ratio, as pixel count does.
				tiers.Add((own, s_sides[^1].HighFpsFloor * q, s_sides[^1].BaseFloor * q));
			}
			else
			{
				double q = (double)own / s_sides[below].SideP * ((double)own / s_sides[below].SideP);
				tiers.Add((own, Math.Min(s_sides[below].HighFpsFloor * q, s_sides[below - 1].HighFpsFloor), Math.Min(s_sides[below].BaseFloor * q, s_sides[below - 1].BaseFloor)));
			}
		}

		foreach (var t in s_sides)
		{
			// Fixed tiers above the source's size are skipped, so the ladder never upscales.
			if (t.SideP <= own)
			{
				tiers.Add(t);
			}
		}

		// Above 30 fps: every tier at a high output rate first, then the
		// lowest tier at a standard rate as the last resort. Otherwise
		// every tier at a standard rate.
		var pairs = new List<(int Side, double Floor, bool Synthetic)>();
		if (sourceFps > 30)
		{
			foreach (var t in tiers)
			{
				pairs.Add((t.Side, t.Floor, true));
			}

			// The standard-rate last resort has the lowest floor, keeping the ladder's floors
			// falling toward the end. For a 1920x1080 60 fps H.264 source the floors are 5.0, 2.5,
			// 1.2, then 0.7 at 480p.
			pairs.Add((tiers[^1].Side, tiers[^1].Scale, false));
		}
		else
		{
			foreach (var t in tiers)
			{
				pairs.Add((t.Side, t.Scale, false));
			}
		}

		var rungs = new List<Rung>(pairs.Count);
		foreach (var (side, baseFloor, synthetic) in pairs)
		{
			double floor = baseFloor * aspect * floorFactor;
			int rungFps = synthetic ? OutputFps(sourceFps, 60, 48) : OutputFps(sourceFps, 30, 24);

			// At or near the source size, keep the source raster;
			// otherwise take the tier for the smaller dimension and
			// derive the larger one from the source aspect, rounded
			// to an even number.
			int w;
			int h;
			// Within one pixel of the source size the source raster is kept, so near-matches are
			// not rescaled by a pixel.
			if (side >= longSide - 1)
			{
				w = Math.Max(2, longSide & -2);
				h = Math.Max(2, shortSide & -2);
			}
			else
			{
				w = side;
				h = Math.Max(2, 2 * (int)Math.Round((double)shortSide * side / longSide / 2.0, MidpointRounding.AwayFromZero));
			}

			// Width and height are swapped back for landscape sources so the rung keeps the source
			// orientation.
			int lw = portrait ? w : h;
			int lh = portrait ? h : w;

			rungs.Add(new(lw, lh, rungFps, floor, side.ToString(CultureInfo.InvariantCulture) + "p" + rungFps.ToString(CultureInfo.InvariantCulture)));
		}

		return rungs;
	}
}
