using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Clink.Engine;
using Clink.Encode;
using Windows.Win32.Media.MediaFoundation;

namespace Clink.Tests;

/// <summary>
/// Tests for the encoder bench command. The parse, naming, profile, verdict, JSON and deletion
/// tests run anywhere; the two real encodes run only when the GPU tests are switched on.
/// </summary>
internal static class EncoderBenchTests
{
    private static readonly string Verb = "--encoder-bench";

    /// <summary>
    /// Builds a command line of the verb, a reference file, an "out" folder and any extra options.
    /// The reference must exist on disk or the parse refuses it, so a few bytes are written the
    /// first time and reused by later calls on the same folder.
    /// </summary>
    private static string[] Args(TempDir dir, params string[] more)
    {
        var reference = dir.File("reference.mp4");
        if (!File.Exists(reference)) File.WriteAllBytes(reference, [0, 0, 0, 8, 0x66, 0x74, 0x79, 0x70]);
        // The two paths come before any option; the parse refuses an option word in a path
        // position.
        return [Verb, reference, dir.File("out"), .. more];
    }

    /// <summary>
    /// Asserts a refusal, that no half-filled result leaks out, and that a reason is given. The
    /// note is returned so each caller can check that it names the part that was wrong.
    /// </summary>
    private static string Fails(string[] args)
    {
        // Skip(1) leaves the verb out of the failure message, which shows only what was given to
        // it.
        Check.False(EncoderBench.TryParseArgs(args, out var parsed, out var note),
            "expected a refusal: " + string.Join(" ", args.Skip(1)));
        Check.Null(parsed);
        Check.True(note.Length > 0, "and a reason");
        return note;
    }

    // ---------------- the argument list ----------------

    [UnitTest]
    public static void The_defaults_are_every_mode_at_the_preset_rates_and_their_0_9x_points()
    {
        using var dir = new TempDir();
        Check.True(EncoderBench.TryParseArgs(Args(dir), out var parsed, out var note), note);
        Check.Equal("h264", parsed!.Codec);
        // Each default preset rate is listed next to its 0.9x point: 12 and 10.8, 16 and 14.4, 20
        // and 18, plus 22.2, which is about 20 / 0.9.
        Check.Equal(new[] { 10.8, 12.0, 14.4, 16.0, 18.0, 20.0, 22.2 }, parsed.Mbps!.ToArray());
        Check.Equal(new[] { EncoderMode.Off, EncoderMode.Vbr, EncoderMode.LowLatencyOff, EncoderMode.VbrLowLatencyOff },
            parsed.Modes!.ToArray());
        // A null Seconds means the whole reference is encoded, not a zero-length run.
        Check.Null(parsed.Seconds);                            // until the video plays out
        Check.Equal(1.0, parsed.KeyframeSeconds, "a recording's one-second GOP");

        // A tolerance is used because 12 * 0.9 and similar products are not exact in binary
        // floating point.
        foreach (var preset in new[] { 12.0, 16.0, 20.0 })
            Check.True(parsed.Mbps!.Any(m => Math.Abs(m - preset * 0.9) < 1e-9), $"{preset} has a 0.9x point");
        // 20 / 0.9 is 22.22..., and the list holds 22.2, so this check allows 0.05 of slack rather
        // than requiring equality.
        Check.True(Math.Abs(parsed.Mbps!.Max() - 20 / 0.9) < 0.05, "22.2 tops the h264 curve");
        Check.Equal(Path.GetFullPath(dir.File("reference.mp4")), parsed.Reference);
        Check.Equal(Path.GetFullPath(dir.File("out")), parsed.OutFolder);

        // The codec name is matched case-insensitively and stored lower-case.
        Check.True(EncoderBench.TryParseArgs(Args(dir, "--codec", "HEVC"), out var hevc, out note), note);
        Check.Equal("hevc", hevc!.Codec);
        // The hevc curve sits around 14: 12.6 is 0.9 x 14, and 15.6 is about 14 / 0.9 (15.56).
        Check.Equal(new[] { 11.2, 12.6, 14.0, 15.6 }, hevc.Mbps!.ToArray(), "HEVC's default 14 with a CBR curve around it");
        // As with h264, 14 / 0.9 is 15.555..., so the listed top is checked to within 0.05.
        Check.True(Math.Abs(hevc.Mbps!.Max() - 14.0 / 0.9) < 0.05, "15.6 tops the hevc curve");
    }

    [UnitTest]
    public static void Every_option_is_read()
    {
        using var dir = new TempDir();
        // Spaces after the commas in the rate list are accepted.
        Check.True(EncoderBench.TryParseArgs(Args(dir,
            "--codec", "h264", "--mbps", "12, 16.5", "--modes", "vbr,OFF", "--seconds", "7.5"), out var parsed,
            out var note), note);
        Check.Equal(new[] { 12.0, 16.5 }, parsed!.Mbps!.ToArray());
        // Modes are kept in the order given, which is also the order the runs are made in.
        Check.Equal(new[] { EncoderMode.Vbr, EncoderMode.Off }, parsed.Modes!.ToArray(), "in the order given");
        Check.Equal(7.5, parsed.Seconds!.Value);

        // Option names are matched case-insensitively too.
        Check.True(EncoderBench.TryParseArgs(Args(dir, "--SECONDS", "10", "--Codec", "hevc"), out var cased, out note), note);
        Check.Equal(10.0, cased!.Seconds!.Value);
        // Options that are not given keep their defaults.
        Check.Equal(1.0, cased.KeyframeSeconds);               // still the default

        Check.True(EncoderBench.TryParseArgs(Args(dir, "--keyframe-seconds", "2.5"), out var keyframe, out note), note);
        Check.Equal(2.5, keyframe!.KeyframeSeconds);
    }

