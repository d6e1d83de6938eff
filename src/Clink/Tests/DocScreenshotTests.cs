using System.Text.Json;
using Clink.Encode;
using Clink.Engine;
using Clink.Services;
using Clink.Screenshots;
using Clink.UI;

namespace Clink.Tests;

// --dev-quiet and --dev-demo-status: the screenshot mode for the docs and the README. This part
// keeps to what is provable without a real instance running: how the two flags are accepted, how a
// restart keeps them, that the demo status is a display text only, and what the demo clips are made of.
internal static class DocScreenshotTests
{
    /// <summary>
    /// Builds the smallest command line that turns on the mode, "--dev &lt;dir&gt; --dev-quiet",
    /// and adds whatever extra words are under test.
    /// </summary>
    private static DevOptions Quiet(TempDir dir, params string[] more) =>
        DevOptions.Parse([.. new[] { "--dev", dir.Path, "--dev-quiet" }, .. more]);

    [UnitTest]
    public static void No_marker_and_demo_status_need_dev_and_dev_quiet()
    {
        using var dir = new TempDir();
        // Without "--dev" there is no dev instance at all: the flags are not accepted then.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(new[] { "--dev-no-marker" }), "no --dev at all");
        Check.Throws<ArgumentException>(() => DevOptions.Parse(new[] { "--dev-demo-status", "NeonDrift" }), "no --dev at all");
        // --dev-quiet does not count without --dev, so the marker flag is still rejected.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(new[] { "--dev-quiet", "--dev-no-marker" }), "--dev-quiet alone");
        // "--dev" alone is not enough either: --dev-quiet belongs to this mode as well.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(new[] { "--dev", dir.Path, "--dev-no-marker" }), "--dev without --dev-quiet");
        Check.Throws<ArgumentException>(() => DevOptions.Parse(new[] { "--dev", dir.Path, "--dev-demo-status", "NeonDrift" }), "--dev without --dev-quiet");
        Check.Throws<ArgumentException>(() => DevOptions.Parse(new[] { "--dev", dir.Path, "--dev-no-marker", "--dev-demo-status", "X" }), "both, still no --dev-quiet");

        // With "--dev --dev-quiet", the flags say their own thing, in any order and any case.
        var plain = Quiet(dir);
        Check.False(plain.NoMarker, "off unless asked");
        Check.True(plain.DemoStatus == null, "no demo status unless asked");
        var marker = Quiet(dir, "--dev-no-marker");
        Check.True(marker.NoMarker && marker.Quiet);
        Check.True(marker.DemoStatus == null);
        var status = Quiet(dir, "--DEV-DEMO-STATUS", "NeonDrift", "--Dev-No-Marker");
        Check.Equal("NeonDrift", status.DemoStatus);
        Check.True(status.NoMarker, "case does not matter, order does not matter");
        // A quoted name loses its quotes.
        Check.Equal("Neon Drift", Quiet(dir, "--dev-demo-status", "\"Neon Drift\"").DemoStatus, "a quoted name loses its quotes");
        // The order of words is free, and "--dev" need not stand first.
        Check.True(DevOptions.Parse(["--dev-no-marker", "--dev-quiet", "--dev", dir.Path]).NoMarker, "before --dev too");
    }

    [UnitTest]
    public static void Demo_status_needs_a_game_and_look_alikes_are_errors()
    {
        using var dir = new TempDir();
        Check.Throws<ArgumentException>(() => Quiet(dir, "--dev-demo-status"), "no value");
        // The value is the name that follows — a switch there is not the value, and it is an error.
        Check.Throws<ArgumentException>(() => Quiet(dir, "--dev-demo-status", "--dev-no-marker"), "the next switch is not the value");
        Check.Throws<ArgumentException>(() => Quiet(dir, "--dev-demo-status", "   "), "blank");
        Check.Throws<ArgumentException>(() => Quiet(dir, "--dev-no-markers"), "a look-alike");
        Check.Throws<ArgumentException>(() => Quiet(dir, "-dev-no-marker"), "a look-alike with one dash");
        // "--dev-demo-status" with a letter missing is a look-alike too.
        Check.Throws<ArgumentException>(() => Quiet(dir, "--dev-demo-statu", "X"), "a look-alike");
    }

    [UnitTest]
    public static void A_restart_keeps_no_marker_and_demo_status_and_the_helper_drops_them()
    {
        // A restart passes the switches on again.
        var on = DevOptions.Switches("C:\\d", false, false, false, null, true, false, true, "NeonDrift", null);
        Check.Equal(new[] { "--dev", "C:\\d", "--dev-quiet", "--dev-no-marker", "--dev-demo-status", "NeonDrift" },
            on.ToArray());
        // Nothing extra unless asked.
        Check.Equal(new[] { "--dev", "C:\\d", "--dev-quiet" },
            DevOptions.Switches("C:\\d", false, false, false, null, true, false, false, null, null).ToArray(), "nothing extra unless asked");
        // The helper drops every dev switch and keeps the rest.
        Check.Equal(new[] { "--show" }, DevOptions.WithoutSwitches(
            new[] { "--dev", "C:\\d", "--dev-quiet", "--dev-demo-status", "NeonDrift", "--dev-no-marker", "--show" }).ToArray());
    }

