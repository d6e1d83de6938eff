using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Clink.Audio;
using Clink.Encode;
using Clink.Engine;
using Clink.Models;

namespace Clink.Services
{
    // Generates a folder of synthetic sample clips and an index for it, so the clip library can be looked at and checked with real files on screen. Only reached through the --dev-make-samples command.

    internal static class SampleClips
    {
        public const int Width = 1280;
        public const int Height = 720;
        public const uint Fps = 30u;
        private const uint BitrateBps = 6_000_000u;
        private const string FakeLinkBase = "https://sydalor.example/v/";

        // Left in the folder the samples go into, so a later run may write into it again.
        public const string MarkerName = ".clink-samples";

        // The session, at the times it claims: several games over the past days, one shared clip, and trims of earlier clips.
        public static List<SampleSpec> Plan(DateTime now)
        {
            // Each timestamp is cut down to a whole minute and then given the chosen second, so
            // the names show stable seconds whatever the clock reads. For example, 10:47:39.8
            // becomes 10:47:00 and then 10:47:12 with second 12.
            DateTime HoursAgo(double hoursAgo, int second) { var d = now.AddHours(-hoursAgo); d = new DateTime(d.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute, DateTimeKind.Local); return d.AddSeconds(second); }
            // Trims point back by index to their source (0 is the first NeonDrift, 3 is the first
            // Hyperwarp) and must come after it. Trims and their sources share a seed and scene,
            // so the trimmed part matches the source's picture.
            return new List<SampleSpec>
            {
                new SampleSpec("NeonDrift",   SampleScene.SynthwaveDrive, HoursAgo(0.7, 12), 4, -1, 0, false, 101),
                new SampleSpec("Cellwars",    SampleScene.Cells,          HoursAgo(3.3, 41), 3.5, -1, 0, false, 202),
                new SampleSpec("Voidspire",   SampleScene.Spire,          HoursAgo(26, 5), 3, -1, 0, true, 303),
                new SampleSpec("Hyperwarp",   SampleScene.Warp,           HoursAgo(31, 48), 4, -1, 0, false, 404),
                new SampleSpec("Shardfall",   SampleScene.Shards,         HoursAgo(52, 27), 3, -1, 0, false, 505),
                new SampleSpec("Lumenrun",    SampleScene.Plasma,         HoursAgo(97, 33), 2.5, -1, 0, false, 606),
                new SampleSpec("Orbitfall",   SampleScene.Orbits,         HoursAgo(149, 9), 3, -1, 0, false, 707),
                new SampleSpec("NeonDrift",   SampleScene.SynthwaveDrive, HoursAgo(0.5, 30), 2, 0, 1.0, true, 101),
                new SampleSpec("Hyperwarp",   SampleScene.Warp,           HoursAgo(30.5, 14), 2, 3, 1.5, false, 404),
            };
        }

