using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Clink.Encode;
using Clink.Engine;
using Clink.Native;
using Clink.Services.Localization;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dxgi;

namespace Clink.Services
{
    /// <summary>One codec row from the GPU probe.</summary>
    /// <param name="Id">Settings/engine key: "h264", "hevc", "av1".</param>
    /// <param name="Name">Display name ("H.264").</param>
    /// <param name="DescriptionKey">Catalog key of the one-line trade-off, e.g. smaller file, Discord compatibility.</param>
    /// <param name="Supported">True when a hardware encoder MFT exists for the encoder adapter.</param>
    /// <param name="EncoderName">The MFT's friendly name (NVIDIA H.264 Encoder MFT), or null.</param>
    /// <param name="ReasonKey">Catalog key of why unsupported (to show in the UI).</param>
    internal sealed record CodecInfo(string Id, string Name, string DescriptionKey, bool Supported, string EncoderName, string ReasonKey)
    {
        /// <summary>True for the AV1 row, which the UI badges.</summary>
        public bool Experimental => Id == "av1";
        /// <summary>The trade-off line, translated into the current language.</summary>
        public string Description => L.T(DescriptionKey);
        /// <summary>Why the codec is unsupported on this GPU, translated; null when supported.</summary>
        public string? Reason => ReasonKey == null ? null : L.T(ReasonKey);
    }

    /// <summary>One size-target row: id, label key, byte cap and length cap.</summary>
    internal sealed record SizeTargetInfo(string Id, string NameKey, long Bytes, int MaxSeconds)
    {
        /// <summary>The display label, translated into the current language.</summary>
        public string Name => L.T(NameKey);
    }

    /// <summary>What this GPU can encode (cached after the first probe) and
    /// the pure bitrate/size math behind the AUTO-bitrate control and the size target.</summary>
    internal static partial class Capabilities
    {
        public const string NotSupportedReason = "not supported by this GPU";

        /// <summary>
        /// Sydalor tier caps: 200 MB and 600 s free, 2 GB and 3600 s Plus. They are shared with the
        /// size-target rows and with SydalorLimits.
        /// </summary>
        public const long SydalorFreeBytes = 200_000_000;
        public const int SydalorFreeSeconds = 600;
        public const long SydalorPlusBytes = 2_000_000_000;
        public const int SydalorPlusSeconds = 3_600;
        const string FreeLimitText = "Sydalor free uploads are limited to 10 min: trim a full-length clip before sharing it, or shorten the replay length";
        const string PlusLimitText = "Sydalor Plus uploads are limited to 60 min: trim a full-length clip before sharing it, or shorten the replay length";
        /// <summary>
        /// Fixed per-track audio bitrate used in every size estimate.
        /// </summary>
        public const int AudioKbps = 192;
        public const double MinTargetMbps = 0.5;
        /// <summary>Highest video bitrate a size target resolves to.</summary>
        public const double MaxTargetMbps = 200;
        /// <summary>Margin for MP4 overhead and VBR overshoot above the video bitrate target.</summary>
        public const double TargetHeadroom = 0.95;
        /// <summary>
        /// The order matters: EffectiveCodec falls back to the first supported entry.
        /// </summary>
        static readonly (string Id, string Name, string DescriptionKey)[] s_known =
        {
            ("h264", "H.264", "plays everywhere, incl. Discord inline and every browser; biggest files."),
            ("hevc", "HEVC", "~40 % smaller at the same quality; Discord/Chrome may not play it inline, fine for local/archive."),
            ("av1", "AV1", "smallest; needs RTX 40 / RX 7000 / Arc to encode and a recent player. Experimental."),
        };

        static readonly object s_gate = new();
        /// <summary>
        /// Index 0 must stay the "none" row, since SizeTargetFor falls back to it for unknown ids.
        /// </summary>
        static readonly SizeTargetInfo[] s_sizeTargets =
        {
            new("none", "size-target|None", 0, 0),
            new("discord10", "Discord free (20 MB)", 20_000_000, 0),
            new("discord50", "Discord Nitro Basic (50 MB)", 50_000_000, 0),
            new("sydalor200", "Sydalor (200 MB, 10 min)", SydalorFreeBytes, SydalorFreeSeconds),
            new("discord500", "Discord Nitro (1 GB)", 1_000_000_000, 0),
            new("copiumplus", "Sydalor Plus (2 GB, 60 min)", SydalorPlusBytes, SydalorPlusSeconds),
        };
        static IReadOnlyList<CodecInfo>? s_codecs;
        static MonitorInfo? s_monitor;
        static nint s_probedMonitor;