    [UnitTest]
    public static void The_marker_is_hidden_only_in_a_quiet_dev_instance_that_asked_for_it()
    {
        // The whole rule, on QuietMode: only "--dev --dev-quiet --dev-no-marker" hides the marker.
        Check.False(QuietMode.HidesMarker(false, false, false), "normal run");
        Check.False(QuietMode.HidesMarker(false, true, true), "flags without --dev");
        Check.False(QuietMode.HidesMarker(true, false, true), "plain --dev with the flag but not quiet");
        Check.False(QuietMode.HidesMarker(true, true, false), "quiet without the flag keeps the marker");
        Check.True(QuietMode.HidesMarker(true, true, true), "--dev --dev-quiet --dev-no-marker");

        // The same rule on the running instance's own state: a test process is no dev instance,
        // so it never shows the marker at all.
        Check.False(AppController.ShowsDevMarker, "a test process is not a dev instance: no marker to show");
        // A non-empty InstanceSuffix makes this process act as a dev instance. The settings made
        // from here on are static state on AppController.
        AppController.InstanceSuffix = ".dev.test";
        Check.True(AppController.ShowsDevMarker, "plain --dev shows it");
        AppController.DevNoMarker = true;
        Check.True(AppController.ShowsDevMarker, "the flag alone, without --dev-quiet, hides nothing");
        // The marker is hidden only once DevQuiet and DevNoMarker are both set on a dev instance.
        AppController.DevQuiet = true;
        Check.False(AppController.ShowsDevMarker, "--dev --dev-quiet --dev-no-marker hides it");
        AppController.DevNoMarker = false;
        Check.True(AppController.ShowsDevMarker, "quiet alone keeps it");
    }

    [UnitTest]
    public static void The_demo_status_is_a_display_text_only_in_a_quiet_dev_instance()
    {
        // The rule on QuietMode, together with what it needs from the instance.
        Check.True(QuietMode.DemoStatusText(false, false, "NeonDrift") == null, "normal run");
        Check.True(QuietMode.DemoStatusText(false, true, "NeonDrift") == null, "no --dev");
        Check.True(QuietMode.DemoStatusText(true, false, "NeonDrift") == null, "plain --dev");
        Check.True(QuietMode.DemoStatusText(true, true, null) == null, "no game");
        Check.True(QuietMode.DemoStatusText(true, true, "  ") == null, "blank game");
        // The game name is trimmed before it is put into the "Recording · " text.
        Check.Equal("Recording · NeonDrift", QuietMode.DemoStatusText(true, true, " NeonDrift "));
        // A test process is no dev instance: it has no demo game and shows its real status.
        Check.True(AppController.DemoStatusText == null, "a test process shows its real status");
        // The status is only the display — the instance still does nothing, and still starts paused.
        AppController.InstanceSuffix = ".dev.test";
        AppController.DevDemoStatus = "NeonDrift";
        Check.True(AppController.DemoStatusText == null, "not quiet");
        AppController.DevQuiet = true;
        Check.Equal("Recording · NeonDrift", AppController.DemoStatusText);
        // Setting the demo status changes only what is displayed. StartsPaused stays true, so
        // nothing is recorded.
        Check.True(AppController.StartsPaused, "the demo status records nothing: the instance still starts paused");
    }

    // The demo clips: make-believe recordings for the README and the other pictures — about eight
    // small MP4s from a few games, a few nested trims under the recordings they were cut from, and
    // only predictable pictures.
    [UnitTest]
    public static void The_sample_plan_has_about_eight_clips_with_nested_trims_and_shared_ones()
    {
        // A fixed "now" keeps the plan the same on every run, and the date and time checks depend
        // on it.
        var now = new DateTime(2026, 10, 27, 15, 30, 0);
        var plan = SampleClips.Plan(now);
        int n = plan.Count;
        Check.True(n >= 8 && n <= 10, "about eight clips");
        // None older than a week, none in the future.
        Check.True(plan.All(s => s.Created <= now && s.Created > now.AddDays(-8)),
            "all within the last week, none in the future");
        // Each recording (and so each trim) between 2 and 4 s.
        Check.True(plan.All(s => s.Seconds is >= 1.5 and <= 4), "2 to 4 s (trims may be a little shorter)");
        Check.True(plan.Where(s => !s.IsTrim).All(s => s.Seconds >= 2.5), "recordings are at least 2.5 s");
        int trims = plan.Count(s => s.IsTrim);
        Check.True(trims >= 2 && trims <= 3, "two or three trims");
        int shared = plan.Count(s => s.Shared);
        Check.True(shared >= 2 && shared <= 3, "a couple shared");
        Check.True(plan.Where(s => !s.IsTrim).Select(s => s.Game).Distinct().Count() >= 6,
            "several different games");
        Check.True(plan.Select(s => s.Scene).Distinct().Count() >= 6, "several different looks");
        // A trim inside the same recording, made some time later.
        for (int i = 0; i < plan.Count; i++)
        {
            if (!plan[i].IsTrim) continue;
            // TrimOf is an index into the plan, and it has to point back to an earlier entry. A
            // reader going through the plan in order always meets the source before its trims.
            Check.True(plan[i].TrimOf >= 0 && plan[i].TrimOf < i, "a trim comes after its source in the plan");
            Check.False(plan[plan[i].TrimOf].IsTrim, "a trim is cut from a recording");
            Check.Equal(plan[plan[i].TrimOf].Game, plan[i].Game, "same game as its source");
            Check.True(plan[i].Created > plan[plan[i].TrimOf].Created, "a trim is newer than its source");
            // The 1e-9 leaves room for floating-point error when a trim ends exactly at the end of
            // its source.
            Check.True(plan[i].StartAt + plan[i].Seconds <= plan[plan[i].TrimOf].Seconds + 1e-9,
                "a trim is a part of its source");
        }
        // No two clips are supposed to carry the same time, not even across games.
        Check.Equal(plan.Select(s => s.Created).Distinct().Count(), plan.Count, "no two clips share a time");
        // Two runs make the very same set.
        Check.Equal(plan.Select(x => x.Created).ToArray(), SampleClips.Plan(now).Select(x => x.Created).ToArray(),
            "the plan is deterministic");
    }

