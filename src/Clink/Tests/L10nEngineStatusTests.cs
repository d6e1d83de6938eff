/*
 * Checks that engine status, engine errors, track names, device problems and audio details are
 * stored as enum kinds and turned into text by the localization helper. Under the English scope,
 * every kind is compared with tables of the earlier English strings, and so is every combination
 * of track, running flag, mix-only flag and detail. Under the pseudo locale, each text must carry
 * the pseudo marker, and only device names, HRESULT text and unclassified error messages may pass
 * through unchanged. Other tests read the engine, audio and main window sources as plain text and
 * use regexes to check that kinds are used. They also match the keys the helper asks for against
 * the engine, main and core catalog areas.
 */
using System.Text.RegularExpressions;
using Clink.Audio;
using Clink.Engine;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.Tests;

/// <summary>
/// The engine, audio and footer status line. It leaves C# as a *kind* (plus the rare
/// English strings, which are the app's vocabulary and user data, and HRESULTs) and reappears
/// as a catalog string in the window language. The English must be the text the strings had
/// before, in every combination of kind, platform flag and mix-only flag.
/// </summary>
internal static class L10nEngineStatusTests
{
    /// <summary>
    /// Culture name for the pseudo-locale tests. Each test switches to it through L.Scope.
    /// </summary>
    private const string Qps = "qps-ploc";
    /// <summary>
    /// Relative path passed to L10nSourceScan.CSharp to collect the catalog keys that StatusText.cs
    /// asks for. It uses backslash separators as written.
    /// </summary>
    private static readonly string[] Sources = ["Services\\Localization\\StatusText.cs"];

    /// <summary>
    /// Expected English for each EngineStatusKind. The first test requires exactly one entry per
    /// enum value, so adding a kind fails until an entry is added here. The Starting text ends with
    /// a single ellipsis character, not three dots.
    /// </summary>
    private static readonly (EngineStatusKind Kind, string Old)[] OldStatus =
    [
        (EngineStatusKind.Stopped, "Stopped"),
        (EngineStatusKind.Starting, "Starting…"),
        (EngineStatusKind.Recording, "Recording"),
        (EngineStatusKind.Error, "Error"),
    ];

    /// <summary>
    /// Expected English name for each TrackKind. These names are also the inputs of the KindOf
    /// round trips, so each must map back to its own kind.
    /// </summary>
    private static readonly (TrackKind Kind, string Old)[] OldTracks =
    [
        (TrackKind.Mix, "Mix"), (TrackKind.Game, "Game"), (TrackKind.Mic, "Mic"), (TrackKind.Voice, "Voice"), (TrackKind.Desktop, "Desktop"),
    ];

    /// <summary>(kind, argument, English text before, passed through untranslated?).</summary>
    private static readonly (AudioDetailKind Kind, string? Arg, string En, bool HasArg)[] OldDetails =
    [
        (AudioDetailKind.Name, "USB Microphone", "USB Microphone", true),
        (AudioDetailKind.Everything, null, "everything", false),
        (AudioDetailKind.EverythingExcept, "Discord", "everything except Discord", false),
        (AudioDetailKind.MixParts, null, "game + mic + voice, always track 1", false),
        (AudioDetailKind.WaitingForApp, null, "waiting for app", false),
        (AudioDetailKind.NotConnectedOrDisabled, null, "not connected or disabled", false),
        (AudioDetailKind.InUseExclusive, null, "in use by another app (exclusive mode)", false),
        (AudioDetailKind.AccessDenied, null, "access denied", false),
        (AudioDetailKind.MicBlocked, null, "blocked: allow microphone access for desktop apps in Windows privacy settings", false),
        (AudioDetailKind.NotOutputDevice, null, "not an output device", false),
        (AudioDetailKind.NotInputDevice, null, "not an input device", false),
        (AudioDetailKind.AudioServiceDown, null, "Windows Audio service not running", false),
        (AudioDetailKind.Other, "0x88890004", "0x88890004", true),
    ];

    /// <summary>
    /// Two checks on one text. The pseudo marker must be present, and once StripFrames has removed
    /// the catalog frames, IsAllowed must accept what is left. Text that contains a marked piece
    /// can still fail the second check.
    /// </summary>
    private static void Marked(string text, string what)
    {
        Check.True(PseudoLocale.IsPseudo(text), what + " carries the pseudo marker: " + text);
        Check.True(L10nTreeHarness.IsAllowed(L10nTreeHarness.StripFrames(text)), what + " has text outside the catalog frames: " + text);
    }

