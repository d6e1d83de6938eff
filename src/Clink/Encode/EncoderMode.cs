namespace Clink.Encode;

/// <summary>The live encoder experiment: off keeps CBR with low latency on. Modes up to
/// <see cref="Vbr"/> keep low latency forced on (<see cref="LiveEncoderTuning.LowLatency"/>).</summary>
internal enum EncoderMode { Off, Vbr, LowLatencyOff, VbrLowLatencyOff }

/// <summary>The encoder's ICodecAPI as the tuning code asks it; results are HRESULTs.</summary>
internal interface ICodecApiPort
{
    bool IsSupported(Guid key);
    int SetU32(Guid key, uint value);
    int SetBool(Guid key, bool value);
    int GetU32(Guid key, out uint value);
    int GetBool(Guid key, out bool value);
    /// <summary>One line on what the encoder says about the key, for the capability report.</summary>
    string Describe(Guid key);
}