    [UnitTest]
    public static void Sample_file_names_follow_the_engines_and_the_trim_editors()
    {
        var plan = SampleClips.Plan(new DateTime(2026, 10, 27, 15, 30, 0));
        var names = SampleClips.FileNames(plan);
        Check.Equal(plan.Count, names.Count);
        // Windows file names ignore case, so uniqueness is checked on the lower-case forms.
        Check.Equal(names.Count, names.Select(n => n.ToLowerInvariant()).Distinct().Count(), "unique names");
        Check.True(names.All(n => n.EndsWith(".mp4") && n.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0),
            "valid .mp4 names");
        // "<Game> <yyyy-MM-dd HH-mm-ss>.mp4" for recordings, and the trimmer's stamp for trims.
        Check.True(Regex_matches(names[0], @"^NeonDrift \d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2}\.mp4$"),
            "recordings: game and stamp");
        // The first trim is expected at index 7, after the recordings, and its name is the first
        // recording's stamp with " (trim)" added. This ties the plan to its current order.
        Check.Equal(Path.GetFileNameWithoutExtension(names[0]) + " (trim).mp4", names[7], "the first trim");
        Check.True(names.All(n => !n.Contains("(trim 2)")), "no \"(trim 2)\"");
        // The trims are of different games.
        var trimmedGames = plan.Where(s => s.IsTrim).Select(s => s.Game).ToList();
        // No game is trimmed twice, so no "(trim 2)" name is ever needed.
        Check.Equal(trimmedGames.Count, trimmedGames.Distinct().Count(), "the trims are of different games");
    }

    [UnitTest]
    public static void Trim_titles_are_distinct_in_the_sample_plan()
    {
        var plan = SampleClips.Plan(new DateTime(2026, 10, 27, 15, 30, 0));
        var names = SampleClips.FileNames(plan);
        var titles = names.Where((_, i) => plan[i].IsTrim).Select(n => Path.GetFileNameWithoutExtension(n)).ToList();
        // The plan holds exactly two trims, even though the plan test allows up to three.
        Check.Equal(2, titles.Count, "two trims");
        Check.Equal(titles.Count, titles.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            "no two trims carry the same title");
    }