    [UnitTest]
    public static void Bad_paths_are_refused_with_a_reason()
    {
        using var dir = new TempDir();
        // With no paths at all, the reason points to the usage text.
        Check.Contains(Fails([Verb]), "usage");                          // nothing given
        Check.Contains(Fails([Verb, dir.File("reference.mp4")]), "usage");
        Check.Contains(Fails([Verb, dir.File("nope.mp4"), dir.File("out")]), "does not exist");
        // A folder given as the reference is refused; the reference has to be a file.
        Check.Contains(Fails([Verb, dir.Path, dir.File("out")]), "folder");

        // an empty or unusable path is refused, not quietly turned into the current folder
        Check.Contains(Fails([Verb, "", dir.File("out")]), "empty");
        Check.Contains(Fails([Verb, "   ", dir.File("out")]), "empty");
        Check.Contains(Fails([Verb, "bad\0name.mp4", dir.File("out")]), "path");
        // Only index 1, the reference path, is used from this list; the output folder is replaced
        // in each case below.
        var requireReference = Args(dir);
        Check.Contains(Fails([Verb, requireReference[1], ""]), "empty");

        // an option word in a path position is not read as a path
        Check.Contains(Fails([Verb, "--codec", "h264", "--mbps", "12"]), "come first");
        Check.Contains(Fails([Verb, requireReference[1], "--codec"]), "come first");

        // a file for the folder, or the reference's own folder in any spelling
        Check.Contains(Fails([Verb, requireReference[1], requireReference[1]]), "is a file");
        // The reference's own folder is refused, whether spelled with a trailing separator or in
        // other letter case, since Windows paths compare case-insensitively.
        Check.Contains(Fails([Verb, requireReference[1], dir.Path]), "own folder");
        Check.Contains(Fails([Verb, requireReference[1], dir.Path + Path.DirectorySeparatorChar]), "own folder");
        Check.Contains(Fails([Verb, requireReference[1], dir.Path.ToUpperInvariant()]), "own folder");
    }

    /// <summary>
    /// An option that is not there, does not parse, or names something that does not exist is
    /// refused with a note of its own: the run writes files and takes a while, so a typo must not
    /// start it, and the log must say which part was not understood.
    /// </summary>
    [UnitTest]
    public static void Bad_options_and_lists_are_refused_with_a_reason()
    {
        using var dir = new TempDir();

        // codec: only the two the curves were measured for
        Check.Contains(Fails(Args(dir, "--codec", "av1")), "h264 or hevc");
        // An empty codec gets the same reason as an unknown one.
        Check.Contains(Fails(Args(dir, "--codec", "")), "h264 or hevc");

        // an unknown option, and one that needs a value and has none
        Check.Contains(Fails(Args(dir, "--bitrate", "12")), "unknown option");
        Check.Contains(Fails(Args(dir, "--mbps")), "needs a value");

        // a second value must not silently overwrite the first
        Check.Contains(Fails(Args(dir, "--mbps", "12", "--mbps", "16")), "twice");

        // rates: empty, not numbers, ','-empty, other separators, and out-of-range values
        foreach (var mbps in new[] { "", "x", "12,,16", "12,", ",12", "12;16", "NaN", "Infinity", "0", "-5", "0.4",
                     "201", "1e9" })
            Check.Contains(Fails(Args(dir, "--mbps", mbps)), "--mbps", "mbps '" + mbps + "'");
        Check.Contains(Fails(Args(dir, "--mbps", "12,12")), "twice");
        // 12.0000001 is close enough to 12 to count as the same rate. RunName keeps 12.001 apart
        // from 12, so rates are judged duplicates only closer than that.
        Check.Contains(Fails(Args(dir, "--mbps", "12,12.0000001")), "twice");

        // the keyframe interval: a number, neither too short nor too long
        foreach (var gop in new[] { "", "0", "0.24", "10.01", "NaN", "Infinity", "x" })
            Check.Contains(Fails(Args(dir, "--keyframe-seconds", gop)), "--keyframe-seconds",
                "keyframe '" + gop + "'");
        Check.Contains(Fails(Args(dir, "--keyframe-seconds", "1", "--keyframe-seconds", "2")), "twice");

        // count: at most 12 rates
        Check.Contains(Fails(Args(dir, "--mbps", string.Join(',', Enumerable.Range(10, 13)))), "at most 12");

        // modes: the live modes, case-insensitively — and an empty or unknown list is refused at
        // the parse, not where the run is configured
        foreach (var modes in new[] { "", "cbr", "off,,vbr", "vbr,vbr", "off vbr", "vbr-lowlatency" })
            Check.Contains(Fails(Args(dir, "--modes", modes)), "--modes", "modes '" + modes + "'");
        // Duplicates are found ignoring case, so "vbr" and "VBR" count as the same mode twice.
        Check.Contains(Fails(Args(dir, "--modes", "vbr,VBR")), "twice");
        // a retired name is refused, and the note names vbr-lowlatency-off
        var a3 = Fails(Args(dir, "--modes", "off,vbr-bframes"));
        Check.Contains(a3, "retired");
        Check.Contains(a3, "vbr-lowlatency-off");

        // seconds: positive within a cap, or blank/absent for the video's length
        foreach (var seconds in new[] { "", "0", "-1", "x", "NaN", "Infinity", "3601" })
            Check.Contains(Fails(Args(dir, "--seconds", seconds)), "--seconds", "seconds '" + seconds + "'");
    }

    /// <summary>
    /// The JSON and the MP4 of one run share a name, and every default rate of a codec gets a
    /// name of its own — or one run's files overwrite another's.
    /// </summary>
    [UnitTest]
    public static void The_run_files_are_named_by_codec_bitrate_and_mode()
    {
        // the names of each mode
        Check.Equal("h264_12M_off", EncoderBench.RunName("h264", 12, EncoderMode.Off));
        Check.Equal("hevc_14M_vbr-lowlatency-off", EncoderBench.RunName("hevc", 14, EncoderMode.VbrLowLatencyOff));
        Check.Equal("h264_12.5M_lowlatency-off", EncoderBench.RunName("h264", 12.5, EncoderMode.LowLatencyOff));
        Check.Equal("h264_16M_vbr", EncoderBench.RunName("h264", 16, EncoderMode.Vbr));
        Check.Equal("h264_10.8M_off", EncoderBench.RunName("h264", 10.8, EncoderMode.Off));
        Check.Equal("h264_14.4M_vbr", EncoderBench.RunName("h264", 14.4, EncoderMode.Vbr));

        // rates are not rounded into one another
        Check.NotEqual(EncoderBench.RunName("h264", 12, EncoderMode.Off),
            EncoderBench.RunName("h264", 12.001, EncoderMode.Off));
        Check.Equal("h264_12.001M_off", EncoderBench.RunName("h264", 12.001, EncoderMode.Off));

        // and across each codec's default rates
        foreach (var codec in new[] { "h264", "hevc" })
            Check.Equal(EncoderBench.DefaultMbps(codec).Count, EncoderBench.DefaultMbps(codec)
                .Select(m => EncoderBench.RunName(codec, m, EncoderMode.Off)).Distinct().Count());
        // file-name safe
        foreach (var mode in Enum.GetValues<EncoderMode>())
            Check.True(Regex.IsMatch(EncoderBench.RunName("hevc", 12.5, mode), "^[A-Za-z0-9._-]+$"));
    }