        public static IReadOnlyList<CodecInfo> Codecs
        {
            get
            {
                // One lock covers both the lazy probe and the monitor swap, so concurrent readers
                // never see s_codecs paired with a different s_probedMonitor.
                lock (s_gate)
                {
                    var monitor = s_monitor;
                    if (monitor == null)
                    {
                        // The preferred monitor set by PreferMonitor wins. Otherwise the app's
                        // selection is used, and any failure to read it falls back to probing with
                        // no monitor.
                        try { monitor = AppController.Instance?.SelectedMonitor; }
                        catch { /* best effort */ }
                    }
                    var monitorHandle = monitor?.Handle ?? 0;
                    // Probes again when the monitor changes, because support is judged against the
                    // adapter driving that monitor. A null monitor keys as handle 0.
                    if (s_codecs == null || monitorHandle != s_probedMonitor)
                    {
                        s_codecs = Probe(monitor);
                        s_probedMonitor = monitorHandle;
                    }
                    return s_codecs;
                }
            }
        }

        public static void PreferMonitor(MonitorInfo monitor)
        {
            lock (s_gate)
                s_monitor = monitor;
        }

        public static CodecInfo? Codec(string id)
        {
            var normalized = EngineConfig.NormalizeCodec(id);
            return Codecs.FirstOrDefault(c => c.Id == normalized);
        }
        public static bool IsSupported(string id) => Codec(id)?.Supported ?? false;

        /// <summary>The codec to use: the requested one when supported, else the first supported one (h264 when
        /// nothing on the list is supported, so saving still works), with H.264-only frame sizes promoted to
        /// a supported HEVC encoder (Discord/browsers accept both, HEVC is ~40% smaller).</summary>
        public static string EffectiveCodec(string id, uint width = 0, uint height = 0)
        {
            string effective = EngineConfig.NormalizeCodec(id);
            if (!IsSupported(effective))
                effective = Codecs.FirstOrDefault(c => c.Supported)?.Id ?? "h264";
            // The switch to HEVC happens only after the fallback and only when HEVC is supported.
            // If H.264 can't fit the frame and HEVC is unsupported, the result stays "h264".
            if (effective == "h264" && !Clink.Encode.VideoEncoder.H264Fits(width, height) && IsSupported("hevc"))
                effective = "hevc";
            return effective;
        }

        static unsafe IReadOnlyList<CodecInfo> Probe(MonitorInfo? monitor)
        {
            // Probe against the adapter driving the monitor; without one, any adapter's encoder counts.
            LUID luid = default;
            bool haveAdapter = false;
            var monitorAdapterName = "any adapter";
            if (monitor != null)
            {
                try
                {
                    haveAdapter = TryGetAdapterLuid(monitor.Handle, out luid, out monitorAdapterName);
                }
                catch (Exception ex)
                {
                    Log.Warn("Codec probe: adapter lookup: " + ex.Message); // DXGI best effort, fall back to any adapter
                }
            }
            var result = new List<CodecInfo>(s_known.Length);
            foreach (var (id, name, desc) in s_known)
            {
                string? encoderName = null;
                string? reason = null;
                try
                {
                    // Sits inside the per-codec try, so a Media Foundation startup failure marks
                    // that codec unsupported instead of aborting the whole probe.
                    Mf.EnsureStarted();
                    var subtype = VideoEncoder.SubtypeFor(id);
                    // When the monitor's adapter isn't found, a null LUID is passed, so any
                    // adapter's hardware encoder counts as support.
                    LUID? probedLuid = haveAdapter ? luid : null;
                    encoderName = VideoEncoder.FindHardwareEncoder(subtype, probedLuid);
                    if (encoderName == null)
                        reason = NotSupportedReason;
                }
                catch (Exception ex)
                {
                    reason = NotSupportedReason;
                    Log.Warn($"Codec probe {name}: {ex.Message}");
                }
                // Supported depends only on whether an encoder name was found, and ReasonKey is
                // set exactly when it wasn't.
                result.Add(new CodecInfo(id, name, desc, encoderName != null, encoderName, reason));
                Log.Info($"Codec {name} ({monitorAdapterName}): {encoderName ?? reason}{(id == "av1" && encoderName != null ? " (experimental)" : "")}");
            }
            return result;
        }

