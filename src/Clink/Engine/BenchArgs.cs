using Clink.Encode;

namespace Clink.Engine;

// Parsed `clink bench` arguments.
sealed record BenchArgs(string Reference, string OutFolder, string Codec, IReadOnlyList<double> Mbps,
	IReadOnlyList<EncoderMode> Modes, double? Seconds, double KeyframeSeconds = 1, bool Quality = false);