    /// <summary>
    /// Sorts L.Missing ordinally so a failure message is stable, then compares it with an empty
    /// array. It only means something when the same test called L.ClearMissing first.
    /// </summary>
    private static void NoMissing(string what) => Check.Equal(
        Array.Empty<string>(), L.Missing.OrderBy(k => k, StringComparer.Ordinal).ToArray(), what + ": keys missing from the catalog");

    /// <summary>The line as the old EngineStatusText.AudioEntry wrote it (nbsp inside the entry).</summary>
    private static string OldEntry(string name, bool running, string? detail)
        => ((running ? "●" : "○") + " " + name + (detail != null ? " (" + detail + ")" : "")).Replace(' ', '\u00A0');

    /// <summary>
    /// Requiring equal lengths and also that each enum value is present means each table lists
    /// every value exactly once. With n entries covering n distinct values, none can be duplicated.
    /// </summary>
    [UnitTest]
    public static void Every_enum_value_of_the_engine_and_audio_kinds_has_an_expectation_here()
    {
        Check.Equal(Enum.GetValues<EngineStatusKind>().Length, OldStatus.Length, "engine status kinds");
        Check.Equal(Enum.GetValues<TrackKind>().Length, OldTracks.Length, "track kinds");
        Check.Equal(Enum.GetValues<AudioDetailKind>().Length, OldDetails.Length, "detail kinds");
        // AudioProblemKind must have exactly three values: None plus the two problems tested
        // below.
        Check.Equal(2, Enum.GetValues<AudioProblemKind>().Length - 1, "problem kinds (besides None)");
        // EngineErrorKind must have exactly two values, GpuReset and Other, and both are covered
        // below.
        Check.Equal(2, Enum.GetValues<EngineErrorKind>().Length, "engine error kinds");
        foreach (EngineStatusKind k in Enum.GetValues<EngineStatusKind>())
            Check.True(OldStatus.Any(o => o.Kind == k), $"status {k}");
        foreach (TrackKind k in Enum.GetValues<TrackKind>())
            Check.True(OldTracks.Any(o => o.Kind == k), $"track {k}");
        foreach (AudioDetailKind k in Enum.GetValues<AudioDetailKind>())
            Check.True(OldDetails.Any(o => o.Kind == k), $"detail {k}");
    }

    // ---------- English (the text before, exactly) ----------

    [UnitTest]
    public static void English_is_the_old_text_for_every_status_error_track_problem_and_detail()
    {
        // The discarded scope variable keeps the English scope in effect until the method ends.
        using var _ = L.Scope("en");
        foreach (var (k, en) in OldStatus)
        {
            // The engine-side EngineText and the UI helper EngineStatusText must give the same
            // English for the same kind.
            Check.Equal(en, EngineText.Status(k), "engine English " + k);
            Check.Equal(en, EngineStatusText.Status(k), "helper " + k);
        }

        // A GpuReset error carries no message. Both its English and the helper's text come from
        // the kind alone.
        var gpu = new EngineError(EngineErrorKind.GpuReset);
        Check.Equal("The GPU was reset (graphics driver crash or TDR)", gpu.English, "GPU reset (engine English)");
        Check.Equal("The GPU was reset (graphics driver crash or TDR)", EngineStatusText.Error(gpu), "GPU reset (helper)");
        // An Other error carries its own message. In English it comes back unchanged from both the
        // record and the helper.
        var other = new EngineError(EngineErrorKind.Other, "Access is denied. (0x80070005)");
        Check.Equal("Access is denied. (0x80070005)", other.English, "other error (engine English)");
        Check.Equal("Access is denied. (0x80070005)", EngineStatusText.Error(other), "other error (helper)");

        foreach (var (k, en) in OldTracks)
        {
            Check.Equal(en, AudioText.TrackName(k), "track English " + k);
            Check.Equal(en, EngineStatusText.Track(k), "track helper " + k);
            // KindOf must invert TrackName for every English track name.
            Check.Equal(k, AudioText.KindOf(en), "round trip " + k);
        }

        Check.Equal("not connected", AudioText.Problem(AudioProblemKind.NotConnected), "problem English NotConnected");
        Check.Equal("disabled", AudioText.Problem(AudioProblemKind.Disabled), "problem English Disabled");
        // The None problem gives null, not an empty string, both here and through the helper on
        // the next lines.
        Check.Null(AudioText.Problem(AudioProblemKind.None), "no problem");
        Check.Equal("not connected", EngineStatusText.DeviceProblem(AudioProblemKind.NotConnected), "problem helper NotConnected");
        Check.Equal("disabled", EngineStatusText.DeviceProblem(AudioProblemKind.Disabled), "problem helper Disabled");
        Check.Null(EngineStatusText.DeviceProblem(AudioProblemKind.None), "no problem (helper)");
        // AudioDeviceInfo.Problem gives the English text of its ProblemKind, and null for an
        // active endpoint.
        Check.Equal("not connected", new AudioDeviceInfo("id", "Headset", AudioProblemKind.NotConnected).Problem, "AudioDeviceInfo.Problem");
        Check.Null(new AudioDeviceInfo("id", "Headset", AudioProblemKind.None).Problem, "an active endpoint has none");

        // The discarded fourth element is the passthrough flag, which only the pseudo-locale test
        // uses.
        foreach (var (k, arg, en, _) in OldDetails)
        {
            var d = new AudioDetail(k, arg);
            Check.Equal(en, d.English, "detail English " + k);
            Check.Equal(en, EngineStatusText.Detail(k, arg), "detail helper " + k);
        }
    }