    /// <summary>
    /// Quality is a mode the bench has but the live setting does not: a word the --modes parse
    /// knows, not an EncoderMode.
    /// </summary>
    [UnitTest]
    public static void Quality_is_a_bench_only_mode_the_live_setting_does_not_know()
    {
        using var dir = new TempDir();

        Check.True(EncoderBench.TryParseArgs(Args(dir), out var defaults, out var note), note);
        // Quality is opt-in: the default mode list leaves it off.
        Check.False(defaults!.Quality, "not in the default list");

        // and it does not need EncoderMode.Quality to exist: the parse sets its own flag
        Check.True(EncoderBench.TryParseArgs(Args(dir, "--modes", "off,Quality"), out var parsed, out note), note);
        // "quality" sets the Quality flag and does not add an entry to Modes.
        Check.Equal(new[] { EncoderMode.Off }, parsed!.Modes!.ToArray(), "quality is not an EncoderMode");
        Check.True(parsed.Quality);
        Check.True(EncoderBench.TryParseArgs(Args(dir, "--modes", "QUALITY"), out var only, out note), note);
        // With only quality given, Modes is empty, yet the parse succeeds, unlike an empty
        // --modes.
        Check.Equal(0, only!.Modes!.Count);                                // quality alone: no live modes
        Check.True(only.Quality);

        // the run list: the listed modes, then quality
        Check.Equal(new (EncoderMode, bool)[] { (EncoderMode.Off, false), (EncoderMode.Vbr, false), (EncoderMode.Off, true) },
            EncoderBench.RunModes(parsed with { Modes = [EncoderMode.Off, EncoderMode.Vbr] }).ToArray(),
            "the listed modes, then quality");

        // refused like any other mode: twice (order-insensitive) or empty (a leftover ','),
        // each with a reason that names the option
        Check.Contains(Fails(Args(dir, "--modes", "quality,off,quality")), "twice");
        Check.Contains(Fails(Args(dir, "--modes", "quality,")), "--modes");
        // A near miss of "quality" gets a note naming the word that was meant.
        Check.Contains(Fails(Args(dir, "--modes", "qualit")), "quality");   // a near miss names the word it missed

        // and the live setting does not know the word
        Check.NotNull(EncoderExperiments.Parse("quality").Item2);
        Check.Null(EncoderExperiments.Resolve("quality", false));
        // The count of four guards the live enum against gaining a quality member.
        Check.Equal(4, Enum.GetValues<EncoderMode>().Length,            // the live list is untouched
            "no fifth encoder mode");
    }

    /// <summary>
    /// Quality mode's own run name, and its options: the live off options with QualityVsSpeed 100
    /// set before the types.
    /// </summary>
    [UnitTest]
    public static void The_quality_run_has_its_own_name_and_options_cbr_like_off_with_qvs_100_before_the_types()
    {
        Check.Equal("h264_12M_quality", EncoderBench.QualityRunName("h264", 12));

        // RunName names a quality run from the flag
        Check.Equal("hevc_12.6M_quality", EncoderBench.RunName("hevc", 12.6, EncoderMode.Off, true));
        Check.Equal("h264_12M_off", EncoderBench.RunName("h264", 12, EncoderMode.Off, false));

        // and across a codec's whole default curve, unique among every mode
        foreach (var codec in new[] { "h264", "hevc" })
            foreach (var mbps in EncoderBench.DefaultMbps(codec))
            {
                // For every mode name plus the quality name at one rate, no two may be equal, or
                // one run's files would replace another's.
                var names = Enum.GetValues<EncoderMode>().Select(mode => EncoderBench.RunName(codec, mbps, mode))
                    .Append(EncoderBench.QualityRunName(codec, mbps)).ToList();
                Check.Equal(names.Count, names.Distinct().Count(), "unique among the modes at one rate");
                Check.True(Regex.IsMatch(EncoderBench.QualityRunName(codec, mbps), "^[A-Za-z0-9._-]+$"));
            }
        Check.Equal("quality", EncoderBench.ModeName(EncoderMode.Off, true));
        Check.Equal("off", EncoderBench.ModeName(EncoderMode.Off, false));

        // quality is the live off options with QualityVsSpeed 100 set before the types
        var quality = EncoderBench.OptionsFor(EncoderMode.Off, true);
        // The value 100 is applied before the media types are set; the other modes leave this
        // unset.
        Check.Equal(100u, quality.QualityVsSpeedBeforeTypes!.Value);
        Check.Null(quality.LiveTuning, "CBR exactly like off: no tuning, so no other early call and today's calls after the types");
        Check.False(quality.Blocking);
        // Quality differs from the live options only in that one field, so it is CBR exactly like
        // off.
        Check.Equal(VideoEncoderOptions.Live with { QualityVsSpeedBeforeTypes = 100 }, quality);
        foreach (var mode in Enum.GetValues<EncoderMode>())                 // quality: default off, flag on
        {
            // Leaving out the quality flag behaves as if false were passed.
            Check.Equal(EncoderBench.OptionsFor(mode), EncoderBench.OptionsFor(mode, false));
            Check.Null(EncoderBench.OptionsFor(mode).QualityVsSpeedBeforeTypes, $"{mode}: no other mode sets it");
        }
        Check.Null(VideoEncoderOptions.Live.QualityVsSpeedBeforeTypes, "and the recording's options do not");
    }