    // Where the dev marker is cut off (AppController.ShowsDevMarker): "--dev --dev-quiet
    // --dev-no-marker" — and only that run. Display only, the instance runs the same.
    [UnitTest]
    public static void ShowsDevMarker_follows_DocShots()
    {
        Check.False(AppController.DocShots, "a test process is not a dev instance");
        AppController.InstanceSuffix = ".dev.test";
        AppController.DevQuiet = true;
        Check.False(AppController.DocShots, "dev + quiet is not enough");
        Check.True(AppController.ShowsDevMarker);
        AppController.DevNoMarker = true;
        Check.True(AppController.DocShots, "dev + quiet + no-marker");
        Check.False(AppController.ShowsDevMarker);
        // TrayName is not public, so it is read through reflection. It keeps TEST even in doc-shot
        // mode.
        Check.True(typeof(AppController).GetProperty("TrayName", System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!.ToString()!.Contains("TEST"),
            "the tray name keeps TEST (it never appears in a PrintWindow picture)");
        AppController.DevQuiet = false;
        Check.False(AppController.DocShots, "no-marker without quiet");
        Check.True(AppController.ShowsDevMarker);
        // Clearing the suffix makes this no longer a dev instance, and then DocShots is false
        // whatever the quiet flags say.
        AppController.InstanceSuffix = "";
        AppController.DevQuiet = true;
        Check.False(AppController.DocShots, "not a dev instance");
    }

    [UnitTest]
    public static void A_sample_clip_encodes_and_decodes()
    {
        // One clip through the whole chain: the frames of the little scene, the software encoder,
        // the ClipWriter, then the MediaProbe that decodes its first frame.
        using var dir = new TempDir();
        string? skip = null;
        string path = Path.Combine(dir.Path, "sample.mp4");
        Exception? failure = null;
        // The Media Foundation encoder and reader run on an MTA thread.
        var t = new Thread(() =>
        {
            try
            {
                var canvas = new SampleCanvas(320, 180);
                // NV12 holds a full-size luma plane and a chroma plane at half the height, which
                // gives 1.5 bytes per pixel. For 320 by 180 that is 57_600 + 28_800 = 86_400
                // bytes.
                var nv12 = new byte[320 * 180 * 3 / 2];
                SoftwareH264Encoder enc;
                try
                {
                    enc = new SoftwareH264Encoder(320, 180, 30, 1_000_000, 1.0);
                }
                catch (InvalidOperationException e) when (e.Message.StartsWith("No software H.264 encoder", StringComparison.Ordinal))
                {
                    skip = e.Message;   // treat this machine as lacking one
                    return;
                }
                using (enc)
                {
                    // The encoder is fed fifteen frames, so the clip covers half a second: i /
                    // 30.0 runs from 0 to 0.4667 s of scene time, and the last stamp is
                    // 1_000_000_000 + 4_666_667 units.
                    for (int i = 0; i < 15; i++)               // half a second at 30 fps
                    {
                        SampleFrames.Draw(canvas, SampleScene.Plasma, i / 30.0, 7);
                        canvas.ToNv12(nv12);
                        // Stamps in 100 ns units, from the same start offset the writer gets.
                        long t1 = 1_000_000_000L + (long)Math.Round(i * 10_000_000.0 / 30.0);
                        enc.Encode(nv12, t1);
                    }
                    var samples = enc.Finish();
                    Check.True(samples.Count > 0 && samples[0].Keyframe, "the first sample is a keyframe");
                    // The start offset passed here has to equal the one the stamps were built on.
                    // If they differ, the written clip would not begin at zero.
                    ClipWriter.Write(path, samples, "h264", 320, 180,
                        enc.SequenceHeader, [], 1_000_000_000L, 30, true);
                }
                // What the trimmer shows as the first frame, and the gallery as the thumbnail.
                var frame = MediaProbe.DecodeFrame(path, 0);
                Check.True(frame.HasValue, "the first frame decodes");
                Check.Equal(320, frame.Value.Item1, "decoded width");
            }
            catch (Exception e) { failure = e; }
        });
        // Media Foundation needs an MTA thread, which is why the whole chain runs on a thread of
        // its own. A failure or a skip is carried back out through the captured variables.
        t.SetApartmentState(ApartmentState.MTA);
        t.Start();
        t.Join();
        // Assertions cannot throw across threads, so they are only raised again here, after Join.
        // A TestFailure keeps just its message, and anything else keeps its full trace.
        if (failure is not null) throw new TestFailure(failure is TestFailure ? failure.Message : failure.ToString());
        // The skip is reported only after the failure check, so a failure seen before the skip
        // point is never hidden by it.
        if (skip is not null) Check.Skip(skip);
    }

    private static bool Regex_matches(string s, string pattern) =>
        System.Text.RegularExpressions.Regex.IsMatch(s, pattern);

    [UnitTest]
    public static void The_sample_index_nests_the_trims_under_their_sources()
    {
        var plan = SampleClips.Plan(new DateTime(2026, 10, 27, 15, 30, 0));
        string folder = @"C:\dev\clips";
        // Pretend every clip came out of the encoder as a .mp4 next door.
        var results = plan.Select((s, i) => (s.Seconds, Size: 1_000_000L + i)).ToList();
        var index = SampleClips.BuildIndex(plan, folder, results);
        Check.Equal(plan.Count, index.Count);
        // Newest first.
        Check.True(index.Zip(index.Skip(1), (a, b) => a.Created >= b.Created).All(ok => ok), "newest first");
        // Every file lives in the clips folder.
        Check.True(index.All(e => e.Path.StartsWith(folder + "\\", StringComparison.Ordinal)),
            "all inside the clips folder");
        Check.Equal(plan.Count, index.Select(e => e.Path.ToLowerInvariant()).Distinct().Count(), "unique paths");
        // Trims marked, and the parent row behind every one of them.
        Check.Equal(plan.Count(s => s.IsTrim), index.Count(e => e.IsTrim), "trims marked");
        Check.True(index.Where(e => e.IsTrim).All(e =>
            e.SourcePath is not null && index.Any(o => !o.IsTrim && o.Path == e.SourcePath)),
            "a trim's SourcePath is a recording in the index");
        Check.True(index.Where(e => !e.IsTrim).All(e => e.SourcePath is null));
        // Shared ones carry a link.
        Check.Equal(plan.Count(s => s.Shared), index.Count(e => e.IsShared), "shared ones carry a link");
        // Games, lengths and sizes all there.
        Check.True(index.All(e => e.Duration > 0 && e.Size > 0 && !string.IsNullOrEmpty(e.Game)));
        // The gallery folds trims under their parent.
        var rows = ClipGrouping.Flatten(index, e => e, ClipGrouping.NewExpanded());
        // ClipGrouping.NewExpanded() is passed in, but the count expects every recording at the
        // top level, with or without trims, and no Child rows among them.
        Check.Equal(plan.Count(s => !s.IsTrim), rows.Count(r => r.Kind != ClipRowKind.Child), "collapsed: only recordings at the top");
        Check.Equal(2, rows.Count(r => r.Kind == ClipRowKind.Parent), "two recordings have trims");
        // One result per clip, or no index at all.
        Check.Throws<ArgumentException>(
            () => SampleClips.BuildIndex(plan, folder, results.Take(3).ToList()), "one result per clip");
    }

    [UnitTest]
    public static void The_samples_command_line_and_its_refusals()
    {
        // Where the index goes by default: beside the clips folder, never in it.
        var (folder, index) = SampleClips.ParseArgs(["--dev-make-samples", @"C:\work\shots\dev\clips"]);
        Check.Equal(@"C:\work\shots\dev\clips", folder);
        Check.Equal(@"C:\work\shots\dev\clips.json", index, "the index goes beside the clips folder");
        // --index wins; the file name is used as it is given.
        var given = SampleClips.ParseArgs(["--dev-make-samples", @"C:\work\clips", "--index", @"C:\work\idx\my.json"]);
        Check.Equal(@"C:\work\idx\my.json", given.Item2);
        // The command itself: one folder, the known switches, and nothing else.
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples"]), "needs a folder");
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", "--index", "x"]), "a switch is not a folder");
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", @"C:\a", "--oops"]), "unknown argument");
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", @"C:\a", "--index"]), "--index needs a file");
        // Refused without touching anything.
        var toolSettings = new List<(string Folder, string Description)>
        {
            (@"C:\Users\x\AppData\Roaming\Clink", "the real settings"),
            (@"C:\Users\x\Videos\Clink", "the default clips folder"),
        };
        Check.True(SampleClips.Refusal(@"C:\work\dev\clips", @"C:\work\dev\clips.json", toolSettings) is null,
            "a folder of its own is fine");
        // The real folders, anything inside or above them, and an index in one of them are refused.
        Check.True(SampleClips.Refusal(@"C:\Users\x\Videos\Clink", @"C:\work\clips.json", toolSettings) is not null, "the real clips folder");
        Check.True(SampleClips.Refusal(@"C:\Users\x\Videos\Clink\sub", @"C:\work\clips.json", toolSettings) is not null, "inside it");
        // A parent of a real folder is refused as well, because writing there could reach into the
        // real folder.
        Check.True(SampleClips.Refusal(@"C:\Users\x\Videos", @"C:\work\clips.json", toolSettings) is not null, "a parent of it");
        // A clips folder of our own is not enough. An index that would land in the real settings
        // folder is refused too.
        Check.True(SampleClips.Refusal(@"C:\work\clips", @"C:\Users\x\AppData\Roaming\Clink\clips.json", toolSettings) is not null,
            "an index in the real settings folder");
    }

    [UnitTest]
    public static void No_marker_cannot_be_combined_with_quiet_record()
    {
        // --dev-no-marker together with --dev-quiet-record is refused, in either order, and the
        // message names both.
        using var dir = new TempDir();
        // These two switches cannot be used together. The message names both switches, whichever
        // order they were given in.
        var a = Check.Throws<ArgumentException>(() => Quiet(dir, "--dev-no-marker", "--dev-quiet-record"));
        Check.True(a.Message.Contains("--dev-no-marker", StringComparison.Ordinal)
            && a.Message.Contains("--dev-quiet-record", StringComparison.Ordinal),
            "the message names both");
        Check.Throws<ArgumentException>(() => Quiet(dir, "--dev-quiet-record", "--dev-no-marker"), "in either order");
        Check.True(Quiet(dir, "--dev-quiet-record").QuietRecord, "quiet-record alone is fine");
    }

    [UnitTest]
    public static void Doc_shot_paths_are_display_only_and_settings_keep_the_real_ones()
    {
        using var dir = new TempDir();
        var s = new Settings { ClipsFolder = dir.File("clips") };
        string real = s.ClipsFolder;
        // What a text box would show — the placeholders only exist in the display, never in Settings.
        string clips = QuietMode.Shown(true, s.ClipsFolder, @"%USERPROFILE%\Videos\Clink");
        string settings = QuietMode.Shown(true, dir.Path, @"%APPDATA%\Clink");
        string screenshots = QuietMode.Shown(true, ScreenshotService.FolderFor(s),
            @"%USERPROFILE%\Videos\Clink\Screenshots");
        Check.Equal(@"%USERPROFILE%\Videos\Clink", clips);
        Check.Equal(@"%APPDATA%\Clink", settings);
        Check.Equal(@"%USERPROFILE%\Videos\Clink\Screenshots", screenshots);
        Check.True(clips != s.ClipsFolder && settings != dir.Path
            && screenshots != ScreenshotService.FolderFor(s), "the placeholders differ from the real paths");
        Check.False(clips.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase)
            || settings.Contains("Temp", StringComparison.OrdinalIgnoreCase), "no user name, no scratch path");
        Check.Equal(real, s.ClipsFolder, "showing the placeholder leaves the stored clips folder alone");
        // A placeholder is not a full path.
        Check.False(Path.IsPathFullyQualified(clips) || Path.IsPathFullyQualified(settings)
            || Path.IsPathFullyQualified(screenshots), "a placeholder is not a full path, so the path-box handler would refuse it (it also returns at once in doc-shot mode)");
        Check.Equal(s.ClipsFolder, QuietMode.Shown(false, s.ClipsFolder, @"%USERPROFILE%\Videos\Clink"),
            "outside doc-shot mode the real path is shown");
        // The placeholder ends in the same folder name as the real default clips folder.
        Check.Equal(Path.GetFileName(TestGuard.TrueClipsDir), Path.GetFileName(clips),
            "the placeholder names the default clips folder");
    }

