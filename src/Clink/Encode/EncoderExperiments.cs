using System.Text;
using Clink.Native;

namespace Clink.Encode;

// CODECAPI controls for exploring live-encode quality. Modes:
//
//   vbr                peak-constrained VBR at the encoder bitrate, ceiling VbrPeakFactor times that bitrate
//   lowlatency-off     CBR, low latency mode off
//   vbr-lowlatency-off both
//
// The rate-control keys can be set before the media types are offered (ApplyBeforeTypes); Apply sets the
// keys again once the encoder has started and reports what it accepted.
static internal class EncoderExperiments
{
    // VBR ceiling is this factor times the target bitrate (the constrained ceiling CBR doesn't have).
    public const double VbrPeakFactor = 1.5;
    public const uint QualityVsSpeed = 66u;

    public static string Name(EncoderMode m) => m switch
    {
        EncoderMode.Vbr => "vbr",
        EncoderMode.LowLatencyOff => "lowlatency-off",
        EncoderMode.VbrLowLatencyOff => "vbr-lowlatency-off",
        _ => "off",
    };

    public static (EncoderMode Mode, string? ErrorText) Parse(string? value)
    {
        // Null, blank and differently cased values all normalize before matching; empty means off.
        string s = (value ?? "").Trim().ToLowerInvariant();
        switch (s)
        {
            case "": case "off": return (EncoderMode.Off, null);
            case "vbr": return (EncoderMode.Vbr, null);
            case "lowlatency-off": return (EncoderMode.LowLatencyOff, null);
            case "vbr-lowlatency-off": return (EncoderMode.VbrLowLatencyOff, null);
            // The retired mode maps to off with a warning rather than silently ignoring a still-set value.
            case "vbr-bframes": return (EncoderMode.Off, "Encoder experiment 'vbr-bframes' was retired (B-frames are not available); using off. Use vbr-lowlatency-off instead");
        }
        // Unknown values are cut to 40 characters plus "..." to keep the warning short.
        string shown = s.Length <= 40 ? s : s[..40] + "...";
        return (EncoderMode.Off, "Unknown encoder experiment '" + shown + "'; using off");
    }

    // The live tuning, or null when the resolved mode is off.
    public static LiveEncoderTuning? Resolve(string? setting, bool sizeTargetActive)
    {
        var (mode, warn) = Parse(setting);
        if (warn != null) Log.Warn(warn);
        return mode == EncoderMode.Off ? null : new LiveEncoderTuning(mode, sizeTargetActive, 0);
    }

    // Under VBR the ring is sized for the peak rate rather than the configured one.
    public static double RingMbps(double configuredMbps, AppliedTuning? applied) =>
        applied is { Vbr: true } ? applied.PeakMbps : configuredMbps;

    static readonly Dictionary<Guid, string> s_names = new()
    {
        [KnownGuids.CODECAPI_AVEncCommonRateControlMode] = "RateControlMode",
        [KnownGuids.CODECAPI_AVEncCommonMeanBitRate] = "MeanBitRate",
        [KnownGuids.CODECAPI_AVEncCommonMaxBitRate] = "MaxBitRate",
        [KnownGuids.CODECAPI_AVEncMPVGOPSize] = "GOPSize",
        [KnownGuids.CODECAPI_AVEncMPVDefaultBPictureCount] = "BPictureCount",
        [KnownGuids.CODECAPI_AVLowLatencyMode] = "LowLatencyMode",
        [KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed] = "QualityVsSpeed",
    };
    static string N(Guid key) => s_names.TryGetValue(key, out var n) ? n : key.ToString();

    static readonly HashSet<string> s_probeLogged = new();