    /// <summary>
    /// The quality record: what the run requested, the stage it was set at, and what the probe
    /// read back. No frames needed.
    /// </summary>
    [UnitTest]
    public static void The_run_json_records_the_requested_qvs_its_stage_and_the_read_back()
    {
        var applied = new AppliedTuning(EncoderMode.Off, false, 12_000_000, 12_000_000, true, 0, 66, 60);

        // the off options: the live 66 after the types, and what it read back
        var claimed = EncoderBench.DescribeQvs(EncoderBench.OptionsFor(EncoderMode.Off, false), applied, null, 33)!;
        Check.Equal(66u, claimed.Requested!.Value);
        Check.Equal("after-types", claimed.Stage);
        Check.Equal(33u, claimed.ReadBack!.Value);

        // no applied tuning: nothing requested, nothing read back
        var none = EncoderBench.DescribeQvs(EncoderBench.OptionsFor(EncoderMode.Off, false), null, null, null);
        Check.Null(none!.Requested);
        Check.Equal("none", none.Stage);
        Check.Null(none.ReadBack);

        // quality: 100 before the types, the call succeeded and read back 100
        var tuned = applied with { QualityVsSpeed = 100 };
        // The before-types result carries the value read back at that stage and the HRESULT of the
        // set call.
        var beforeTypes = EncoderBench.DescribeQvs(EncoderBench.OptionsFor(EncoderMode.Off, true), tuned,
            new QvsBeforeTypesResult(100, 0, 100), 100)!;
        Check.Equal(100u, beforeTypes.Requested!.Value);
        Check.Equal("before-types", beforeTypes.Stage);
        Check.Equal(100u, beforeTypes.ReadBack!.Value);
        // The HRESULT is written as eight hex digits, so 0 appears as 0x00000000.
        Check.Equal("0x00000000", beforeTypes.SetResult);
        // Describe writes one line for the log that holds the requested value, the stage and the
        // read-back value.
        Check.Contains(beforeTypes.Describe(), "requested 100 at before-types, reads back 100");

        // and the JSON carries the group whole
        var json = EncoderBench.ToJson(new BenchRunResult
        {
            Name = "h264_12M_quality", Mode = "quality", Codec = "h264", QualityVsSpeed = beforeTypes,
            EncodeSpeedFps = 410.5
        });
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        Check.Equal("quality", root.GetProperty("mode").GetString());
        var profile = root.GetProperty("qualityVsSpeed");
        Check.Equal(100, profile.GetProperty("requested").GetInt32());
        Check.Equal("before-types", profile.GetProperty("stage").GetString());
        Check.Equal(100, profile.GetProperty("readBack").GetInt32());
        // JSON property names are camel case, which is the form the script reads.
        Check.Equal(410.5, root.GetProperty("encodeSpeedFps").GetDouble());

        // a value not read back is written as null, never 0
        using var absent = JsonDocument.Parse(EncoderBench.ToJson(new BenchRunResult
        {
            QualityVsSpeed = new BenchQvsInfo { Requested = 100, Stage = "before-types" }
        }));
        Check.Equal(JsonValueKind.Null, absent.RootElement.GetProperty("qualityVsSpeed")
            .GetProperty("readBack").ValueKind, "an unreadable value is null, not 0");
    }

    // ---------------- bitrate legality ----------------

    private static List<(long, int)> Frames(int count, Func<int, int> bytes) =>
        Enumerable.Range(0, count).Select(k => (k * 10_000_000L / 60, bytes(k))).ToList();

    /// <summary>
    /// The profile is bytes to megabits per whole second, and the partial second at the end is
    /// left out — a clip ends mid-second whenever its length is not a whole number of seconds.
    /// </summary>
    [UnitTest]
    public static void The_profile_sums_whole_seconds_and_leaves_the_partial_one_out()
    {
        // 150 frames at 10 kB each reach 2.5 s: two whole seconds of 60 frames = 4.8 megabit each
        var flat = BitrateProfile.Compute(Frames(150, _ => 10_000), 10_000_000);
        Check.Equal(2, flat.Seconds);
        Check.Near(4.8, flat.PerSecondMbps[0], 1e-9);              // 600 kB over one second
        Check.Near(4.8, flat.PerSecondMbps[1], 1e-9);
        Check.Near(4.8, flat.PeakMbps, 1e-9);
        Check.Near(4.8, flat.MeanMbps, 1e-9);
        Check.Near(1.0, flat.PeakOverMean, 1e-9);

        // one second twice as heavy as the other
        Func<int, int> heavy = k => k < 60 ? 1_666 + (k == 0 ? 40 : 0)
            : k < 120 ? 3_333 + (k == 60 ? 20 : 0) : 999_999;   // frames from 120 on are in the partial one
        var clip = BitrateProfile.Compute(Frames(150, heavy), 10_000_000);
        Check.Equal(2, clip.Seconds);
        Check.Near(0.8, clip.PerSecondMbps[0], 1e-9);              // 100 kB over one second
        Check.Near(1.6, clip.PerSecondMbps[1], 1e-9);              // 200 kB over the next
        Check.Near(1.6, clip.PeakMbps, 1e-9);
        Check.Near(1.2, clip.MeanMbps, 1e-9);
        // The mean of 0.8 and 1.6 is 1.2, so peak over mean is 1.6 / 1.2, about 1.333.
        Check.Near(1.6 / 1.2, clip.PeakOverMean, 1e-9);
    }

    /// <summary>
    /// The stream's own clock decides the second, so a container that starts late or a file
    /// listed out of order cannot move frames between seconds.
    /// </summary>
    [UnitTest]
    public static void The_profile_counts_from_the_earliest_timestamp_in_any_order_and_handles_little_data()
    {
        var frames = Frames(150, _ => 10_000);
        // 5,000,000,000 ticks is a 500 s late start. The list is then reversed, so the earliest
        // stamp has to be found rather than taken from the first entry.
        var offset = frames.Select(s => (s.Item1 + 5_000_000_000L, s.Item2)).ToList();   // a late start
        var shifted = BitrateProfile.Compute(offset.AsEnumerable().Reverse().ToList(), 10_000_000);
        Check.Equal(2, shifted.Seconds);
        Check.Near(4.8, shifted.PeakMbps, 1e-9);

        // An empty frame list gives zero seconds and must not throw.
        Check.Equal(0, BitrateProfile.Compute([], 10_000_000).Seconds);
        // Sixty frames end at 59/60 s, which is short of one whole second.
        Check.Equal(0, BitrateProfile.Compute(Frames(60, _ => 10_000), 10_000_000).Seconds,
            "under a second: nothing complete");
        // The last of 119 frames is at 118/60, about 1.97 s.
        Check.Equal(1, BitrateProfile.Compute(Frames(119, _ => 10_000), 10_000_000).Seconds,
            "119 frames reach 1.97 s: one whole second, the tail is the partial one");
        // Ten one-byte frames make no complete second, so the peak is reported as 0.
        Check.Equal(0.0, BitrateProfile.Compute(Frames(10, _ => 1), 10_000_000).PeakMbps);
        // A window of zero gives an empty profile rather than a division by zero.
        Check.Equal(0, BitrateProfile.Compute(Frames(150, _ => 1), 0).Seconds, "no window, no profile");

        // a half-second window: 61 frames make two whole ones, at the same rate
        var ntsc = Frames(61, _ => 10_000);
        var odd = BitrateProfile.Compute(ntsc, 5_000_000);
        Check.Equal(2, odd.Seconds);
        Check.Near(4.8, odd.PerSecondMbps[0], 1e-9);
    }