    [UnitTest]
    public static void English_audio_entries_are_the_old_line_for_every_track_detail_and_mix_only_combination()
    {
        using var _ = L.Scope("en");
        // Counts the combinations checked: 5 tracks × 2 running flags × 2 mix-only flags × (1 bare
        // + 13 details) = 280. The check against 100 at the end catches loops that silently run
        // zero times.
        int checks = 0;
        foreach (var (trackKind, trackName) in OldTracks)
            foreach (var running in new[] { true, false })
                foreach (var mixOnly in new[] { false, true })
                {
                    // The case without a detail.
                    var bare = new AudioTrackStatus(trackKind, running, MixOnly: mixOnly);
                    // With no detail, the mix-only flag alone becomes the detail "mix only".
                    // Otherwise Detail is null and OldEntry writes no parentheses.
                    var expectDetail = mixOnly ? "mix only" : null;
                    Check.Equal(expectDetail, bare.Detail, "Detail (English) of " + trackName);
                    Check.Equal(trackName, bare.Name, "Name (English) of " + trackName);
                    Check.Equal(OldEntry(trackName, running, expectDetail), EngineStatusText.AudioEntry(bare), "entry " + trackName + " none mixOnly=" + mixOnly);
                    checks++;

                    foreach (var (detailKind, arg, detailEn, _) in OldDetails)
                    {
                        var with = new AudioTrackStatus(trackKind, running, new AudioDetail(detailKind, arg), mixOnly);
                        // With a detail, the mix-only suffix follows a comma. For example,
                        // WaitingForApp with mixOnly gives "waiting for app, mix only".
                        var comma = mixOnly ? detailEn + ", mix only" : detailEn;
                        Check.Equal(comma, with.Detail, "Detail (English) " + trackName + "/" + detailKind + " mixOnly=" + mixOnly);
                        // The cast matches the nullable DetailKind, so the comparison works on the
                        // same type.
                        Check.Equal((AudioDetailKind?)detailKind, with.DetailKind, "DetailKind");
                        Check.Equal(arg, with.DetailArg, "DetailArg");
                        // For example, Voice not running with WaitingForApp and mixOnly gives "○
                        // Voice (waiting for app, mix only)", with every space turned into U+00A0
                        // by OldEntry.
                        Check.Equal(OldEntry(trackName, running, comma), EngineStatusText.AudioEntry(with),
                            "entry " + trackName + "/" + detailKind + " running=" + running + " mixOnly=" + mixOnly);
                        checks++;
                    }
                }
        Check.True(checks > 100, "combinations checked: " + checks);

        // AudioLine must join the entries in the order given: running Mix with its parts, running
        // Game with a named app, and a stopped mix-only Voice.
        var line = EngineStatusText.AudioLine([
            new AudioTrackStatus(TrackKind.Mix, true, AudioDetail.MixParts),
            new AudioTrackStatus(TrackKind.Game, true, AudioDetail.Named("Overwatch")),
            new AudioTrackStatus(TrackKind.Voice, false, AudioDetail.WaitingForApp, MixOnly: true),
        ]);
        // Entries are separated by three plain spaces, while every space inside an entry is
        // U+00A0.
        Check.Equal(string.Join("   ", new[] { "● Mix (game + mic + voice, always track 1)", "● Game (Overwatch)", "○ Voice (waiting for app, mix only)" }
            .Select(e => e.Replace(' ', '\u00A0'))),
            line, null);
        // " (" with a plain space would only appear if an entry kept an ordinary space before its
        // detail.
        Check.False(line.Contains(" ("),
            "no plain space inside an entry: a wrapping line breaks only between entries");
    }