    // Applies the tuning on a started encoder; the returned record is what the status/diag line reports. A null
    // tuning is the pre-experiment behaviour: CBR with low latency on. When qvsSetBeforeTypes is given, the
    // QualityVsSpeed knob was already set ahead of the media types, so it is not set again here and the
    // reported value is what it read back then.
    public static AppliedTuning? Apply(ICodecApiPort port, VideoEncoderConfig cfg, LiveEncoderTuning? tuning,
        uint? qvsSetBeforeTypes = null, QvsBeforeTypesResult? qvsBefore = null)
    {
        // When QualityVsSpeed was set before the media types, report its read-back only if that
        // set succeeded; otherwise the value is unknown and stays null.
        uint? qvs = qvsSetBeforeTypes == null ? QualityVsSpeed : (qvsBefore?.SetHr >= 0 ? qvsBefore.ReadBack : null);
        // Keyframe interval in frames, at least 1: 30 fps with 2 seconds gives 60; 0.5 fps with 1
        // second rounds to 1 rather than 0.
        uint gop = (uint)Math.Max(1, Math.Round(cfg.Fps * cfg.GopSeconds));
        uint bitrate = cfg.BitrateBps;
        if (tuning is null)
        {
            // Mode 0 is CBR, with mean and max both at the target, so the encoder has no headroom
            // above it.
            SetUnchecked(port, KnownGuids.CODECAPI_AVEncCommonRateControlMode, 0u);
            SetUnchecked(port, KnownGuids.CODECAPI_AVEncCommonMeanBitRate, bitrate);
            SetUnchecked(port, KnownGuids.CODECAPI_AVEncCommonMaxBitRate, bitrate);
            SetUnchecked(port, KnownGuids.CODECAPI_AVEncMPVGOPSize, gop);
            // B-frames are set to 0 explicitly.
            SetUnchecked(port, KnownGuids.CODECAPI_AVEncMPVDefaultBPictureCount, 0u);
            var onHr = port.SetBool(KnownGuids.CODECAPI_AVLowLatencyMode, true);
            if (onHr < 0) Log.Warn($"ICodecAPI {KnownGuids.CODECAPI_AVLowLatencyMode} = True not accepted (0x{(uint)onHr:X8})");
            if (qvsSetBeforeTypes == null)
                SetUnchecked(port, KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, QualityVsSpeed);
            return new AppliedTuning(EncoderMode.Off, false, bitrate, bitrate, true, 0, qvs, gop, null, null, "");
        }
        var fallbacks = new List<string>();
        string probe = ProbeReport(port, cfg);
        bool firstSession;
        // Add returns true only for the first codec seen in this process, so the probe is logged
        // once per codec; the lock covers concurrent sessions.
        lock (s_probeLogged) firstSession = s_probeLogged.Add(cfg.Codec);
        if (firstSession) Log.Info($"Encoder capability probe ({cfg.CodecName}):\n{probe}");
        bool vbr = tuning.WantsVbr;
        // A size target relies on CBR, so the combination stays CBR.
        if (vbr && tuning.ForceCbr) { vbr = false; Log.Info($"Encoder experiment {Name(tuning.Mode)}: a size target is set, so the encoder stays CBR"); }
        // Worked example: 8,000,000 bps gives a 12,000,000 bps ceiling.
        uint peak = PeakOf(bitrate);
        // 1 = peak-constrained VBR, 0 = CBR
        var vbrHr = Checked(port, KnownGuids.CODECAPI_AVEncCommonRateControlMode, vbr ? 1u : 0u);
        // If VBR mode is not confirmed (including Unverified), mode is forced back to CBR so the
        // reported record matches what was asked of the encoder.
        if (vbr && vbrHr != Outcome.Ok) { fallbacks.Add($"rate mode VBR not applied ({vbrHr}), using CBR"); vbr = false; Checked(port, KnownGuids.CODECAPI_AVEncCommonRateControlMode, 0u); }
        Checked(port, KnownGuids.CODECAPI_AVEncCommonMeanBitRate, bitrate);
        var maxHr = Checked(port, KnownGuids.CODECAPI_AVEncCommonMaxBitRate, vbr ? peak : bitrate);
        // Unverified does not trigger the fallback here: a ceiling that was set but can't be read
        // back is kept.
        if (vbr && maxHr is Outcome.Unsupported or Outcome.Rejected or Outcome.Differs)
        {
            // Without the ceiling VBR is not wanted: fall back to CBR.
            fallbacks.Add($"max bitrate not accepted ({maxHr}), using CBR");
            vbr = false;
            Checked(port, KnownGuids.CODECAPI_AVEncCommonRateControlMode, 0u);
            // The max bitrate is set back to the target so CBR isn't left with the VBR ceiling.
            Checked(port, KnownGuids.CODECAPI_AVEncCommonMaxBitRate, bitrate);
        }
        Checked(port, KnownGuids.CODECAPI_AVEncMPVGOPSize, gop);
        var bHr = Checked(port, KnownGuids.CODECAPI_AVEncMPVDefaultBPictureCount, tuning.BFrames, out uint bReadBack);
        // Report what the encoder reads back when it took the value; otherwise report the
        // requested count.
        uint bfTarget = (bHr is Outcome.Ok or Outcome.Differs) ? bReadBack : tuning.BFrames;
        string bfNote = bHr == Outcome.Differs ? $"reads back {bReadBack}" : bHr == Outcome.Ok ? "ok" : bHr.ToString().ToLowerInvariant();
        // Low latency off only counts as applied when the encoder accepts it and reads it back as off.
        bool llWanted = tuning.LowLatency, llApplied = true;
        var llHr = port.SetBool(KnownGuids.CODECAPI_AVLowLatencyMode, llWanted);
        if (llHr < 0) Log.Warn($"ICodecAPI LowLatencyMode = {llWanted} not accepted (0x{(uint)llHr:X8})");
        if (!llWanted)
        {
            // Checks run in order: a rejected set, then an unreadable value, then a value still
            // on; only a read-back of off clears llApplied.
            if (llHr < 0) fallbacks.Add("low latency stays on (not accepted)");
            else if (port.GetBool(KnownGuids.CODECAPI_AVLowLatencyMode, out bool llVal) < 0) fallbacks.Add("low latency stays on (could not be read back)");
            else if (llVal) fallbacks.Add("low latency stays on (reads back on)");
            else llApplied = false;
        }
        // Skipped when set before the types, so the earlier read-back stays what is reported.
        if (qvsSetBeforeTypes == null)
            Checked(port, KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, QualityVsSpeed);
        string? fallback = fallbacks.Count == 0 ? null : string.Join("; ", fallbacks);
        var applied = new AppliedTuning(tuning.Mode, vbr, bitrate, vbr ? peak : bitrate, llApplied, bfTarget, qvs, gop, fallback, probe, bfNote);
        Log.Info($"Encoder experiment: requested {tuning}; applied {applied.Describe()}" + (fallback != null ? $"; fallback: {fallback}" : ""));
        return applied;
    }

