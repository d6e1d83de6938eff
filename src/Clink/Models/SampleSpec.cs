using System;

namespace Clink.Models;

/// <summary>What a clip was meant to contain when it was cut, kept
/// next to the file so a wrong sample explains itself later.</summary>
internal sealed record SampleSpec(
	string Game, SampleScene Scene,
	DateTime Created, double Seconds,
	int TrimOf,
	double StartAt, bool Shared, int Seed)
{
	/// <summary>A second-pass cut of a longer main bank.</summary>
	public bool IsTrim => TrimOf >= 0;
}