    [UnitTest]
    public static void English_footer_lines_are_unchanged_with_and_without_the_kinds()
    {
        using var _ = L.Scope("en");
        // Without the kinds.
        Check.Equal("x", MainWindow.IdleFooterLine(RecordingState.Recording, null, "x"), null);
        // In the Error state, the given error text wins over the status text.
        Check.Equal("boom", MainWindow.IdleFooterLine(RecordingState.Error, "boom", "x"), null);
        // In the Error state with no error text, the footer falls back to "Error" rather than the
        // status text "x".
        Check.Equal("Error", MainWindow.IdleFooterLine(RecordingState.Error, null, "x"), null);
        // When a status kind is passed with no error info, the English footer must still equal the
        // old status string.
        foreach (var (k, en) in OldStatus)
            Check.Equal(en, MainWindow.IdleFooterLine(RecordingState.Recording, null, en, null, k), "status " + k);

        // An Error with a kind: the same lines as before with the old English.
        var gpu = new EngineError(EngineErrorKind.GpuReset);
        // A GpuReset error passed with its own English as the error text gives that English back
        // unchanged.
        Check.Equal(gpu.English, MainWindow.IdleFooterLine(RecordingState.Error, gpu.English, "Error", gpu, EngineStatusKind.Error), "GPU error");
        var other = new EngineError(EngineErrorKind.Other, "boom");
        Check.Equal("boom", MainWindow.IdleFooterLine(RecordingState.Error, "boom", "Error", other, EngineStatusKind.Error), "other error");
    }

    // ---------- the pseudo locale ----------

    [UnitTest]
    public static void Under_the_pseudo_locale_every_status_text_is_from_the_catalog_and_user_data_passes_through()
    {
        // Switches to the pseudo locale for this test only.
        using var _ = L.Scope(Qps);
        // Clearing first means NoMissing at the end only reports keys this test asked for.
        L.ClearMissing();

        foreach (var (k, _) in OldStatus)
            Marked(EngineStatusText.Status(k), "status " + k);
        Marked(EngineStatusText.Error(new EngineError(EngineErrorKind.GpuReset)), "GPU reset");
        // An Other error is user data. It must come back exactly as given, without the pseudo
        // marker.
        Check.Equal("Access is denied.", EngineStatusText.Error(new EngineError(EngineErrorKind.Other, "Access is denied.")), "other engine error");

        foreach (var (k, _) in OldTracks)
            Marked(EngineStatusText.Track(k), "track " + k);
        Marked(EngineStatusText.DeviceProblem(AudioProblemKind.NotConnected), "problem not connected");
        Marked(EngineStatusText.DeviceProblem(AudioProblemKind.Disabled), "problem disabled");

        foreach (var (k, arg, _, hasArg) in OldDetails)
        {
            var text = EngineStatusText.Detail(k, arg);
            // hasArg is true only for Name and Other. Their argument, a device name or HRESULT
            // text, is the whole output.
            if (hasArg)
                Check.Equal(arg, text, "user data " + k); // the device name and the HRESULT pass through untranslated
            else
            {
                Marked(text, "detail " + k);
                // EverythingExcept puts the app name inside a translated frame. The result must be
                // marked and must also still contain the name.
                if (arg != null)
                    Check.True(text.Contains(arg), "the app name is in the text: " + text);
            }
        }

        // The mix-only suffix, alone and after a name.
        Marked(EngineStatusText.Detail(new AudioTrackStatus(TrackKind.Mic, true, MixOnly: true)), "mix only");
        // A named device with the mix-only flag combines user data and a translated suffix. The
        // whole string must still pass Marked.
        Marked(EngineStatusText.Detail(new AudioTrackStatus(TrackKind.Mic, true, AudioDetail.Named("USB Microphone"), MixOnly: true)), "name, mix only");
        foreach (var (trackKind, _) in OldTracks)
            foreach (var running in new[] { true, false })
            {
                // A bare entry must be marked, through its track name and the entry frame.
                Marked(EngineStatusText.AudioEntry(new AudioTrackStatus(trackKind, running)), "entry (no detail) " + trackKind);
                // An entry with a device name must still pass Marked.
                Marked(EngineStatusText.AudioEntry(new AudioTrackStatus(trackKind, running, AudioDetail.Named("USB Microphone"))), "entry (device) " + trackKind);
                // An entry combining an app name, the except frame and the mix-only suffix must
                // still pass Marked.
                Marked(EngineStatusText.AudioEntry(new AudioTrackStatus(trackKind, running, AudioDetail.EverythingExcept("Discord"), MixOnly: true)), "entry (except, mix only) " + trackKind);
            }
        // Every key requested under the pseudo locale above must exist in the catalog.
        NoMissing("engine status texts");
    }

