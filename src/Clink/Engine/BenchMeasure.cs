namespace Clink.Engine;

// Statistics over the output's bitrate profile: bits per one-second window.
sealed record BitrateProfile(double[] PerSecondMbps, double PeakMbps, double MeanMbps)
{
	public static readonly BitrateProfile Empty = new([], 0, 0);

	public int Seconds => PerSecondMbps.Length;

	// 1.0 for perfectly constant rate; above 1.0 once peaks pull
	// ahead of the mean; 0 when nothing measurable was produced.
	public double PeakOverMean => MeanMbps > 0 ? PeakMbps / MeanMbps : 0;

	// `samples` are (DTS in 100 ns, container bytes). The final window is
	// dropped: a half-empty final window reads as a bitrate drop that isn't there.
	public static BitrateProfile Compute(IReadOnlyList<(long Dts100ns, int Bytes)> samples, long window100ns = 10_000_000)
	{
		// A non-positive window would divide by zero when bucketing.
		if (samples.Count == 0 || window100ns <= 0) return Empty;
		long first = long.MaxValue, last = long.MinValue;
		foreach (var s in samples) { first = Math.Min(first, s.Dts100ns); last = Math.Max(last, s.Dts100ns); }
		// Window count spans first to last DTS inclusive; e.g. DTS 0 to 2.5 s with 1 s windows
		// gives 2 + 1 = 3 windows.
		var windows = (last - first) / window100ns + 1;
		// With a single window, dropping the last one would leave nothing to average.
		if (windows < 2) return Empty;
		var buckets = new long[windows];
		// Samples need not be in DTS order; first and last come from a full scan, so every index
		// lands in range.
		foreach (var s in samples) buckets[(s.Dts100ns - first) / window100ns] += s.Bytes;
		var seconds = window100ns / 1e7;
		var mbps = new double[windows - 1];
		// Bytes to megabits, divided by window length in seconds; e.g. 750,000 bytes in a 1 s
		// window is 6 Mbps.
		for (var i = 0; i < mbps.Length; i++) mbps[i] = buckets[i] * 8.0 / 1e6 / seconds;
		return new BitrateProfile(mbps, mbps.Max(), mbps.Average());
	}
}

// Whether VBR was requested, and whether it took effect.
readonly record struct VbrVerdict(bool Applicable, bool TookEffect, string Note);

// The judgments a bench measurement rests on. Pure, so they can be
// exercised without an encoder.
static class BenchChecks
{
	// Tight enough to tell a real VBR stream from run-to-run rate noise.
	public const double VbrPeakOverMeanMin = 1.05;
	public const string DidNotTakeEffect = "VBR did not take effect";

	public static VbrVerdict JudgeVbr(bool vbrRequested, bool vbrApplied, string? fallback, BitrateProfile profile)
	{
		if (!vbrRequested) return new(false, true, "n/a (CBR mode)");
		if (!vbrApplied) return new(true, false, $"{DidNotTakeEffect}: the encoder fell back to CBR ({fallback ?? "no reason given"})");
		// One complete second gives peak equal to mean, so the ratio test would always fail; too
		// short is reported as not taking effect.
		if (profile.Seconds < 2)
			return new(true, false, $"{DidNotTakeEffect}: not judged, only {profile.Seconds} complete second(s) of output (need 2)");
		// Strictly above 1.05 x mean; e.g. mean 10 Mbps needs a peak over 10.5 Mbps.
		var enough = profile.PeakMbps > profile.MeanMbps * VbrPeakOverMeanMin;
		return enough
			? new(true, true, $"ok: peak 1 s {profile.PeakMbps:0.##} Mbps = x{profile.PeakOverMean:0.###} the mean {profile.MeanMbps:0.##} Mbps")
			: new(true, false, $"{DidNotTakeEffect}: peak 1 s {profile.PeakMbps:0.##} Mbps is not above {VbrPeakOverMeanMin:0.##} x the mean {profile.MeanMbps:0.##} Mbps (x{profile.PeakOverMean:0.###})");
	}
}