    // The first half: the rate-control keys, set before the media types are offered, plus low latency.
    // Keys the encoder does not accept here are logged and set again by Apply after the media types.
    public static void ApplyBeforeTypes(ICodecApiPort port, VideoEncoderConfig cfg, LiveEncoderTuning tuning)
    {
        // Failures here are logged and swallowed; Apply sets every key again afterwards.
        try
        {
            // Same VBR decision as Apply before its fallbacks, so both passes request the same
            // rate mode.
            bool vbr = tuning.WantsVbr && !tuning.ForceCbr;
            uint bitrate = cfg.BitrateBps, peak = PeakOf(bitrate);
            PreSet(port, KnownGuids.CODECAPI_AVEncCommonRateControlMode, vbr ? 1u : 0u);
            PreSet(port, KnownGuids.CODECAPI_AVEncCommonMeanBitRate, bitrate);
            PreSet(port, KnownGuids.CODECAPI_AVEncCommonMaxBitRate, vbr ? peak : bitrate);
            int llHr = port.SetBool(KnownGuids.CODECAPI_AVLowLatencyMode, tuning.LowLatency);
            if (llHr < 0) Log.Info($"ICodecAPI LowLatencyMode = {tuning.LowLatency} before the media types: not accepted (0x{(uint)llHr:X8}); it is set again after them");
        }
        catch (Exception ex) { Log.Warn("Encoder experiment: setting before the media types failed: " + ex.Message); }
    }

