namespace Clink.Encode;

// =================================================================
// Strongly-typed result/setting carriers shared by the encoder probe
// and the per-session applier.
// =================================================================

/// <summary>Requested encoder operating point, as a typed value.</summary>
internal sealed record LiveEncoderTuning(
    EncoderMode Mode,
    bool ForceCbr = false,
    uint BFrames = 0)
{
    /// <summary>True when the mode wants VBR rate control.</summary>
    public bool WantsVbr => Mode is EncoderMode.Vbr or EncoderMode.VbrLowLatencyOff;

    /// <summary>True when LowLatencyMode must be forced on.</summary>
    public bool LowLatency => Mode is <= EncoderMode.Vbr;

    /// <summary>
    /// The CBR note appears only when ForceCbr meets a VBR mode; ForceCbr alone changes nothing in
    /// the text.
    /// </summary>
    public override string ToString() => $"{EncoderExperiments.Name(Mode)}{(ForceCbr && WantsVbr ? " (size target: CBR)" : "")}";
}

/// <summary>
/// What got applied to the encoder.
/// </summary>
internal sealed record AppliedTuning(
    EncoderMode Requested,
    bool Vbr,
    uint MeanBps,
    uint MaxBps,
    bool LowLatency,
    uint BFrames,
    uint? QualityVsSpeed,
    uint Gop,
    string? Fallback = null,
    string? Report = null,
    // Post-type-negotiation B-frames state; "" if not observed.
    string BFramesState = "")
{
    /// <summary>Peak (max) target in Mbps.</summary>
    public double PeakMbps => MaxBps / 1_000_000.0;

    /// <summary>
    /// Bit rates are shown in Mbps with up to two decimals; a null QualityVsSpeed prints as n/a.
    /// </summary>
    public string Describe() => $"rate={(Vbr ? "PeakConstrainedVBR" : "CBR")} mean={MeanBps / 1e6:0.##} Mbps max={MaxBps / 1e6:0.##} Mbps lowLatency={(LowLatency ? "on" : "off")} bframes={BFrames} qvs={(QualityVsSpeed is { } q ? q.ToString() : "n/a")} gop={Gop}";
}

/// <summary>Typed result of the QvsBeforeTypes probe.</summary>
internal sealed record QvsBeforeTypesResult(
    uint Requested,
    int SetHr,
    uint? ReadBack);