        internal static unsafe bool TryGetAdapterLuid(nint hmonitor, out LUID luid, out string name)
        {
            luid = default;
            name = "";
            var iid = IDXGIFactory1.IID_Guid;
            void* raw;
            ComUtil.Check(PInvoke.CreateDXGIFactory1(&iid, &raw), "CreateDXGIFactory1");
            var factory = (IDXGIFactory1*)raw;
            try
            {
                for (uint a = 0; ; a++)
                {
                    IDXGIAdapter1* adapter;
                    // The enumeration ends at the first failed index (DXGI reports not-found past
                    // the last adapter). The same holds for the outputs below.
                    if (factory->EnumAdapters1(a, &adapter).Failed)
                        break;
                    try
                    {
                        for (uint o = 0; ; o++)
                        {
                            IDXGIOutput* output;
                            if (adapter->EnumOutputs(o, &output).Failed)
                                break;
                            DXGI_OUTPUT_DESC oDesc;
                            // The output is released before its monitor handle is compared, so the
                            // early return below leaks no output.
                            output->GetDesc(&oDesc);
                            output->Release();
                            // Returns the first adapter that has an output on this monitor. The
                            // finally block still releases that adapter on return.
                            if ((nint)oDesc.Monitor.Value == hmonitor)
                            {
                                DXGI_ADAPTER_DESC1 ad;
                                adapter->GetDesc1(&ad);
                                luid = ad.AdapterLuid;
                                name = ad.Description.ToString();
                                return true;
                            }
                        }
                    }
                    finally { adapter->Release(); }
                }
                // False when no adapter drives the monitor. luid then stays default and name stays
                // empty.
                return false;
            }
            finally { factory->Release(); }
        }

        /// <summary>Rough encoded bytes (video plus audio tracks) at this bitrate for this length.</summary>
        public static long EstimateBytes(double bitrateMbps, int audioTracks, double seconds)
            => (long)Math.Round((Math.Max(0, bitrateMbps) * 1_000_000.0 + Math.Max(0, audioTracks) * AudioKbps * 1_000.0) * Math.Max(0, seconds) / 8.0);

        /// <summary>Video bitrate (Mbps) whose encoded output fits <paramref name="targetBytes"/> at this length,
        /// minus the audio share. 0 or less when the audio tracks alone exceed the target.</summary>
        public static double BitrateMbpsFor(long targetBytes, int audioTracks, double seconds)
        {
            // Returns 0 for a non-positive length instead of dividing by zero.
            if (seconds <= 0) return 0;
            // Subtracts each audio track's fixed 192 kbps from the total bits per second. Example:
            // 20 MB over 60 s is 2,666,667 bps, minus 192,000 for one track, giving ≈ 2.47 Mbps.
            double bits = targetBytes * 8.0 / seconds - Math.Max(0, audioTracks) * AudioKbps * 1_000.0;
            return bits / 1_000_000.0; // may be <= 0
        }

        public static long RingBytesFor(double bitrateMbps, int seconds)
            => RingStore.BytesFor(bitrateMbps, seconds);
        public static int RingSecondsFor(double bitrateMbps, long ringBytes)
            => RingStore.SecondsFor(bitrateMbps, ringBytes);

        public static long PhysicalRamBytes() => RingStore.PhysicalRamBytes();
        /// <summary>Largest RAM budget for the replay buffer.</summary>
        public static long MaxRingBytes() => RingStore.MaxBytes();

        /// <summary>Configured upload size targets shown in Settings/tray; None means no per-clip cap.</summary>
        public static IReadOnlyList<SizeTargetInfo> SizeTargets => s_sizeTargets;

        public static SizeTargetInfo SizeTargetFor(string? id)
        {
            // Trimmed and matched case-insensitively, so " Sydalor200 " resolves to the same row as
            // "sydalor200".
            var normalized = (id ?? "").Trim();
            foreach (var target in s_sizeTargets)
                if (string.Equals(target.Id, normalized, StringComparison.OrdinalIgnoreCase))
                    return target;
            // Null, blank or unknown ids map to the first row, "none", which has no byte or length
            // cap.
            return s_sizeTargets[0];
        }

