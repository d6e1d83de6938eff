/*
 * Pins how the live encoder tuning turns a stored settings string into codec API calls on an
 * encoder. Parse and Resolve turn the EncoderExperiment text into a mode, or into no tuning at
 * all. ApplyBeforeTypes and Apply then talk to an ICodecApiPort, and the recording FakePort logs
 * each call so the tests can compare exact call sequences, read-backs and fallback text. Other
 * tests cover the setting's JSON round trip and import, ring sizing from the applied peak, the
 * output order guard and user-facing error text. Three opt-in GPU probes open real hardware
 * encoders, feed them synthetic NV12 frames through FeedSynthetic and log what the encoders
 * report.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Clink.Encode;
using Clink.Engine;
using Clink.Native;
using Clink.Services;
using Clink.Services.Localization;
using Clink.Support;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.Graphics.Dxgi.Common;
using Windows.Win32.Media.MediaFoundation;
using static Clink.Support.Check;

namespace Clink.Tests;

/// <summary>Tests for the live encoder tuning experiments. The defaults keep today's output
/// (CBR, zero B-frames, low latency on); every change is explicit and read back.</summary>
internal static class EncoderTuningTests
{
    /// <summary>
    /// The rate control value Off and every fallback end on; the expected call lists print it
    /// through CbrU rather than as a literal number.
    /// </summary>
    private const eAVEncCommonRateControlMode CbrMode = eAVEncCommonRateControlMode.eAVEncCommonRateControlMode_CBR;
    /// <summary>
    /// The rate control value a VBR mode asks for; the expected call lists print it through VbrU.
    /// </summary>
    private const eAVEncCommonRateControlMode VbrMode = eAVEncCommonRateControlMode.eAVEncCommonRateControlMode_PeakConstrainedVBR;
    /// <summary>
    /// Short names that FakePort records in place of the codec API GUIDs. A key missing here is
    /// recorded as its GUID text, so a call on an unlisted key would not match any expected
    /// sequence.
    /// </summary>
    private static readonly Dictionary<Guid, string> Names = new()
    {
        [KnownGuids.CODECAPI_AVEncCommonRateControlMode] = "rate",
        [KnownGuids.CODECAPI_AVEncCommonMeanBitRate] = "mean",
        [KnownGuids.CODECAPI_AVEncCommonMaxBitRate] = "max",
        [KnownGuids.CODECAPI_AVEncMPVGOPSize] = "gop",
        [KnownGuids.CODECAPI_AVEncMPVDefaultBPictureCount] = "bframes",
        [KnownGuids.CODECAPI_AVLowLatencyMode] = "lowlatency",
        [KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed] = "qvs",
    };
    /// <summary>
    /// The configuration every Run uses: 1920x1080 at 60 fps and 20 Mbps. The expected lists follow
    /// from it: mean 20000000, a VBR peak of 30000000 (1.5 times the mean) and a GOP of 60.
    /// </summary>
    private static readonly VideoEncoderConfig Cfg = new(1920, 1080, 60, 20_000_000);
    private const uint VbrU = (uint)VbrMode; // eAVEncCommonRateControlMode_PeakConstrainedVBR
    private const uint CbrU = (uint)CbrMode; // eAVEncCommonRateControlMode_CBR

    /// <summary>What the encoder would say to the questions this code asks. Records every call, in order,
    /// so the tests can pin not just the values but the conversations.</summary>
    private sealed class FakePort : ICodecApiPort
    {
        /// <summary>
        /// Each port call as one string, in call order, so a test can compare whole conversations
        /// or look up the position of one call.
        /// </summary>
        public readonly List<string> Calls = [];
        /// <summary>
        /// The last accepted SetU32 value per key name. GetU32 falls back to it when neither
        /// GetFails nor ReadsAs covers the key.
        /// </summary>
        public readonly Dictionary<string, uint> Values = [];
        /// <summary>
        /// Keys whose IsSupported answer is false. The supported query is still recorded, so a test
        /// can see the question was asked and no set followed.
        /// </summary>
        public readonly HashSet<string> Unsupported = [];
        /// <summary>
        /// A set on a key listed here returns the stored hr and leaves Values untouched, so a later
        /// read-back finds nothing.
        /// </summary>
        public readonly Dictionary<string, int> SetFails = [];   // key name -> failing hr
        /// <summary>
        /// Lets a set succeed while the read-back reports something else, which models an encoder
        /// that accepts a value and keeps its own.
        /// </summary>
        public readonly Dictionary<string, uint> ReadsAs = [];   // key name -> what get_ says instead
        /// <summary>
        /// Checked before ReadsAs and Values, so a listed key fails its read even after a
        /// successful set.
        /// </summary>
        public readonly HashSet<string> GetFails = [];
        /// <summary>
        /// One flag shared by every bool key: SetBool writes it and GetBool returns it. It starts
        /// true, so an encoder that was never told anything reads back low latency on.
        /// </summary>
        public bool LowLatencyReadsAs = true;
        /// <summary>
        /// When true, GetBool returns a failing hr, although it still fills the out value from
        /// LowLatencyReadsAs.
        /// </summary>
        public bool LowLatencyNeverReads;

        /// <summary>
        /// Falls back to the GUID text for a key that is not in Names.
        /// </summary>
        private static string K(Guid g) => Names.TryGetValue(g, out var n) ? n : g.ToString();
        /// <summary>
        /// Records the query before answering. The answer is true unless the key name is in
        /// Unsupported.
        /// </summary>
        public bool IsSupported(Guid key) { Calls.Add("supported " + K(key)); return !Unsupported.Contains(K(key)); }
        public int SetU32(Guid key, uint value)
        {
            // The call is recorded before the failure check, so a refused set still appears in
            // Calls.
            var k = K(key); Calls.Add($"set {k}={value}");
            // A configured failure returns its hr without storing the value.
            if (SetFails.TryGetValue(k, out int hr)) return hr;
            Values[k] = value; return 0;
        }
        public int SetBool(Guid key, bool value)
        {
            var k = K(key); Calls.Add($"setbool {k}={value}");
            if (SetFails.TryGetValue(k, out int hr)) return hr;
            // Any bool key lands here, not only low latency, because the fake keeps just one bool.
            LowLatencyReadsAs = value; return 0;
        }
        public int GetU32(Guid key, out uint value)
        {
            // Value is zeroed first, so every failing path hands back 0.
            var k = K(key); Calls.Add("get " + k); value = 0;
            // Read failures take precedence over ReadsAs and Values.
            if (GetFails.Contains(k)) return unchecked((int)0x80004001);
            // An override answers even when nothing was set. After a VBR set with ReadsAs["rate"]
            // = CbrU, the read returns CbrU while Values still holds the VBR value.
            if (ReadsAs.TryGetValue(k, out var r)) { value = r; return 0; }
            // A key that was never set successfully reads back as a failure, which is how a
            // refused set shows up at read-back time.
            return Values.TryGetValue(k, out value) ? 0 : unchecked((int)0x80004001);
        }
        public int GetBool(Guid key, out bool value)
        {
            // The out value is filled before the failure decision, so callers must go by the hr,
            // not by the value.
            Calls.Add("getbool " + K(key)); value = LowLatencyReadsAs;
            return LowLatencyNeverReads ? unchecked((int)0x80004001) : 0;
        }
        /// <summary>
        /// The non-null text is what lets Apply build a Report for a tuned mode.
        /// </summary>
        public string Describe(Guid key) { Calls.Add("describe " + K(key)); return "fake"; }
    }

    /// <summary>An encoder that accepts a low latency set but keeps its default: the read-back is
    /// what decides, never the wish.</summary>
    private sealed class IgnoringLowLatency(FakePort inner) : ICodecApiPort
    {
        /// <summary>
        /// Everything except the bool calls passes through to the inner FakePort, so the rate and
        /// bitrate fallbacks behave as usual.
        /// </summary>
        public bool IsSupported(Guid key) => inner.IsSupported(key);
        public int SetU32(Guid key, uint value) => inner.SetU32(key, value);
        /// <summary>
        /// The inner port never hears this set, so its recorded Calls show no setbool and its flag
        /// is left alone.
        /// </summary>
        public int SetBool(Guid key, bool value) => 0;        // "S_OK", then stays exactly as it was
        public int GetU32(Guid key, out uint value) => inner.GetU32(key, out value);
        /// <summary>
        /// Always reads back on, whatever was asked for.
        /// </summary>
        public int GetBool(Guid key, out bool value) { value = true; return 0; }
        /// <summary>
        /// Not passed to the inner port, so describe calls are not recorded here.
        /// </summary>
        public string Describe(Guid key) => "fake";
    }

    /// <summary>Every call throws, exactly as a COM client would see it.</summary>
    private sealed class ThrowingPort : ICodecApiPort
    {
        /// <summary>
        /// Each member throws the same exception, so any call made through this port, in any order,
        /// ends in the same failure.
        /// </summary>
        public bool IsSupported(Guid key) => throw new InvalidOperationException("no codec api");
        public int SetU32(Guid key, uint value) => throw new InvalidOperationException("no codec api");
        public int SetBool(Guid key, bool value) => throw new InvalidOperationException("no codec api");
        public int GetU32(Guid key, out uint value) => throw new InvalidOperationException("no codec api");
        public int GetBool(Guid key, out bool value) => throw new InvalidOperationException("no codec api");
        public string Describe(Guid key) => throw new InvalidOperationException("no codec api");
    }

    /// <summary>
    /// Builds a fresh port, runs the optional setup so its failures are in place before the first
    /// call, then applies the tuning against Cfg. A null tuning is the Off path.
    /// </summary>
    private static FakePort Run(LiveEncoderTuning? tuning, out AppliedTuning applied, Action<FakePort>? setup = null)
    {
        var port = new FakePort(); setup?.Invoke(port);
        applied = EncoderExperiments.Apply(port, Cfg, tuning);
        return port;
    }

    /// <summary>
    /// The separator keeps a whole call list readable on one line in a failure message.
    /// </summary>
    private static string Join(IEnumerable<string> calls) => string.Join(" | ", calls);

    // --------------------------------------------------------- the parser and the setting

    [UnitTest]
    public static void Parse_reads_the_modes_and_warns_about_unknown_ones()
    {
        // Wraps Parse so that each assertion compares a single (mode, warning) tuple.
        var parse = new Func<string?, (EncoderMode, string?)>(v => EncoderExperiments.Parse(v));
        // Null, empty and whitespace-only input all mean Off and give no warning.
        Equal(((EncoderMode.Off, null)), parse(null));
        Equal(((EncoderMode.Off, null)), parse(""));
        Equal(((EncoderMode.Off, null)), parse("   "));
        // Off is recognised in any case and with surrounding spaces, still without a warning.
        Equal(((EncoderMode.Off, null)), parse("off"));
        Equal(((EncoderMode.Off, null)), parse(" OFF "));
        // Matching ignores case and leading spaces; the hyphenated combined modes are single
        // tokens.
        Equal(((EncoderMode.Vbr, null)), parse("vbr"));
        Equal(((EncoderMode.Vbr, null)), parse("  VBR"));
        Equal(((EncoderMode.LowLatencyOff, null)), parse("lowlatency-off"));
        Equal(((EncoderMode.VbrLowLatencyOff, null)), parse("Vbr-LowLatency-Off"));

        // "cbr", near-miss spellings, bool-like text and a space instead of a hyphen are all
        // rejected. Each becomes Off with a warning that quotes the value in lower case.
        foreach (var junk in new[] { "cbr", "vbr-bframes2", "true", "1", "vbr lowlatency-off", "x" })
        {
            var (mode, warning) = ((EncoderMode, string?))EncoderExperiments.Parse(junk);
            Equal(EncoderMode.Off, mode, junk);
            NotNull(warning, junk + ": says it was not understood");
            Contains(warning!, junk.ToLowerInvariant());
        }
        // A 500-character value still yields a warning under 120 characters, so the quoted input
        // is shortened before it reaches the log.
        True(EncoderExperiments.Parse(new string('z', 500)).Item2!.Length < 120, "a long junk value does not flood the log");

        // every token the modes print parses back to the same mode, so nothing drifts apart
        foreach (var mode in Enum.GetValues<EncoderMode>())
            Equal(mode, EncoderExperiments.Parse(EncoderExperiments.Name(mode)).Item1, "every mode parses back from its name");
    }

    [UnitTest]
    public static void Resolve_gives_null_for_off_and_forces_cbr_under_a_size_target()
    {
        // Resolve returns null for every case that parses as Off, whether or not a size target is
        // active.
        Null(EncoderExperiments.Resolve(null, sizeTargetActive: false));
        Null(EncoderExperiments.Resolve("off", sizeTargetActive: true));
        // Junk resolves like Off: null, so no tuning object exists at all.
        Null(EncoderExperiments.Resolve("garbage", sizeTargetActive: false), "an unknown value is off");

        // With no size target, "vbr" keeps VBR and does not force CBR.
        var vbr = EncoderExperiments.Resolve("vbr", sizeTargetActive: false)!;
        Equal(EncoderMode.Vbr, vbr.Mode);
        False(vbr.ForceCbr);
        True(vbr.WantsVbr);
        True(vbr.LowLatency, "vbr alone keeps low latency on");

        // The size target flag is kept on the tuning as ForceCbr. Apply then sets CBR instead of
        // VBR (see A_size_target_forces_cbr).
        True(EncoderExperiments.Resolve("vbr", sizeTargetActive: true)!.ForceCbr, "a size target forces CBR");
        // Low latency off does not imply VBR; the two halves are independent flags.
        False(EncoderExperiments.Resolve("lowlatency-off", false)!.WantsVbr);
        False(EncoderExperiments.Resolve("lowlatency-off", false)!.LowLatency);
        True(EncoderExperiments.Resolve("vbr-lowlatency-off", false)!.WantsVbr);
        False(EncoderExperiments.Resolve("vbr-lowlatency-off", false)!.LowLatency);
        // Resolve passes 0 as the B-frame count for every string; only a hand-built
        // LiveEncoderTuning can carry another count.
        Equal(0u, EncoderExperiments.Resolve("vbr-lowlatency-off", false)!.BFrames, "the live path always asks for 0 B-frames");
    }

    [UnitTest]
    public static void The_retired_vbr_bframes_mode_is_off_with_a_warning_that_says_so_and_the_value_is_kept()
    {
        // The retired name still gets its own warning: it names the old token, says it is retired
        // and points at vbr-lowlatency-off.
        var (mode, warning) = EncoderExperiments.Parse("vbr-bframes");
        Equal(EncoderMode.Off, mode);
        NotNull(warning);
        Contains(warning!, "vbr-bframes");
        Contains(warning!, "retired");
        Contains(warning!, "vbr-lowlatency-off");
        // any case is still the retired mode
        Equal(EncoderMode.Off, EncoderExperiments.Parse("  VBR-BFRAMES ").Item1, "any case, spaces ignored");
        // Because Resolve returns null, the engine gets no tuning and takes the same path as Off.
        Null(EncoderExperiments.Resolve("vbr-bframes", sizeTargetActive: false),
            "no tuning is handed to the engine: the recording is set up as before");
        // no mode from the B-frame years is left for it
        False(Enum.GetNames<EncoderMode>().Any(n => n.Contains("Bframes", StringComparison.OrdinalIgnoreCase)),
            "no mode is left for it");

        // the settings file keeps the value as it is
        var saved = Settings.FromJson(new Settings { EncoderExperiment = "vbr-bframes" }.ToJson());
        // The settings layer stores the string without validating it, so the retired value
        // survives load and save.
        Equal("vbr-bframes", saved.EncoderExperiment);
        // A second load and save cycle shows the value is not rewritten on a later save either.
        Equal("vbr-bframes", Settings.FromJson(saved.ToJson()).EncoderExperiment, "and survives another save");
    }

    [UnitTest]
    public static void The_setting_is_absent_by_default_round_trips_and_keeps_an_unknown_value()
    {
        // A fresh Settings has no experiment, and ToJson leaves the key out entirely rather than
        // writing null.
        var fresh = new Settings();
        Null(fresh.EncoderExperiment);
        DoesNotContain(fresh.ToJson(), "EncoderExperiment", "never written by default");

        var set = new Settings { EncoderExperiment = "vbr-lowlatency-off" };
        // Pins the exact serialized form, including the space after the colon.
        Contains(set.ToJson(), "\"EncoderExperiment\": \"vbr-lowlatency-off\"");
        Equal("vbr-lowlatency-off", Settings.FromJson(set.ToJson()).EncoderExperiment);

        // a value this version does not know is kept verbatim
        var back = Settings.FromJson(new Settings { EncoderExperiment = "from-the-future" }.ToJson());
        // Unknown strings are stored verbatim; only Parse decides that they mean Off.
        Equal("from-the-future", back.EncoderExperiment, "an unknown value is kept as it is");
        Equal(EncoderMode.Off, EncoderExperiments.Parse(back.EncoderExperiment).Item1);
        Equal("from-the-future", Settings.FromJson(back.ToJson()).EncoderExperiment, "and survives another save");
    }

    [UnitTest]
    public static void The_setting_is_this_machines_own_and_is_never_imported()
    {
        // The key counts as machine-local whatever its case.
        True(SettingsImport.IsOwnKey("EncoderExperiment"));
        True(SettingsImport.IsOwnKey("encoderexperiment"), "any case");

        var ours = new Settings { EncoderExperiment = "vbr" }.ToJson();
        var other = new Settings { EncoderExperiment = "lowlatency-off" }.ToJson();
        // KeepOurOwn takes this key from its second argument. Here it is "lowlatency-off" from the
        // variable named other, while the "vbr" in ours is dropped.
        var kept = Settings.FromJson(SettingsImport.KeepOurOwn(ours, other, true));
        Equal("lowlatency-off", kept.EncoderExperiment, "ours stays");

        // and another copy's experiment does not arrive here
        var theirs = Settings.FromJson(SettingsImport.KeepOurOwn(
            new Settings { EncoderExperiment = "vbr" }.ToJson(), new Settings().ToJson(), true));
        // The second argument has no experiment, so the result has none: the first argument's
        // "vbr" is not copied over.
        Null(theirs.EncoderExperiment, "another copy's experiment does not arrive");
    }

    // --------------------------------------------------------------- Off is today on the wire

    [UnitTest]
    public static void Off_makes_exactly_todays_codec_api_calls_in_todays_order()
    {
        // The Off sequence: each numeric key is checked for support before its set, low latency is
        // set as a bool with no support check, and no read-back or describe call appears.
        var today = new[]
        {
            "supported rate", $"set rate={CbrU}", "supported mean", "set mean=20000000", "supported max", "set max=20000000",
            "supported gop", "set gop=60", "supported bframes", "set bframes=0", "setbool lowlatency=True", "supported qvs", "set qvs=66",
        };
        // Comparing whole arrays fixes both the calls and their order.
        Equal(today, Run(null, out var applied).Calls.ToArray(), "no tuning");
        // A second fresh run gives the same list, so nothing carries over between ports.
        Equal(today, Run(null, out _).Calls.ToArray(), "and again: the same");

        False(applied.Vbr);
        // Without a tuning, MeanBps and MaxBps both come from the configured 20 Mbps.
        Equal(20_000_000u, applied.MeanBps);
        Equal(20_000_000u, applied.MaxBps);
        True(applied.LowLatency);
        Equal(0u, applied.BFrames);
        Equal(66u, applied.QualityVsSpeed);
        Equal(60u, applied.Gop);
        // Fallback and Report stay null without a tuning; the describe probe that fills Report
        // runs only for a tuned mode.
        Null(applied.Fallback);
        Null(applied.Report);

        // a key the encoder does not offer is left alone (today too): no set attempt
        var unsupported = Run(null, out _, f => f.Unsupported.Add("bframes"));
        // An unsupported key gets its supported query and no set, which leaves the encoder's own
        // default in place.
        False(unsupported.Calls.Contains("set bframes=0"));
        True(unsupported.Calls.Contains("supported bframes"));

        // and a refusal on one key does not stop the others
        var broken = Run(null, out var brokenApplied, f => f.SetFails["rate"] = unchecked((int)0x80004005));
        Equal(today.Length, broken.Calls.Count);
        // The rate failure does not change the low latency result.
        True(brokenApplied.LowLatency);
    }

    [UnitTest]
    public static void Off_uses_cbr_for_a_fractional_gop_and_rounds_like_before()
    {
        // The last argument is a GOP length in seconds: 30 fps times 0.25 is 7.5, and the expected
        // gop=8 shows it is rounded up from the half.
        var cfg = new VideoEncoderConfig(1280, 720, 30, 5_000_000, "hevc", 0.25f);
        var port = new FakePort();
        EncoderExperiments.Apply(port, cfg, null);
        // A fractional GOP still goes through the Off path; no tuning is involved.
        True(port.Calls.Contains("set gop=8"), "round(30 * 0.25) = 8");
        True(port.Calls.Contains("set mean=5000000"));
    }

    [UnitTest]
    public static void With_no_qvs_before_the_types_the_calls_are_todays_and_the_option_is_null_in_the_app()
    {
        // the recording's options never carry it, and an explicit null is today's setup
        Null(VideoEncoderOptions.Live.QualityVsSpeedBeforeTypes, "the recording's options never carry it");
        // Neither the live nor the offline options carry an early QualityVsSpeed value unless a
        // caller sets one.
        Null(VideoEncoderOptions.Offline().QualityVsSpeedBeforeTypes);
        // The same Off sequence as in Off_makes_exactly_todays_codec_api_calls_in_todays_order,
        // repeated so this test stands on its own.
        var today = new[]
        {
            "supported rate", $"set rate={CbrU}", "supported mean", "set mean=20000000", "supported max", "set max=20000000",
            "supported gop", "set gop=60", "supported bframes", "set bframes=0", "setbool lowlatency=True", "supported qvs", "set qvs=66",
        };
        var port = new FakePort();
        // The five-argument form with null for both the early QualityVsSpeed value and its result.
        var applied = EncoderExperiments.Apply(port, Cfg, null, null, null);
        Equal(today, port.Calls.ToArray(), "an explicit null changes nothing");
        Equal(66u, applied.QualityVsSpeed);
        // Joined strings make the comparison readable when the two lists differ.
        Equal(Join(Run(null, out _).Calls), Join(port.Calls), "the same as the 3-argument form");
    }

    [UnitTest]
    public static void The_early_codec_api_step_runs_only_for_a_tuning_or_a_qvs_before_the_types()
    {
        // the predicate that gates the early codec API step
        False(VideoEncoder.NeedsCodecApiBeforeTypes(VideoEncoderOptions.Live), "Live");
        // Checks the two option fields directly as well as through the predicate on the next line.
        False(VideoEncoderOptions.Offline().QualityVsSpeedBeforeTypes is not null
            || VideoEncoderOptions.Offline().LiveTuning is not null, "the share transcoder's Offline");
        False(VideoEncoder.NeedsCodecApiBeforeTypes(VideoEncoderOptions.Offline()), "Offline()");
        // Mirrors how options are chosen from the setting: a null Resolve result gives no options,
        // and the ??= on the following lines falls back to Live.
        var resolved = EncoderExperiments.Resolve(null, false);
        VideoEncoderOptions? engine = resolved is not null ? VideoEncoderOptions.Live with { LiveTuning = resolved } : null;
        Null(engine);
        engine ??= VideoEncoderOptions.Live;
        False(VideoEncoder.NeedsCodecApiBeforeTypes(engine), "Engine, experiment off");
        // A live tuning alone switches the early step on.
        True(VideoEncoder.NeedsCodecApiBeforeTypes(VideoEncoderOptions.Live with
            { LiveTuning = new(EncoderMode.Vbr, false, 0) }), "a tuning");
        True(VideoEncoder.NeedsCodecApiBeforeTypes(VideoEncoderOptions.Live with { QualityVsSpeedBeforeTypes = 100 }), "the QvS field");
        // The QvS field gates by presence, not by value: 0 is still a request.
        True(VideoEncoder.NeedsCodecApiBeforeTypes(VideoEncoderOptions.Live with { QualityVsSpeedBeforeTypes = 0 }),
            "the QvS field, even 0");
        // A blocking offline encoder never takes the early step, even when it carries a tuning.
        False(VideoEncoder.NeedsCodecApiBeforeTypes(VideoEncoderOptions.Offline() with
            { LiveTuning = new(EncoderMode.Vbr, false, 0) }), "an offline (blocking) encoder never");
    }

    [UnitTest]
    public static void A_qvs_set_before_the_types_is_the_only_difference_and_is_not_overridden_afterwards()
    {
        // no live tuning: every other call is today's, and no QvS call is made after the types
        var port = new FakePort();
        // The early result reads (Requested 100, SetHr 0, ReadBack 100), so Apply does not repeat
        // the QualityVsSpeed call after the types.
        var applied = EncoderExperiments.Apply(port, Cfg, null, 100, new QvsBeforeTypesResult(100, 0, 100));
        Equal(new[]
        {
            "supported rate", $"set rate={CbrU}", "supported mean", "set mean=20000000", "supported max", "set max=20000000",
            "supported gop", "set gop=60", "supported bframes", "set bframes=0", "setbool lowlatency=True",
        }, port.Calls.ToArray(), "CBR exactly like off, and no QualityVsSpeed call after the types");
        // The reported QualityVsSpeed is taken from the early read-back, not from the constant 66
        // that the Off path would set.
        Equal(100u, applied.QualityVsSpeed, "reported as what the early call read back");

        // an early call that read nothing is not reported as applied
        var read = new FakePort();
        // A negative hr with no read-back gives a null QualityVsSpeed, so nothing is claimed.
        Null(EncoderExperiments.Apply(read, Cfg, null, 100, new QvsBeforeTypesResult(100, -2147467259, null)).QualityVsSpeed,
            "an early set that failed is not reported as applied");
        // A successful set with no read-back is also unknown, so the value comes only from a
        // read-back.
        Null(EncoderExperiments.Apply(new FakePort(), Cfg, null, 100, new QvsBeforeTypesResult(100, 0, null)).QualityVsSpeed,
            "unreadable: unknown");
        Null(EncoderExperiments.Apply(new FakePort(), Cfg, null, 100, null).QualityVsSpeed,
            "no early result: unknown");
        // When the encoder read back 33 after 100 was asked for, 33 is reported: what the encoder
        // kept wins over the request.
        Equal(33u, EncoderExperiments.Apply(new FakePort(), Cfg, null, 100, new QvsBeforeTypesResult(100, 0, 33)).QualityVsSpeed,
            "what the encoder kept");
        False(applied.Vbr);

        // a live tuning ships no QualityVsSpeed call after the types (the value remains the hook's)
        var tuned = new FakePort();
        // A four-argument call with a tuning and an early value of 100. No QualityVsSpeed call
        // follows, and the joined call list goes into the failure message.
        EncoderExperiments.Apply(tuned, Cfg, new LiveEncoderTuning(EncoderMode.Vbr, false, 0), 100);
        False(tuned.Calls.Any(c => c.Contains("qvs")), "a tuning does not bring the call back: " + Join(tuned.Calls));

        // and the probe's single before-types call: one set, one read-back, nothing else
        var probe = new FakePort();
        // The single before-types helper sets the key and reads it back once. It makes no
        // supported query and no describe call.
        var result = EncoderExperiments.ApplyQualityVsSpeedBeforeTypes(probe, 100);
        Equal(new[] { "set qvs=100", "get qvs" }, probe.Calls.ToArray(), "one set and one read-back, nothing else");
        Equal(100u, result.Requested);
        Equal(0, result.SetHr);
        // A read-back equal to the request shows the set took.
        Equal(100u, result.ReadBack!.Value);
        // Built with an object initializer that fills the fake's read-only SetFails dictionary.
        var refused = EncoderExperiments.ApplyQualityVsSpeedBeforeTypes(
            new FakePort { SetFails = { ["qvs"] = unchecked((int)0x80004005) } }, 100);
        // The set's hr is kept in the result rather than thrown.
        True(refused.SetHr < 0, "the failure is in the result");
        // A refused set leaves the fake with no value, so its read fails and ReadBack stays null.
        Null(refused.ReadBack, "and nothing was set to read");
        // and a swallowed set shows as what the encoder kept
        var swallowed = new FakePort { ReadsAs = { ["qvs"] = 33 } };
        // ReadsAs makes the set succeed while the read returns 33, and the helper reports 33.
        Equal(33u, EncoderExperiments.ApplyQualityVsSpeedBeforeTypes(swallowed, 100).ReadBack!.Value, "a swallowed value shows as the read-back");
    }

    [UnitTest]
    public static void The_option_is_refused_by_an_offline_encoder_and_the_live_setting_never_accepts_quality()
    {
        // The null device is never used: the option check throws before the encoder touches it.
        var cfg = new VideoEncoderConfig(1920, 1080, 60, 16_000_000);
        // An offline (blocking) encoder rejects an early QualityVsSpeed value with
        // ArgumentException.
        Throws<ArgumentException>(() => { var _ = new VideoEncoder(null!, cfg, VideoEncoderOptions.Offline() with { QualityVsSpeedBeforeTypes = 100 }); });

        // and quality is not one of the live setting's modes: an unknown value, off and with a warning
        var (mode, warning) = ((EncoderMode, string?))EncoderExperiments.Parse("quality");
        // Quality is not a live mode, so the string goes through the unknown-value path.
        Equal(EncoderMode.Off, mode);
        NotNull(warning, "the live parser does not know it");
        Null(EncoderExperiments.Resolve("quality", false), "the recording stays on today's setup");
        // No enum member mentions Quality, so no mode can be reached by name either.
        False(Enum.GetNames<EncoderMode>().Any(n => n.Contains("Quality", StringComparison.OrdinalIgnoreCase)), "no EncoderMode for it");
    }

    // ------------------------------------------------------------------------- VBR and its read-backs

    [UnitTest]
    public static void Vbr_sets_peak_constrained_vbr_with_mean_the_target_and_max_one_and_a_half_times()
    {
        // Values holds the last accepted set per key, so these checks read what the port kept.
        var port = Run(new LiveEncoderTuning(EncoderMode.Vbr, false, 0), out var applied);
        Equal(VbrU, port.Values["rate"]);
        Equal(20_000_000u, port.Values["mean"]);
        // The peak is 1.5 times the mean: 20000000 times 1.5 gives 30000000.
        Equal(30_000_000u, port.Values["max"]);
        Equal(0u, port.Values["bframes"]);
        // A tuned mode still sets QualityVsSpeed to 66 when no early value was given.
        Equal(66u, port.Values["qvs"]);

        True(applied.Vbr);
        Equal(20_000_000u, applied.MeanBps);
        Equal(30_000_000u, applied.MaxBps);
        // PeakMbps is the applied max in megabits: 30000000 / 1000000 = 30.0.
        Equal(30.0, applied.PeakMbps);
        True(applied.LowLatency, "vbr alone keeps low latency on");
        Equal(0u, applied.BFrames);
        Null(applied.Fallback);
        // A tuned mode reads back the keys it decides on, which the Off path never does.
        True(port.Calls.Contains("get rate") && port.Calls.Contains("get max"), "values are read back");
        True(port.Calls.Contains("setbool lowlatency=True"));
        NotNull(applied.Report);
        // The capability probe describes exactly four keys, and its text becomes applied.Report.
        Equal(4, port.Calls.Count(c => c.StartsWith("describe ")), "the capability probe asks for the four keys");
        // the rate mode goes in before the mean and the peak
        var rateSet = port.Calls.IndexOf($"set rate={VbrU}"); var meanSet = port.Calls.IndexOf("set mean=20000000");
        // IndexOf finds the first occurrence of each call, which is enough because each is made
        // once here.
        var maxSet = port.Calls.IndexOf("set max=30000000");
        // The rate mode has to precede both bitrates, in the same order as the Off setup.
        True(rateSet >= 0 && rateSet < meanSet && meanSet < maxSet, "rate, mean, max, like the recording's own order");
    }

    [UnitTest]
    public static void Lowlatency_off_stays_cbr_and_asks_for_low_latency_off()
    {
        // Low latency off on its own keeps CBR, with max equal to the mean.
        var port = Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 0), out var applied);
        Equal(CbrU, port.Values["rate"]);
        Equal(20_000_000u, port.Values["max"]);
        True(port.Calls.Contains("setbool lowlatency=False"));
        // The default true set is replaced by the false one, not made in addition to it.
        False(port.Calls.Contains("setbool lowlatency=True"));
        False(applied.LowLatency);
        False(applied.Vbr);
        // MaxBps stays at the configured rate because no VBR peak is set.
        Equal(20_000_000u, applied.MaxBps);
        Null(applied.Fallback);
    }

    [UnitTest]
    public static void Vbr_lowlatency_off_applies_both()
    {
        // The combined mode applies the VBR and low latency halves as they apply alone.
        var port = Run(new LiveEncoderTuning(EncoderMode.VbrLowLatencyOff, false, 0), out var applied);
        Equal(VbrU, port.Values["rate"]);
        Equal(30_000_000u, port.Values["max"]);
        True(port.Calls.Contains("setbool lowlatency=False"));
        True(applied.Vbr);
        False(applied.LowLatency);
        Null(applied.Fallback);
    }

    [UnitTest]
    public static void Every_mode_asks_for_zero_bframes_and_none_reports_a_bframe_fallback()
    {
        // Off is left out because it takes a null tuning, not a LiveEncoderTuning.
        foreach (var mode in Enum.GetValues<EncoderMode>().Where(m => m != EncoderMode.Off))
        {
            var port = Run(new LiveEncoderTuning(mode, false, 0), out var applied);
            // Each mode is built with a count of 0, and the port must have been told 0.
            Equal(0u, port.Values["bframes"], mode.ToString());
            Equal(0u, applied.BFrames, mode.ToString());
            // With zero B-frames asked for, no mode reports a B-frame fallback.
            Null(applied.Fallback, mode + ": nothing about B-frames is reported");
        }
    }

    [UnitTest]
    public static void A_size_target_forces_cbr()
    {
        // Only the two VBR modes are affected by a size target; low latency off is CBR already.
        foreach (var mode in new[] { EncoderMode.Vbr, EncoderMode.VbrLowLatencyOff })
        {
            var port = Run(new LiveEncoderTuning(mode, true, 0), out var applied);
            Equal(CbrU, port.Values["rate"], mode.ToString());
            // The VBR value is never set at all, not set and then undone.
            False(port.Calls.Contains($"set rate={VbrU}"), mode + ": VBR is never even tried");
            Equal(20_000_000u, port.Values["max"], mode.ToString());
            False(applied.Vbr, mode.ToString());
            // MaxBps stays at the CBR rate, which is what the ring sizing reads.
            Equal(20_000_000u, applied.MaxBps, mode + ": the ring is sized for the CBR rate");
        }
        // and low latency is still switched off when asked for
        var both = Run(new LiveEncoderTuning(EncoderMode.VbrLowLatencyOff, true, 0), out var bothApplied);
        // Forcing CBR drops only the VBR half; low latency off still applies.
        False(bothApplied.LowLatency);
        True(both.Calls.Contains("setbool lowlatency=False"));
        // ToString shows both the request and the override for a log line.
        Equal("vbr (size target: CBR)", new LiveEncoderTuning(EncoderMode.Vbr, true, 0).ToString());
    }

    [UnitTest]
    public static void Fallback_when_the_rate_mode_is_refused_unsupported_or_reads_back_different()
    {
        // Four ways the rate mode can fail: a refused set, an unsupported key, a read-back that
        // differs, and a read-back that fails.
        var causes = new (string Name, Action<FakePort> Setup)[]
        {
            ("set refused", p => p.SetFails["rate"] = unchecked((int)0x80004005)),
            ("not supported", p => p.Unsupported.Add("rate")),
            ("reads back CBR", p => p.ReadsAs["rate"] = CbrU),
            ("cannot be read back", p => p.GetFails.Add("rate")),
        };
        // Each cause runs on a fresh port, so one case cannot affect the next.
        foreach (var (name, setup) in causes)
        {
            var port = Run(new LiveEncoderTuning(EncoderMode.Vbr, false, 0), out var applied, setup);
            False(applied.Vbr, name);
            // After a rate fallback, MaxBps is 20000000, the configured CBR rate.
            Equal(20_000_000u, applied.MaxBps, name + ": the ring follows the CBR rate");
            // The fallback text names the rate mode and CBR, so the log says what failed and what
            // was used.
            Contains(applied.Fallback ?? "", "rate mode", name);
            Contains(applied.Fallback ?? "", "CBR", name);
            // The peak set is skipped once VBR is given up, and the max goes in at the CBR rate.
            False(port.Calls.Contains("set max=30000000"), name + ": no peak is asked for once VBR is off");
            True(port.Calls.Contains("set max=20000000"), name);
        }
        // the fallback to CBR is set exactly once
        True(Run(new LiveEncoderTuning(EncoderMode.Vbr, false, 0), out _, p => p.ReadsAs["rate"] = CbrU)
            .Calls.Count(c => c == $"set rate={CbrU}") == 1);
    }

    [UnitTest]
    public static void Fallback_to_cbr_when_the_max_bitrate_is_rejected()
    {
        // The max bitrate fails while the rate mode succeeded: a refused set, an unsupported key,
        // or a read-back of 20000000 instead of the 30000000 asked for.
        var causes = new (string Name, Action<FakePort> Setup)[]
        {
            ("set refused", p => p.SetFails["max"] = unchecked((int)0x80070057)),
            ("not supported", p => p.Unsupported.Add("max")),
            ("reads back different", p => p.ReadsAs["max"] = 20_000_000),
        };
        foreach (var (name, setup) in causes)
        {
            // The combined mode is used so the test can also see that the low latency half
            // survives.
            var port = Run(new LiveEncoderTuning(EncoderMode.VbrLowLatencyOff, false, 0), out var applied, setup);
            False(applied.Vbr, name);
            Equal(20_000_000u, applied.MaxBps, name);
            // The fallback text names the max bitrate as the cause.
            Contains(applied.Fallback ?? "", "max bitrate", name);
            // The rate mode is set back to CBR after VBR had already been accepted.
            True(port.Calls.Contains($"set rate={CbrU}"), name + ": back to CBR");
            // Low latency off is decided separately and stays off.
            False(applied.LowLatency, name + ": low latency off is a separate setting and still applies");
        }
        // a max that cannot be read back is not a fallback
        Run(new LiveEncoderTuning(EncoderMode.Vbr, false, 0), out var postApplied, p => p.GetFails.Add("max"));
        // A max that cannot be read back keeps VBR: only a refusal, a missing key or a different
        // value counts as failure.
        True(postApplied.Vbr);
        // With nothing read back, the requested peak of 30000000 is reported.
        Equal(30_000_000u, postApplied.MaxBps);
    }

    [UnitTest]
    public static void Low_latency_stays_on_when_it_cannot_be_turned_off()
    {
        // the set is refused
        Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 0), out var refused,
            p => p.SetFails["lowlatency"] = unchecked((int)0x80004005));
        // A refused set reports low latency on, since the encoder was not changed.
        True(refused.LowLatency, "set refused: applied is on");
        // The fallback text says low latency stays on.
        Contains(refused.Fallback ?? "", "low latency stays on");
        // the set succeeds, but the encoder reads it back as on
        var ignoringApplied = EncoderExperiments.Apply(new IgnoringLowLatency(new FakePort()), Cfg,
            new LiveEncoderTuning(EncoderMode.VbrLowLatencyOff, false, 0));
        // Here the set returned 0 but the read-back said on, and the read-back decides what is
        // reported.
        True(ignoringApplied.LowLatency, "reads back on: applied is on");
        // The low latency outcome does not touch the VBR result.
        True(ignoringApplied.Vbr, "the VBR half is not affected");
        // This fallback text says the value reads back on, which tells it apart from a refused
        // set.
        Contains(ignoringApplied.Fallback ?? "", "reads back on");
        // not readable at all: nothing is claimed
        Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 0), out var unreadableApplied,
            p => p.LowLatencyNeverReads = true);
        // When low latency cannot be read, it is reported as on; off is claimed only after a
        // read-back says so.
        True(unreadableApplied.LowLatency, "not verifiable: reported on");
        // and the honest one: off says it
        var honest = Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 0), out var honestApplied);
        False(honestApplied.LowLatency);
        // Off is reported only after a bool read-back.
        True(honest.Calls.Contains("getbool lowlatency"));
    }

    [UnitTest]
    public static void Bframes_state_is_reported_for_the_probe()
    {
        // A count of 2 is used here to show what the B-frame state reports. Resolve itself only
        // produces 0.
        var port = Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 2), out var applied);
        // "ok" means the set was accepted and the read-back matched the request.
        Equal("ok", applied.BFramesState);
        Equal(2u, port.Values["bframes"]);

        Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 2), out var ns, p => p.Unsupported.Add("bframes"));
        // An unsupported key gets no set, and the state says so.
        Equal("unsupported", ns.BFramesState);
        Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 2), out var z0, p => p.ReadsAs["bframes"] = 0);
        // The set succeeded but 0 was read back, so the state quotes the read-back value.
        Equal("reads back 0", z0.BFramesState);
        Run(new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 2), out var rj, p => p.SetFails["bframes"] = -1);
        // -1 is negative, so SetU32 treats it as a failed set and stores nothing.
        Equal("rejected", rj.BFramesState);
        Equal(2u, applied.BFrames);
        // BFrames reports the read-back when there is one.
        Equal(0u, z0.BFrames, "what the encoder reads back, not what was asked");
        // For a rejected set there is nothing to read, so BFrames falls back to the requested 2.
        Equal(2u, rj.BFrames, "not readable (rejected): the request");
    }

    [UnitTest]
    public static void A_tuned_mode_sets_rate_bitrates_and_low_latency_before_the_types_then_runs_the_full_setup_after()
    {
        // a live tuning sets the rate mode, the bitrates and low latency before the media types,
        // then the full setup runs after them
        var recording = new FakePort();
        // The combined mode, so the early step has to set VBR, its peak and low latency off.
        var tuning = new LiveEncoderTuning(EncoderMode.VbrLowLatencyOff, false, 0);
        // The before-types step only sets values; it makes no supported queries, describe calls or
        // read-backs.
        EncoderExperiments.ApplyBeforeTypes(recording, Cfg, tuning);
        var firstStep = new[]
        {
            $"set rate={VbrU}", "set mean=20000000", "set max=30000000", "setbool lowlatency=False",
        };
        // Exactly these four calls, in this order: rate, mean, max, then the low latency bool.
        Equal(firstStep, recording.Calls.ToArray(), "exactly these four, in this order, no read-back");

        // Marks where the post-type calls begin in the shared call list.
        var after = recording.Calls.Count;
        // Apply runs on the same port, so its calls are appended after the early four.
        var applied = EncoderExperiments.Apply(recording, Cfg, tuning);
        Equal(firstStep, recording.Calls.Take(4).ToArray(), "the pre-type calls came first");
        // The post-type setup starts with the capability probe's describe calls.
        True(recording.Calls[after].StartsWith("describe "), "then the post-type setup begins");
        // the post-type apply sets and reads the rate mode and the low latency flag back like any mode
        var rateSet = recording.Calls.IndexOf($"set rate={VbrU}", after);
        var rateGet = recording.Calls.IndexOf("get rate", after);
        // The post-type setup sets the rate again and then reads it back, as it would with no
        // early step.
        True(rateSet > after && rateGet > rateSet, "and sets and reads the rate mode again");
        // Low latency is read back after the types as well.
        True(recording.Calls.IndexOf("getbool lowlatency", after) > 0, "and reads low latency back");
        // The combined result holds: VBR on, low latency off, and no fallback.
        True(applied.Vbr && !applied.LowLatency && applied.Fallback is null);

        // CBR mode also sets max = mean; and a size target sets CBR too
        var cbr = new FakePort();
        // Low latency off without VBR: CBR with max equal to mean, then low latency off.
        EncoderExperiments.ApplyBeforeTypes(cbr, Cfg, new LiveEncoderTuning(EncoderMode.LowLatencyOff, false, 0));
        Equal(new[] { $"set rate={CbrU}", "set mean=20000000", "set max=20000000", "setbool lowlatency=False" }, cbr.Calls.ToArray(),
            "CBR mode: max = mean");
        // low latency stays on under vbr
        var vbrOnly = new FakePort();
        // VBR alone: the fourth call is the low latency set, and it stays on.
        EncoderExperiments.ApplyBeforeTypes(vbrOnly, Cfg, new LiveEncoderTuning(EncoderMode.Vbr, false, 0));
        Equal("setbool lowlatency=True", vbrOnly.Calls[3], "low latency stays on for vbr");
        // a size target: CBR before the types too
        var forced = new FakePort();
        // A size target forces CBR in the early step as well, so VBR is never set before the types
        // either.
        EncoderExperiments.ApplyBeforeTypes(forced, Cfg, new LiveEncoderTuning(EncoderMode.Vbr, true, 0));
        Equal(new[] { $"set rate={CbrU}", "set mean=20000000", "set max=20000000", "setbool lowlatency=True" }, forced.Calls.ToArray(),
            "a size target: CBR before the types too");
    }

    [UnitTest]
    public static void Off_makes_no_calls_before_the_types()
    {
        // Off resolves to null, so no tuning exists and no early step runs.
        Null(EncoderExperiments.Resolve("off", false));
        Null(EncoderExperiments.Resolve(null, false));
        // and Apply with no tuning begins with today's setup and makes no read-back or probe
        Equal("supported rate", Run(null, out _).Calls[0]);
        // The Off path makes no get or describe call; only a tuned mode reads back or probes.
        False(Run(null, out _).Calls.Any(c => c.StartsWith("get") || c.StartsWith("describe")), "and no read-back or probe");
    }

    [UnitTest]
    public static void A_failed_set_before_the_types_does_not_change_the_fallback_decisions_after_them()
    {
        // Used for both the baseline and the run with a failed early step, so the two results can
        // be compared.
        var tuning = new LiveEncoderTuning(EncoderMode.VbrLowLatencyOff, false, 0);
        // The baseline: Apply on a fresh port with no early step.
        var afterPlain = EncoderExperiments.Apply(new FakePort(), Cfg, tuning);
        // every pre-type set fails: the port records the attempts, nothing is believed yet
        var port = new FakePort();
        // Makes all four early sets fail.
        foreach (var key in new[] { "rate", "mean", "max", "lowlatency" })
            port.SetFails[key] = unchecked((int)0x80004005);
        // Every early set is refused, yet none stops the rest.
        EncoderExperiments.ApplyBeforeTypes(port, Cfg, tuning);
        // Four recorded attempts show that each set was still tried after the one before it
        // failed.
        Equal(4, port.Calls.Count, "each was tried, none stopped the rest");
        // Clearing the failures makes the post-type Apply see a working encoder.
        port.SetFails.Clear();
        // the setup after the types then decides exactly as it would have with no pre-type call:
        // read back and report, and the fallback reasons are the post-type ones
        var after = EncoderExperiments.Apply(port, Cfg, tuning);
        // Describe() of both results must match, so an early failure leaves no trace on the
        // result.
        Equal(afterPlain.Describe(), after.Describe(), "same result as with no pre-type call");
        Equal(afterPlain.Fallback, after.Fallback);
        // VBR and low latency off both apply once the post-type sets succeed.
        True(after.Vbr && !after.LowLatency);
        // and when the early set took, the read-back after the types is what decides
        var early = new FakePort();
        // This time the early VBR set succeeds.
        EncoderExperiments.ApplyBeforeTypes(early, Cfg, new LiveEncoderTuning(EncoderMode.Vbr, false, 0));
        // The override is added after the early step, so only the post-type read-back sees CBR.
        early.ReadsAs["rate"] = CbrU;
        // A port that accepted VBR early but reads back CBR later must fall back.
        var denied = EncoderExperiments.Apply(early, Cfg, new LiveEncoderTuning(EncoderMode.Vbr, false, 0));
        // The post-type read-back decides, whatever the early set returned.
        False(denied.Vbr, "the read-back after the types decides, whatever the early set said");
        // The fallback names the rate mode, as in the plain fallback test.
        Contains(denied.Fallback ?? "", "rate mode");
        // a port that throws on every call does not stop the step before the types
        EncoderExperiments.ApplyBeforeTypes(new ThrowingPort(), Cfg, tuning);
    }

    [UnitTest]
    public static void A_save_that_spans_an_encoder_reopen_is_refused()
    {
        Engine.Engine.ThrowIfEncoderRestarted(3, 3);                             // same generation: fine
        // Records whether the differing generation threw.
        var threw = false;
        // The generations differ (3 and 4), so the call throws.
        try { Engine.Engine.ThrowIfEncoderRestarted(3, 4); }
        catch (InvalidOperationException ex)
        {
            threw = true;
            // The message tells the user what happened and what to do.
            Contains(ex.Message, "encoder restarted");
            Contains(ex.Message, "try again");
            // Also checks that the exception carries a catalog note for localized display.
            AssertShownInTheUsersLanguage(ex, "The encoder restarted, try again");
        }
        // Fails when no exception was thrown.
        True(threw, "a changed generation throws the kind of exception the save's callers already show");
    }

    /// <summary>Both halves of an exception's text: the user is shown the catalog's wording in their
    /// own language (pseudolocalized here), and the log keeps the stable English one for a bug report.</summary>
    private static void AssertShownInTheUsersLanguage(Exception ex, string english)
    {
        // The user text sits in the exception's Data under a fixed key as a Note, so it can be
        // rendered per language at display time.
        True(ex.Data["Clink.UserText"] is Note, "the user text is a note, not a finished English string");
        // The Message is the English text, whatever the current language.
        Equal(english, ex.Message, "the log gets the English message");
        // Under English the rendered user text equals the English message.
        using (L.Scope("en"))
            Equal(english, UserText.Of(ex));
        // Under the pseudolocale the rendered text must be pseudolocalized, which shows it came
        // from the catalog rather than from Message.
        using (L.Scope("qps-ploc"))
        {
            // UserText.Of renders the note in the current scope's language.
            var shown = UserText.Of(ex);
            // The rendered text goes into the failure message, so a mismatch shows what was
            // produced.
            True(PseudoLocale.IsPseudo(shown), "the user's text comes from the catalog: " + shown);
            // Message does not follow the scope's language.
            Equal(english, ex.Message, "and the message is still English");   // the log keeps this either way
        }
    }

    [UnitTest]
    public static void The_not_recording_and_nothing_recorded_errors_carry_a_note_for_the_user_and_an_English_message_for_the_log()
    {
        // The not-recording error carries a note for the user and an English message for the log.
        AssertShownInTheUsersLanguage(Engine.Engine.NotRecordingError(), "Not recording");
        // The nothing-recorded error follows the same rule, with its own English wording.
        AssertShownInTheUsersLanguage(Engine.Engine.NothingRecordedError(), "Nothing recorded yet, wait a moment and try again.");
    }

    [UnitTest]
    public static void The_ring_is_sized_from_the_applied_peak_under_vbr()
    {
        // VBR applied successfully, so MaxBps is the 30000000 peak.
        Run(new LiveEncoderTuning(EncoderMode.Vbr, false, 0), out var vbr);
        // Off gives an applied result with MaxBps equal to the mean.
        Run(null, out var off);
        // Off sizes the ring from the configured 20 Mbps.
        Equal(20.0, EncoderExperiments.RingMbps(20, off), "Off: the configured bitrate, exactly");
        // With no applied result at all, the configured rate is used.
        Equal(20.0, EncoderExperiments.RingMbps(20, null), "no ICodecAPI: the configured bitrate");
        // Under VBR the ring uses the applied peak: 30 Mbps for a 20 Mbps target.
        Equal(30.0, EncoderExperiments.RingMbps(20, vbr), "VBR: the peak");
        // Bytes for 45 seconds at 20 Mbps, the baseline for the ratio below.
        var bytesCbr = RingStore.BytesFor(20, 45);
        var bytesVbr = RingStore.BytesFor(EncoderExperiments.RingMbps(20, vbr), 45);
        True(bytesVbr > bytesCbr, "bigger");
        // The ratio of 30 to 20 Mbps should come out near 1.5. The 0.02 tolerance allows for
        // rounding in BytesFor, and the actual ratio goes into the message.
        True(Math.Abs(bytesVbr / (double)bytesCbr - 1.5) < 0.02, "about 1.5x: " + (bytesVbr / (double)bytesCbr));
        // At the peak rate the VBR ring still holds at least 45 seconds.
        True(RingStore.SecondsFor(30, bytesVbr) >= 45, "the replay length holds at the peak");
        // The CBR ring holds 45 seconds at its own rate.
        True(RingStore.SecondsFor(20, bytesCbr) >= 45);

        // a VBR that could not be applied sizes the ring for the CBR rate, not the ask
        Run(new LiveEncoderTuning(EncoderMode.Vbr, false, 0), out var vbrRefused, p => p.SetFails["rate"] = -1);
        // A refused VBR leaves MaxBps at the CBR rate, so the ring is sized for 20 Mbps.
        Equal(20.0, EncoderExperiments.RingMbps(20, vbrRefused));
    }

    [UnitTest]
    public static void A_share_copy_never_takes_a_tuning_and_stays_cbr_with_no_bframes_and_low_latency()
    {
        // an offline encoder never takes a live tuning, whatever this machine's setting says
        Null(VideoEncoderOptions.Offline().LiveTuning);
        // Offline options built from explicit settings still carry no live tuning.
        Null(VideoEncoderOptions.Offline(System.Threading.ThreadPriority.Normal,
            new OfflineEncoderSettings(true, 66, 0, CbrMode)).LiveTuning);
        // the defaults of a live encoder are today's
        Null(VideoEncoderOptions.Live.LiveTuning, "the default live options are today's");

        // and the offline defaults are the recording's own: qvs 66, B-frames 0, low latency on, CBR
        var s = OfflineEncoderSettings.Default;
        // The offline defaults match the values the Off path sets: low latency on, QvS 66, zero
        // B-frames, CBR.
        True(s.LowLatency);
        Equal(66u, s.QualityVsSpeed);
        Equal(0u, s.BFrames);
        Equal(CbrMode, s.RateControl);
        // Offline() takes its rate control from these defaults.
        Equal(CbrMode, VideoEncoderOptions.Offline().OfflineSettings.RateControl);
        // Offline options are blocking, which is what rules out a tuning.
        True(VideoEncoderOptions.Offline().Blocking);
        // a live tuning beside a blocking encoder is refused before anything opens
        var bad = new VideoEncoderOptions(true, System.Threading.ThreadPriority.BelowNormal, null,
            new LiveEncoderTuning(EncoderMode.Vbr, false, 0), null);
        // Records whether the constructor rejected the options.
        var refused = false;
        // The null device is never used: the mismatch is rejected first.
        try { _ = new VideoEncoder(null!, Cfg, bad); }
        catch (ArgumentException) { refused = true; }
        // A blocking encoder with a live tuning throws ArgumentException from the constructor.
        True(refused, "Blocking plus a live tuning is refused before anything opens");
        // The same tuning on Live options is accepted because Live is not blocking.
        var aliveTuning = VideoEncoderOptions.Live with { LiveTuning = new(EncoderMode.Vbr, false, 0) };
        // Live options are non-blocking even with a tuning added.
        False(aliveTuning.Blocking);
        // The with-expression kept the tuning on the copy.
        NotNull(aliveTuning.LiveTuning);
    }

    [UnitTest]
    public static void The_order_guard_accepts_increasing_pts_and_latches_on_the_first_regression()
    {
        // A fresh guard has no previous PTS.
        var g = new OutputOrderGuard();
        // Each PTS above the one before is accepted.
        True(g.Accept(100)); True(g.Accept(101)); True(g.Accept(5_000_000));
        // Not tripped while the output order holds.
        False(g.Tripped);
        // a regression
        False(g.Accept(4_000_000), "a regression");
        // A lower PTS trips the guard.
        True(g.Tripped);
        // The detail text includes the offending PTS.
        Contains(g.Detail ?? "", "4000000");
        // Once tripped, the guard refuses every later sample, even a higher PTS.
        False(g.Accept(9_000_000), "latched: later samples are refused too");
        True(g.Tripped);

        // equal PTS counts as a regression (output order is strictly increasing)
        var dup = new OutputOrderGuard();
        // The first sample is accepted.
        True(dup.Accept(10));
        // An equal PTS is refused: order must be strictly increasing.
        False(dup.Accept(10), "strictly increasing: equal counts as a regression");
        True(dup.Tripped);

        // and the first sample is accepted at any PTS
        var any = new OutputOrderGuard();
        // A first sample near long.MinValue is accepted, so the guard does not start from a fixed
        // floor.
        True(any.Accept(long.MinValue + 1), "any first value");
        // The next higher value is still accepted.
        True(any.Accept(long.MinValue + 2));
    }

    // ------------------------------------------- the B-frame capability probe (opt-in, GPU)

    private static void Say(string s) { Console.WriteLine(s); Log.Info("[bframes-probe] " + s); }

    /// <summary>
    /// Opt-in probe: for each hardware codec it opens an encoder with low latency off and B-frames
    /// asked for, then a control run with 0. It feeds 60 frames and logs support, read-back, PTS
    /// reordering and DTS presence.
    /// </summary>
    [UnitTest]
    public static void The_bframe_capability_probe_for_the_hardware_encoders()
    {
        // Without the GPU flag the test is reported as not run, with no device touched.
        if (!ShareTranscoderTests.GpuTestsOn)
        {
            ShareTranscoderTests.NotRun(nameof(The_bframe_capability_probe_for_the_hardware_encoders));
            return;
        }
        // The work runs on an MTA thread, as ShareTranscoderTests.OnMta sets up.
        ShareTranscoderTests.OnMta(() =>
        {
            // One device serves both codecs and all runs.
            using var d3d = D3DDevice.CreateForAdapter(null, lowPriority: false);
            Say("adapter: " + d3d.AdapterName);
            // Counts encoders that opened, so the probe can skip when none did.
            var opened = 0;
            foreach (var codec in new[] { "h264", "hevc" })
            {
                // B-frames 2 is the run under test; 0 is the control run on the same codec.
                foreach (var value in new uint[] { 2, 0 })
                {
                    // The label marks the control run so the two lines can be told apart in the
                    // log.
                    var mode = value == 2 ? "BFRAMES " + codec : "BFRAMES " + codec + " control(bframes=0)";
                    // 1280x720 at 60 fps and 8 Mbps for the chosen codec.
                    var cfg = new VideoEncoderConfig(1280, 720, 60, 8_000_000, codec);
                    VideoEncoder enc;
                    // The tuning carries the B-frame count directly, bypassing Resolve, which
                    // would always give 0.
                    try { enc = new VideoEncoder(d3d, cfg, VideoEncoderOptions.Live with { LiveTuning = new(EncoderMode.LowLatencyOff, false, value) }); }
                    catch (Exception ex) when (ex is InvalidOperationException or COMException) { Say(mode + ": no encoder (" + ex.Message + ")"); break; }
                    // Disposes the encoder before the next run opens another.
                    using (enc)
                    {
                        // Counted only after the constructor succeeded.
                        opened++;
                        // The applied result can be null when the encoder offers no codec API, as
                        // the outcome mapping below shows.
                        var applied = enc.Applied;
                        // the encoders' own capability dumps, once per codec
                        if (value == 2 && applied?.Report is not null) Say($"{codec} {enc.EncoderName} capabilities:\n{applied.Report}");
                        // PTS regression detector
                        var res = new ProbeResult();
                        // Output callback. It flags the first PTS that is not above the highest
                        // seen so far, and counts outputs under the result's lock.
                        enc.OnOutput = (pts, key, data) =>
                        {
                            // The lock keeps the counters consistent with the log line written
                            // under the same lock below.
                            lock (res.Gate)
                            {
                                // Only the first regression is kept. For example, outputs 0,
                                // 333332, 166666 record "166666 after 333332".
                                if (pts <= res.Last && !res.Regressed) { res.Regressed = true; res.FirstRegression = $"{pts} after {res.Last}"; }
                                // Last tracks the highest PTS seen, so one late frame is not
                                // counted again against a lower neighbour.
                                res.Last = Math.Max(res.Last, pts); res.Outputs++;
                            }
                        };
                        // Feeds 60 synthetic frames, paced at the frame rate.
                        FeedSynthetic(d3d, enc, cfg, 60, res);
                        // Waits up to 60 times 50 ms, three seconds, for frames in flight to
                        // drain.
                        for (var w = 0; w < 60 && enc.FramesInFlight > 0; w++) Thread.Sleep(50);
                        // Maps the B-frame state to a verdict: no codec API, unsupported,
                        // rejected, or yes for any other state.
                        var outcome = applied is null ? "no-icodecapi" : applied.BFramesState == "unsupported" ? "no" : applied.BFramesState == "rejected" ? "rejected" : "yes";
                        // "ok" prints the requested count; a null state prints n/a; any other
                        // state prints its own text.
                        var readback = applied?.BFramesState switch { "ok" => value.ToString(), null => "n/a", var s => s };
                        // Shows whether any output carried a decode timestamp.
                        var dts = enc.OutputsWithDts > 0;
                        // Reads the result under the lock, because the output callback may still
                        // be updating it.
                        lock (res.Gate)
                            Say($"{mode}: supported={outcome}, readback={readback}, reordered={(res.Regressed ? "yes (" + res.FirstRegression + ")" : "no")}, "
                                + $"dts={(dts ? "yes" : "no")} [lowlatency={(applied?.LowLatency == true ? "on" : "off")}, out={res.Outputs}/{enc.FramesIn}, dropped={enc.Dropped}, maxInFlight={res.MaxInFlight}, dtsSamples={enc.OutputsWithDts}]");
                    }
                }
            }
            // With the flag on but no encoder opened, the test is skipped rather than passed.
            if (opened == 0) Check.Skip("CLINK_TESTS_GPU=1 but no hardware H.264 or HEVC encoder opened");
        });
    }

    // ------------------------------------------- the QualityVsSpeed capability probe (opt-in, GPU)

    private static void SayQvs(string s) { Console.WriteLine(s); Log.Info("[qvs-probe] " + s); }

    /// <summary>
    /// Opt-in probe: opens each hardware codec with the live options, then sets a series of
    /// QualityVsSpeed values through the codec API and logs the set hr, get hr and read-back for
    /// each.
    /// </summary>
    [UnitTest]
    public static void The_qualityvsspeed_probe_for_the_hardware_encoders()
    {
        // Skipped without the GPU flag.
        if (!ShareTranscoderTests.GpuTestsOn)
        {
            ShareTranscoderTests.NotRun(nameof(The_qualityvsspeed_probe_for_the_hardware_encoders));
            return;
        }
        // Runs on an MTA thread like the other probes.
        ShareTranscoderTests.OnMta(() =>
        {
            using var d3d = D3DDevice.CreateForAdapter(null, lowPriority: false);
            SayQvs("adapter: " + d3d.AdapterName);
            // Counts codecs whose encoder opened.
            var opened = 0;
            foreach (var codec in new[] { "h264", "hevc" })
            {
                VideoEncoder enc;
                // The plain live options: no tuning and no early QualityVsSpeed value.
                try { enc = new VideoEncoder(d3d, new VideoEncoderConfig(1920, 1080, 60, 12_000_000, codec), VideoEncoderOptions.Live); }
                catch (Exception ex) when (ex is InvalidOperationException or COMException) { SayQvs(codec + ": no encoder (" + ex.Message + ")"); continue; }
                using (enc)
                {
                    opened++;
                    // What the normal setup reported for QualityVsSpeed before the probe changes
                    // anything.
                    SayQvs($"{codec}: {enc.EncoderName}; the recording's own setup applied qvs={enc.Applied?.QualityVsSpeed.ToString() ?? "n/a"}");
                    // The probe's calls go through the encoder's own codec API port.
                    enc.WithCodecApi(port =>
                    {
                        // Logs the encoder's description of the key, as Describe returns it.
                        SayQvs(codec + " QualityVsSpeed: " + port.Describe(KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed));
                        // The list covers both ends and values near 33, 50 and 66, then revisits
                        // 66 and 100, so the last read-backs follow other values.
                        foreach (var v in new uint[] { 0, 1, 25, 33, 34, 50, 66, 67, 75, 99, 100, 66, 100 })
                        {
                            var hrSet = port.SetU32(KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, v);
                            // The read-back follows each set, so every log line pairs one set with
                            // its read-back.
                            var hrGet = port.GetU32(KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, out var back);
                            // The hrs print as 8-digit hex, and the read-back shows n/a when the
                            // get failed.
                            SayQvs($"{codec} set {v}: SetValue=0x{unchecked((uint)hrSet):X8} GetValue=0x{unchecked((uint)hrGet):X8} readback={(hrGet < 0 ? "n/a" : back.ToString())}");
                        }
                    });
                }
            }
            // The same skip rule as the B-frame probe.
            if (opened == 0) Check.Skip("CLINK_TESTS_GPU=1 but no hardware H.264 or HEVC encoder opened");
        });
    }

    /// <summary>The read-back for the probe's log lines, or the failing hr.</summary>
    private static string QvsRead(ICodecApiPort port)
    {
        // Reads QualityVsSpeed through the given port.
        var hr = port.GetU32(KnownGuids.CODECAPI_AVEncCommonQualityVsSpeed, out var back);
        // A success hr gives the value; a failure gives n/a with the hr in hex.
        return hr >= 0 ? back.ToString() : $"n/a(0x{unchecked((uint)hr):X8})";
    }

    /// <summary><paramref name="value"/> null runs today's path (nothing set before the types, 66 after
    /// them); else the value is set before the types. Returns the bitstream's length and SHA-256, for
    /// the comparison between the variants.</summary>
    private static (long Bytes, string Sha256)? QvsBeforeTypesRun(D3DDevice d3d, string codec, uint? value)
    {
        // 1920x1080 at 60 fps and 12 Mbps for the chosen codec.
        var cfg = new VideoEncoderConfig(1920, 1080, 60, 12_000_000, codec);
        // The tag labels every log line of this run.
        var tag = value is null ? codec + " today's path (66 after the types)" : $"{codec} before-types qvs={value}";
        // A null value leaves the field unset, which is the plain live setup.
        var options = VideoEncoderOptions.Live with { QualityVsSpeedBeforeTypes = value };
        VideoEncoder enc;
        // A failed open is logged and returns null, which the caller uses to stop probing that
        // codec.
        try { enc = new VideoEncoder(d3d, cfg, options); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { SayQvs(codec + ": no encoder (" + ex.Message + ")"); return null; }
        using (enc)
        {
            // Logs the early set's result when the encoder recorded one, which happens only with
            // an early value.
            if (enc.QvsBeforeTypes is { } early)
                SayQvs($"{tag}: stage=immediately-after-set SetValue=0x{unchecked((uint)early.SetHr):X8} readback={early.ReadBack?.ToString() ?? "n/a"}");
            // The hash is built incrementally from every output buffer, so two runs can be
            // compared by digest.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var bytes = 0L;
            var res = new ProbeResult();
            // Hashes and counts the output under the result's lock, since the callback runs on the
            // encoder's output side.
            enc.OnOutput = (pts, key, data) => { lock (res.Gate) { sha.AppendData(data); bytes += data.Length; } };
            // Reads the value after streaming begins, and logs it next to the applied field, which
            // is not read from the encoder.
            enc.WithCodecApi(p => SayQvs($"{tag}: stage=after-BEGIN_STREAMING readback={QvsRead(p)} (applied.qvs field says {enc.Applied?.QualityVsSpeed.ToString() ?? "n/a"} = the recording's constant, not the encoder's)"));
            // One frame first, so the read-back can be taken after the first input.
            FeedSynthetic(d3d, enc, cfg, 1, res);
            enc.WithCodecApi(p => SayQvs($"{tag}: stage=after-first-ProcessInput readback={QvsRead(p)}"));
            // 119 more frames make 120 in total.
            FeedSynthetic(d3d, enc, cfg, 119, res);
            // Waits up to three seconds for frames in flight.
            for (var w = 0; w < 60 && enc.FramesInFlight > 0; w++) Thread.Sleep(50);
            Thread.Sleep(200);  // let the output thread drain
            // The last read-back, after all frames.
            enc.WithCodecApi(p => SayQvs($"{tag}: stage=after-120-frames readback={QvsRead(p)}"));
            string digest; long total;
            // Takes the digest and byte count under the lock so they match each other.
            lock (res.Gate) { digest = Convert.ToHexString(sha.GetCurrentHash()); total = bytes; }
            SayQvs($"{tag}: encoded in={enc.FramesIn} dropped={enc.Dropped} bytes={total} sha256={digest}");
            // Returns length and digest for the comparison in the caller.
            return (total, digest);
        }
    }

    /// <summary>
    /// Opt-in probe: for each codec it encodes the same 120 synthetic frames six times, with
    /// today's setup, four early QualityVsSpeed values and today's setup again, and compares the
    /// output digests.
    /// </summary>
    [UnitTest]
    public static void The_qualityvsspeed_probe_set_before_the_media_types()
    {
        // Skipped without the GPU flag.
        if (!ShareTranscoderTests.GpuTestsOn)
        {
            ShareTranscoderTests.NotRun(nameof(The_qualityvsspeed_probe_set_before_the_media_types));
            return;
        }
        // Runs on an MTA thread.
        ShareTranscoderTests.OnMta(() =>
        {
            using var d3d = D3DDevice.CreateForAdapter(null, lowPriority: false);
            SayQvs("adapter: " + d3d.AdapterName);
            var opened = 0;
            // Each codec is probed separately; one that cannot open is skipped.
            foreach (var codec in new[] { "h264", "hevc" })
            {
                // One entry per completed run, in run order.
                var results = new List<(string Tag, uint? Qvs, (long Bytes, string Sha256) Result)>();
                // The order is fixed: index 0 and index 5 are today's path, and indices 1 to 4 are
                // 0, 33, 66 and 100 set early.
                foreach (uint? value in new uint?[] { null, 0, 33, 66, 100, null })
                {
                    // A null result means the encoder did not open.
                    var r = QvsBeforeTypesRun(d3d, codec, value);
                    // An encoder that fails to open ends this codec's runs.
                    if (r is null) break;
                    // The first null value is labelled today's path and the second its repeat.
                    results.Add((value is null ? results.Count == 0 ? "today's path" : "today's path (repeat)" : $"before-types qvs={value}", value, r.Value));
                }
                // A codec with no completed run is not counted as opened.
                if (results.Count == 0) continue;
                opened++;
                // One summary line per run, with its size and digest.
                foreach (var (tag, _, r) in results) SayQvs($"{codec} SUMMARY {tag}: bytes={r.Bytes} sha256={r.Sha256}");
                // The comparisons need all six runs; a shorter list only gets the summary lines.
                if (results.Count == 6)
                {
                    // Compares today's path with its repeat, to show whether identical input gives
                    // identical output.
                    SayQvs(codec + " SUMMARY today's path vs its repeat: " + (results[0].Result.Sha256 == results[5].Result.Sha256 ? "identical (deterministic)" : "differ"));
                    // Lists the early values whose output matches today's path byte for byte.
                    var matching = results.Skip(1).Take(4).Where(x => x.Result.Sha256 == results[0].Result.Sha256).Select(x => x.Qvs!.Value.ToString()).ToList();
                    SayQvs(codec + " TODAY MATCHES: " + (matching.Count == 0 ? "none of the before-types values 0, 33, 66, 100" : "before-types qvs " + string.Join(", ", matching)));
                    // Compares the digests of the early 0 and 100 runs, the two ends of the range.
                    SayQvs(codec + " SUMMARY 0 vs 100: " + (results[1].Result.Sha256 == results[4].Result.Sha256 ? "IDENTICAL" : "differ"));
                }
            }
            // Skipped if no codec opened.
            if (opened == 0) Check.Skip("CLINK_TESTS_GPU=1 but no hardware H.264 or HEVC encoder opened");
        });
    }

    /// <summary>Writes a synthetic NV12 frame into each input sample the encoder hands out and submits
    /// it. <paramref name="res"/> watches the returns.</summary>
    private static unsafe void FeedSynthetic(D3DDevice d3d, VideoEncoder enc, VideoEncoderConfig cfg, int frames, ProbeResult res)
    {
        // Width and height as int for the pixel loops.
        var w = (int)cfg.Width; var h = (int)cfg.Height;
        // A CPU-writable NV12 staging texture, filled on the CPU and then copied into the
        // encoder's input texture.
        var staging = d3d.CreateTexture(cfg.Width, cfg.Height, DXGI_FORMAT.DXGI_FORMAT_NV12,
            (D3D11_BIND_FLAG)0, D3D11_USAGE.D3D11_USAGE_STAGING, D3D11_CPU_ACCESS_FLAG.D3D11_CPU_ACCESS_WRITE);
        try
        {
            // Frame duration in 100 ns units: 10000000 / 60 gives 166666 at 60 fps.
            var duration = 10_000_000L / cfg.Fps;
            // Timestamps start from the current performance counter time, in 100 ns units.
            var baseQpc = ComUtil.QpcNow100ns();
            // The box covers the whole frame for the copy below.
            var full = new D3D11_BOX { left = 0, top = 0, front = 0, right = cfg.Width, bottom = cfg.Height, back = 1 };
            for (var i = 0; i < frames; i++)
            {
                // acquire a free input sample (the bounded pool), waiting for one
                IMFSample* sample = null; ID3D11Texture2D* tex = null; uint subresource = 0;
                // Up to 500 tries with a 2 ms sleep between them, so at least about a second
                // before giving up.
                var got = 0;
                for (; got < 500; got++)
                {
                    // Returns false while every input sample is in use.
                    if (enc.TryAcquireInput(out sample, out tex, out subresource)) break;
                    // Reset after a failed try, so the check after the loop sees null only when
                    // nothing was acquired.
                    sample = null;
                    Thread.Sleep(2);
                }
                // No sample after all tries ends the run with a timeout.
                if (sample is null) throw new TimeoutException("the encoder gave no input sample");
                try
                {
                    // The device context is shared, so mapping and copying take the device's lock.
                    lock (d3d.ContextLock)
                    {
                        D3D11_MAPPED_SUBRESOURCE map;
                        // Maps the staging texture for writing and throws on a failed hr.
                        ComUtil.Check(d3d.Context->Map((ID3D11Resource*)staging, 0, D3D11_MAP.D3D11_MAP_WRITE, 0, &map), "Map(staging)");
                        try
                        {
                            // Rows are RowPitch bytes apart, which can be wider than the frame.
                            var p = (byte*)map.pData; var pitch = (int)map.RowPitch;
                            // Luma plane: the pattern mixes x, y and the frame index, so every
                            // frame differs. Values stay between 16 and 206.
                            for (var y = 0; y < h; y++)
                            {
                                for (var x = 0; x < w; x++)
                                    p[y * pitch + x] = (byte)(16 + (((x * 3 + y * 2 + i * 9) ^ (y + i)) & 127) + ((x ^ y) & 63));
                            }
                            // In NV12 the interleaved chroma plane follows the luma plane,
                            // starting h rows in.
                            var uv = p + h * pitch;
                            // Half as many chroma rows, each w bytes wide, holding alternating U
                            // and V bytes.
                            for (var y = 0; y < h / 2; y++)
                                for (var x = 0; x < w; x++)
                                    uv[y * pitch + x] = (byte)(128 + (x / 2 + i & 31) - 16);
                        }
                        finally { d3d.Context->Unmap((ID3D11Resource*)staging, 0); }
                        // Copies the whole staged frame into the encoder's texture at the
                        // subresource the sample uses.
                        d3d.Context->CopySubresourceRegion((ID3D11Resource*)tex, subresource, 0, 0, 0, (ID3D11Resource*)staging, 0, &full);
                    }
                }
                catch { tex->Release(); sample->Release(); throw; }
                // The texture reference is released here, and the sample goes to Submit; on an
                // exception both are released and the error is rethrown.
                tex->Release();
                // Each frame's timestamp is one duration after the last.
                enc.Submit(sample, baseQpc + i * duration);
                // Tracks the highest number of frames in flight seen, for the probe's log line.
                lock (res.Gate) res.MaxInFlight = (int)Math.Max(res.MaxInFlight, enc.FramesInFlight);
                // Sleeps for the frame duration in milliseconds: 166666 / 10000 = 16 ms at 60 fps.
                Thread.Sleep((int)(duration / 10_000));   // paced at the frame rate
            }
        }
        finally { staging->Release(); }
    }

    /// <summary>What a probe run saw of the encoder's output.</summary>
    private sealed class ProbeResult { public readonly object Gate = new(); public long Last = long.MinValue; public bool Regressed; public string FirstRegression = ""; public int Outputs; public int MaxInFlight; }
}
