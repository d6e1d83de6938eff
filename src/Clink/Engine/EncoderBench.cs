using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Clink.Encode;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.Media.MediaFoundation;

namespace Clink.Engine;

/// <summary>Hardware H.264/HEVC encoder bench (<c>--encoder-bench</c>).
/// Plays a finished reference clip through the recording pipeline's own source
/// reader, encoder, and muxer code, and measures file size, feed speed, and the
/// peak bitrate over 1 s windows for every bitrate and mode. Without
/// <c>--seconds</c> the whole reference is encoded for every run, so keep
/// <c>--mbps</c> and <c>--modes</c> short. Local only: no upload, no network.
/// The exit code is 0 only when every run succeeded.</summary>
internal static class EncoderBench
{
    /// <summary>The first argument that selects this bench.</summary>
    public const string Verb = "--encoder-bench";

    /// <summary>The complete accepted surface, printed on a usage error.</summary>
    public const string Usage = "usage: Clink.exe --encoder-bench <reference.mp4> <outFolder> [--codec h264|hevc]"
        + " [--mbps 10.8,12,14.4,16,18,20,22.2] [--modes off,vbr,lowlatency-off,vbr-lowlatency-off,quality]"
        + " [--seconds N] [--keyframe-seconds S]";

    /// <summary>The bench's default keyframe interval. Override with
    /// <c>--keyframe-seconds</c>.</summary>
    public const double LiveGopSeconds = 1.0;

    /// <summary>The report name of the quality-VsSpeed mode: the live preset
    /// (mode off) plus <c>CODECAPI_AVEncCommonQualityVsSpeed 100</c>, applied
    /// before the output media types.</summary>
    public const string QualityModeName = "quality";

    /// <summary>The CommonQualityVsSpeed value the quality mode sends.</summary>
    public const uint QualityModeVsSpeed = 100;

    /// <summary>The default bitrate ladder for each codec. H.264 ladder:
    /// 10.8, 12, 14.4, 16, 18, 20, 22.2 Mbps. HEVC ladder: 11.2, 12.6, 14, 15.6 Mbps.
    /// Override with <c>--mbps</c>.</summary>
    public static IReadOnlyList<double> DefaultMbps(string codec) => codec == "hevc"
        ? [11.2, 12.6, 14.0, 15.6]
        : [10.8, 12.0, 14.4, 16.0, 18.0, 20.0, 22.2];

    /// <summary>The encoder options an experiment mode runs with: the live preset,
    /// with the mode's tuning for every mode but off.</summary>
    public static VideoEncoderOptions OptionsFor(EncoderMode mode) =>
        mode == EncoderMode.Off
            ? VideoEncoderOptions.Live
            : VideoEncoderOptions.Live with { LiveTuning = new LiveEncoderTuning(mode) };

    /// <summary>The encoder options a mode/quality-flag pair runs with:
    /// <see cref="QualityModeName"/> is the live preset plus
    /// <c>CODECAPI_AVEncCommonQualityVsSpeed 100</c> applied before the output
    /// media types; every other mode delegates to
    /// <see cref="OptionsFor(EncoderMode)"/>.</summary>
    public static VideoEncoderOptions OptionsFor(EncoderMode mode, bool quality) =>
        !quality
            ? OptionsFor(mode)
            : VideoEncoderOptions.Live with { QualityVsSpeedBeforeTypes = QualityModeVsSpeed };

    /// <summary>The ordered run list a bench parse produces: <see cref="BenchArgs.Modes"/>
    /// with the quality mode (mode off plus quality-VsSpeed <see cref="QualityModeVsSpeed"/>)
    /// appended last when requested. The collision preflight, the run names, and the
    /// run loop all go through this method, so none of them can drift from what
    /// actually runs.</summary>
    internal static IReadOnlyList<(EncoderMode Mode, bool Quality)> RunModes(BenchArgs a)
    {
        // Each requested mode keeps its given order and runs without the quality flag; the quality
        // pair always comes last, so run names and the summary list stay in a stable order.
        var modes = a.Modes.Select(m => (m, false)).ToList();
        // The quality pair runs on mode off, so its encoder options come from the live preset and
        // not from any mode's tuning.
        if (a.Quality) modes.Add((EncoderMode.Off, true));
        return modes;
    }

    /// <summary>The applied run name of one mode/quality-flag pair, and the JSON's
    /// <c>mode</c> field: <see cref="EncoderExperiments.Name"/> for every mode except
    /// the quality pair, which gets <see cref="QualityModeName"/> instead.</summary>
    internal static string ModeName(EncoderMode mode, bool quality) =>
        quality ? EncoderBench.QualityModeName : EncoderExperiments.Name(mode);

    /// <summary>What the report records about QualityVsSpeed for a run: the value
    /// asked for, which stage sent it, the value read back, and the result of the
    /// before-types call.</summary>
    internal static BenchQvsInfo DescribeQvs(VideoEncoderOptions options,
        AppliedTuning? applied, QvsBeforeTypesResult? before, uint? readBack) => options
            .QualityVsSpeedBeforeTypes is { } requested
        ? new BenchQvsInfo
        {
            Requested = requested, Stage = "before-types", ReadBack = readBack,
            SetResult = before is null ? "not called" : $"0x{(uint)before.SetHr:X8}",
        }
        : new BenchQvsInfo
        {
            Requested = applied?.QualityVsSpeed, Stage = applied is null ? "none" : "after-types",
            ReadBack = readBack,
        };