        /// <summary>Target file size in bytes for one of the size-target ids; 0 for None/unknown.</summary>
        public static long SizeTargetBytes(string? target) => SizeTargetFor(target).Bytes;

        public static string SizeTargetName(string? target) => SizeTargetFor(target).Name;

        /// <summary>The per-file size and length caps of a Sydalor upload, with a status-message label naming the tier
        /// and both limits: the free tier, or Sydalor Plus when <paramref name="plus"/> is set.</summary>
        public static (long Bytes, int Seconds, string Label) SydalorLimits(bool plus) => plus
            ? (SydalorPlusBytes, SydalorPlusSeconds, L.T("Sydalor Plus's limit ({size} / {minutes} min)", ("size", FormatBytes(SydalorPlusBytes)), ("minutes", SydalorPlusSeconds / 60)))
            : (SydalorFreeBytes, SydalorFreeSeconds, L.T("Sydalor's free limit ({size} / {minutes} min)", ("size", FormatBytes(SydalorFreeBytes)), ("minutes", SydalorFreeSeconds / 60)));

        /// <summary>True for the Sydalor size targets.</summary>
        public static bool IsSydalorTarget(string? target)
        {
            var id = SizeTargetFor(target).Id;
            return id == "sydalor200" || id == "copiumplus";
        }

        /// <summary>The requested length clamped to the target's length cap, or the requested length
        /// for targets without a length cap.</summary>
        public static int FitSeconds(string? target, int seconds)
        {
            int cap = SizeTargetFor(target).MaxSeconds;
            // A MaxSeconds of 0 means no length cap. Example: sydalor200 turns 900 s into 600 s,
            // while discord50 keeps 900.
            return cap > 0 ? Math.Min(seconds, cap) : seconds;
        }

        /// <summary>The constraint string for a size target with a length cap; null for a target without one or one the requested
        /// length never reaches. A full-length replay at exactly the cap gets the longer text that spells out the
        /// shorten-by-setting escape hatch.</summary>
        static string? LengthLimit(SizeTargetInfo target, int seconds)
        {
            // No text for uncapped targets or for replays shorter than the cap.
            if (target.MaxSeconds <= 0 || seconds < target.MaxSeconds) return null;
            bool atBoundary = seconds == target.MaxSeconds;
            // Every capped target other than copiumplus gets the free-tier wording.
            if (target.Id != "copiumplus") return atBoundary ? L.T("Sydalor free uploads are limited to 10 min: trim a full-length clip before sharing it, or shorten the replay length (a 10:00 replay saves a hair over 10 min)") : L.T(FreeLimitText);
            return atBoundary ? L.T("Sydalor Plus uploads are limited to 60 min: trim a full-length clip before sharing it, or shorten the replay length (a 60:00 replay saves a hair over 60 min)") : L.T(PlusLimitText);
        }

        /// <summary>Actionable clip-duration limit joined to the budget status with the standard " - " separator; just status when there is no length cap.</summary>
        static string WithLimit(string status, string? limit) => limit == null ? status : L.T("{status} - {limit}", ("status", status), ("limit", limit));

        /// <summary>Verdict in one text (for a menu disabled row or status line): the clip at the requested bitrate vs. the estimated size,
        /// or the target-adjusted bitrate. Target-constrained output still reports the length limit when one exists, including the boundary (whole-ring) case.</summary>
        public static (double Mbps, string? Adjusted) ResolveBitrate(Settings s, int audioTracks, int seconds)
        {
            var (mbps, adjusted, _) = ResolveBitrateChecked(s, audioTracks, seconds);
            return (mbps, adjusted);
        }

