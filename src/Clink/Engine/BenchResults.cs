/*
 * Plain mutable holders for the outcome of one bench run. BenchRunResult carries the run's
 * identity, frame counts, timings, per-second bitrate profile and VBR verdict. It nests the
 * reference description, the requested and applied rate settings and the quality-vs-speed readings
 * as separate nullable objects. String properties start out empty, so an instance that has not
 * been filled in holds no null strings apart from those declared nullable.
 */
using System.Text.Json.Serialization;
using Clink.Encode;

namespace Clink.Engine;

sealed class BenchRunResult
{
	public string Name { get; set; } = "";
	public string ClinkVersion { get; set; } = "";

	// The bitrate the bench requested.
	public double RequestedMbps { get; set; }
	public string Mode { get; set; } = "";
	public string Codec { get; set; } = "";

	public string Reference { get; set; } = "";
	public BenchReferenceInfo? ReferenceInfo { get; set; }

	// Which GPU the encode ran on.
	public string AdapterName { get; set; } = "";
	public string AdapterLuid { get; set; } = "";

	public double? SecondsLimit { get; set; }
	public double KeyframeSeconds { get; set; }
	public int Width { get; set; }
	public int Height { get; set; }
	public uint Fps { get; set; }
	public double SourceFps { get; set; }

	public BenchRequestedInfo? Requested { get; set; }
	public BenchAppliedInfo? Applied { get; set; }
	public BenchQvsInfo? QualityVsSpeed { get; set; }

	public string OutputFile { get; set; } = "";
	public long DecodedFrames { get; set; }
	public long FramesIn { get; set; }
	public long FramesOut { get; set; }
	public long Dropped { get; set; }

	// Distinct from Dropped.
	public long FramesHeldAtEnd { get; set; }
	public long MaxFramesInFlight { get; set; }
	public string Encoder { get; set; } = "";

	public double MaxWaitForRoomMs { get; set; }

	public int OutOfOrderOutputs { get; set; }

	public double DurationSeconds { get; set; }
	public long FileSizeBytes { get; set; }
	public double AchievedMbps { get; set; }
	public double FileMbps { get; set; }

	// The per-second bitrate profile of the output.
	public double[] PerSecondMbps { get; set; } = [];
	public int ProfileSeconds { get; set; }

	public double PeakMbps1s { get; set; }
	public double MeanMbps1s { get; set; }
	public double PeakOverMean { get; set; }

	/// <summary>
	/// These three line up with the Applicable, TookEffect and Note fields of VbrVerdict. For a CBR
	/// run, BenchChecks.JudgeVbr reports not applicable but took effect, with the note "n/a (CBR
	/// mode)".
	/// </summary>
	public bool VbrApplicable { get; set; }
	public bool VbrTookEffect { get; set; }
	public string VbrVerdict { get; set; } = "";

	public double EncodeWallSeconds { get; set; }
	public double FeedSeconds { get; set; }
	public double EncodeSpeedFps { get; set; }

	public string? Error { get; set; }
}

sealed class BenchAppliedInfo
{
	public string Rate { get; set; } = "";
	public double MeanMbps { get; set; }
	public double MaxMbps { get; set; }
	public bool LowLatency { get; set; }
	public uint BFrames { get; set; }
	public string BFramesState { get; set; } = "";

	// null when quality-vs-speed was unsupported or refused.
	public uint? QualityVsSpeed { get; set; }
	public uint Gop { get; set; }
	/// <summary>
	/// BenchChecks.JudgeVbr takes a nullable fallback reason of this kind and prints "no reason
	/// given" when it is null.
	/// </summary>
	public string? Fallback { get; set; }
	public string? CapabilityReport { get; set; }
}

// `Stage` says where the value was set; `ReadBack` is what was read after streaming started.
sealed class BenchQvsInfo
{
	public string Stage { get; set; } = "";
	public uint? Requested { get; set; }
	public uint? ReadBack { get; set; }
	public string? SetResult { get; set; }

	/// <summary>
	/// Each null value prints as "n/a". For example, Requested 50 at Stage "init" with ReadBack
	/// null gives "qvs requested 50 at init, reads back n/a after streaming started".
	/// </summary>
	public string Describe() =>
		$"qvs requested {Requested?.ToString() ?? "n/a"} at {Stage}, reads back {ReadBack?.ToString() ?? "n/a"} after streaming started";
}

sealed class BenchRequestedInfo
{
	public bool Vbr { get; set; }
	public double MeanMbps { get; set; }
	public double MaxMbps { get; set; }
	public bool LowLatency { get; set; }
}

sealed class BenchReferenceInfo
{
	public int Width { get; set; }
	public int Height { get; set; }
	public double Fps { get; set; }
	public string Codec { get; set; } = "";
	public long FileBytes { get; set; }
	public double DurationSeconds { get; set; }
	public double OverallMbps { get; set; }

	// Whether the reference carries Clink's own branding.
	public bool ClinkBrand { get; set; }
}