    /// <summary>
    /// Builds a profile straight from per-second rates. Peak and mean are set to 0 when the list is
    /// empty, because Max and Average throw on an empty sequence.
    /// </summary>
    private static BitrateProfile Profile(params double[] mbps) =>
        new(mbps, mbps.Length == 0 ? 0 : mbps.Max(), mbps.Length == 0 ? 0 : mbps.Average());

    /// <summary>
    /// A CBR mode is not judged for VBR: the verdict applies only where VBR was asked for.
    /// </summary>
    [UnitTest]
    public static void A_cbr_mode_is_not_judged()
    {
        // The first argument says whether VBR was requested. A CBR run is marked not applicable
        // and passes, so that it never counts as a failed VBR.
        var cbr = BenchChecks.JudgeVbr(false, false, null, Profile(20, 20, 20));
        Check.False(cbr.Applicable);
        Check.True(cbr.TookEffect);
    }

    [UnitTest]
    public static void A_vbr_that_fell_back_did_not_take_effect_whatever_the_output_looks_like()
    {
        // When the encoder reports a fallback note, the verdict fails even though the 10/30/10
        // seconds vary a lot. The fallback text is carried into the verdict's note.
        var verdict = BenchChecks.JudgeVbr(true, false, "rate mode VBR not applied (Differs), using CBR",
            Profile(10, 30, 10));
        Check.True(verdict.Applicable);
        Check.False(verdict.TookEffect);
        Check.Contains(verdict.Note, "VBR did not take effect");
        Check.Contains(verdict.Note, "using CBR");
    }

    /// <summary>
    /// VBR that took effect shows in the seconds: the peak second has to rise above the mean
    /// second, not sit at it.
    /// </summary>
    [UnitTest]
    public static void A_vbr_needs_a_peak_second_above_the_mean_second()
    {
        // The peak of 20.4 over a mean of 20.1 is about 1.015, well under the 1.05 threshold.
        var cbrLike = BenchChecks.JudgeVbr(true, true, null, Profile(20, 20.4, 19.8, 20.2));
        Check.False(cbrLike.TookEffect, "CBR-like seconds");
        Check.Contains(cbrLike.Note, "VBR did not take effect");

        // an encoder that honours the mode moves second to second: above a 1.05x spread
        var vbr = BenchChecks.JudgeVbr(true, true, null, Profile(10, 24, 12, 18));
        Check.True(vbr.TookEffect);
        Check.True(vbr.Note.StartsWith("ok"), vbr.Note);

        // the threshold is exclusive
        Check.False(BenchChecks.JudgeVbr(true, true, null, new BitrateProfile([1.9, 2.1], 2.1, 2.0)).TookEffect,
            "exactly 1.05 is not above it");
        Check.True(BenchChecks.JudgeVbr(true, true, null, new BitrateProfile([1.9, 2.11], 2.11, 2.0)).TookEffect);

        // one complete second cannot show a peak above a mean: the pair is its own 1.000x
        var short_ = BenchChecks.JudgeVbr(true, true, null, Profile(30));
        Check.False(short_.TookEffect, "one second cannot show a peak above a mean");
        Check.Contains(short_.Note, "not judged");

        // and nothing to measure at all is refused, not divided
        Check.False(BenchChecks.JudgeVbr(true, true, null, BitrateProfile.Empty).TookEffect);
    }

    // ---------------- configuration ----------------

    /// <summary>
    /// Every mode is the live options of a recording: off is exactly them, the others add the
    /// tuning the live setting resolves to.
    /// </summary>
    [UnitTest]
    public static void The_bench_configures_the_encoder_with_the_live_options_of_a_recording()
    {
        // every mode is a live VideoEncoderOptions, never the offline (share copy) encoder
        foreach (var mode in Enum.GetValues<EncoderMode>())
        {
            // Each mode's options are checked against the live recording's options, never the
            // blocking offline encoder's.
            var options = EncoderBench.OptionsFor(mode);
            Check.False(options.Blocking, $"{mode}: never the offline (share copy) encoder");
            Check.Null(options.OfflineSettings, $"{mode}: no offline settings");
            Check.Equal(VideoEncoderOptions.Live.EventThreadPriority, options.EventThreadPriority, $"{mode}: the live event thread");

            if (mode == EncoderMode.Off)
            {
                // mode 0: no tuning means today's exact ICodecAPI calls — the plain live options
                Check.Null(options.LiveTuning, "off: no tuning, so today's exact ICodecAPI calls (the plain live options)");
                // Off must equal the live options exactly, so the bench's off numbers stand for a
                // real recording.
                Check.Equal(VideoEncoderOptions.Live, options);
            }
            else
            {
                // the other modes are the tuning the setting resolves to
                Check.Equal(VideoEncoderOptions.Live with { LiveTuning = EncoderExperiments.Resolve(EncoderExperiments.Name(mode), false) }, options, $"{mode}: the tuning Engine builds from the setting");
                Check.False(options.LiveTuning!.ForceCbr, $"{mode}: no size target");
                Check.Equal(0u, options.LiveTuning.BFrames, $"{mode}: the recording's 0 B-frames");
            }
        }
    }