        // The file names, in plan order. A trim's name follows its source's: "Game date.mp4" and then "Game date (trim).mp4", then "(trim 2)" and so on. Pure, so the set can be checked without encoding anything.
        public static List<string> FileNames(IReadOnlyList<SampleSpec> plan)
        {
            var names = new List<string>();
            var trimCount = new Dictionary<int, int>();
            for (var i = 0; i < plan.Count; i++)
            {
                var c = plan[i];
                if (!c.IsTrim) { names.Add(c.Game + " " + c.Created.ToString("yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + ".mp4"); continue; }
                // A trim may name only an earlier entry, because its name is built from a name
                // already in the list. A negative TrimOf is never reached here, since IsTrim is
                // false for it.
                if (c.TrimOf >= i) throw new ArgumentException($"clip {i} is cut from clip {c.TrimOf}, which comes later");
                trimCount[c.TrimOf] = trimCount.GetValueOrDefault(c.TrimOf) + 1;
                var baseName = Path.GetFileNameWithoutExtension(names[c.TrimOf]);
                var n = trimCount[c.TrimOf];
                // The count is kept per source, so two trims of clip 3 become "(trim)" and then
                // "(trim 2)". Trims of different sources each start again at "(trim)".
                names.Add(n == 1 ? baseName + " (trim).mp4" : $"{baseName} (trim {n}).mp4");
            }
            return names;
        }

        // The index a run leaves behind. The sydalor fields are filled only on the shared clips and left blank on the rest. Sorted newest first. Pure: takes the results and the folder as they are handed in.
        public static List<ClipEntry> BuildIndex(IReadOnlyList<SampleSpec> plan, string clipsFolder, IReadOnlyList<(double duration, long size)> results)
        {
            if (results.Count != plan.Count) throw new ArgumentException("one result per planned clip");
            var names = FileNames(plan);
            var entries = new List<ClipEntry>();
            for (var i = 0; i < plan.Count; i++)
            {
                var p = plan[i];
                // The ids follow from the plan index alone, so repeated runs give the same ids and
                // links. For example, i = 2 gives "c1074".
                var id = "c" + (1000 + i * 37).ToString(System.Globalization.CultureInfo.InvariantCulture);
                entries.Add(new ClipEntry
                {
                    Path = Path.Combine(clipsFolder, names[i]),
                    Created = p.Created,
                    Duration = results[i].duration,
                    Size = results[i].size,
                    Game = p.Game,
                    AudioTracks = Array.Empty<string>(),
                    IsTrim = p.IsTrim,
                    SourcePath = p.IsTrim ? Path.Combine(clipsFolder, names[p.TrimOf]) : null,
                    SydalorLink = p.Shared ? FakeLinkBase + id : null,
                    SydalorPageUrl = p.Shared ? FakeLinkBase + id : null,
                    SydalorId = p.Shared ? id : null,
                });
            }
            // Sorting happens after the source paths are resolved by plan index, so reordering
            // cannot mix up which source a trim points to.
            return entries.OrderByDescending(e => e.Created).ToList();
        }

        // The command line: Clink.exe --dev-make-samples <clips folder> [--index <clips.json>] --dev. Without --index the index goes beside the clips folder as clips.json. Both paths come back as full paths.
        public static (string folder, string index) ParseArgs(string[] args)
        {
            if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]) || args[1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("--dev-make-samples needs the clips folder to write: Clink.exe --dev-make-samples <clips folder> [--index <clips.json>] --dev");
            var folder = PlainFullPath(args[1], "the clips folder");
            string index = null;
            for (var i = 2; i < args.Length; i++)
            {
                if (args[i].Equals("--dev", StringComparison.OrdinalIgnoreCase)) continue;
                // Only the first --index is taken. A second one, or one with no value after it,
                // falls through to "unexpected argument".
                if (args[i].Equals("--index", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length && index == null) { index = PlainFullPath(args[++i], "--index"); if (!index.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("--index '" + index + "' must be a .json file"); continue; }
                throw new ArgumentException("--dev-make-samples: unexpected argument '" + args[i] + "'");
            }
            // The separators are trimmed first so that "C:\x\clips\" still has C:\x as its parent.
            // That gives C:\x\clips.json.
            return (folder, index ?? Path.Combine(Path.GetDirectoryName(folder.TrimEnd('\\', '/')) ?? folder, "clips.json"));
        }

        // The full path of a path named in text, refusing device paths and alternate data streams.
        private static string PlainFullPath(string arg, string what)
        {
            var p = arg.Trim().Trim('"');
            if (AppDataRedirect.IsDevicePath(p)) throw new ArgumentException(what + " '" + p + "' is written in the device form (\\\\?\\, \\\\.\\, \\??\\): use a plain path");
            if (AppDataRedirect.HasStreamColon(p)) throw new ArgumentException(what + " '" + p + "' has a ':' after the drive (an alternate data stream): use a plain path");
            return Path.GetFullPath(p);
        }

        public static bool HasDevFlag(string[] args)
        {
            for (var i = 2; i < args.Length; i++)
            {
                // The value after --index is skipped, so an index file named "--dev" does not
                // count as the flag.
                if (args[i].Equals("--index", StringComparison.OrdinalIgnoreCase)) { i++; continue; } // the file name after --index is not a flag even when it reads like one
                if (args[i].Equals("--dev", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Why the folder or the index must not be used, or null. Each is checked both as spelled and as Windows resolves it through junctions and symbolic links: a drive's root, the user profile or anything holding it, and the places handed in are all refused.
        public static string Refusal(string folder, string index, IEnumerable<(string path, string what)> realPlaces)
        {
            if (AppDataRedirect.IsDevicePath(folder)) return folder + " is written in the device form (\\\\?\\, \\\\.\\, \\??\\)";
            if (AppDataRedirect.IsDevicePath(index)) return index + " is written in the device form (\\\\?\\, \\\\.\\, \\??\\)";
            var places = realPlaces.ToList();
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var f in Candidates(folder))
            {
                // The message names the resolved path only when a junction or link makes it differ
                // from the spelling.
                var via = SamePath(f, folder) ? folder : folder + " (really " + f + ")";
                var root = Path.GetPathRoot(Path.GetFullPath(f));
                if (root != null && SamePath(f, root)) return via + " is a drive's root";
                // This is Within(profile, f), so it refuses any folder that is the profile or an
                // ancestor of it. Folders below the profile are not refused here.
                if (profile.Length > 0 && Within(profile, f)) return via + " is or holds the user profile folder";
                // Both directions are checked: the folder may not sit inside a real place, and it
                // may not contain one.
                foreach (var (path, what) in places) if (Within(f, path) || Within(path, f)) return $"{via} is, holds or lies inside {what} ({path})";
            }
            foreach (var f in Candidates(index))
            {
                var via = SamePath(f, index) ? index : index + " (really " + f + ")";
                // The index only has to stay out of the real places. It may sit above them,
                // because it is a single file.
                foreach (var (path, what) in places) if (Within(f, path)) return $"{via} lies inside {what} ({path})";
            }
            return null;
        }

        // The path as spelled and, when it differs, the path Windows resolves it to. A path that resolves to nothing cannot be checked, and is refused rather than assumed to be safe.
        private static List<string> Candidates(string path)
        {
            var c = new List<string> { Path.GetFullPath(path) };
            var r = AppDataRedirect.ResolvedPath(path);
            // Throwing makes Run turn an unresolvable path into exit code 2 before anything is
            // written.
            if (r == null) throw new IOException(path + " cannot be checked: Windows will not say where it really is (its drive, or a junction or symbolic link in it, does not lead anywhere)");
            if (r != null && !SamePath(r, c[0])) c.Add(r);
            return c;
        }

        // What is in the way at the targets: a file where the folder goes, a folder where the index goes, a folder that is not empty and not ours, or an index that is a link or not ours.
        public static string TargetProblem(string folder, string index)
        {
            if (File.Exists(folder)) return folder + " is a file";
            if (Directory.Exists(index)) return index + " is a folder";
            // The marker file is what lets a later run reuse a non-empty folder, and an index is
            // replaced only when the folder carries the marker.
            var ours = File.Exists(Path.Combine(folder, MarkerName));
            if (Directory.Exists(folder) && !ours && Directory.EnumerateFileSystemEntries(folder).Any()) return folder + " is not empty and was not made by --dev-make-samples (it has no " + MarkerName + " file): pick an empty or new folder"; // turning an arbitrary folder into a clips folder is the thing that must not be possible by accident
            if (File.Exists(index) && (File.GetAttributes(index) & FileAttributes.ReparsePoint) != 0) return index + " is a link (junction or symbolic link): pick a plain file for --index";
            // An existing index is kept unless the folder is ours and every entry in the index
            // lies inside this folder.
            if (File.Exists(index)) { if (!ours || !IndexIsOurs(index, folder)) return index + " exists and was not written by --dev-make-samples for " + folder + ": pick another --index"; }
            return null;
        }

        // True when the index holds entries and every one of them is in folder; false when it is anything else, or not readable JSON.
        public static bool IndexIsOurs(string indexPath, string folder)
        {
            try
            {
                var entries = JsonSerializer.Deserialize<List<ClipEntry>>(File.ReadAllText(indexPath));
                // An empty list counts as not ours, so an index holding "[]" is never replaced.
                return entries != null && entries.Count > 0 && entries.All(e => !string.IsNullOrEmpty(e.Path) && Within(e.Path, folder));
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) { return false; }
        }

        private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        private static bool Within(string child, string parent)
        {
            var c = Path.GetFullPath(child).TrimEnd('\\', '/');
            var p = Path.GetFullPath(parent).TrimEnd('\\', '/');
            // The trailing separator stops C:\clips from counting as inside C:\cl.
            return c.Equals(p, StringComparison.OrdinalIgnoreCase) || c.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // How Program.Main asks. Returns false for anything but a command line starting with --dev-make-samples; that command only runs together with --dev.
        public static bool TryRunCli(string[] args, Action attachConsole, out int exitCode)
        {
            exitCode = 0;
            if (args.Length == 0 || !args[0].Equals("--dev-make-samples", StringComparison.OrdinalIgnoreCase)) return false;
            // The exit code is 2, the same as a refusal, and nothing is logged or written.
            if (!HasDevFlag(args)) { attachConsole(); Console.WriteLine("Clink: --dev-make-samples only runs as a --dev command: Clink.exe --dev-make-samples <clips folder> [--index <clips.json>] --dev"); exitCode = 2; return true; }
            // The log goes under the temp folder, never into the target folders, which have not
            // been checked yet at this point.
            Log.Init(Path.Combine(Path.GetTempPath(), "clink-samples"), "clink-cli.log"); // before anything engine-side can ask for a log line
            attachConsole(); // this Exe is built for a GUI, so without an attached console the lines below are lost
            int code = 0;
            // Run executes on its own MTA thread and is joined at once, so the apartment the
            // encoder runs in does not depend on Main's apartment.
            var t = new Thread(() => code = Run(args, Console.WriteLine));
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            t.Join();
            exitCode = code;
            return true;
        }

        // Validates the command line and both targets before anything is written, then generates. Exit codes: 0 done, 2 refused or bad arguments, 5 generation failed.
        public static int Run(string[] args, Action<string> say)
        {
            string folder, index;
            try
            {
                // Argument errors get their own message, and the outer catch handles path errors
                // raised by the checks.
                try { (folder, index) = ParseArgs(args); }
                catch (ArgumentException ex) { say("Clink: " + ex.Message); return 2; }
                var refusal = Refusal(folder, index, DevOptions.RealPlaces());
                if (refusal != null) { say("Clink: --dev-make-samples refuses: " + refusal); return 2; }
                var problem = TargetProblem(folder, index);
                if (problem != null) { say("Clink: --dev-make-samples refuses: " + problem); return 2; }
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is PathTooLongException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) { say("Clink: --dev-make-samples cannot use that path: " + ex.Message); return 2; }
            catch (Exception ex) { Log.Error("[samples] checking the paths failed", ex); say("Clink: --dev-make-samples cannot check those paths: " + ex.Message); return 2; }
            // The checks are finished before this line, so anything that fails here, after files
            // may already exist, reports 5 instead of 2.
            try { Generate(folder, index, DateTime.Now, say); return 0; }
            catch (Exception ex) { Log.Error("[samples] failed", ex); say("Clink: --dev-make-samples failed: " + ex.Message); return 5; }
        }

        private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

        // The folder is made and marked, each planned clip is rendered, encoded, written and dated, and the index is written last, once every clip is on disk.
        public static void Generate(string folder, string indexPath, DateTime now, Action<string> say)
        {
            Directory.CreateDirectory(folder);
            // The marker is written before any clip, so a run that fails partway still leaves a
            // folder that the next run may write into.
            File.WriteAllText(Path.Combine(folder, MarkerName), "made by Clink.exe --dev-make-samples; a later run may write into this folder again");
            var plan = Plan(now);
            var names = FileNames(plan);
            var results = new List<(double duration, long size)>();

            var canvas = new SampleCanvas(Width, Height);
            // NV12 uses 12 bits per pixel: 1280*720 luma bytes plus half that for interleaved
            // chroma, which is 1,382,400 bytes. The buffer is reused for every frame.
            var frame = new byte[Width * Height * 3 / 2];
            for (var i = 0; i < plan.Count; i++)
            {
                var clip = plan[i];
                var path = Path.Combine(folder, names[i]);
                // For example, 3.5 s at 30 fps gives 105 frames, and the duration recorded below
                // is 105/30 = 3.5.
                var frameCount = (int)Math.Round(clip.Seconds * Fps);
                using (var enc = new SoftwareH264Encoder(Width, Height, Fps, BitrateBps, 1.0))
                {
                    for (var f = 0; f < frameCount; f++)
                    {
                        // StartAt moves a trim's scene time forward, so a trim with StartAt 1.5
                        // draws what its source showed at 1.5 s.
                        SampleFrames.Draw(canvas, clip.Scene, clip.StartAt + (double)f / Fps, clip.Seed);
                        canvas.ToNv12(frame);
                        // Timestamps are in 100 ns units, starting from the same base that is
                        // passed to ClipWriter. Frame 30 lands at 1,000,000,000 + 10,000,000.
                        enc.Encode(frame, 1_000_000_000L + (long)Math.Round((double)f * 1e7 / Fps));
                    }
                    var samples = enc.Finish();
                    // A clip with no samples, or one that does not start on a keyframe, stops the
                    // whole run before the file is written.
                    if (samples.Count == 0 || !samples[0].Keyframe) throw new InvalidOperationException($"the encoder gave {samples.Count} samples for {names[i]} (the first {(samples.Count > 0 && samples[0].Keyframe ? "is" : "is not")} a keyframe)");
                    // No audio: the sample clips are silent.
                    ClipWriter.Write(path, samples, "h264", Width, Height, enc.SequenceHeader, new List<(AudioTrackDesc, List<AacFrame>)>(), 1000000000L, Fps, true);
                    // The file times are set to the planned time only after writing, because the
                    // write itself would overwrite them with the current time.
                    File.SetCreationTime(path, clip.Created);
                    File.SetLastWriteTime(path, clip.Created);
                    var size = new FileInfo(path).Length;
                    results.Add((frameCount / (double)Fps, size));
                    say($"{names[i]}  {frameCount / (double)Fps:0.0} s  {size / 1048576.0:0.0} MB");
                }
            }
            // The index is written last, so an index never lists a clip that is missing from disk.
            Directory.CreateDirectory(Path.GetDirectoryName(indexPath) ?? folder);
            WriteIndex(indexPath, folder, JsonSerializer.Serialize(BuildIndex(plan, folder, results), s_json));
            say("index: " + indexPath);
        }

        // Replaces an existing index only when it is a plain file naming this folder's clips; a new index is created exclusively, as UTF-8 without a BOM.
        internal static void WriteIndex(string indexPath, string folder, string json)
        {
            if (File.Exists(indexPath))
            {
                // These checks are repeated at write time because the index may have changed since
                // TargetProblem ran.
                if ((File.GetAttributes(indexPath) & FileAttributes.ReparsePoint) != 0 || !IndexIsOurs(indexPath, folder)) throw new IOException(indexPath + " is not an index of this run's folder; not replaced");
                File.WriteAllText(indexPath, json);
                return;
            }
            // CreateNew fails if the file appeared in the meantime, instead of overwriting it.
            using (var fs = new FileStream(indexPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs, new System.Text.UTF8Encoding(false)))
                writer.Write(json);
        }
    }

    // The canvas the scenes are drawn on, in BGRA, converted to limited-range BT.709 NV12 for the encoder.
    internal sealed class SampleCanvas
    {
        public readonly int W;
        public readonly int H;
        public readonly byte[] Bgra;
        /// <summary>
        /// The canvas holds 4 bytes per pixel in B, G, R, A order. For 1280x720 that is 3,686,400
        /// bytes.
        /// </summary>
        public SampleCanvas(int w, int h) { W = w; H = h; Bgra = new byte[w * h * 4]; }

        public delegate uint PixelFn(int x, int y);

        // The base of every frame: the whole picture from its own function, rows in parallel.
        public void Fill(PixelFn fn) => System.Threading.Tasks.Parallel.For(0, H, y => { var o = y * W * 4; for (var x = 0; x < W; x++) { var c = fn(x, y); Bgra[o] = (byte)c; Bgra[o + 1] = (byte)(c >> 8); Bgra[o + 2] = (byte)(c >> 16); Bgra[o + 3] = 255; o += 4; } });

        /// <summary>
        /// Each channel is clamped and truncated to 0..255, then packed as 0xRRGGBB.
        /// </summary>
        public static uint Rgb(double r, double g, double b) => (uint)((Clamp255(r) << 16) | (Clamp255(g) << 8) | Clamp255(b));
        private static int Clamp255(double v) => v <= 0 ? 0 : (v >= 255 ? 255 : (int)v);

        public static (double r, double g, double b) Hsv(double h, double s, double v)
        {
            // The hue wraps into [0,1), so 1.25 gives the same colour as 0.25.
            h -= Math.Floor(h); var c = v * s; var x = c * (1 - Math.Abs((h * 6) % 2 - 1)); var m = v - c;
            // The hue is split into six sectors. For example, h = 0.5 is sector 3, which gives (0,
            // x, c) with x = 0, a pure blue-green edge.
            var (r, g, b) = (int)(h * 6) switch { 0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x) };
            return ((r + m) * 255, (g + m) * 255, (b + m) * 255);
        }

        public static double Lerp(double a, double b, double t) => a + (b - a) * t;
        public static uint Mix(uint a, uint b, double t)
        {
            // t is clamped so that a mix never goes past either end colour.
            t = Math.Clamp(t, 0, 1);
            return Rgb(Lerp((a >> 16) & 255, (b >> 16) & 255, t), Lerp((a >> 8) & 255, (b >> 8) & 255, t), Lerp(a & 255, b & 255, t));
        }

        // Additive: brightens what is already drawn, fading out towards the radius.
        public void Glow(double cx, double cy, double radius, uint color, double intensity)
        {
            // The bounds are clipped to the canvas, so a glow partly or wholly off screen is safe
            // to draw.
            var x0 = Math.Max(0, (int)(cx - radius)); var x1 = Math.Min(W - 1, (int)(cx + radius));
            var y0 = Math.Max(0, (int)(cy - radius)); var y1 = Math.Min(H - 1, (int)(cy + radius));
            var cr = (color >> 16) & 255; var cg = (color >> 8) & 255; var cb = color & 255;
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / radius;
                    if (d >= 1) continue;
                    // The falloff is quadratic. At half the radius the added amount is 0.25 *
                    // intensity of the colour, and each channel saturates at 255.
                    var a = (1 - d) * (1 - d) * intensity;
                    var o = (y * W + x) * 4;
                    Bgra[o] = (byte)Math.Min(255, Bgra[o] + cb * a);
                    Bgra[o + 1] = (byte)Math.Min(255, Bgra[o + 1] + cg * a);
                    Bgra[o + 2] = (byte)Math.Min(255, Bgra[o + 2] + cr * a);
                }
            }
        }

        public void Disc(double cx, double cy, double r, uint color, double alpha = 1)
        {
            var x0 = Math.Max(0, (int)(cx - r - 1)); var x1 = Math.Min(W - 1, (int)(cx + r + 1));
            var y0 = Math.Max(0, (int)(cy - r - 1)); var y1 = Math.Min(H - 1, (int)(cy + r + 1));
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    // For example, a pixel centre 0.3 px inside the edge gets 0.8 coverage.
                    var a = Math.Clamp(r - Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) + 0.5, 0, 1) * alpha; // half a pixel of edge: what keeps a moving disc from popping between pixels
                    if (a > 0) Over(x, y, color, a);
                }
            }
        }

        public void Ring(double cx, double cy, double r, double width, uint color, double alpha = 1)
        {
            var x0 = Math.Max(0, (int)(cx - r - width)); var x1 = Math.Min(W - 1, (int)(cx + r + width));
            var y0 = Math.Max(0, (int)(cy - r - width)); var y1 = Math.Min(H - 1, (int)(cy + r + width));
            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var d = Math.Abs(Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r);
                    // Coverage is full within width/2 of the radius, with a half-pixel soft edge
                    // on both sides.
                    var a = Math.Clamp(width / 2 - d + 0.5, 0, 1) * alpha;
                    if (a > 0) Over(x, y, color, a);
                }
            }
        }