    [UnitTest]
    public static void Under_the_pseudo_locale_the_footer_follows_the_kinds_not_the_english_strings()
    {
        // Same setup as the previous test: pseudo scope, then a clean missing-key list.
        using var _ = L.Scope(Qps);
        L.ClearMissing();
        // The footer is passed the English strings, but under the pseudo locale it must show the
        // catalog text for the kind.
        foreach (var (k, en) in OldStatus)
            Marked(MainWindow.IdleFooterLine(RecordingState.Recording, null, en, null, k), "footer status " + k);

        // An error the engine classified is translated; one it didn't (a bare HRESULT text or an
        // exception message) is a passthrough, as before.
        Marked(MainWindow.IdleFooterLine(RecordingState.Error, "x", "Error", new EngineError(EngineErrorKind.GpuReset), EngineStatusKind.Error), "footer GPU error");
        // Unlike GpuReset just above, an Other error's message stays a passthrough and comes back
        // unmarked.
        Check.Equal("boom", MainWindow.IdleFooterLine(RecordingState.Error, "boom", "Error", new EngineError(EngineErrorKind.Other, "boom"), EngineStatusKind.Error), "footer other error");
        // No key requested while building footers may be missing from the catalog.
        NoMissing("footer");
    }

    [UnitTest]
    public static void A_fresh_engine_reports_its_status_by_kind_and_text_alike()
    {
        // A newly built engine that has not been started must report Stopped both as a kind and as
        // the English text. The using statement disposes it at the end.
        using var engine = new Engine.Engine();
        Check.Equal(EngineStatusKind.Stopped, engine.StatusKind);
        Check.Equal("Stopped", engine.Status);
        Check.Null(engine.Error, "no error");
        Check.Null(engine.ErrorInfo, "no error info");
    }

    // ---------- the source scan ----------