    [UnitTest]
    public static void A_bench_option_cannot_be_turned_into_a_share_or_offline_encoder()
    {
        // The arguments are 1080p60 at 16 Mbps h264. Only the options are under test.
        var config = new VideoEncoderConfig(1920, 1080, 60, 16_000_000, "h264", 1.0f);
        foreach (var mode in Enum.GetValues<EncoderMode>().Where(m => m != EncoderMode.Off))
            Check.Throws<ArgumentException>(
                () =>
                {
                    // Tuned live options combined with Blocking are rejected by the VideoEncoder
                    // constructor, before any encoder is made.
                    using var encoder = new VideoEncoder(null, config, EncoderBench.OptionsFor(mode) with
                    {
                        Blocking = true
                    });
                }, mode.ToString());

        // the offline options are reachable only through the one factory, and they are the
        // share copy's knobs (low latency, 66, no B-frames, CBR) — not the live mode's
        Check.Null(VideoEncoderOptions.Offline(ThreadPriority.BelowNormal).LiveTuning);
        Check.True(VideoEncoderOptions.Offline(ThreadPriority.BelowNormal).Blocking);
        var offline = VideoEncoderOptions.Offline(ThreadPriority.BelowNormal).OfflineSettings!;
        Check.True(offline.LowLatency);
        Check.Equal(66u, offline.QualityVsSpeed);
        Check.Equal(0u, offline.BFrames);
        Check.Equal(eAVEncCommonRateControlMode.eAVEncCommonRateControlMode_CBR, offline.RateControl);
        // The offline knobs come from one definition, so the share copy and this check cannot
        // drift apart.
        Check.Equal(OfflineEncoderSettings.Default, offline);            // the one definition of the knobs

        // and the live default stays exactly today's options
        Check.Null(VideoEncoderOptions.Live.LiveTuning);
        Check.False(VideoEncoderOptions.Live.Blocking);
    }

    /// <summary>
    /// The result file is what the script reads: names, nulls and casing stay stable, and a
    /// missing field is written rather than omitted — a run that did not measure something has to
    /// say so, not decline to mention it.
    /// </summary>
    [UnitTest]
    public static void A_run_result_is_written_as_camel_case_json_the_script_can_read()
    {
        // Every field is filled, so each one's JSON name and type is exercised.
        var result = new BenchRunResult
        {
            Name = "h264_16M_vbr", ClinkVersion = "1.2.3+abc", FileMbps = 15.9, Mode = "vbr", Codec = "h264", RequestedMbps = 16,
            FramesIn = 600, FramesOut = 598, Dropped = 0, FramesHeldAtEnd = 2, MaxFramesInFlight = 3,
            FileSizeBytes = 123_456, AchievedMbps = 15.5,
            PeakMbps1s = 20, MeanMbps1s = 16, PeakOverMean = 1.25,
            PerSecondMbps = [14, 20],
            VbrApplicable = true, VbrTookEffect = true, VbrVerdict = "ok",
            DecodedFrames = 600, OutOfOrderOutputs = 0, KeyframeSeconds = 1.0,
            SecondsLimit = null, EncodeSpeedFps = 240.5, MaxWaitForRoomMs = 12.25,
            AdapterName = "Test GPU", AdapterLuid = "00000000:0000ABCD",
            ReferenceInfo = new BenchReferenceInfo
            {
                Codec = "h264", Width = 1920, Height = 1080, Fps = 60, FileBytes = 1000,
                DurationSeconds = 10, OverallMbps = 0.0008, ClinkBrand = true
            },
            Requested = new BenchRequestedInfo { Vbr = true, MeanMbps = 16, MaxMbps = 24, LowLatency = true },
            Applied = new BenchAppliedInfo
            {
                Rate = "PeakConstrainedVBR", MeanMbps = 16, MaxMbps = 24, LowLatency = true, Fallback = null
            }
        };

        using var document = JsonDocument.Parse(EncoderBench.ToJson(result));
        var root = document.RootElement;

        Check.Equal("vbr", root.GetProperty("mode").GetString());
        Check.Equal("1.2.3+abc", root.GetProperty("clinkVersion").GetString());
        Check.Equal(15.5, root.GetProperty("achievedMbps").GetDouble());
        Check.Equal(15.9, root.GetProperty("fileMbps").GetDouble());
        Check.Equal("h264", root.GetProperty("codec").GetString());
        Check.Equal(16.0, root.GetProperty("requestedMbps").GetDouble());
        Check.Equal(600L, root.GetProperty("framesIn").GetInt64());
        Check.Equal(598L, root.GetProperty("framesOut").GetInt64());
        Check.Equal(0L, root.GetProperty("dropped").GetInt64());
        Check.Equal(3L, root.GetProperty("maxFramesInFlight").GetInt64());
        Check.Equal(20.0, root.GetProperty("peakMbps1s").GetDouble());
        Check.Equal(2, root.GetProperty("perSecondMbps").GetArrayLength());
        Check.Equal("PeakConstrainedVBR", root.GetProperty("applied").GetProperty("rate").GetString());
        Check.Equal(24.0, root.GetProperty("requested").GetProperty("maxMbps").GetDouble());
        Check.True(root.GetProperty("vbrTookEffect").GetBoolean());
        // Error is never set here, yet the property must still be written as null and not left
        // out.
        Check.Equal(JsonValueKind.Null, root.GetProperty("error").ValueKind);

        var reference = root.GetProperty("referenceInfo");
        Check.Equal("h264", reference.GetProperty("codec").GetString());
        Check.Equal(1920, reference.GetProperty("width").GetInt32());
        Check.True(reference.GetProperty("clinkBrand").GetBoolean());

        // the card the numbers were measured on, among the fields the script reads
        Check.Equal("Test GPU", root.GetProperty("adapterName").GetString());
        Check.Equal("00000000:0000ABCD", root.GetProperty("adapterLuid").GetString());
        Check.Equal(600L, root.GetProperty("decodedFrames").GetInt64());
        Check.Equal(0, root.GetProperty("outOfOrderOutputs").GetInt32());
        // A null SecondsLimit, meaning the full length, must be written as an explicit null.
        Check.Equal(JsonValueKind.Null, root.GetProperty("secondsLimit").ValueKind);
        Check.Equal(1.0, root.GetProperty("keyframeSeconds").GetDouble());
        Check.Equal(240.5, root.GetProperty("encodeSpeedFps").GetDouble());
        Check.Equal(12.25, root.GetProperty("maxWaitForRoomMs").GetDouble());
    }

    /// <summary>
    /// Rerunning the command replaces a run: its old files go first, then the run writes its own.
    /// Without that, a run that no longer produces a file would leave last week's file next to
    /// this week's answers.
    /// </summary>
    [UnitTest]
    public static void A_run_deletes_what_an_earlier_run_of_the_same_name_left_but_nothing_else()
    {
        using var dir = new TempDir();
        var name = "h264_12M_vbr";
        // These are every file a run can leave under its name, including files other tools write
        // next to it.
        var others = new[] { ".mp4", ".json", ".metrics.json", ".vmaf.json", ".ffmpeg.log" };
        foreach (var extension in others)
        {
            File.WriteAllText(dir.File(name + extension), "stale");
            // A run with a different name in the same folder must keep all of its files.
            File.WriteAllText(dir.File("h264_12M_off" + extension), "keep");
        }
        var reference = dir.File("reference.mp4");
        File.WriteAllText(reference, "the reference");

        EncoderBench.DeleteStaleOutputs(dir.Path, name, reference);

        foreach (var extension in others)
        {
            Check.False(File.Exists(dir.File(name + extension)), name + extension + " is gone");
            Check.True(File.Exists(dir.File("h264_12M_off" + extension)), "h264_12M_off" + extension + " is kept");
        }

        // running again on a folder without the run's files is no trouble, and the reference is untouched
        EncoderBench.DeleteStaleOutputs(dir.Path, name, reference);
        Check.Equal("the reference", File.ReadAllText(reference), "the reference is untouched");
    }