    [UnitTest]
    public static void The_demo_game_reads_as_detected_only_in_a_quiet_dev_instance()
    {
        // The rule on QuietMode: --dev-quiet with --dev-demo-status set, nothing else.
        Check.True(QuietMode.DemoGameName(true, false, "NeonDrift") == null, "not quiet");
        Check.True(QuietMode.DemoGameName(false, true, "NeonDrift") == null, "not dev");
        Check.True(QuietMode.DemoGameName(true, true, " ") == null, "blank");
        Check.Equal("NeonDrift", QuietMode.DemoGameName(true, true, " NeonDrift "));
        // The instance's own state agrees, and a test process is no demo instance at all.
        Check.True(AppController.DemoGame == null, "a test process has none");
    }

    [UnitTest]
    public static void Sample_toasts_name_the_demo_game_and_otherwise_keep_the_built_in_one()
    {
        // No game means the built-in sample name.
        Check.Equal("Overwatch", QuietMode.SampleToastGame(null), "no demo game");
        Check.Equal("Overwatch", QuietMode.SampleToastGame("  "), "blank");
        // The demo game is trimmed. A null or blank name falls back to the built-in sample name.
        Check.Equal("NeonDrift", QuietMode.SampleToastGame(" NeonDrift "), "the demo game");
        Check.Equal("Overwatch", QuietMode.SampleToastGame(AppController.DemoGame),
            "a test process has no demo game");
    }