        public static (double Mbps, string? Adjusted, bool ConstraintApplied) ResolveBitrateChecked(Settings s, int audioTracks, int seconds)
        {
            // The requested bitrate is never below MinTargetMbps, even when there is no size
            // target.
            double mbps = Math.Max(MinTargetMbps, s.BitrateMbps);
            var target = SizeTargetFor(s.SizeTarget);
            long cap = target.Bytes;
            // With no byte cap (the "none" target) the bitrate is passed through unchanged and
            // there is no status text.
            if (cap <= 0) return (mbps, null, false);
            // Treats a zero or negative length as one second so BitrateMbpsFor never receives zero
            // and always yields a bitrate.
            seconds = Math.Max(1, seconds);
            int used = FitSeconds(s.SizeTarget, seconds);
            // Keyframe interval is not modelled in the estimate; add its worst case so GOP metadata can't push size past the target.
            double fit = BitrateMbpsFor((long)(cap * TargetHeadroom), audioTracks, used + Math.Clamp(s.KeyframeSeconds, 0.25f, 5f));
            string len = FormatDuration(used);
            string size = FormatBytes(cap);
            // Uses the requested seconds, not the clamped ones, so a replay longer than the cap
            // still gets the length-limit text while its size math uses the capped length.
            string? limit = LengthLimit(target, seconds);
            var culture = L.FormatCulture;
            // Past this check the fitted bitrate is at least the minimum. A target that the audio
            // alone fills still returns MinTargetMbps, with a message telling the user to shorten
            // the replay.
            if (fit < MinTargetMbps) // doesn't fit the target even at the minimum bitrate
                return (MinTargetMbps, WithLimit(L.T("a {length} clip does not fit in {size} even at {mbps} Mbps; shorten the replay length", ("length", len), ("size", size), ("mbps", MinTargetMbps.ToString("0.#", culture))), limit), true);
            // Rounds down to 0.1 Mbps so rounding never pushes the estimate over the cap, then
            // limits it to MaxTargetMbps. With the 2.33 above, the result is 2.3.
            fit = Math.Min(MaxTargetMbps, Math.Floor(fit * 10) / 10);
            // The user's bitrate is kept when it already fits. ConstraintApplied is then true only
            // when a length limit applies.
            if (fit >= mbps)
                return (mbps, WithLimit(L.T("a {length} clip at {mbps} Mbps fits {size}", ("length", len), ("mbps", mbps.ToString("0.#", culture)), ("size", size)), limit), limit != null);
            return (fit, WithLimit(L.T("lowered to {mbps} Mbps so a {length} clip fits {size}", ("mbps", fit.ToString("0.#", culture)), ("length", len), ("size", size)), limit), limit != null);
        }

        public static string FormatBytes(long bytes) => L.Bytes(bytes);
        public static string FormatDuration(int seconds) => L.Duration(seconds);
        /// <summary>Seconds to the live-preview readout.</summary>
        public static string FormatClipLength(double seconds) => L.ClipLength(seconds);

        /// <summary>Per-minute and per-clip estimated size at these settings; a full hour is worded per hour.</summary>
        public static string DescribeEstimate(double bitrateMbps, int audioTracks, int clipSeconds)
        {
            string minute = FormatBytes(EstimateBytes(bitrateMbps, audioTracks, 60));
            string clip = FormatBytes(EstimateBytes(bitrateMbps, audioTracks, clipSeconds));
            // Only a clip of exactly SydalorPlusSeconds (3600 s) is worded "per hour"; every other
            // length is named explicitly.
            return clipSeconds == SydalorPlusSeconds
                ? L.T("≈ {perMinute} per minute · ≈ {perClip} per hour", ("perMinute", minute), ("perClip", clip))
                : L.T("≈ {perMinute} per minute · ≈ {perClip} per {length} clip", ("perMinute", minute), ("perClip", clip), ("length", FormatDuration(clipSeconds)));
        }

        /// <summary>Expected RAM for holding <paramref name="seconds"/> of footage.</summary>
        public static (string Text, bool TooBig) DescribeRing(double bitrateMbps, int seconds)
        {
            long bytes = RingBytesFor(bitrateMbps, seconds);
            // The RAM check compares against the ring budget from RingStore, not against physical
            // RAM directly.
            bool tooBig = bytes > MaxRingBytes();
            var culture = L.FormatCulture;
            string size = FormatBytes(bytes);
            string length = FormatDuration(seconds);
            string mbps = bitrateMbps.ToString("0.#", culture);
            return (tooBig
                ? L.T("≈ {size} of RAM for {length} at {mbps} Mbps (more than half of the {ram} GB usable RAM; the buffer will be shortened)", ("size", size), ("length", length), ("mbps", mbps), ("ram", (PhysicalRamBytes() / (double)(1024L * 1024 * 1024)).ToString("0.#", culture)))
                : L.T("≈ {size} of RAM for {length} at {mbps} Mbps", ("size", size), ("length", length), ("mbps", mbps)), tooBig);
        }

    }
}