    /// <summary>
    /// The safety the deletion rests on: a run never deletes its reference, and when an output
    /// name is the reference the run refuses instead of recording into (and later deleting) the
    /// input. Nothing on disk may change when it refuses.
    /// </summary>
    [UnitTest]
    public static void A_run_never_deletes_the_reference_and_refuses_when_it_is_an_output_name()
    {
        using var dir = new TempDir();
        var name = "h264_12M_off";
        // Here the reference sits at exactly the run's MP4 name.
        var clash = dir.File(name + ".mp4");
        File.WriteAllText(clash, "the reference");

        // The call throws instead of deleting, so the reference survives.
        Check.Throws<InvalidOperationException>(() =>
            EncoderBench.DeleteStaleOutputs(dir.Path, name, clash));

        // the same name in another case
        Check.Throws<InvalidOperationException>(() =>
            EncoderBench.DeleteStaleOutputs(dir.Path, name, dir.File(name.ToUpperInvariant() + ".MP4")));

        Check.True(File.Exists(clash) && File.ReadAllText(clash) == "the reference", "still there");

        // and the check itself, before anything can be deleted or encoded
        Check.Contains(EncoderBench.ReferenceCollision(dir.Path, clash, ["h264_16M_vbr", name]) ?? "", "nothing was deleted");
        Check.Null(EncoderBench.ReferenceCollision(dir.Path, clash, ["h264_16M_vbr"]));

        // a hard link at a run's output name is the reference too
        var file = dir.File("somewhere.mp4");
        File.WriteAllText(file, "linked reference");
        var json = dir.File("h264_20M_off.json");
        // The new name is the first argument. A false result means the volume cannot make hard
        // links, and the test is skipped rather than failed.
        if (!CreateHardLink(json, file, IntPtr.Zero))
            Check.Skip("hard links are not available here");
        Check.Throws<InvalidOperationException>(() =>
            EncoderBench.DeleteStaleOutputs(dir.Path, "h264_20M_off", file));
        // After the refusal, neither name may be removed.
        Check.True(File.Exists(json) && File.Exists(file), "both names are still there");
        Check.Contains(EncoderBench.ReferenceCollision(dir.Path, file, ["h264_20M_off"]) ?? "", "reference");

        // and so are the run's own temporary files
        foreach (var extra in new[] { ".mp4.tmp", ".mp4.part" })
        {
            var path = dir.File("h264_24M_off" + extra);
            File.WriteAllText(path, "the reference");
            Check.Contains(EncoderBench.ReferenceCollision(dir.Path, path, ["h264_24M_off"]) ?? "",
                "nothing was deleted");
            // A run with another name does not collide with that temporary file.
            Check.Null(EncoderBench.ReferenceCollision(dir.Path, path, ["h264_26M_off"]));
        }
    }

    [UnitTest]
    public static void The_reference_line_and_the_version_for_the_log_and_the_json()
    {
        var line = EncoderBench.DescribeReferenceLine(new BenchReferenceInfo
        {
            Codec = "h264", Width = 1920, Height = 1080, Fps = 60, OverallMbps = 48.34, ClinkBrand = false
        }, 3600);
        // The reference line gives codec, size, frame rate, frame count, overall rate to one
        // decimal, and whether the clk1 brand is present.
        Check.Contains(line, "h264 1920x1080 60 fps");
        Check.Contains(line, "3600 frames");
        Check.Contains(line, "48.3 Mbps");
        Check.Contains(line, "clk1 no");
        Check.Contains(EncoderBench.DescribeReferenceLine(new BenchReferenceInfo
        {
            Codec = "hevc", ClinkBrand = true
        }, 0), "clk1 yes");
        // The version text must never be empty, because the JSON records it.
        Check.True(EncoderBench.ClinkVersionText().Length > 0, "the build is named");
    }

    // ---------------- a real encode ----------------