    // QualityVsSpeed before the media types; the result records the set's HRESULT and the value read back.
    public static QvsBeforeTypesResult ApplyQualityVsSpeedBeforeTypes(ICodecApiPort port, uint value)
    {
        // hr and back0 start as E_FAIL, so an exception before a call returns leaves the result
        // marked failed with no read-back.
        int hr = unchecked((int)0x80004005), back0 = hr;
        uint read = 0;
        try
        {
            hr = port.SetU32(KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, value);
            back0 = port.GetU32(KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, out read);
        }
        catch (Exception ex) { Log.Warn("ICodecAPI QualityVsSpeed before the media types: " + ex.Message); }
        if (hr < 0) Log.Warn($"ICodecAPI QualityVsSpeed = {value} before the media types not accepted (0x{(uint)hr:X8})");
        // ReadBack is null when the read failed, so a stale zero is never reported.
        var result = new QvsBeforeTypesResult(value, hr, back0 < 0 ? null : read);
        Log.Info($"ICodecAPI QualityVsSpeed = {value} before the media types: SetValue 0x{(uint)hr:X8}, reads back {result.ReadBack?.ToString() ?? "n/a"}");
        return result;
    }

    static void PreSet(ICodecApiPort port, Guid key, uint value)
    {
        int hr = port.SetU32(key, value);
        if (hr < 0) Log.Info($"ICodecAPI {N(key)} = {value} before the media types: not accepted (0x{(uint)hr:X8}); it is set again after them");
    }

    /// <summary>
    /// Clamped to uint.MaxValue so a large target cannot overflow on cast: 3,000,000,000 bps times
    /// 1.5 would exceed it.
    /// </summary>
    static uint PeakOf(uint bitrate) => (uint)Math.Min(uint.MaxValue, Math.Round(bitrate * VbrPeakFactor));

    // Skips unsupported keys; warns only on a real failure.
    static void SetUnchecked(ICodecApiPort port, Guid key, uint value)
    {
        if (!port.IsSupported(key)) return;
        int hr = port.SetU32(key, value);
        if (hr < 0) Log.Warn($"ICodecAPI {key} = {value} not accepted (0x{(uint)hr:X8})");
    }

    enum Outcome { Ok, Unsupported, Rejected, Differs, Unverified }

    static Outcome Checked(ICodecApiPort port, Guid key, uint value) => Checked(port, key, value, out _);

    /// <summary>
    /// back is 0 unless the read succeeded; callers use it only for Ok or Differs.
    /// </summary>
    static Outcome Checked(ICodecApiPort port, Guid key, uint value, out uint back)
    {
        back = 0;
        if (!port.IsSupported(key)) { Log.Info($"ICodecAPI {N(key)} is not supported"); return Outcome.Unsupported; }
        int hr = port.SetU32(key, value);
        if (hr < 0) { Log.Warn($"ICodecAPI {N(key)} = {value} not accepted (0x{(uint)hr:X8})"); return Outcome.Rejected; }
        // A set that succeeded but can't be read back is Unverified, distinct from Ok.
        if (port.GetU32(key, out back) < 0) return Outcome.Unverified;
        if (back != value) { Log.Warn($"ICodecAPI {N(key)} = {value} reads back as {back}"); return Outcome.Differs; }
        return Outcome.Ok;
    }

    // Capability report: for each tuning key, what the encoder's Describe returns (support, modifiability,
    // range and enumerated values). Logged on the first experiment run per codec per process.
    static string ProbeReport(ICodecApiPort port, VideoEncoderConfig cfg)
    {
        var sb = new StringBuilder();
        foreach (var key in new[] { KnownGuids.CODECAPI_AVEncCommonRateControlMode, KnownGuids.CODECAPI_AVEncCommonMaxBitRate,
            KnownGuids.CODECAPI_AVEncMPVDefaultBPictureCount,
            KnownGuids.CODECAPI_AVLowLatencyMode })
        {
            string line; try { line = port.Describe(key); } catch (Exception ex) { line = "probe failed: " + ex.Message; }
            sb.Append("  ").Append(N(key)).Append(": ").AppendLine(line);
        }
        return sb.ToString().TrimEnd();
    }
}
