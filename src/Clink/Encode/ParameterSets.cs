/*
 * Holds raw parameter set units, and only HEVC needs a VPS to be complete.
 */
namespace Clink.Encode;

internal sealed class ParameterSets
{
    public byte[]? Vps, Sps, Pps;
    public bool Complete(bool hevc) => Sps != null && Pps != null && (!hevc || Vps != null);
    public ParameterSets Clone() => new() { Vps = Vps, Sps = Sps, Pps = Pps };
}