    [UnitTest]
    public static void The_engine_and_audio_sources_set_a_text_only_through_a_kind()
    {
        // Root gives null when the source tree cannot be found. The test then returns early and
        // counts as passed.
        var root = L10nSourceScan.Root();
        if (root == null)
            return; // the source isn't where the test expects it (the source scans skip, too)
        var engine = File.ReadAllText(Path.Combine(root, "Engine", "Engine.cs"));
        var wasapi = File.ReadAllText(Path.Combine(root, "Audio", "WasapiSource.cs"));

        // The rule: a status/error/track/detail reaches the string from a kind.
        Check.False(Regex.IsMatch(engine, @"SetStatus\(\s*"""), "SetStatus takes a kind, not a string");
        // Flags a quote that appears after new AudioTrackStatus( and before the first closing
        // parenthesis, meaning a string literal among its arguments.
        Check.False(Regex.IsMatch(engine, @"new AudioTrackStatus\([^)]*"""), "AudioTrackStatus is made from kinds");

        // The passthroughs: a text that isn't the app's vocabulary, a device name or an HRESULT
        // is an English literal where it builds a Name / Detail / Other — and English literals
        // aren't reviewed against the catalog.
        var passthrough = new Regex(@"(AudioDetail\.(Other|Named)\(|AudioDetailKind\.Other\s*,|EngineErrorKind\.Other\s*,)\s*\$?""(?!0x\{)");
        // The passthrough regex matches a plain or interpolated literal right after
        // AudioDetail.Other(, AudioDetail.Named(, AudioDetailKind.Other, or
        // EngineErrorKind.Other,. The lookahead only lets through literals starting with 0x{. Each
        // match fails and names its file.
        foreach (var (file, source) in new[] { ("Engine.cs", engine), ("WasapiSource.cs", wasapi) })
            foreach (Match m in passthrough.Matches(source))
                Check.True(false, $"{file} passes an English literal through a passthrough kind: {m.Value} (add a kind and a catalog key; only the HRESULT form $\"0x{{ is allowed)");

        // The engine creates one track per TrackKind, each from the kind's own name.
        var trackCount = Regex.Matches(engine, """new AudioTrack\(""").Count;
        // The number of new AudioTrack( calls must equal the number of TrackKind values.
        Check.Equal(Enum.GetValues<TrackKind>().Length, trackCount, "the engine creates one track per kind");
        // Every new AudioTrack( call must take its name from AudioText.TrackName(TrackKind. …).
        Check.Equal(trackCount, Regex.Matches(engine, """new AudioTrack\(AudioText\.TrackName\(TrackKind\.""").Count,
            "every new AudioTrack( takes AudioText.TrackName(TrackKind.X)");
        foreach (TrackKind k in Enum.GetValues<TrackKind>())
        {
            // TryKindOf must map each track name back to its own kind.
            Check.True(AudioText.TryKindOf(AudioText.TrackName(k), out TrackKind back) && back == k, "track name round trip " + k);
            // The closing parenthesis in the pattern stops Mic from matching Mix. Together with
            // the count checks, this means each kind is created exactly once.
            Check.True(Regex.IsMatch(engine, @"new AudioTrack\(AudioText\.TrackName\(TrackKind\." + k + @"\)"), "the engine creates the " + k + " track");
        }
        // An unknown name makes TryKindOf return false, while KindOf throws ArgumentException.
        Check.False(AudioText.TryKindOf("Everything", out _), "an unknown name is not a kind");
        Check.Throws<ArgumentException>(() => AudioText.KindOf("Everything"), "KindOf of an unknown name is a bug, not a silent default");
    }

    [UnitTest]
    public static void A_track_status_is_made_from_kinds_so_its_English_follows_them()
    {
        // A record built from kinds: a copy with other kinds has the other English.
        var status = new AudioTrackStatus(TrackKind.Game, true, AudioDetail.Named("Overwatch"));
        // Name and Detail are worked out from Kind and the AudioDetail, not stored as text.
        Check.Equal("Game", status.Name);
        Check.Equal("Overwatch", status.Detail);
        // A with-expression that changes Kind and MixOnly must also change the derived English.
        var mixOnly = status with { Kind = TrackKind.Mic, MixOnly = true };
        Check.Equal("Mic", mixOnly.Name);
        // The name detail gains the mix-only suffix after a comma.
        Check.Equal("Overwatch, mix only", mixOnly.Detail);
        // A missing name and an empty one stay as before.
        Check.Null(new AudioTrackStatus(TrackKind.Desktop, false, AudioDetail.Named(null)).Detail, "a missing name is no detail");
        Check.Equal("", new AudioTrackStatus(TrackKind.Desktop, false, AudioDetail.Named("")).Detail, "an empty name is an empty detail, as before");
        Check.Equal("everything except ", AudioDetail.EverythingExcept(null).English, "no voice-app name, as before");
    }