    private static string? Written(TempDir dir, string folder, string index)
    {
        var plan = SampleClips.Plan(new DateTime(2026, 10, 27, 15, 30, 0));
        Directory.CreateDirectory(folder);
        // The marker file, together with a valid index, is what lets a later run write into a
        // folder that is not empty.
        File.WriteAllText(Path.Combine(folder, ".clink-samples"), "marker");
        // The index is written from the real plan, so its paths all lie under folder. That is the
        // one form TargetProblem accepts as "ours", along with the marker file.
        File.WriteAllText(index, JsonSerializer.Serialize(
            SampleClips.BuildIndex(plan, folder, plan.Select(p => (p.Seconds, 1L)).ToList())));
        return SampleClips.TargetProblem(folder, index);
    }

    // --dev-make-samples runs only with "--dev" on its command line.
    [UnitTest]
    public static void Samples_command_only_runs_with_the_dev_flag()
    {
        using var dir = new TempDir();
        string clips = dir.File("clips");
        int attached = 0;
        // Without "--dev" it is still the samples command, but it is refused with code 2 and writes nothing.
        Check.True(SampleClips.TryRunCli(["--dev-make-samples", clips], () => attached++, out int code), "it is the samples command");
        Check.Equal(2, code, "refused without --dev");
        Check.Equal(1, attached);
        Check.False(Directory.Exists(clips), "nothing was written");
        // "--dev" is a switch, not the folder or the index that happens to follow it.
        Check.False(SampleClips.HasDevFlag(["--dev-make-samples", "--dev"]), "the folder position is not a flag");
        Check.False(SampleClips.HasDevFlag(["--dev-make-samples", clips, "--index", "--dev"]), "an index value is not a flag");
        Check.False(SampleClips.HasDevFlag(["--dev-make-samples", clips, "-dev"]), "a look-alike is not the flag");
        Check.True(SampleClips.HasDevFlag(["--dev-make-samples", clips, "--dev"]));
        Check.True(SampleClips.HasDevFlag(["--dev-make-samples", clips, "--index", dir.File("i.json"), "--DEV"]));
        var accepted = SampleClips.ParseArgs(["--dev-make-samples", clips, "--dev"]);
        // ParseArgs gives the folder back as a full path, and the index beside it is
        // "<folder>.json".
        Check.Equal(Path.GetFullPath(clips), accepted.Item1, "--dev is accepted by the parser");
        Check.Equal(Path.Combine(dir.Path, "clips.json"), accepted.Item2);
    }