    /// <summary>
    /// Camel-case names and indented output give every per-run report the same field spelling,
    /// which any tool reading the JSON files depends on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>The modes run when <c>--modes</c> is not given.</summary>
    private static readonly EncoderMode[] AllModes =
        [EncoderMode.Off, EncoderMode.Vbr, EncoderMode.LowLatencyOff, EncoderMode.VbrLowLatencyOff];

    /// <summary>Temp files the muxer may write next to an MP4.</summary>
    private static readonly string[] MuxerTempExtensions = [".mp4.tmp", ".mp4.part"];

    /// <summary>Every per-run file in the out folder.</summary>
    private static readonly string[] OutputExtensions = [".mp4", ".json", ".metrics.json", ".vmaf.json", ".ffmpeg.log"];

    /// <summary>
    /// The same options are used for every run, so all the report files keep one shape.
    /// </summary>
    internal static string ToJson(BenchRunResult r) => JsonSerializer.Serialize(r, Json);

    /// <summary>The run name: the file name of the MP4 and of the sidecar JSON.</summary>
    public static string RunName(string codec, double mbps, EncoderMode mode) =>
        $"{codec}_{MbpsText(mbps)}M_{EncoderExperiments.Name(mode)}";

    /// <summary>The run name of the quality-VsSpeed mode.</summary>
    public static string QualityRunName(string codec, double mbps) =>
        $"{codec}_{MbpsText(mbps)}M_{EncoderBench.QualityModeName}";

    /// <summary>The run name for a mode/quality-flag pair: <see cref="QualityRunName"/>
    /// for the quality pair, otherwise the unchanged three-parameter
    /// <see cref="RunName"/>.</summary>
    internal static string RunName(string codec, double mbps, EncoderMode mode, bool quality) =>
        quality ? QualityRunName(codec, mbps) : RunName(codec, mbps, mode);