    [UnitTest]
    public static void Every_key_the_status_helper_asks_for_is_in_the_catalog_and_every_engine_json_key_is_used()
    {
        // Returns early when the source tree cannot be found, the same as the other scans.
        var root = L10nSourceScan.Root();
        if (root == null)
            return;
        // Collects the key sets for the engine, main and core catalog areas.
        var engineKeys = L10nSourceScan.AreaKeys(root, "engine");
        var main = L10nSourceScan.AreaKeys(root, "main");
        var core = L10nSourceScan.AreaKeys(root, "core");
        // Scans StatusText.cs for calls that start with L.T( or Note.Of(. Each hit carries its
        // File and Key.
        var code = L10nSourceScan.CSharp(root, Sources, ["L.T(", "Note.Of("]);
        // At least 25 keys must be found, so a scan that finds nothing cannot pass silently.
        Check.True(code.Count >= 25, "found the keys of StatusText.cs: " + code.Count);

        // Where a key lives is a file concern, not a caller's: the helper asks for any of them.
        var missing = code.Where(h => !engineKeys.Contains(h.Key) && !main.Contains(h.Key) && !core.Contains(h.Key))
            .Select(h => $"{h.File}: {h.Key}").ToList();
        // A requested key may sit in any one of the three areas, but it must be in one of them.
        Check.Equal(0, missing.Count, "keys missing from engine.json / main.json / core.json: " + string.Join(" | ", missing));

        // Uses an ordinal set of the requested keys to test each engine-area key.
        var used = code.Select(h => h.Key).ToHashSet(StringComparer.Ordinal);
        // Every engine-area key must be requested by the helper, so unused entries fail the test.
        Check.Equal(Array.Empty<string>(), engineKeys.Where(k => !used.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToArray(),
            "engine.json keys nothing asks for");

        // The track names live in core.json only, and the helper uses each of them.
        foreach (var track in new[] { "track|Mix", "track|Game", "track|Mic", "track|Desktop", "track|Voice" })
        {
            // Each track key must be in core only, not in main or engine.
            Check.True(core.Contains(track) && !main.Contains(track) && !engineKeys.Contains(track), track + " lives in core.json only");
            Check.True(used.Contains(track), track + " is used");
        }

        // The catalog's English of an engine key is what L.EnglishOf gives for it.
        var english = L.Catalogs.English.Entries;
        // For every engine key, L.EnglishOf must agree with the Primary text of the English
        // catalog entry.
        foreach (var key in engineKeys)
            Check.Equal(L.EnglishOf(key), english[key].Primary, "the English text of " + key);
    }

    [UnitTest]
    public static void The_main_window_shows_the_engine_and_audio_status_only_through_the_helper()
    {
        var root = L10nSourceScan.Root();
        if (root == null)
            return;
        // The main window code-behind is read as plain text, and every check below matches exact
        // source fragments.
        var code = File.ReadAllText(Path.Combine(root, "MainWindow.xaml.cs"));

        // The footer gets the kinds, not the English strings.
        Check.True(code.Contains("EngineStatusText.AudioLine(st.Audio)"), "the audio line");
        // Exactly two DeviceProblem calls on known.ProblemKind are required, one for each combo
        // box.
        Check.True(Regex.Matches(code, @"EngineStatusText\.DeviceProblem\(known\.ProblemKind\)").Count == 2, "both device-problem texts (the mic / output combo and the Desktop combo)");
        // The footer call must pass the status and error kinds along with the English strings.
        Check.True(code.Contains("IdleFooterLine(state, eng.Error, eng.Status, eng.ErrorInfo, eng.StatusKind)"), "the footer gets the kinds");
        // The footer text must be produced through the helper's Error and Status calls.
        Check.True(code.Contains("EngineStatusText.Error(errorInfo)") && code.Contains("EngineStatusText.Status(kind)"), "the footer translates through the helper");

        // What the old device-problem strings were used for — logic — is by kind: show nothing
        // for an active endpoint, translate the two lines, nothing for anything else.
        Check.False(Regex.IsMatch(code, @"\b(d|known)\.Problem\b"), "no logic on, and no display of, the English device problem: ProblemKind is used");
        // Tests for whether a device is active must compare ProblemKind against
        // AudioProblemKind.None.
        Check.True(code.Contains("d.ProblemKind == AudioProblemKind.None") && code.Contains("known.ProblemKind != AudioProblemKind.None"),
            "the active-device tests use the kind");

        // Nothing of an engine is shown as its kind-less English strings any more.
        var reads = code.Replace("IdleFooterLine(state, eng.Error, eng.Status, eng.ErrorInfo, eng.StatusKind)", "");
        // The one allowed footer call is removed before searching. Any other eng.Status or
        // eng.Error then fails, while the lookahead lets StatusKind and ErrorInfo through. The
        // failure message quotes the offending source line.
        Check.False(Regex.IsMatch(reads, @"\beng\.(Status|Error)\b(?!Kind|Info)"),
            "the engine's English Status / Error are not shown: " + Regex.Match(reads, @"[^\n]*\beng\.(Status|Error)\b(?!Kind|Info)[^\n]*").Value.Trim());
        // No audio track may be displayed through its English Name or Detail properties.
        Check.False(Regex.IsMatch(code, @"\ba\.(Name|Detail)\b"), "no audio track is shown as the English strings");
    }
}
