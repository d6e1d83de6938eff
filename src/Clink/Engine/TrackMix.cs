using System.Linq;

namespace Clink.Engine;

/// <summary>One source track's share of a mix: the source track index and its gain.</summary>
internal readonly record struct MixInput(int Track, float Gain);

/// <summary>What one output track of a clip becomes: dropped, copied from its source at volume Gain (Sum null), or
/// rendered from the sum of the listed source tracks, each counting at its own Gain, with Gain as the master volume.
/// An empty Sum is silence.</summary>
internal readonly record struct TrackMix(bool Include, float Gain, MixInput[]? Sum = null);