    /// <summary>
    /// The integration: the whole bench against a generated clip, the live options, both outputs
    /// present and of their own measured length.
    /// Needs a Windows machine with a hardware
    /// encoder, like every test that actually encodes.
    /// </summary>
    [UnitTest]
    public static void The_bench_encodes_a_generated_clip_with_off_and_vbr_and_writes_mp4_and_json()
    {
        // Real encodes need a hardware encoder, so this test is reported as not run unless the GPU
        // tests are switched on.
        if (!ShareTranscoderTests.GpuTestsOn) { ShareTranscoderTests.NotRun(); return; }

        using var dir = new TempDir();
        // The encode runs on an MTA thread, as the Media Foundation work here requires.
        ShareTranscoderTests.OnMta(() =>
        {
            // a generated clip, and 3 s of it encoded once per mode
            var reference = ShareTranscoderTests.MakeClip(dir, "reference.mp4", 1280, 720, 60, 4, []);
            var outFolder = dir.File("bench");
            // The arguments are one rate of 8 Mbps, the modes off and vbr, a 3 s limit, a 1 s
            // keyframe interval and no quality run.
            var arguments = new BenchArgs(reference, outFolder, "h264",
                [8.0], [EncoderMode.Off, EncoderMode.Vbr], 3, 1, false);

            // RunAll returns the number of failed runs. A run's error goes into its JSON, so each
            // file is read before the count is checked.
            var failures = EncoderBench.RunAll(arguments);

            foreach (var mode in arguments.Modes)
            {
                var name = EncoderBench.RunName("h264", 8.0, mode);
                var jsonPath = Path.Combine(arguments.OutFolder, name + ".json");
                var mp4Path = Path.Combine(arguments.OutFolder, name + ".mp4");
                Check.True(File.Exists(jsonPath), name + ".json is there");

                using var document = JsonDocument.Parse(File.ReadAllText(jsonPath));
                var root = document.RootElement;

                // no hardware encoder or decoder: skipped rather than failed
                if (root.GetProperty("error").ValueKind != JsonValueKind.Null)
                {
                    var error = root.GetProperty("error").GetString() ?? "";
                    if (error.Contains("hardware", StringComparison.OrdinalIgnoreCase) ||
                        error.Contains("decoder", StringComparison.OrdinalIgnoreCase))
                        Check.Skip("CLINK_TESTS_GPU=1 but " + error);
                    Check.Fail(name + " failed: " + error);
                }

                Check.True(File.Exists(mp4Path) && new FileInfo(mp4Path).Length > 0, name + ".mp4 is there");
                // The recorded size must match the file as written, not a size estimated before
                // the MP4 was finished.
                Check.Equal(new FileInfo(mp4Path).Length, root.GetProperty("fileSizeBytes").GetInt64());
                Check.Equal(EncoderExperiments.Name(mode), root.GetProperty("mode").GetString());

                // what went in and what came out
                var framesIn = root.GetProperty("framesIn").GetInt64();
                var framesOut = root.GetProperty("framesOut").GetInt64();
                // Three seconds at 60 fps is 180 frames; the range allows for where the limit
                // cuts.
                Check.True(framesIn is >= 170 and <= 181, $"3 s of 60 fps went in ({framesIn})");
                Check.Equal(0L, root.GetProperty("dropped").GetInt64(), "no frame dropped");
                // The encoder may hold up to six frames at the end without emitting them; it must
                // never emit more than it was given.
                Check.True(framesOut <= framesIn && framesIn - framesOut <= 6, $"out {framesOut} of {framesIn}");
                Check.True(root.GetProperty("maxFramesInFlight").GetInt64() <= 24,
                    "frames in flight stay inside the pool");

                // what the driver applied, the adapter, the build and the measured speed
                Check.NotNull(root.GetProperty("applied").GetProperty("rate").GetString());
                Check.True(root.GetProperty("adapterName").GetString().Length > 0, "the adapter is named");
                Check.True(root.GetProperty("clinkVersion").GetString().Length > 0, "the build is recorded");
                // the MP4 wrapping's size is included in the file's size but not in this rate
                Check.True(root.GetProperty("achievedMbps").GetDouble() > 0
                    && root.GetProperty("achievedMbps").GetDouble() <= root.GetProperty("fileMbps").GetDouble(),
                    "video Mbps is the file's less its container");
                Check.Equal(1280, root.GetProperty("referenceInfo").GetProperty("width").GetInt32());
                Check.True(root.GetProperty("encodeSpeedFps").GetDouble() > 0, "the encode speed is recorded");
                Check.Equal(0, root.GetProperty("outOfOrderOutputs").GetInt32(), "outputs in order");

                // the MP4 holds the frames the encoder gave, at the clip's size
                var video = MediaProbe.Probe(mp4Path, true).Item2.Single(s => s.IsVideo);
                Check.Equal(framesOut, video.Count, "the MP4 holds every frame the encoder gave");
                Check.Equal((1280, 720), (video.Width, video.Height));
            }

            Check.Equal(0, failures, "every run finished");
        });
    }

    /// <summary>
    /// The quality mode through the harness itself: the JSON fields that say what was requested,
    /// at which stage, and what was read back. Only on NVIDIA is the read-back value asserted.
    /// </summary>
    [UnitTest]
    public static void The_bench_encodes_a_generated_clip_with_the_quality_mode_and_records_the_qvs_read_back()
    {
        if (!ShareTranscoderTests.GpuTestsOn) { ShareTranscoderTests.NotRun(); return; }

        using var dir = new TempDir();
        ShareTranscoderTests.OnMta(() =>
        {
            var reference = ShareTranscoderTests.MakeClip(dir, "reference.mp4", 1280, 720, 60, 4, []);
            var outFolder = dir.File("bench");
            // Passing true as the last argument adds a quality run after the off run.
            var arguments = new BenchArgs(reference, outFolder, "h264",
                [8.0], [EncoderMode.Off], 3, 1, true);

            var failures = EncoderBench.RunAll(arguments);

            foreach (var name in new[] { EncoderBench.RunName("h264", 8.0, EncoderMode.Off),
                                         EncoderBench.QualityRunName("h264", 8.0) })
            {
                // The run name's ending tells whether this file is the quality run or the off run.
                var quality = name.EndsWith("_quality", StringComparison.Ordinal);
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(arguments.OutFolder, name + ".json")));
                var root = document.RootElement;

                if (root.GetProperty("error").ValueKind != JsonValueKind.Null)
                {
                    var error = root.GetProperty("error").GetString() ?? "";
                    if (error.Contains("hardware", StringComparison.OrdinalIgnoreCase) ||
                        error.Contains("decoder", StringComparison.OrdinalIgnoreCase))
                        Check.Skip("CLINK_TESTS_GPU=1 but " + error);
                    Check.Fail(name + " failed: " + error);
                }

                Check.Equal(quality ? "quality" : "off", root.GetProperty("mode").GetString());
                var profile = root.GetProperty("qualityVsSpeed");
                // the requested value and the stage that set it: 100 before the types for quality,
                // the live 66 after them for off
                Check.Equal(quality ? "before-types" : "after-types", profile.GetProperty("stage").GetString());
                Check.Equal(quality ? 100 : 66, profile.GetProperty("requested").GetInt32());
                // The encoder name is read for every run. The read-back value is checked only for
                // quality runs on NVIDIA.
                if (quality & root.GetProperty("encoder").GetString().Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    Check.Equal(100, profile.GetProperty("readBack").GetInt32(), "the value set before the types is kept");
                // Both runs are CBR, since quality uses the off options.
                Check.Equal("CBR", root.GetProperty("applied").GetProperty("rate").GetString());
                Check.Equal(0L, root.GetProperty("dropped").GetInt64());
                Check.True(root.GetProperty("encodeSpeedFps").GetDouble() > 0, "the speed is recorded");

                // The profile's raw JSON is printed on one line for the test log.
                Console.WriteLine($"[quality-smoke] {name}: {profile.GetRawText().Replace("\n", " ")} "
                    + $"{root.GetProperty("encodeSpeedFps").GetDouble():0.#} fps");
            }

            Check.Equal(0, failures, "every run finished");
        });
    }

    /// <summary>
    /// SetLastError is set so that a failed link can be examined through the last Win32 error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string newFile, string existingFile, IntPtr reserved);

}