    // "--index" must name a .json file without a stream colon, and not a drive root or the profile folder.
    [UnitTest]
    public static void Samples_index_must_be_a_json_file_without_stream_colons_and_is_written_without_overwriting()
    {
        using var dir = new TempDir();
        var none = new List<(string, string)>();
        var own = dir.File("own");
        // Where the index goes: only a .json file name.
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", own, "--index", Path.GetPathRoot(dir.Path)!]),
            "a drive root");
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", own,
            "--index", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)]), "the profile folder");
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", own,
            "--index", dir.File("notes.txt")]), "not .json");
        // The .json check ignores case, and the path comes back exactly as it was given, still in
        // capitals.
        Check.Equal(dir.File("UP.JSON"), SampleClips.ParseArgs(["--dev-make-samples", own,
            "--index", dir.File("UP.JSON")]).Item2, ".JSON counts");
        // A stream colon is refused in the folder and in the index.
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", dir.Path + "\\clips:stream"]),
            "a stream in the folder");
        Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", own,
            "--index", dir.Path + "\\a:b.json"]), "a colon in the index");
        // Run with --dev still gives exit code 2 for a path with a stream colon. The refusal comes
        // from checking the path, not from a missing flag.
        Check.Equal(2, SampleClips.Run(["--dev-make-samples", dir.Path + "\\clips:stream", "--dev"], _ => { }), "Run refuses it too");
        // A plain folder and index of its own are fine.
        Check.True(SampleClips.Refusal(own, dir.File("ok.json"), none) is null);
        // The write itself: a new index is written, an existing one is not overwritten.
        string idx = dir.File("new.json");
        // WriteIndex creates a new file and refuses to replace an existing one unless that one
        // lists only paths under the clips folder. This is why the "[]" written here is kept on
        // the next write.
        SampleClips.WriteIndex(idx, own, "[]");
        Check.Equal("[]", File.ReadAllText(idx));
        Check.Throws<IOException>(() => SampleClips.WriteIndex(idx, own, "[1]"));
        Check.Equal("[]", File.ReadAllText(idx));
        // An index that lists only places under the clips folder is overwritten.
        File.WriteAllText(idx, "[ { \"Path\": " + JsonSerializer.Serialize(Path.Combine(own, "a.mp4")) + " } ]");
        SampleClips.WriteIndex(idx, own, "[2]");
        Check.Equal("[2]", File.ReadAllText(idx));
    }

    // Walking the path with the Win32 API: File.Exists and Directory.Exists answer false for every
    // error, and "Path.GetFullPath" says nothing about a link.
    [UnitTest]
    public static void A_path_that_cannot_be_resolved_is_refused_not_waved_through()
    {
        using var dir = new TempDir();
        var none = new List<(string, string)>();
        // A folder or an index that does not exist yet is fine.
        Check.True(SampleClips.Refusal(dir.File(@"not\yet\there"), dir.File("i.json"), none) is null);
        // An existing folder resolves.
        Check.NotNull(AppDataRedirect.ResolvedPath(dir.Path), "an existing folder resolves");
        string target = dir.File("target"), link = dir.File("link");
        Directory.CreateDirectory(target);
        // Making a junction can fail on this machine. In that case the test is skipped with the
        // reason, not failed.
        if (!TestJunction.TryMake(link, target, out string why))
        {
            TestJunction.Skipped(nameof(A_path_that_cannot_be_resolved_is_refused_not_waved_through), why);
            return;
        }
        try
        {
            // Removing the target after the junction exists leaves the link dangling. The Win32
            // walk has to treat this as "cannot be checked" and must not answer false as if the
            // path were missing.
            Directory.Delete(target);                        // the link is left dangling
            string below = Path.Combine(link, "new");
            // A dangling junction resolves to nothing.
            Check.Null(AppDataRedirect.ResolvedPath(link), "a dangling junction does not resolve");
            // Nothing below a dangling link can be resolved either, so a folder that is still to
            // be made under it is refused as well.
            Check.Null(AppDataRedirect.ResolvedPath(below), "nor does what is below it");
            // Refusal throws, DevOptions.Parse refuses, and Run returns 2.
            Check.Throws<IOException>(() => SampleClips.Refusal(below, dir.File("i.json"), none), "Refusal: the folder");
            Check.Throws<IOException>(() => SampleClips.Refusal(dir.File("own"), Path.Combine(link, "i.json"), none), "Refusal: the index");
            Check.Contains(Check.Throws<ArgumentException>(
                        () => DevOptions.Parse(["--dev", below])).Message,
                "cannot be checked", "DevOptions.Parse");
            // Run turns the IOException from Refusal into exit code 2 and creates nothing.
            Check.Equal(2, SampleClips.Run(["--dev-make-samples", link, "--dev"], _ => { }), "Run: the link");
            Check.Equal(2, SampleClips.Run(["--dev-make-samples", below, "--dev"], _ => { }), "Run: below the link");
            Check.False(Directory.Exists(below), "nothing was made");
        }
        finally
        {
            // The junction is removed in finally, because a failed check would otherwise leave a
            // link in the temp folder.
            TestJunction.Remove(link);
        }
    }

    // A path in a device form (\??\, \\?\, \\.\, //?/), a volume GUID path, GLOBALROOT or a stream
    // colon is refused everywhere.
    [UnitTest]
    public static void A_path_in_the_device_form_is_refused()
    {
        using var dir = new TempDir();
        var none = new List<(string, string)>();
        string path = dir.File("place");
        // Every device prefix has to be refused on each way in: Refusal for the folder and for the
        // index, ParseArgs, Run and DevOptions.Parse.
        foreach (string prefix in new[] { @"\??\", @"\\?\", @"\\.\", @"//?/" })
        {
            string folder = prefix + path + @"\new";
            Check.True(SampleClips.Refusal(folder, dir.File("i.json"), none) is not null, "Refusal: " + prefix);
            Check.True(SampleClips.Refusal(dir.File("own"), prefix + dir.File("i.json"), none) is not null, "Refusal, index: " + prefix);
            Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", folder, "--dev"]), "ParseArgs folder: " + prefix);
            Check.Throws<ArgumentException>(() => SampleClips.ParseArgs(["--dev-make-samples", dir.File("own"),
                "--index", prefix + dir.File("i.json")]), "ParseArgs index: " + prefix);
            Check.Equal(2, SampleClips.Run(["--dev-make-samples", folder, "--dev"], _ => { }), "Run: " + prefix);
            Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", folder]), "DevOptions.Parse: " + prefix);
        }
        // The strings are split into pieces only so they can be built up here. The refusal has to
        // hold for the whole assembled path.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "\\\\?\\" + "GLOBALROOT" + "\\Device" + "\\HarddiskVolume1\\x"]), "GLOBALROOT");
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "\\\\?\\" + "Volume" + "{" + "00000000-0000-0000-0000-000000000000" + "}\\x"]), "Volume{GUID}");
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", dir.Path + "\\" + "dev" + ":" + "stream"]), "a stream colon");
        // A fake package folder behind "\??\" is refused too.
        string fakePackage = dir.File(@"AppData\Local\Packages\Fake_abc\LocalCache\Roaming\Clink");
        // The device prefix has to be checked before any package-folder rule, so a path that looks
        // like a package folder still ends in refusal.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "\\??\\" + fakePackage]), "\\??\\ fake package folder");
    }

    [UnitTest]
    public static void Samples_target_must_be_empty_or_one_an_earlier_run_made()
    {
        using var dir = new TempDir();
        string idx = dir.File("clips.json");
        // Nothing there, nothing to protect.
        Check.True(SampleClips.TargetProblem(dir.File("new"), idx) is null, "a folder that does not exist yet");
        string empty = dir.File("empty"); Directory.CreateDirectory(empty);
        Check.True(SampleClips.TargetProblem(empty, idx) is null, "an empty folder");
        // The case that matters: folders that are not ours are never touched.
        string mine = dir.File("full"); Directory.CreateDirectory(mine);
        File.WriteAllText(Path.Combine(mine, "mine.txt"), "x");
        Check.True(SampleClips.TargetProblem(mine, idx) is not null, "a non-empty folder without the marker is refused");
        Check.True(SampleClips.TargetProblem(Path.Combine(mine, "mine.txt"), idx) is not null, "a file is refused");
        // The only non-empty folder it writes into: marker plus a JSON index that lists only
        // places under it. This is what a second run (or a re-run) finds.
        string again = dir.File("again"); var againIndex = dir.File("again.json");
        Check.True(Written(dir, again, againIndex) is null, "a marked folder with its own index is written into again");
        File.WriteAllText(Path.Combine(again, "leftover.mp4"), "x");
        // Once a folder is ours, files left in it by an earlier run do not change the answer.
        Check.True(SampleClips.TargetProblem(again, againIndex) is null, "and may hold other files of the earlier run");
        // A look-alike with the wrong contents is not ours.
        File.WriteAllText(againIndex, @"[ { ""Path"": ""C:\\somewhere\\else\\a.mp4"" } ]");
        Check.True(SampleClips.TargetProblem(again, againIndex) is not null, "an index that lists other places is not ours");
        File.WriteAllText(againIndex, "[]");
        // An empty index lists nothing under the folder, so it does not prove that a samples run
        // made it.
        Check.True(SampleClips.TargetProblem(again, againIndex) is not null, "an empty index is not one a samples run wrote");
        File.WriteAllText(againIndex, "not json");
        Check.True(SampleClips.TargetProblem(again, againIndex) is not null, "an index that is not an index is not ours");
        // An existing index beside an unmarked folder, or an index that is a folder, is refused.
        File.WriteAllText(idx, "[]");
        // A folder that does not exist yet is still refused when an index that was not written is
        // already sitting where its own would go.
        Check.True(SampleClips.TargetProblem(dir.File("new2"), idx) is not null, "an existing index beside an unmarked folder is not overwritten");
        Directory.CreateDirectory(dir.File("idxdir"));
        Check.True(SampleClips.TargetProblem(dir.File("new3"), dir.File("idxdir")) is not null, "an index that is a folder");
    }

    [UnitTest]
    public static void Samples_refuse_a_junction_to_a_real_place_a_drive_root_and_the_profile()
    {
        using var dir = new TempDir();
        string real = dir.File(@"real\clink");
        Directory.CreateDirectory(real);                          // stands in for the real clips folder
        var plan = new List<(string, string)> { (real, "the real clips") };
        string idx = dir.File("clips.json");

        Check.True(SampleClips.Refusal(dir.File("own"), idx, plan) is null, "a folder of its own");
        Check.True(SampleClips.Refusal(real, idx, plan) is not null, "the real place itself");
        Check.True(SampleClips.Refusal(Path.GetPathRoot(dir.Path)!, idx, plan) is not null, "a drive root");
        Check.True(SampleClips.Refusal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), idx, plan) is not null,
            "the user profile folder");
        // A junction that leads to a real place.
        string link = dir.File("link");
        if (!TestJunction.TryMake(link, real, out string why))
        {
            TestJunction.Skipped(nameof(Samples_refuse_a_junction_to_a_real_place_a_drive_root_and_the_profile), why);
            return;
        }
        try
        {
            // Refusal gives null when the path is accepted. The ?? "" turns that into an empty
            // string, so a path that is let through fails the Length check and does not throw a
            // NullReferenceException.
            string refusal = SampleClips.Refusal(link, idx, plan) ?? "";
            // The message has to say where the junction really leads, not only that it was
            // refused.
            Check.True(refusal.Length > 0 && refusal.Contains("really"), $"a junction that leads to a real place is refused, naming where it leads: {refusal}");
            Check.True(SampleClips.Refusal(Path.Combine(link, "sub"), idx, plan) is not null, "and so is a folder to be made inside it");
            Check.True(SampleClips.Refusal(dir.File("own"), Path.Combine(link, "clips.json"), plan) is not null, "an index written through it");
        }
        finally
        {
            TestJunction.Remove(link);
        }
    }

    [UnitTest]
    public static void Samples_run_exit_codes()
    {
        using var dir = new TempDir();
        var said = new List<string>();
        Check.Equal(2, SampleClips.Run(["--dev-make-samples"], said.Add), "no folder");
        Check.Equal(2, SampleClips.Run(["--dev-make-samples", dir.File("c"), "--oops"], said.Add), "unknown argument");
        Check.Equal(2, SampleClips.Run(["--dev-make-samples",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Clink")], said.Add), "the default clips folder");
        Check.Equal(2, SampleClips.Run(["--dev-make-samples", Path.GetPathRoot(dir.Path)!], said.Add), "a drive root");
        string full = dir.File("full");
        Directory.CreateDirectory(full);
        File.WriteAllText(Path.Combine(full, "x.txt"), "x");
        Check.Equal(2, SampleClips.Run(["--dev-make-samples", full], said.Add), "a non-empty folder that is not ours");
        Check.True(!File.Exists(Path.Combine(full, ".clink-samples")), "nothing was written into it");
        // A path of 40_000 characters is too long for Windows. Run still has to answer with code 2
        // and a message, and must not let the exception out.
        Check.Equal(2, SampleClips.Run(["--dev-make-samples", new string('a', 40000)], said.Add), "a path that is far too long");
        Check.Equal(2, SampleClips.Run(["--dev-make-samples", dir.File("ok"), "--index", new string('b', 40000)], said.Add),
            "an index path that is far too long");
        // Seven refusals above, so seven lines. Each starts with the "Clink: " prefix.
        Check.True(said.Count == 7 && said.All(l => l.StartsWith("Clink: ")), "each refusal said why");
        // Other command lines are not the samples command.
        Check.False(SampleClips.TryRunCli(["--dev"], () => { }, out int code) || code != 0, "another command line is not ours");
        Check.False(SampleClips.TryRunCli([], () => { }, out _), "no arguments");
    }
}