        public void Line(double x0, double y0, double x1, double y1, double width, uint color, double alpha = 1)
        {
            // One stamp is placed per pixel of the longer axis, so a 100 px line draws 101 round
            // stamps.
            var len = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
            var steps = Math.Max(1, (int)Math.Ceiling(len));
            var hw = width / 2;
            var cr = (color >> 16 & 255) * alpha; var cg = (color >> 8 & 255) * alpha; var cb = (color & 255) * alpha;
            for (var i = 0; i <= steps; i++)
            {
                var cx = x0 + (x1 - x0) * i / steps; var cy = y0 + (y1 - y0) * i / steps;
                var xa = Math.Max(0, (int)(cx - hw - 1)); var xb = Math.Min(W - 1, (int)(cx + hw + 1));
                for (var y = Math.Max(0, (int)(cy - hw - 1)); y <= Math.Min(H - 1, (int)(cy + hw + 1)); y++)
                {
                    for (var x = xa; x <= xb; x++)
                    {
                        var a = Math.Clamp(hw - Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) + 0.5, 0, 1);
                        if (a <= 0) continue;
                        var o = (y * W + x) * 4;
                        // The maximum is taken instead of blending, so overlapping stamps along
                        // the line do not brighten each other.
                        Bgra[o] = (byte)Math.Max(Bgra[o], cb * a);
                        Bgra[o + 1] = (byte)Math.Max(Bgra[o + 1], cg * a);
                        Bgra[o + 2] = (byte)Math.Max(Bgra[o + 2], cr * a);
                    }
                }
            }
        }