    /// <summary>One bitrate rung as it appears in a file name: invariant culture
    /// ('.' decimals on every locale), no trailing zeros (8 stays "8", 10.8 stays
    /// "10.8"), never an exponent.</summary>
    internal static string MbpsText(double mbps) =>
        mbps.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>True when <paramref name="candidate"/> is, or may be, the reference:
    /// the same full path, or two existing files that are the same file. When that
    /// cannot be answered, the candidate counts as the reference.</summary>
    private static bool MayBeReference(string candidate, string reference)
    {
        // Matching full paths ignoring case catches the plain case before either file exists,
        // which File.Exists below cannot do.
        if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(reference),
            StringComparison.OrdinalIgnoreCase)) return true;
        // When either file is missing they cannot be one file, and a candidate that does not exist
        // yet cannot overwrite the reference.
        if (!File.Exists(candidate) || !File.Exists(reference)) return false;
        // Only a definite false clears the candidate; true or an unknown answer counts it as the
        // reference, so an uncertain case refuses to run and never deletes.
        return ShareTranscoder.SameFile(candidate, reference) != false;
    }

    /// <summary>Before anything is deleted: the first planned output that is, or may
    /// be, the reference (including the muxer's temp files), as a human message
    /// (null when none would stomp it). Called with the whole run name set before
    /// the first deletion, so the refusal leaves every folder file untouched.</summary>
    internal static string? ReferenceCollision(string outFolder, string reference,
        IEnumerable<string> names)
    {
        // Every run name is paired with every output and muxer temp extension, so 7 bitrates by 4
        // modes gives 28 names and 28 times 7 candidate paths.
        foreach (string name in names)
        foreach (string extension in OutputExtensions.Concat(MuxerTempExtensions))
        {
            // The candidate is built exactly as DeleteStaleOutputs and the muxer build their
            // paths, so the check covers the same files that get written.
            string candidate = Path.Combine(outFolder, name + extension);
            if (MayBeReference(candidate, reference))
                return $"the reference clip {reference} is (or may be) the bench output {candidate}: choose another out folder; nothing was deleted";
        }
        // Null means no planned output can be the reference, and the batch may start deleting.
        return null;
    }

    /// <summary>Deletes every per-run file left from an earlier run before starting
    /// one run. Deletion never goes through a path that may be the reference.</summary>
    internal static void DeleteStaleOutputs(string outFolder, string name, string reference)
    {
        // Temp extensions are left out here because the muxer owns its temp files; only finished
        // per-run files are removed.
        foreach (string extension in OutputExtensions)
        {
            string path = Path.Combine(outFolder, name + extension);
            // This is checked again for each run even after the batch preflight, so an error here
            // stops the run before any file is deleted.
            if (MayBeReference(path, reference))
                throw new InvalidOperationException($"{path} is (or may be) the reference clip, so it is not deleted");
            // A missing file is not an error: the first run into an empty folder has nothing to
            // delete.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Returns false with a one-line error on every refusal; parsed is set only on success, with
    /// both paths already made absolute.
    /// </summary>
    public static bool TryParseArgs(string[] args, out BenchArgs? parsed, out string error)
    {
        // Usage is the default error, so an early return for too few arguments or a wrong verb
        // prints the full surface.
        parsed = null; error = Usage;
        // Only an exact --encoder-bench first argument selects this bench.
        if (args.Length < 3 || !args[0].Equals(Verb, StringComparison.OrdinalIgnoreCase))
            return false;

        // An option in place of either path means the positional arguments are missing, so this is
        // refused before path parsing would turn "--codec" into a file name.
        if (args[1].StartsWith("--", StringComparison.Ordinal) || args[2].StartsWith("--", StringComparison.Ordinal))
        {
            error = "the reference clip and the out folder come first. " + Usage;
            return false;
        }
        string reference, outFolder;
        try
        {
            // Blank paths are refused before GetFullPath, which would throw on them or turn them
            // into the current folder.
            if (string.IsNullOrWhiteSpace(args[1])) { error = "the reference clip path is empty"; return false; }
            if (string.IsNullOrWhiteSpace(args[2])) { error = "the out folder path is empty"; return false; }
            reference = Path.GetFullPath(args[1]);
            outFolder = Path.GetFullPath(args[2]);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { error = "not a usable path: " + e.Message; return false; }

        // Directory.Exists is checked first so a folder gets its own message and not "does not
        // exist".
        if (Directory.Exists(reference))
        { error = "the reference clip is a folder, not a file: " + reference; return false; }
        if (!File.Exists(reference))
        { error = "the reference clip does not exist: " + reference; return false; }
        // A file at the out folder path would make CreateDirectory fail later, after logging has
        // started.
        if (File.Exists(outFolder))
        { error = "the out folder is a file: " + outFolder; return false; }
        // The bench writes and deletes files in the out folder, so it must not be
        // the folder the reference lives in.
        string? parent = Path.GetDirectoryName(reference);
        // Separators are trimmed on both sides so "C:\clips" and "C:\clips\" compare equal; case
        // is ignored as on Windows paths.
        if (parent is not null
            && string.Equals(Path.TrimEndingDirectorySeparator(parent), Path.TrimEndingDirectorySeparator(outFolder), StringComparison.OrdinalIgnoreCase))
        { error = "the out folder must not be the reference clip's own folder (use a scratch folder)"; return false; }

        // Options start at index 3 and come in name/value pairs, so an odd count ends with a name
        // that has no value.
        string codec = "h264";
        string? mbpsText = null, modesText = null, secondsText = null, keyframeText = null;
        // Option names are lowered before they go into the set, so "--MBPS" and "--mbps" count as
        // the same option given twice.
        var seen = new HashSet<string>();
        for (int i = 3; i < args.Length; i += 2)
        {
            string name = args[i].ToLowerInvariant();
            if (name is not ("--codec" or "--mbps" or "--modes" or "--seconds" or "--keyframe-seconds"))
            { error = $"unknown option '{args[i]}'. {Usage}"; return false; }
            if (!seen.Add(name)) { error = $"{name} is given twice"; return false; }
            if (i + 1 >= args.Length) { error = $"{name} needs a value"; return false; }
            string value = args[i + 1];
            switch (name)
            {
                // The codec is trimmed and lowered here and checked only after the loop, so an
                // unknown value gets the codec error and not the usage error.
                case "--codec": codec = value.Trim().ToLowerInvariant(); break;
                case "--mbps": mbpsText = value; break;
                case "--modes": modesText = value; break;
                case "--keyframe-seconds": keyframeText = value; break;
                // Only --seconds can reach the default branch, because the name check above lets
                // through just five names.
                default: secondsText = value; break;
            }
        }
        if (codec is not ("h264" or "hevc"))
        { error = $"--codec must be h264 or hevc, not '{codec}'"; return false; }

        // The default ladder depends on the codec, so it is chosen only after --codec has been
        // read.
        IReadOnlyList<double> mbps = DefaultMbps(codec);
        if (mbpsText is not null && !TryParseMbps(mbpsText, out mbps, out error)) return false;

        // Without --modes the four non-quality modes run and quality stays off.
        IReadOnlyList<EncoderMode> modes = AllModes;
        bool quality = false;
        if (modesText is not null
            && !TryParseModes(modesText, out modes, out quality, out error)) return false;

        double? seconds = null;
        if (secondsText is not null)
        {
            // Seconds must be finite and in (0, 3600]; NaN and infinity are refused even though
            // TryParse accepts them.
            if (!double.TryParse(secondsText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                || !double.IsFinite(n) || n <= 0 || n > 3600)
            { error = $"--seconds must be a number above 0 and at most 3600, not '{secondsText}'"; return false; }
            seconds = n;
        }

        // The default of 1 s is kept when the option is absent; TryParse writes this variable only
        // when the text is present.
        double keyframeSeconds = LiveGopSeconds;
        // The keyframe interval is limited to 0.25 to 10 s, both ends included.
        if (keyframeText is not null
            && (!double.TryParse(keyframeText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out keyframeSeconds)
                || !double.IsFinite(keyframeSeconds) || keyframeSeconds < 0.25 || keyframeSeconds > 10))
        { error = $"--keyframe-seconds must be a number from 0.25 to 10 (a recording uses 1), not '{keyframeText}'"; return false; }

        // Both paths are stored absolute, so the later collision and same-folder checks compare
        // full paths.
        parsed = new BenchArgs(reference, outFolder, codec, mbps, modes, seconds, keyframeSeconds, quality);
        error = "";
        return true;
    }

    public static bool TryParseMbps(string text, out IReadOnlyList<double> list, out string error)
    {
        // On failure the list is empty and never partly filled.
        list = Array.Empty<double>(); error = "";
        var result = new List<double>();
        var seen = new HashSet<string>();
        // Splitting on commas only means empty pieces from "12,,16" or a trailing comma fail as
        // not a number.
        foreach (string token in text.Split(','))
        {
            string piece = token.Trim();
            if (!double.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || !double.IsFinite(n))
            { error = $"--mbps: '{piece}' is not a number (a comma-separated list such as 12,16,20)"; return false; }
            // Each rung must be 0.5 to 200 Mbps; the largest gives 200000000 bps, which fits the
            // uint the run casts it to.
            if (n < 0.5 || n > 200)
            { error = $"--mbps: {piece} is outside 0.5 to 200"; return false; }
            // Two values naming the same file (8 and 8.0, 10.80) would
            // overwrite each other: refused, not collapsed.
            if (!seen.Add(MbpsText(n)))
            { error = $"--mbps: {piece} is listed twice (both would be named {MbpsText(n)}M)"; return false; }
            // Values keep their listed order, which is the order of the runs.
            result.Add(n);
        }
        // The count is checked after the loop, so a bad value earlier in the list is reported
        // first.
        if (result.Count > 12) { error = "--mbps: at most 12 bitrates"; return false; }
        list = result;
        return true;
    }

    /// <summary>Returns the mode list plus the separate <c>quality</c> flag:
    /// <see cref="QualityModeName"/> is accepted (like <c>vbr</c>/<c>lowlatency-off</c>/
    /// <c>vbr-lowlatency-off</c>, case-insensitively) but never goes through
    /// <see cref="EncoderExperiments.Parse"/>; it is kept separate from the mode
    /// list.</summary>
    public static bool TryParseModes(string text, out IReadOnlyList<EncoderMode> list, out bool quality, out string error)
    {
        // Quality is returned as a flag and not as an EncoderMode, because RunModes appends it as
        // a separate pair.
        list = Array.Empty<EncoderMode>(); quality = false; error = "";
        var result = new List<EncoderMode>();
        foreach (string token in text.Split(','))
        {
            string piece = token.Trim();
            // Quality is matched before EncoderExperiments.Parse, which does not know that name.
            if (piece.Equals(QualityModeName, StringComparison.OrdinalIgnoreCase))
            {
                if (quality) { error = $"--modes: {piece} is listed twice"; return false; }
                quality = true;
                continue;
            }
            var parsed = EncoderExperiments.Parse(piece);
            // An empty piece is refused even if Parse would accept it, so "vbr," is an error.
            if (piece.Length == 0 || parsed.ErrorText is not null)
            { error = $"--modes: '{piece}' is not a mode (off, vbr, lowlatency-off, vbr-lowlatency-off, {QualityModeName})" + (parsed.ErrorText is null || piece.Length == 0 ? "" : ": " + parsed.ErrorText); return false; }
            // Modes are compared after parsing, so two spellings of one mode also count as listed
            // twice.
            if (result.Contains(parsed.Mode)) { error = $"--modes: {piece} is listed twice"; return false; }
            result.Add(parsed.Mode);
        }
        list = result;
        return true;
    }

    /// <summary>Headless entry. Returns the process exit code: 0 when every run
    /// succeeded, 1 on a failure, 2 on a usage error (printed as one line).</summary>
    public static int Run(string[] args)
    {
        // Usage errors return 2 before any folder is created or the log is opened.
        if (!TryParseArgs(args, out BenchArgs? a, out string error))
        {
            Console.WriteLine("encoder-bench: " + error);
            return 2;
        }
        Action<string>? forward = null;
        try
        {
            // The out folder must exist before Log.Init writes its log file there.
            Directory.CreateDirectory(a!.OutFolder);
            // The log goes into a file next to the MP4s.
            Log.Init(a.OutFolder, "clink-cli.log");
            // Every log line is echoed to the console as it is written.
            forward = Console.WriteLine;
            // The console echo is attached only after Log.Init, and the finally below removes it,
            // so the handler stays on only for this call.
            Log.Line += forward;
            return RunAll(a);
        }
        catch (Exception e)
        {
            Console.WriteLine("encoder-bench: failed: " + e.Message);
            // A logging failure is swallowed so the exit code stays 1.
            try { Log.Error("[encoder-bench] failed", e); } catch { /* never the process */ }
            return 1;
        }
        finally
        {
            // forward is null only when setup failed before the handler was attached, and then
            // there is nothing to remove.
            if (forward is not null) Log.Line -= forward;
        }
    }

    /// <summary>Internal entry for an already validated options record.</summary>
    internal static int RunAll(BenchArgs a)
    {
        // Bench work drops below normal priority (restored in the finally below)
        // so it does not compete with a recording running at the same time.
        var runModes = RunModes(a);
        // Normal is the value restored if reading the priority fails, but restoring happens only
        // when lowered is true.
        ProcessPriorityClass previous = ProcessPriorityClass.Normal;
        bool lowered = false;
        try
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                previous = process.PriorityClass;
                // Only these classes are lowered; Idle and BelowNormal are left as they are and
                // never raised.
                if (previous is ProcessPriorityClass.Normal or ProcessPriorityClass.High
                    or ProcessPriorityClass.RealTime or ProcessPriorityClass.AboveNormal)
                {
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                    lowered = true;
                    Log.Info($"[encoder-bench] priority BelowNormal (was {previous})");
                }
                else Log.Info($"[encoder-bench] priority left at {previous}");
            }
            catch (Exception e)
            {
                Log.Warn("[encoder-bench] could not lower the process priority: " + e.Message);
            }

            // This is repeated because RunAll can be called directly, without Run creating the
            // folder.
            Directory.CreateDirectory(a.OutFolder);

            // One preflight for the whole batch, before anything is deleted:
            // every name the run list could produce is checked, so a refusal
            // leaves the folder exactly as it was.
            string? collision = ReferenceCollision(a.OutFolder, a.Reference,
                a.Mbps.SelectMany(m => runModes.Select(rm => RunName(a.Codec, m, rm.Mode, rm.Quality))));
            // A refusal returns before the first run, so the folder is left exactly as it was.
            if (collision is not null)
            {
                Log.Error("[encoder-bench] refused: " + collision);
                return 1;
            }
            Log.Info($"[encoder-bench] reference {a.Reference}, out {a.OutFolder}, {a.Codec}, Mbps {string.Join(",", a.Mbps.Select(MbpsText))}, modes {string.Join(",", runModes.Select(rm => EncoderBench.ModeName(rm.Mode, rm.Quality)))}, GOP {a.KeyframeSeconds:0.##} s" + (a.Seconds is double sec ? $", first {sec:0.###} s" : ", whole clip"));

            // One device serves every run, so every report names the same adapter.
            int failures = 0;
            using var d3d = D3DDevice.CreateForAdapter(null, false);
            // The LUID is printed as high:low hexadecimal, each part padded to eight digits.
            string luid = $"{d3d.AdapterLuid.HighPart:X8}:{d3d.AdapterLuid.LowPart:X8}";
            Log.Info($"[encoder-bench] adapter {d3d.AdapterName} (LUID {luid})");
            // Passed by ref through every run so the reference line is logged only once per batch.
            bool referenceLogged = false;
            foreach (double mbps in a.Mbps)
                foreach (var rm in runModes)
                {
                    // A failed run returns with Error set instead of throwing, so the loop goes on
                    // and still writes its JSON.
                    BenchRunResult run = RunOne(d3d, a, rm.Mode, rm.Quality, mbps, ref referenceLogged);
                    run.AdapterName = d3d.AdapterName;
                    run.AdapterLuid = luid;
                    if (run.Error is not null) failures++;
                    // The report is written for failed runs too, after the adapter fields are
                    // added.
                    File.WriteAllText(Path.Combine(a.OutFolder, run.Name + ".json"), ToJson(run));
                }
            Log.Info($"[encoder-bench] done, {failures} of {a.Mbps.Count * runModes.Count} run(s) failed. Next: tools\\encoder-bench.ps1 -OutFolder \"{a.OutFolder}\" -Reference \"{a.Reference}\"");
            // Any single failed run makes the exit code 1.
            return failures == 0 ? 0 : 1;
        }
        catch (Exception e)
        {
            Log.Error("[encoder-bench] failed", e);
            return 1;
        }
        finally
        {
            // Priority is restored only when this call lowered it, so a priority the user set is
            // never touched.
            if (lowered)
            {
                try
                {
                    using var process = Process.GetCurrentProcess();
                    process.PriorityClass = previous;
                    Log.Info($"[encoder-bench] priority restored to {previous}");
                }
                catch { }
            }
        }
    }

    /// <summary>Everything the reference means for the report: what the source is
    /// (carried straight from the shared source walk) and how big and how fast it
    /// is (the file's own bytes over its own duration).</summary>
    private static BenchReferenceInfo DescribeReference(string path, ShareTranscoder.SourceVideo video)
    {
        // CopyCodec is used when known; otherwise AV1 is named by its subtype, and anything else
        // is "other".
        var info = new BenchReferenceInfo
        {
            Codec = video.CopyCodec ?? (video.Subtype == PInvoke.MFVideoFormat_AV1 ? "av1" : "other"),
            Width = video.Width, Height = video.Height, Fps = video.Fps,
            DurationSeconds = video.Duration100ns / 1e7,
        };
        // When the size cannot be read, FileBytes stays 0 and the overall rate below is skipped.
        try { info.FileBytes = new FileInfo(path).Length; } catch (IOException) { }
        // Both checks avoid a divide by zero; for example 150000000 bytes over 60 s gives 20 Mbps.
        if (info.FileBytes > 0 && info.DurationSeconds > 0)
            info.OverallMbps = info.FileBytes * 8.0 / 1e6 / info.DurationSeconds;
        info.ClinkBrand = Trimmer.ReadClipTracks(path)?.Marked ?? false;
        return info;
    }

    /// <summary>The running build's version text: the informational version, else
    /// the assembly version, else "unknown".</summary>
    internal static string ClinkVersionText()
    {
        var assembly = typeof(EncoderBench).Assembly;
        // Tries the informational version first, then the assembly version, then the text
        // "unknown".
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }

    /// <summary>The one reference line <see cref="RunAll"/> logs per batch.
    /// <paramref name="expectedFrames"/> of 0 or less is printed as "?" rather than
    /// as a frame count.</summary>
    internal static string DescribeReferenceLine(BenchReferenceInfo i, long expectedFrames) =>
        $"[encoder-bench] reference {i.Codec} {i.Width}x{i.Height} {i.Fps:0.###} fps, {(expectedFrames > 0 ? "~" + expectedFrames : "?")} frames, {i.OverallMbps:0.0} Mbps overall, clk1 {(i.ClinkBrand ? "yes" : "no")}";

    /// <summary>
    /// Stall is how long the feeder may wait for the encoder before the run fails; OutputSettle is
    /// how long draining may go with no new output.
    /// </summary>
    private static readonly TimeSpan Stall = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan OutputSettle = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Returns a result even on failure, with Error set; all native and muxer resources are
    /// released in the finally.
    /// </summary>
    private static unsafe BenchRunResult RunOne(D3DDevice d3d, BenchArgs a, EncoderMode mode, bool quality, double mbps, ref bool referenceLogged)
    {
        // Same naming as the preflight, so the checked paths are the ones this run writes.
        string name = EncoderBench.RunName(a.Codec, mbps, mode, quality);
        string mp4 = Path.Combine(a.OutFolder, name + ".mp4");
        var result = new BenchRunResult
        {
            ClinkVersion = ClinkVersionText(),
            Name = name, Mode = EncoderBench.ModeName(mode, quality), Codec = a.Codec,
            RequestedMbps = mbps, Reference = a.Reference, OutputFile = name + ".mp4",
            SecondsLimit = a.Seconds, KeyframeSeconds = a.KeyframeSeconds,
        };
        var total = Stopwatch.StartNew();
        IMFSourceReader* reader = null;
        IDisposable? readerOwner = null;
        VideoEncoder? encoder = null;
        ClipMuxWriter? mux = null;
        ID3D11Texture2D* staging = null;
        Log.Info($"[encoder-bench] run {name}");
        try
        {
            // OnOutput may run off this thread; outputs queue here and only DrainOutputs on the
            // feeding thread touches the muxer.
            var outputs = new ConcurrentQueue<(long Pts, bool Key, byte[] AnnexB)>();
            int w = 0, h = 0;
            uint gridFps = 0;
            // MinValue means no sample yet; the first sample time becomes the origin for both the
            // seconds limit and the muxer.
            long origin = long.MinValue;
            var samples = new List<(long Pts, int Bytes)>();
            long payload = 0, lastOut = long.MinValue;
            int outOfOrder = 0;

            void DrainOutputs()
            {
                while (outputs.TryDequeue(out var output))
                {
                    // The muxer is created on the first output so the encoder's sequence header
                    // already exists; the sizes, grid and origin are set before feeding starts.
                    mux ??= new ClipMuxWriter(ClipOutput.FastStart(mp4),
                        new ClipVideoConfig(a.Codec, w, h, gridFps, encoder!.SequenceHeader), [],
                        origin);
                    mux.AddVideo(output.Pts, output.Key, output.AnnexB);
                    samples.Add((output.Pts, output.AnnexB.Length));
                    payload += output.AnnexB.Length;
                    // A timestamp equal to the last one also counts as out of order.
                    if (output.Pts <= lastOut) outOfOrder++;
                    lastOut = Math.Max(lastOut, output.Pts);
                }
            }

            // Stale files go first, so a run that fails early does not leave an older MP4 next to
            // a new failed report.
            DeleteStaleOutputs(a.OutFolder, name, a.Reference);

            // The reference enters through the real source reader, with the D3D
            // manager and hardware transforms enabled for decoding.
            var sourceAttrs = Mf.CreateAttributes(4);
            try
            {
                Mf.SetUnknown(sourceAttrs, PInvoke.MF_SOURCE_READER_D3D_MANAGER, d3d.DeviceManager);
                Mf.SetU32(sourceAttrs, PInvoke.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
                Mf.SetU32(sourceAttrs, PInvoke.MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING, 1);
                reader = ClipSource.Open(a.Reference, sourceAttrs, out readerOwner);
            }
            finally { sourceAttrs->Release(); }
            ShareTranscoder.SourceVideo source = ShareTranscoder.FindVideo(reader);
            // The rate is rounded to a whole number for the encoder, so a missing rate of 0 would
            // give a meaningless config.
            if (source.Fps <= 0) throw new InvalidOperationException("the reference clip does not say its frame rate");
            // Odd sizes are refused here rather than left to fail inside the encoder.
            if (source.Width % 2 != 0 || source.Height % 2 != 0) throw new InvalidOperationException($"the reference is {source.Width}x{source.Height}; the encoder needs even sizes");
            w = source.Width; h = source.Height;
            // Rounded with a floor of 1; for example 29.97 becomes 30.
            uint fps = (uint)Math.Max(1, Math.Round(source.Fps));
            int stride = ShareTranscoder.SetDecodedType(reader, source, w, h);
            result.Width = w; result.Height = h; result.Fps = fps; result.SourceFps = source.Fps;
            result.ReferenceInfo = DescribeReference(a.Reference, source);
            if (!referenceLogged)
            {
                referenceLogged = true;
                Log.Info(DescribeReferenceLine(result.ReferenceInfo!, source.ExpectedFrames));
            }

            // For example 10.8 Mbps becomes 10800000 bps.
            uint requestedBps = (uint)Math.Round(mbps * 1e6);
            var config = new VideoEncoderConfig((uint)w, (uint)h, fps, requestedBps, a.Codec,
                (float)a.KeyframeSeconds);
            var options = OptionsFor(mode, quality);
            encoder = new VideoEncoder(d3d, config, options);
            result.Encoder = encoder.EncoderName;
            var applied = encoder.Applied;
            result.QualityVsSpeed = EncoderBench.DescribeQvs(options, applied,
                encoder.QvsBeforeTypes, encoder.ReadQualityVsSpeed());
            var tuning = options.LiveTuning;
            // The requested max is 1.5 times the mean only for VBR; for example 12 Mbps asks for a
            // peak of 18.
            bool vbrAsked = tuning?.WantsVbr == true;
            result.Requested = new BenchRequestedInfo
            {
                Vbr = vbrAsked,
                MeanMbps = mbps, MaxMbps = vbrAsked ? mbps * 1.5 : mbps,
                LowLatency = tuning?.LowLatency ?? true,
            };

            // The buffer is copied because the span passed to the callback may not outlive it.
            encoder.OnOutput = (pts, key, annexB) => outputs.Enqueue((pts, key, annexB.ToArray()));

            // With --seconds, only that much of the reference (from its first
            // frame) is fed; otherwise the whole clip.
            long limit = a.Seconds is { } seconds ? (long)(seconds * 1e7) : long.MaxValue;
            // The frame rate grid of the muxed output track.
            gridFps = ShareTranscoder.MuxGridFps(source.Fps, (int)fps);
            long decodedFrames = 0, fedFrames = 0;
            // Peak in-flight depth and the longest feeder wait for room, for the
            // report.
            long maxInFlight = 0;
            double maxWaitMs = 0;
            var feedClock = Stopwatch.StartNew();
            // The copy region: the whole frame.
            var box = new D3D11_BOX { left = 0, top = 0, front = 0, right = (uint)w, bottom = (uint)h, back = 1 };
            // The loop ends only on end of stream or the seconds limit; the error flag throws.
            while (true)
            {
                uint streamIndex, flags;
                long sampleTime;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(source.Stream, 0, &streamIndex, &flags, &sampleTime, &sample), "ReadSample(decoded video)");
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0)
                {
                    // The sample is released here because the throw skips the release in the
                    // finally below.
                    if (sample != null) sample->Release();
                    throw new InvalidOperationException("The reference could not be decoded");
                }
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED) != 0) stride = ShareTranscoder.CheckDecodedType(reader, source.Stream, w, h);
                bool endOfStream = (flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0;

                if (sample != null)
                {
                try
                {
                    if (origin == long.MinValue) origin = sampleTime;
                    // A sample past the limit ends the feed without being encoded, and it is still
                    // released.
                    if (sampleTime - origin >= limit) { endOfStream = true; }
                    else
                    {
                    decodedFrames++;
                    var sw = Stopwatch.StartNew();
                    // Never stall the session: wait briefly for slots to
                    // free, draining finished encodes while waiting.
                    while (!encoder.HasRoomForSubmit) { DrainOutputs(); if (sw.Elapsed > Stall) throw new TimeoutException($"the encoder took no frame for {Stall.TotalSeconds:0} s"); Thread.Sleep(1); }
                    maxWaitMs = Math.Max(maxWaitMs, sw.Elapsed.TotalMilliseconds);
                    sw.Restart();
                    IMFSample* encoderSample;
                    ID3D11Texture2D* encoderTexture;
                    uint encoderSubresource;
                    while (!encoder.TryAcquireInput(out encoderSample, out encoderTexture, out encoderSubresource))
                    {
                        DrainOutputs();
                        if (sw.Elapsed > Stall) throw new TimeoutException($"the encoder kept every input frame for {Stall.TotalSeconds:0} s");
                        Thread.Sleep(1);
                    }
                    maxWaitMs = Math.Max(maxWaitMs, sw.Elapsed.TotalMilliseconds);
                    // On a copy failure the acquired input sample goes back to the pool; on
                    // success Submit takes it over.
                    try { ShareTranscoder.CopyFrame(d3d, sample, encoderTexture, encoderSubresource, w, h, stride, &box, ref staging); }
                    catch { encoderSample->Release(); throw; }
                    finally { encoderTexture->Release(); }
                    encoder.Submit(encoderSample, sampleTime);
                    fedFrames++;
                    maxInFlight = Math.Max(maxInFlight, encoder.FramesInFlight);
                    }
                }
                finally { sample->Release(); }
                }
                DrainOutputs();
                // Outputs are drained once more before leaving, so the last read adds what it
                // produced.
                if (endOfStream) break;
            }
            // FeedSeconds stops at end-of-stream (the decode-and-encode
            // throughput); the encoder's remaining output is then drained until
            // it makes no progress for the settle window, and anything still
            // unfinished is counted as held at the end.
            feedClock.Stop();
            // Checked before the rates, which would otherwise divide with no frames fed.
            if (fedFrames == 0) throw new InvalidOperationException("the reference gave no video frames");
            result.FeedSeconds = feedClock.Elapsed.TotalSeconds;
            result.EncodeSpeedFps = result.FeedSeconds > 0 ? fedFrames / result.FeedSeconds : 0;
            result.MaxWaitForRoomMs = maxWaitMs;
            var settle = Stopwatch.StartNew();
            long prevOut = Interlocked.Read(in encoder.FramesOut);
            // The settle window restarts on every new output, so draining stops only after 2 s
            // with no progress or once every input is out.
            while (Interlocked.Read(in encoder.FramesOut) < Interlocked.Read(in encoder.FramesIn) && settle.Elapsed < OutputSettle)
            {
                DrainOutputs();
                long curOut = Interlocked.Read(in encoder.FramesOut);
                if (curOut != prevOut) { prevOut = curOut; settle.Restart(); }
                Thread.Sleep(5);
            }
            DrainOutputs();
            result.FramesIn = Interlocked.Read(in encoder.FramesIn);
            result.FramesOut = Interlocked.Read(in encoder.FramesOut);
            result.Dropped = Interlocked.Read(in encoder.Dropped);
            // Frames the encoder never returned within the settle window are counted here as held.
            result.FramesHeldAtEnd = result.FramesIn - result.FramesOut;
            result.MaxFramesInFlight = maxInFlight;
            result.DecodedFrames = decodedFrames;
            // Outputs whose timestamp was not after the previous output's.
            result.OutOfOrderOutputs = outOfOrder;
            // With no output there is no muxer, and no MP4 is written.
            if (mux == null) throw new InvalidOperationException("the hardware encoder gave no output");
            ClipMuxResult muxResult = mux.Finish();
            result.FileSizeBytes = muxResult.SizeBytes;
            // The duration is frames out over the source rate, at least one frame, so the rates
            // below never divide by zero; for example 300 frames at 30 fps is 10 s.
            result.DurationSeconds = Math.Max(1L, result.FramesOut) / source.Fps;
            // Video payload excludes container overhead; FileMbps below includes it.
            result.AchievedMbps = payload * 8.0 / 1e6 / result.DurationSeconds;
            result.FileMbps = muxResult.SizeBytes * 8.0 / 1e6 / result.DurationSeconds;
            // Windows of one second, in 100 ns ticks, match the sample timestamps.
            var profile = BitrateProfile.Compute(samples, TimeSpan.TicksPerSecond);
            result.ProfileSeconds = profile.Seconds;
            result.PeakMbps1s = profile.PeakMbps;
            result.MeanMbps1s = profile.MeanMbps;
            result.PeakOverMean = profile.PeakOverMean;
            result.PerSecondMbps = profile.PerSecondMbps;
            if (applied != null)
                result.Applied = new BenchAppliedInfo
                {
                    Rate = applied.Vbr ? "PeakConstrainedVBR" : "CBR",
                    MeanMbps = applied.MeanBps / 1e6, MaxMbps = applied.MaxBps / 1e6,
                    LowLatency = applied.LowLatency, BFrames = applied.BFrames,
                    BFramesState = applied.BFramesState,
                    QualityVsSpeed = applied.QualityVsSpeed, Gop = applied.Gop,
                    Fallback = applied.Fallback, CapabilityReport = applied.Report,
                };
            var vbr = BenchChecks.JudgeVbr(vbrAsked, applied?.Vbr ?? false, applied?.Fallback, profile);
            result.VbrApplicable = vbr.Applicable; result.VbrTookEffect = vbr.TookEffect; result.VbrVerdict = vbr.Note;
            result.EncodeWallSeconds = total.Elapsed.TotalSeconds;
            Log.Info($"[encoder-bench] {name}: {result.FramesIn} in, {result.FramesOut} out, dropped {result.Dropped}, held {result.FramesHeldAtEnd}, max in flight {result.MaxFramesInFlight}, {result.EncodeSpeedFps:0.#} fps fed (longest feeder wait {result.MaxWaitForRoomMs:0} ms: expected when feeding faster than real time), out of order {result.OutOfOrderOutputs}, {result.FileSizeBytes / 1048576.0:0.00} MB = {result.AchievedMbps:0.##} Mbps video ({result.FileMbps:0.##} Mbps file), " +
                $"peak 1 s {result.PeakMbps1s:0.##} Mbps (mean {result.MeanMbps1s:0.##}), applied: {applied?.Describe() ?? "no ICodecAPI"}" +
                $"{(applied?.Fallback != null ? "; fallback: " + applied.Fallback : "")}; {result.QualityVsSpeed?.Describe()}; {result.VbrVerdict}; " +
                $"{result.EncodeWallSeconds:0.0} s");
        }
        catch (Exception e)
        {
            // The error goes into the report, so the run's JSON still records why it failed.
            result.Error = e.GetType().Name + ": " + e.Message;
            result.EncodeWallSeconds = total.Elapsed.TotalSeconds;
            Log.Error("[encoder-bench] " + name + " failed", e);
            // Success only: a failure leaves no half MP4 behind.
            try { mux?.Discard(); } catch { }
            // Set to null so the finally does not Dispose a muxer that was already discarded.
            mux = null;
        }
        finally
        {
            // The encoder is disposed before the muxer, so no late output reaches a closed muxer.
            encoder?.Dispose();
            mux?.Dispose();
            if (reader != null) reader->Release();
            readerOwner?.Dispose();
            ComUtil.Release(ref staging);
        }
        return result;
    }
}