        // Barycentric, overwriting. Edges are not antialiased.
        public void Tri(double x0, double y0, double x1, double y1, double x2, double y2, uint color)
        {
            var xa = Math.Max(0, (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2))));
            var xb = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2))));
            var ya = Math.Max(0, (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2))));
            var yb = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2))));
            var area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            // A degenerate triangle with near-zero area draws nothing, which also avoids dividing
            // by zero.
            if (Math.Abs(area) < 1e-6) return;
            for (var y = ya; y <= yb; y++)
                for (var x = xa; x <= xb; x++)
                {
                    var w0 = ((x1 - x) * (y2 - y) - (x2 - x) * (y1 - y)) / area;
                    var w1 = ((x2 - x) * (y0 - y) - (x0 - x) * (y2 - y)) / area;
                    var w2 = 1 - w0 - w1;
                    // The test accepts either winding, since w0 and w1 are divided by the signed
                    // area.
                    if (w0 >= 0 && w1 >= 0 && w2 >= 0) Over(x, y, color, 1);
                }
        }

        public void Quad(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, uint color)
        {
            // The split along the 0 to 2 diagonal assumes the corners are given in order around
            // the quad.
            Tri(x0, y0, x1, y1, x2, y2, color);
            Tri(x0, y0, x2, y2, x3, y3, color);
        }

        private void Over(int x, int y, uint color, double a)
        {
            // The colour is packed as 0xRRGGBB, so the low byte is blue and goes to Bgra[o], the B
            // slot.
            var o = (y * W + x) * 4; int r = (int)(color & 255), g = (int)((color >> 8) & 255), b = (int)((color >> 16) & 255);
            Bgra[o] = (byte)(Bgra[o] + (r - Bgra[o]) * a);
            Bgra[o + 1] = (byte)(Bgra[o + 1] + (g - Bgra[o + 1]) * a);
            Bgra[o + 2] = (byte)(Bgra[o + 2] + (b - Bgra[o + 2]) * a);
        }

        public void Vignette(double strength) => System.Threading.Tasks.Parallel.For(0, H, y =>
        {
            var dy = (y - H / 2.0) / (H / 2.0);
            for (var x = 0; x < W; x++)
            {
                var dx = (x - W / 2.0) / (W / 2.0);
                // The centre stays unchanged, and each corner is scaled by 1 - strength. Values of
                // strength above 1 would make k negative at the corners.
                var k = 1 - strength * (dx * dx * 0.55 + dy * dy * 0.45);
                var o = (y * W + x) * 4;
                Bgra[o] = (byte)(Bgra[o] * k); Bgra[o + 1] = (byte)(Bgra[o + 1] * k); Bgra[o + 2] = (byte)(Bgra[o + 2] * k);
            }
        });

        // Limited-range BT.709; each chroma sample is the average of its 2x2 block.
        public void ToNv12(byte[] nv12)
        {
            // W and H are taken as even, so each 2x2 block is complete.
            var ySize = W * H; var hw = W / 2;
            System.Threading.Tasks.Parallel.For(0, H / 2, row =>
            {
                for (var cx = 0; cx < hw; cx++)
                {
                    int rs = 0, gs = 0, bs = 0;
                    for (var dy = 0; dy < 2; dy++)
                        for (var dx = 0; dx < 2; dx++)
                        {
                            var x = cx * 2 + dx; var y = row * 2 + dy;
                            var o = (y * W + x) * 4;
                            int b = Bgra[o], g = Bgra[o + 1], r = Bgra[o + 2];
                            // The Y weights add up to 220/256, which maps 0..255 onto 16..235.
                            // White gives 219 + 16 = 235.
                            nv12[y * W + x] = (byte)(((47 * r + 157 * g + 16 * b + 128) >> 8) + 16);
                            rs += r; gs += g; bs += b;
                        }
                    // The shifts by 2 divide the sums of four pixels by four to give the block
                    // average.
                    var r2 = rs >> 2; var g2 = gs >> 2; var b2 = bs >> 2;
                    var uo = ySize + row * W + cx * 2;
                    // The chroma bytes are stored as U then V, interleaved, one pair per 2x2
                    // block. Each is clamped to the limited range 16..240.
                    nv12[uo] = (byte)Math.Clamp(((-26 * r2 - 87 * g2 + 112 * b2 + 128) >> 8) + 128, 16, 240);
                    nv12[uo + 1] = (byte)Math.Clamp(((112 * r2 - 102 * g2 - 10 * b2 + 128) >> 8) + 128, 16, 240);
                }
            });
        }
    }
}
