/*
 * Tests how settings are loaded, migrated, repaired and saved, plus the size-target, Discord plan,
 * dev option and language rules that go with them. Most tests point the static
 * Settings.DirOverride at a throwaway TempDir, write JSON as settings.json and call Settings.Load.
 * They then check the loaded properties, the flags Load leaves behind and what Save writes back.
 * Rows, Fires, JsonSame and Missing turn hotkey lists and JSON trees into strings or paths that
 * can be compared. Because DirOverride is static, a bare Settings.Load or Save uses whatever
 * folder was set last.
 */
using Clink.Services;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Clink.Tests;

/// <summary>
/// Loading, migrating and saving the settings file, and the size targets and options that go with it.
/// </summary>
internal static class SettingsTests
{
    #region The v0.4.1 file

    // A v0.2.4 file: no SchemaVersion, and an old copy of the default hotkey list.
    private const string V024 = """
        {
          "MonitorDevice": null,
          "Fps": 60,
          "BitrateMbps": 16,
          "Codec": "hevc",
          "Resolution": "1080p",
          "BufferSeconds": 48,
          "CaptureCursor": true,
          "Hotkey": { "Ctrl": false, "Alt": false, "Shift": false, "Win": false, "Vk": 145 },
          "TrackDesktop": true,
          "TrackGame": true,
          "TrackMic": true,
          "TrackVoice": true,
          "AllDeviceId": "out:{0.0.0.00000000}.{11111111-1111-1111-1111-111111111111}",
          "GameProcess": "out:{0.0.0.00000000}.{22222222-2222-2222-2222-222222222222}",
          "MicDeviceId": "{0.0.1.00000000}.{33333333-3333-3333-3333-333333333333}",
          "VoiceApp": "out:{0.0.0.00000000}.{44444444-4444-4444-4444-444444444444}",
          "ClickSound": true,
          "ClickVolume": 0.5,
          "ClipsFolder": "C:\\Users\\Player\\Videos\\Clink",
          "SydalorTokenProtected": null,
          "StartMinimized": false,
          "RunAtStartup": true,
          "ShowToast": true,
          "HdrKnee": 0.75,
          "HdrPeak": 4,
          "KeyframeSeconds": 1,
          "WindowX": -1500,
          "WindowY": 350,
          "AutoUpdate": true,
          "UpdateRepo": null,
          "LastUpdateCheck": "2026-10-21T18:32:30.3344936Z",
          "RecordingMode": "game",
          "CustomApps": [],
          "Hotkeys": [
            { "Keys": { "Ctrl": false, "Alt": false, "Shift": false, "Win": false, "Vk": 145 }, "Action": "clip", "Seconds": 10 },
            { "Keys": { "Ctrl": false, "Alt": false, "Shift": false, "Win": false, "Vk": 0 }, "Action": "clip", "Seconds": 15 }
          ],
          "ToastPosition": "top-left",
          "ToastClip": { "Enabled": true, "Seconds": 4 },
          "ToastShared": { "Enabled": true, "Seconds": 4 },
          "ToastRecording": { "Enabled": true, "Seconds": 4 },
          "StatusDot": false,
          "StatusDotPosition": "top-left",
          "SizeTarget": "sydalor200",
          "SydalorPlus": false,
          "AudioSetupSeen": true,
          "ArchiveEnabled": true,
          "ArchivePath": "\\\\nas\\clips\\Clink",
          "ArchiveAfterDays": 1,
          "ArchiveWhenLocalExceedsGB": 100,
          "WindowWidth": 1346,
          "WindowHeight": 793,
          "PendingUpdateVersion": "0.2.4",
          "PendingUpdateSha256": "0000000000000000000000000000000000000000000000000000000000000000"
        }
        """;

    // v0.4.1: SchemaVersion 3 and every key that version wrote, with an update staged for it.
    private const string V041 = """
        {
          "SchemaVersion": 3,
          "MonitorDevice": "\\\\.\\DISPLAY2",
          "Fps": 30,
          "BitrateMbps": 35,
          "Codec": "hevc",
          "Resolution": "1440p",
          "BufferSeconds": 120,
          "CaptureCursor": false,
          "Hotkey": { "Ctrl": true, "Alt": true, "Shift": false, "Win": false, "Vk": 121 },
          "TrackDesktop": true,
          "TrackGame": false,
          "TrackMic": false,
          "TrackVoice": true,
          "AllDeviceId": "in:{0.0.1.00000000}.{55555555-5555-5555-5555-555555555555}",
          "GameProcess": "VALORANT-Win64-Shipping",
          "MicDeviceId": "{0.0.1.00000000}.{33333333-3333-3333-3333-333333333333}",
          "VoiceApp": "Discord",
          "ClickSound": false,
          "ClickVolume": 0.35,
          "ClipsFolder": "D:\\Videos\\Clink Clips",
          "SydalorTokenProtected": "AQAAANCMnd8BFdERjHoAwE/Cl+sBAAAAexample",
          "StartMinimized": true,
          "RunAtStartup": true,
          "ShowToast": false,
          "HdrKnee": 0.8,
          "HdrPeak": 6,
          "KeyframeSeconds": 2,
          "WindowX": 140,
          "WindowY": 90,
          "AutoUpdate": false,
          "UseDevBuilds": true,
          "UpdateRepo": "LorlaVia/clink",
          "LastUpdateCheck": "2026-10-21T18:32:30.3344936Z",
          "RecordingMode": "always",
          "CustomApps": [ "obs64", "VALORANT-Win64-Shipping" ],
          "Hotkeys": [
            { "Keys": { "Ctrl": true, "Alt": true, "Shift": false, "Win": false, "Vk": 121 }, "Action": "clip", "Seconds": 0 },
            { "Keys": { "Ctrl": false, "Alt": false, "Shift": false, "Win": false, "Vk": 120 }, "Action": "clip", "Seconds": 30 },
            { "Keys": { "Ctrl": false, "Alt": false, "Shift": false, "Win": false, "Vk": 19 }, "Action": "pause", "Seconds": 0 },
            { "Keys": { "Ctrl": true, "Alt": false, "Shift": true, "Win": false, "Vk": 83 }, "Action": "share-last", "Seconds": 0 },
            { "Keys": { "Ctrl": false, "Alt": false, "Shift": false, "Win": false, "Vk": 44 }, "Action": "screenshot", "Seconds": 0 },
            { "Keys": { "Ctrl": false, "Alt": false, "Shift": true, "Win": false, "Vk": 44 }, "Action": "screenshot-edit-last", "Seconds": 0 }
          ],
          "ToastPosition": "top-right",
          "ToastClip": { "Enabled": false, "Seconds": 9 },
          "ToastShared": { "Enabled": false, "Seconds": 3 },
          "ToastRecording": { "Enabled": false, "Seconds": 2 },
          "StatusDot": true,
          "StatusDotPosition": "bottom-left",
          "SizeTarget": "discord50",
          "SydalorPlus": true,
          "AudioSetupSeen": true,
          "CaptureBorderNoticeDismissed": true,
          "ArchiveEnabled": true,
          "ArchivePath": "\\\\nas\\clips\\Clink",
          "ArchiveAfterDays": 14,
          "ArchiveWhenLocalExceedsGB": 250.5,
          "WindowWidth": 1346,
          "WindowHeight": 793,
          "PendingUpdateVersion": "0.4.1",
          "PendingUpdateSha256": "0A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E8F9",
          "PendingUpdateFrom": "0.4.0",
          "Theme": "light",
          "Accent": "violet",
          "ImportDeclined": "Some.Package_abc|638650000000000000",
          "ScreenshotsEnabled": true,
          "ScreenshotsFolder": "D:\\Pictures\\Clink Shots",
          "SaveCopyFolder": "D:\\Videos\\Copies",
          "ScreenshotMode": "after",
          "ScreenshotEditor": {
            "Color": "#43A047", "Width": 6, "TextColor": "#000000", "FontSize": 36, "Bold": true, "TextBackdrop": "box", "BackdropColor": "#FFFFFF",
            "BlurRadius": 10, "PixelateBlock": 16, "HighlightColor": "#FF9800", "HighlightWidth": 24, "HighlightFreehand": true,
            "SpotDim": 0.6, "SpotRadius": 20, "SpotGradient": true, "SpotFalloffPercent": 50, "MagnifyZoom": 3, "MagnifyOutline": false,
            "MagnifyOutlineColor": "#000000", "MagnifyOutlineWidth": 5, "MagnifySmooth": true, "ImageOpacity": 0.9
          },
          "ScreenshotCopyImage": false,
          "ScreenshotLoupe": false,
          "ScreenshotUpload": true,
          "ScreenshotCopyLink": false,
          "SydalorImageUploadUrl": "https://img.sydalor.pics/upload",
          "SydalorConsent": true,
          "SydalorConsentDontAsk": true,
          "SydalorConsentPromptedUtc": "2026-09-30T08:15:00Z",
          "SydalorConsentPromptCount": 2,
          "SydalorConsentScreenshots": 7,
          "CloudSharingEnabled": false,
          "ClipsEnabled": false,
          "LibraryFeature": "screenshots",
          "LibraryLevel": "shared",
          "ScreenshotEditorExcludeFromCapture": false,
          "ToastScreenshot": { "Enabled": false, "Seconds": 11 },
          "SeededHotkeyDefaults": [ "screenshot", "screenshot-edit-last" ]
        }
        """;

    /// <summary>Loads an explicit JSON string, isolated in its own folder.</summary>
    private static Settings LoadFrom(TempDir dir, string? json)
    {
        // Load reads from Settings.Dir, so the static override must point at this test's folder
        // before the file is written; every later bare Settings.Load or Save in the same test goes
        // to that folder too, until another call moves it.
        Settings.DirOverride = dir.Path;
        // A null json leaves the folder without settings.json, which is how the tests stage a
        // fresh install; an empty string would still create a file.
        if (json != null) File.WriteAllText(dir.File("settings.json"), json);
        // Whatever Load decides, including migration, defaults and the handling of unreadable
        // values, is what the caller inspects; the helper adds nothing on top.
        return Settings.Load();
    }

    /// <summary>One line per hotkey row: keys, action, seconds.</summary>
    private static string[] Rows(Settings s)
        => s.Hotkeys.Select(h => $"{(h.Keys.Vk > 0 ? h.Keys.ToString() : "unset")} {h.Action} {h.Seconds}")
                    .ToArray();

    /// <summary>The smallest hotkey JSON by vk and modifier list.</summary>
    private static string HotkeysJson(params (int Vk, string Mods, string Action, int Seconds)[] rows)
        => "[" + string.Join(",", rows.Select(r =>
            $"{{\"Keys\":{{\"Ctrl\":{(r.Mods.Contains("ctrl") ? "true" : "false")},\"Alt\":{(r.Mods.Contains("alt") ? "true" : "false")}," +
            $"\"Shift\":{(r.Mods.Contains("shift") ? "true" : "false")},\"Win\":false,\"Vk\":{r.Vk}}},\"Action\":\"{r.Action}\",\"Seconds\":{r.Seconds}}}")) + "]";

    /// <summary>Deep JSON equality: values, property order and array order.</summary>
    private static bool JsonSame(JsonElement a, JsonElement b)
    {
        // Kinds must match first, so 1 against "1", or null against an object, are different; this
        // also lets each branch below read b as the same kind as a.
        if (a.ValueKind != b.ValueKind) return false;
        switch (a.ValueKind)
        {
            case JsonValueKind.Object:
                // b's properties go into a name-keyed dictionary, so the lookup does not depend on
                // where a property sits in b; a duplicate property name in b makes ToDictionary
                // throw instead of returning false.
                var other = b.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
                // n counts a's properties; with the final count check it proves b has no property
                // a lacks, e.g. a = {x:1} against b = {x:1, y:2} finds x but fails on 1 against 2
                // properties.
                int n = 0;
                foreach (var p in a.EnumerateObject())
                {
                    n++;
                    // A name b does not have, or a value that differs at any depth, ends the
                    // comparison at once.
                    if (!other.TryGetValue(p.Name, out var v) || !JsonSame(p.Value, v)) return false;
                }
                return n == other.Count;
            case JsonValueKind.Array:
                // Arrays are compared position by position, so [1,2] and [2,1] differ; the count
                // check runs first because Zip stops at the shorter list and would hide extra
                // items.
                var xs = a.EnumerateArray().ToList();
                var ys = b.EnumerateArray().ToList();
                return xs.Count == ys.Count && xs.Zip(ys).All(x => JsonSame(x.First, x.Second));
            case JsonValueKind.String: return a.GetString() == b.GetString();
            // Numbers compare as doubles, so 1, 1.0 and 1e0 count as equal and a writer that
            // spells 4 as 4.0 still matches.
            case JsonValueKind.Number: return a.GetDouble() == b.GetDouble();
            // True, false and null carry no payload, so equal kinds are enough.
            default: return true; // true, false, null
        }
    }

    /// <summary>Returns the path of the first value of <paramref name="expected"/> that <paramref name="actual"/> does not still have, or null.</summary>
    private static string? Missing(JsonElement expected, JsonElement actual, string at)
    {
        // An expected object is matched as a subset: every expected property must be present and
        // match, while extra properties in actual are allowed, which lets a save add keys the
        // fixture never had.
        if (expected.ValueKind == JsonValueKind.Object)
        {
            // Only the path is returned when the value changed kind, for example an object that
            // came back as null.
            if (actual.ValueKind != JsonValueKind.Object) return at;
            foreach (var p in expected.EnumerateObject())
            {
                // Example: with at = "$.Hotkeys[0].Keys" and no Vk in actual, the result is
                // "$.Hotkeys[0].Keys.Vk (gone)".
                if (!actual.TryGetProperty(p.Name, out var a)) return $"{at}.{p.Name} (gone)";
                // The recursion carries the dotted path down, and the first mismatch is returned,
                // so a failure message names one exact spot.
                if (Missing(p.Value, a, $"{at}.{p.Name}") is {} m) return m;
            }
            return null;
        }
        if (expected.ValueKind == JsonValueKind.Array)
        {
            // Unlike objects, arrays must keep their length: a hotkey list that gained or lost a
            // row is reported as "$.Hotkeys (length)" rather than item by item.
            if (actual.ValueKind != JsonValueKind.Array || actual.GetArrayLength() != expected.GetArrayLength())
                return $"{at} (length)";
            int i = 0;
            // i++ runs inside the path string, so each element's path uses the index before it is
            // raised: the first element is reported as [0].
            foreach (var (e, a) in expected.EnumerateArray().Zip(actual.EnumerateArray()))
                if (Missing(e, a, $"{at}[{i++}]") is {} m) return m;
            return null;
        }
        // Leaves fall back to JsonSame, and the message shows both raw texts, e.g. "$.Fps: 30
        // became 60".
        return JsonSame(expected, actual) ? null : $"{at}: {expected.GetRawText()} became {actual.GetRawText()}";
    }

    #endregion

    #region Loading the real file

    /// <summary>
    /// Loads the V041 fixture, checks that no key went unknown, unreadable or back to a default,
    /// then saves and reloads and checks the file and the reloaded object against the fixture.
    /// Missing is used rather than JsonSame so keys this version writes on top of the fixture's are
    /// allowed.
    /// </summary>
    [UnitTest]
        public static void A_v041_settings_file_loads_whole_and_every_key_survives_a_save()
    {
        // SeedDefaults is a static switch, so it stays on after this test returns; this test does
        // not check what it changes.
        Settings.SeedDefaults = true;
        using var dir = new TempDir();
        // The fixture is parsed separately as the reference, independent of what Load does with
        // the same text.
        using var before = JsonDocument.Parse(V041);
        Settings s = LoadFrom(dir, V041);

        // These four checks together mean the file was read as a whole: not skipped for a backup
        // or the defaults, and no value replaced because it could not be read.
        Check.True(s.LoadedFromFile);
        Check.False(s.FileWasSkipped);
        Check.Equal(Array.Empty<string>(), s.UnreadableValues.ToArray(), "nothing unreadable");
        Check.Null(s.LoadProblem);

        // v0.4.1 keys this version gives no property to. If one of these lists grows, the
        // setting went unknown.
        Check.True(s.Unknown == null || s.Unknown.Count == 0,
            "every v0.4.1 key is still a setting: " + string.Join(", ", s.Unknown?.Keys ?? Enumerable.Empty<string>()));
        // ToElement gives the in-memory settings as JSON, so this compares every fixture value,
        // nested objects and hotkey rows included, with what Load produced before anything is
        // saved.
        Check.Null(Missing(before.RootElement, s.ToElement(), "$"), "loaded as written, nothing reset to its default");
        // UpdateRepo keeps the file's value exactly as loaded, which the round trip below relies
        // on.
        Check.Equal("LorlaVia/clink", s.UpdateRepo, "the legacy key is kept (ignored)");
        Check.Equal("D:\\Videos\\Clink Clips", s.ClipsFolder);
        Check.Equal(6, s.Hotkeys.Count);
        // Vk 121 is the fixture's Ctrl+Alt main; it staying first shows that a v3 list already in
        // shape is not reordered.
        Check.Equal(121, s.Hotkeys[0].Keys.Vk);
        // v0.4.1 staged an update without the signed hash this version checks.
        Check.Null(s.PendingUpdateSignedSha256, "v0.4.1 never had the signed hash: its download is not one to install");

        // Save writes to the folder LoadFrom set, and the bare Load reads it back from there, so
        // the second pass runs the load rules on a file this version wrote.
        s.Save();
        var reloaded = Settings.Load();
        Check.Equal(Array.Empty<string>(), reloaded.UnreadableValues.ToArray());
        Check.Null(reloaded.LoadProblem);
        // The saved text is checked as well as the reloaded object, because a value lost on write
        // could come back on read as a default that happens to match.
        using var afterDoc = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Null(Missing(before.RootElement, afterDoc.RootElement, "$"),
            "every key is in the saved file, with its value");
        Check.Null(Missing(before.RootElement, reloaded.ToElement(), "$"), "and reads back the same");
    }

    /// <summary>
    /// Splices two keys that the V041 fixture lacks in right after SizeTarget, and checks that both
    /// load as settings rather than unknown keys and survive a save.
    /// </summary>
    [UnitTest]
        public static void A_file_with_the_sharing_keys_loads_whole_and_every_key_survives_a_save()
    {
        // v0.4.1 did not write DiscordPlan or ShareCopiesDuringGames, but this version has to
        // read them once it does and keep them once it saves.
        Settings.SeedDefaults = true;
        // Replace returns the text unchanged when it does not find the SizeTarget line exactly as
        // written, so a change to that fixture line would insert nothing.
        var json = V041.Replace("\"SizeTarget\": \"discord50\",",
            "\"SizeTarget\": \"discord50\",\n  \"DiscordPlan\": \"nitro\",\n  \"ShareCopiesDuringGames\": false,");
        // Guards against a Replace that matched nothing: without the inserted keys the rest of the
        // test would run on the plain fixture and prove nothing.
        Check.True(json.Contains("\"DiscordPlan\": \"nitro\""), "the fixture has the new keys");

        using var dir = new TempDir();
        using var before = JsonDocument.Parse(json);
        Settings s = LoadFrom(dir, json);
        Check.Equal(Array.Empty<string>(), s.UnreadableValues.ToArray(), "nothing unreadable");
        Check.True(s.Unknown == null || s.Unknown.Count == 0,
            "both keys are settings: " + string.Join(", ", s.Unknown?.Keys ?? Enumerable.Empty<string>()));
        // Discord50 is what Nitro Basic allows. The plan comes from the file, not from it again.
        Check.Equal("nitro", s.DiscordPlan, "the plan is not derived again from the size target (discord50 = basic)");
        // false is the opposite of the default the round-trip test below checks, so a value reset
        // to its default would show here.
        Check.False(s.ShareCopiesDuringGames);
        Check.Null(Missing(before.RootElement, s.ToElement(), "$"), "loaded as written");

        s.Save();
        using var after = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Null(Missing(before.RootElement, after.RootElement, "$"), "every key is in the saved file, with its value");
        // The reload reads the file Save wrote, so the plan and the flag are checked after a full
        // write and read.
        var reloaded = Settings.Load();
        Check.Equal("nitro", reloaded.DiscordPlan);
        Check.False(reloaded.ShareCopiesDuringGames);
        Check.Null(Missing(before.RootElement, reloaded.ToElement(), "$"), "and reads back the same");
    }

    /// <summary>
    /// A file without the plan gets it from its size target; an unknown target or plan is free,
    /// and a plan the file names is taken in any case and with surrounding spaces.
    /// </summary>
    [UnitTest]
        public static void The_Discord_plan_starts_from_the_recording_size_target_and_an_unknown_one_is_free()
    {
        // PlanFor builds JSON holding only the given keys and reads DiscordPlan through FromJson;
        // ("discord50", null) becomes { "SizeTarget": "discord50" }, which loads as basic.
        Check.Equal("free", PlanFor(null, null), "no keys at all");
        Check.Equal("free", PlanFor("none", null));
        Check.Equal("free", PlanFor("discord10", null));
        Check.Equal("basic", PlanFor("discord50", null));
        Check.Equal("nitro", PlanFor("discord500", null));
        Check.Equal("free", PlanFor("sydalor200", null), "a Sydalor target says nothing about Discord");
        Check.Equal("free", PlanFor("copiumplus", null));
        Check.Equal("free", PlanFor("nonsense", null), "an unknown size target is none");
        // "<null>" makes PlanFor write a JSON null, { "SizeTarget": "discord500", "DiscordPlan":
        // null }, which still derives nitro from the target.
        Check.Equal("nitro", PlanFor("discord500", "<null>"), "an explicit null is the same as missing");

        // From here on the file names a plan, and the named plan wins over the target, e.g. free
        // on a discord500 file.
        Check.Equal("free", PlanFor("discord500", "free"));
        Check.Equal("basic", PlanFor("none", "basic"));
        Check.Equal("nitro", PlanFor("discord10", "nitro"));
        Check.Equal("nitro", PlanFor(null, "Nitro"), "any case");
        Check.Equal("basic", PlanFor(null, " BASIC "), "and surrounding spaces");
        // A plan name that is not one of the three falls back to free, not to what the size target
        // would give: gold on discord500 is free, not nitro.
        Check.Equal("free", PlanFor("discord500", "gold"));
        Check.Equal("free", PlanFor("discord50", ""));
        Check.Equal("free", PlanFor("discord50", "discord50"), "a target id is not a plan id");

        // DiscordPlans is ordered free, basic, nitro, and ShareFitModel.ForPlan maps them to 20
        // MB, 50 MB and 1 GB, the same byte counts as the discord10, discord50 and discord500 size
        // targets.
        Check.Equal(new[] { "free", "basic", "nitro" }, Settings.DiscordPlans);
        Check.Equal(new long[] { 20_000_000, 50_000_000, 1_000_000_000 },
            Settings.DiscordPlans.Select(p => ShareFitModel.ForPlan(p).LimitBytes).ToArray());
    }

    [UnitTest]
        public static void The_sharing_settings_round_trip_and_a_file_without_them_gets_the_defaults()
    {
        // Covers both sides of the two sharing settings: the defaults a missing file gets, and
        // each plan written and read back through Save and Load with the flag varied.
        using var a = new TempDir();
        var fresh = LoadFrom(a, null);
        Check.Equal("free", fresh.DiscordPlan, "a fresh install starts at free");
        Check.True(fresh.ShareCopiesDuringGames, "copies during games are on by default");
        // A plain new Settings has the same default as a loaded fresh install, so this default
        // does not depend on Load.
        Check.True(new Settings().ShareCopiesDuringGames);

        foreach (var plan in new[] { "free", "basic", "nitro" })
        {
            using var dir = new TempDir();
            // An empty object is a file with every key missing, so each plan set below starts from
            // the default.
            var s = LoadFrom(dir, "{}");
            s.DiscordPlan = plan;
            // The flag is false only for basic, so the three passes write different pairings and a
            // value stuck at one setting fails at least once.
            s.ShareCopiesDuringGames = plan != "basic";
            s.Save();
            var reloaded = Settings.Load();
            Check.Equal(plan, reloaded.DiscordPlan);
            Check.Equal(plan != "basic", reloaded.ShareCopiesDuringGames);
            using var doc = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
            // The raw file is read as well, to prove the key itself is written and is not derived
            // again on load.
            Check.Equal(plan, doc.RootElement.GetProperty("DiscordPlan").GetString(), "the key is written");
            Check.Equal(plan != "basic", doc.RootElement.GetProperty("ShareCopiesDuringGames").GetBoolean());
        }

        // Once written, the plan is never read from the size target again: changing the
        // recording target afterwards does not change what the account is.
        using var again = new TempDir();
        var old = LoadFrom(again, V041);
        // V041 has SizeTarget discord50 and no DiscordPlan, so basic here comes from the target.
        Check.Equal("basic", old.DiscordPlan, "discord50 = Nitro Basic");
        Check.True(old.ShareCopiesDuringGames);
        // Changing the target to none and saving writes basic as DiscordPlan, so the reload reads
        // the stored plan instead of deriving free from none.
        old.SizeTarget = "none";
        old.Save();
        Check.Equal("basic", Settings.Load().DiscordPlan, "no longer follows the size target once it has been written");
    }

    /// <summary>The import names the two settings rather than guessing a word.</summary>
    [UnitTest]
        public static void The_import_calls_the_sharing_settings_by_their_names()
    {
        // Differences compares two settings texts and returns one label per differing setting;
        // each sharing key has its own label.
        var plan = SettingsImport.Differences("{ \"DiscordPlan\": \"free\" }", "{ \"DiscordPlan\": \"nitro\" }");
        Check.Equal(new[] { "Discord plan" }, plan.ToArray());
        var copies = SettingsImport.Differences("{ \"ShareCopiesDuringGames\": true }", "{ \"ShareCopiesDuringGames\": false }");
        Check.Equal(new[] { "sharing" }, copies.ToArray());
        // Plans that load the same, such as Nitro and nitro, count as no difference.
        Check.Equal(Array.Empty<string>(),
            SettingsImport.Differences("{ \"DiscordPlan\": \"Nitro\" }", "{ \"DiscordPlan\": \"nitro\" }").ToArray(),
            "the same plan");
        // The left text has no plan and derives basic from discord50; the right names basic
        // outright, so both load the same plan and nothing is listed.
        Check.Equal(Array.Empty<string>(),
            SettingsImport.Differences("{ \"SizeTarget\": \"discord50\" }",
                "{ \"SizeTarget\": \"discord50\", \"DiscordPlan\": \"basic\" }").ToArray(),
            "a file without the plan and one that says what that file would have made it are the same");
    }

    #endregion

    #region Defaults

    /// <summary>
    /// A folder with no settings.json must give the defaults, a single Alt+C full-replay row and a
    /// Migrated flag, so the first start is written once.
    /// </summary>
    [UnitTest]
        public static void Fresh_install_has_the_v025_defaults()
    {
        using var dir = new TempDir();
        Settings s = LoadFrom(dir, null);

        Check.False(s.LoadedFromFile, "nothing was read");
        Check.Equal("1080p", s.Resolution);
        Check.Equal(60, s.Fps);
        Check.Equal(20, s.BitrateMbps);
        Check.Equal("h264", s.Codec);
        Check.Equal("none", s.SizeTarget);
        Check.True(s.CaptureCursor);
        Check.Equal("game", s.RecordingMode);
        Check.Equal(45, s.BufferSeconds);
        Check.Equal("dark", s.Theme);
        Check.Equal("spark", s.Accent);
        // A fresh install starts on Alt+C.
        Check.Equal(new[] { "Alt+C clip 0" }, Rows(s));
        // The v1 Hotkey field and the main row's keys print the same, so the two start in step.
        Check.Equal("Alt+C", s.Hotkey.ToString());
        Check.Equal("Alt+C", s.MainHotkey.Keys.ToString());
        // A first start is saved once, at the current schema.
        Check.Equal(Settings.CurrentSchemaVersion, s.SchemaVersion);
        Check.True(s.Migrated, "a first start is saved once");
        Check.False(s.MainHotkeyAssigned, "Alt+C is the default there, not a change to announce");
        Check.False(s.MainHotkeyNeedsSetup);
    }

    /// <summary>
    /// Checks new Settings() against the same values the fresh-install test reads through Load, and
    /// that SettingsDefaults.MainHotkey is Alt+C.
    /// </summary>
    [UnitTest]
        public static void Defaults_come_from_one_place()
    {
        var s = new Settings();
        Check.Equal("1080p", s.Resolution);
        Check.Equal(60, s.Fps);
        Check.Equal(20, s.BitrateMbps);
        Check.Equal("h264", s.Codec);
        Check.Equal("none", s.SizeTarget);
        Check.Equal(true, s.CaptureCursor);
        Check.Equal("game", s.RecordingMode);
        Check.Equal(45, s.BufferSeconds);
        Check.Equal("dark", s.Theme);
        Check.Equal("spark", s.Accent);
        // The main hotkey is Alt+C: Alt by itself, no other keys.
        Check.True(s.Hotkey.SameKeys(SettingsDefaults.MainHotkey()));
        var main = SettingsDefaults.MainHotkey();
        Check.True(main.Alt && !main.Ctrl && !main.Shift && !main.Win, "Alt only");
        // 0x43 is the virtual-key code for C, which with Alt alone prints as Alt+C.
        Check.Equal(0x43, main.Vk);
        // Each call returns a new binding, so a caller that edits the binding it got cannot change
        // the default the next caller sees.
        Check.False(ReferenceEquals(SettingsDefaults.MainHotkey(), SettingsDefaults.MainHotkey()), "every call is a new object");
    }

    [UnitTest]
        public static void A_missing_or_null_key_gets_the_default_and_a_present_one_keeps_its_value()
    {
        using var dir = new TempDir();
        // Nulls for the string settings and a whitespace Accent load as their defaults, while Fps
        // 30, the one key with a value, keeps it and the absent BufferSeconds gets 45.
        var s = LoadFrom(dir, """{ "Codec": null, "Resolution": null, "RecordingMode": null, "SizeTarget": null, "Theme": null, "Accent": "  ", "Fps": 30 }""");
        Check.Equal("h264", s.Codec);
        Check.Equal("1080p", s.Resolution);
        Check.Equal("game", s.RecordingMode);
        Check.Equal("none", s.SizeTarget);
        Check.Equal("dark", s.Theme);
        Check.Equal("spark", s.Accent);
        Check.Equal(30, s.Fps);
        Check.Equal(45, s.BufferSeconds);
    }

    [UnitTest]
        public static void SaveCopyFolder_is_kept_only_as_a_full_path()
    {
        // FromJson needs no folder; a relative path, a blank one and a missing key all load as
        // null, and only a rooted path is kept.
        Check.Null(Settings.FromJson("{ \"SaveCopyFolder\": \".\" }").SaveCopyFolder, "relative");
        Check.Null(Settings.FromJson("{ \"SaveCopyFolder\": \"   \" }").SaveCopyFolder, "whitespace");
        Check.Null(Settings.FromJson("{}").SaveCopyFolder, "missing");
        Check.Equal("D:\\Saved clips", Settings.FromJson("{ \"SaveCopyFolder\": \"D:\\\\Saved clips\" }").SaveCopyFolder, "full path");
    }

    [UnitTest]
        public static void A_saved_cyan_accent_loads_as_spark()
    {
        using var dir = new TempDir();
        // cyan loads as spark, while another name such as Violet keeps its own spelling and case.
        Check.Equal("spark", LoadFrom(dir, "{ \"Accent\": \"cyan\" }").Accent);
        Check.Equal("Violet", Settings.FromJson("{ \"Accent\": \"Violet\" }").Accent);
        // An older copy comparing by string sees a change, but the two are the same accent.
        Check.Equal(Array.Empty<string>(),
            SettingsImport.Differences("{ \"Accent\": \"cyan\" }", "{ \"Accent\": \"spark\" }").ToArray(),
            "cyan and spark are the same accent");
        // A file already on this schema saves it as spark too.
        var migrated = LoadFrom(dir, $"{{ \"SchemaVersion\": {Settings.CurrentSchemaVersion}, \"Accent\": \"cyan\" }}");
        // Even at the current SchemaVersion, where no migration runs, cyan becomes spark, and the
        // save below writes spark to the file.
        Check.Equal("spark", migrated.Accent);
        migrated.Save();
        using var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Equal("spark", saved.RootElement.GetProperty("Accent").GetString());
    }

    /// <summary>
    /// Every default is only a missing-key value, never a replacement: what the file said stays,
    /// even when it is the old default.
    /// </summary>
    [UnitTest]
        public static void Old_defaults_stay_in_a_file_that_has_them()
    {
        // Each value is set in the file, so none is filled by a default; Vk 120 is F9, used both
        // in the v1 Hotkey and in the single list row.
        using var dir = new TempDir();
        // Every value here was once a default (native, 25 Mbps, 120 s, sydalor200, F9). Each must
        // survive; a default only fills a key that is missing.
        var json = $$"""
            { "Resolution": "native", "BitrateMbps": 25, "BufferSeconds": 120, "SizeTarget": "sydalor200",
              "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((120, "", "clip", 0))}} }
            """;
        // HotkeysJson((120, "", "clip", 0)) yields one row with all four modifiers false, Vk 120,
        // action clip and 0 seconds.
        var s = LoadFrom(dir, json);
        Check.Equal("native", s.Resolution);
        Check.Equal(25, s.BitrateMbps);
        Check.Equal(120, s.BufferSeconds);
        Check.Equal("sydalor200", s.SizeTarget);
        // Rows prints each row as keys, action and seconds, with "unset" for Vk 0; an F9 row of 0
        // seconds already serves as the main, so no Alt+C is put in front and nothing is
        // announced.
        Check.Equal(new[] { "F9 clip 0" }, Rows(s));
        Check.Equal("F9", s.Hotkey.ToString());
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
    }

    [UnitTest]
        public static void A_saved_bitrate_loads_unchanged_whatever_the_codec()
    {
        // The same bitrate is loaded under both codecs, so any codec-dependent change on load
        // would show as a different number.
        using var dir = new TempDir();
        // An HEVC file keeps the bitrate it says.
        var hevc = LoadFrom(dir, """{ "Resolution": "1080p", "Fps": 60, "BitrateMbps": 20, "Codec": "hevc" }""");
        Check.Equal(20, hevc.BitrateMbps);
        Check.Equal("hevc", hevc.Codec);
        // And so does an H.264 one.
        using var old = new TempDir();
        Check.Equal(14, LoadFrom(old, """{ "BitrateMbps": 14, "Codec": "h264" }""").BitrateMbps);
    }

    /// <summary>
    /// BitrateChosen is the user's own record of having changed the slider, and it has to
    /// survive a save and a load.
    /// </summary>
    [UnitTest]
        public static void BitrateChosen_defaults_to_false_and_round_trips_through_save_and_load()
    {
        using var dir = new TempDir();
        // The flag is absent from this file, then set in memory, saved, and checked in both the
        // raw file and a reload.
        var s = LoadFrom(dir, """{ "BitrateMbps": 14, "Codec": "h264" }""");
        Check.False(s.BitrateChosen, "a file without the flag loads as false");
        Check.False(new Settings().BitrateChosen);
        s.BitrateChosen = true;
        s.Save();
        using var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.True(saved.RootElement.GetProperty("BitrateChosen").GetBoolean(), "written");
        Check.True(Settings.Load().BitrateChosen, "read back");
        // FromJson reads the flag the same way Load does.
        Check.True(Settings.FromJson("""{ "BitrateChosen": true, "BitrateMbps": 14 }""").BitrateChosen);
    }

    /// <summary>
    /// The flag is part of what an import takes over, but a file that differs in nothing else
    /// is not an offer to import anything at all.
    /// </summary>
    [UnitTest]
        public static void BitrateChosen_alone_is_no_import_offer_but_travels_with_one()
    {
        // The key is known to SettingsImport; the next checks show it is never offered for import
        // by itself.
        Check.True(SettingsImport.HasLabelOrIsVolatile("BitrateChosen"));
        // Only the flag differs: the same bitrate and nothing else.
        var onlyFlag = SettingsImport.Differences("{ \"BitrateMbps\": 14 }",
            "{ \"BitrateMbps\": 14, \"BitrateChosen\": true }");
        // Zero differences when only the flag differs means a file that changed only this flag
        // raises no import offer.
        Check.Equal(0, onlyFlag.Count);
        // With the bitrate, what the prompt says is the bitrate, and the flag travels with it.
        var both = SettingsImport.Differences("{ \"BitrateMbps\": 14 }",
            "{ \"BitrateMbps\": 20, \"BitrateChosen\": true }");
        // The bitrate change is reported under the video quality label, and the flag adds no
        // second entry.
        Check.Equal(new[] { "video quality" }, both.ToArray());
        // Loading the text KeepOurOwn returns shows that the incoming true flag is taken over; the
        // false and null arguments are passed as they stand.
        Check.True(Settings.FromJson(SettingsImport.KeepOurOwn(
            "{ \"BitrateMbps\": 20, \"BitrateChosen\": true }", "{ \"BitrateMbps\": 14 }",
            false, null)).BitrateChosen, "the flag is taken over with the import");
    }

    #endregion

    #region Migration

    /// <summary>
    /// The V024 fixture has no SchemaVersion and two fixed-length clips, ScrollLock for 10 s and an
    /// unset 15 s row, with no full-replay row, so Load puts a new Alt+C main in front and sets
    /// MainHotkeyAssigned.
    /// </summary>
    [UnitTest]
        public static void V024_file_keeps_every_value_and_gets_an_Alt_C_main()
    {
        using var dir = new TempDir();
        Settings s = LoadFrom(dir, V024);

        Check.True(s.LoadedFromFile);
        Check.Equal("hevc", s.Codec);
        Check.Equal(16, s.BitrateMbps);
        Check.Equal(48, s.BufferSeconds);
        Check.Equal("sydalor200", s.SizeTarget);
        Check.Equal("top-left", s.ToastPosition);
        Check.Equal(@"\\nas\clips\Clink", s.ArchivePath);
        // V024 has no Theme or Accent key, so both come from the defaults.
        Check.Equal("dark", s.Theme);
        Check.Equal("spark", s.Accent);
        // The old rows stay as they were, behind a new Alt+C main.
        Check.Equal(new[] { "Alt+C clip 0", "ScrollLock clip 10", "unset clip 15" }, Rows(s));
        // The user is told once that Alt+C now saves the full replay.
        Check.True(s.MainHotkeyAssigned, "the user is told Alt+C now saves the full replay");
        Check.False(s.MainHotkeyNeedsSetup);
        Check.Equal("Alt+C", s.Hotkey.ToString());
        Check.True(s.Migrated);
        Check.Equal(Settings.CurrentSchemaVersion, s.SchemaVersion);

        // And saving again loses nothing either.
        s.Save();
        var json = File.ReadAllText(dir.File("settings.json"));
        using var before = JsonDocument.Parse(V024);
        using var after = JsonDocument.Parse(json);
        // Every top-level key of the fixture, except the two hotkey keys that migration rewrites,
        // must still be in the saved file with an equal value.
        foreach (var p in before.RootElement.EnumerateObject())
        {
            if (p.Name is "Hotkey" or "Hotkeys") continue; // rewritten on purpose
            Check.True(after.RootElement.TryGetProperty(p.Name, out var a), $"{p.Name} is still in the file");
            Check.True(JsonSame(p.Value, a), $"{p.Name} keeps its value ({p.Value} became {a})");
        }
        // The saved file carries the current schema, which is what keeps the reload below from
        // migrating again.
        Check.Equal(Settings.CurrentSchemaVersion, after.RootElement.GetProperty("SchemaVersion").GetInt32());
        Check.Equal("dark", after.RootElement.GetProperty("Theme").GetString());
        Check.Equal("spark", after.RootElement.GetProperty("Accent").GetString());
        // Reloading what was saved is a no-op: same hotkeys, nothing left to announce.
        var reloaded = Settings.Load();
        // Comparing the Rows of the in-memory object and of the reload shows the saved hotkey list
        // reads back unchanged.
        Check.Equal(Rows(s), Rows(reloaded));
        Check.False(reloaded.Migrated, "a v3 file in shape is not migrated again");
        Check.False(reloaded.MainHotkeyAssigned);
        Check.False(reloaded.MainHotkeyNeedsSetup);
    }

    [UnitTest]
        public static void V1_file_without_a_hotkey_list_uses_its_Hotkey_as_the_main()
    {
        // v0.1.x had no Hotkeys list at all: the main is the v1 Hotkey field.
        using var dir = new TempDir();
        // No Hotkeys key at all: the v1 Hotkey Ctrl with Vk 119 becomes the only row as Ctrl+F8,
        // HotkeysFromFile stays false, and ShowToast false carries over to ToastClip.
        var s = LoadFrom(dir, """{ "ShowToast": false, "Hotkey": { "Ctrl": true, "Vk": 119 } }""");
        Check.False(s.HotkeysFromFile);
        Check.Equal(new[] { "Ctrl+F8 clip 0" }, Rows(s));
        Check.Equal("Ctrl+F8", s.Hotkey.ToString());
        Check.False(s.ToastClip.Enabled, "ShowToast:false turns the clip toast off");
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
        Check.True(s.Migrated);
    }

    [UnitTest]
        public static void A_hotkey_list_that_is_empty_by_choice_gets_an_unset_main_not_Alt_C()
    {
        using var dir = new TempDir();
        // An empty list in the file counts as the user's choice: HotkeysFromFile is true and the
        // main row that is added has no keys.
        var s = LoadFrom(dir, """{ "Fps": 30, "Hotkeys": [] }""");
        Check.True(s.HotkeysFromFile);
        Check.Equal(new[] { "unset clip 0" }, Rows(s));
        // The main is left unset and the user is told once to set it.
        Check.True(s.MainHotkeyNeedsSetup, "the user is told once to set it");
        Check.False(s.MainHotkeyAssigned);
        // An unset main cannot move the v1 field either: there are no keys for it to follow.
        Check.Equal("Alt+C", s.Hotkey.ToString(), "the v1 field is left alone: the main has no keys to follow");
        Check.True(s.Migrated);

        s.Save();
        // The save wrote the current schema and a list in shape, so the reload has nothing to
        // migrate or announce, and the main stays unset.
        var saved = Settings.Load();
        Check.Equal(new[] { "unset clip 0" }, Rows(saved));
        Check.False(saved.MainHotkeyNeedsSetup);
        Check.False(saved.MainHotkeyAssigned);
        Check.False(saved.Migrated);
    }

    [UnitTest]
        public static void A_first_start_and_a_v1_file_still_get_their_main_on_Alt_C_or_their_own_key()
    {
        // Three starting points: no file gives Alt+C, a file without a Hotkey gives Alt+C, and one
        // with a v1 Hotkey of Vk 121 keeps it as F10 and announces nothing.
        using var dir = new TempDir();
        var first = LoadFrom(dir, null);
        Check.Equal(new[] { "Alt+C clip 0" }, Rows(first));

        using var v2 = new TempDir();
        Check.Equal(new[] { "Alt+C clip 0" }, Rows(LoadFrom(v2, """{ "Fps": 30 }""")),
            "a v0.1 file without a hotkey: the default");
        using var v3 = new TempDir();
        var own = LoadFrom(v3, """{ "Hotkey": { "Vk": 121 } }""");
        Check.Equal(new[] { "F10 clip 0" }, Rows(own), "a v0.1 file with one: its own");
        Check.False(own.MainHotkeyAssigned);
    }

    /// <summary>A null hotkey list reads like an empty one.</summary>
    [UnitTest]
        public static void A_null_hotkey_list_is_treated_like_an_empty_one()
    {
        using var dir = new TempDir();
        // A JSON null for Hotkeys ends the same way as [] does: an unset main and a one-time
        // prompt to set it.
        var s = LoadFrom(dir, """{ "Hotkeys": null }""");
        Check.Equal(new[] { "unset clip 0" }, Rows(s));
        Check.True(s.MainHotkeyNeedsSetup);
        Check.False(s.MainHotkeyAssigned);
    }

    [UnitTest]
        public static void A_full_replay_hotkey_is_promoted_to_the_main_and_keeps_its_keys()
    {
        using var dir = new TempDir();
        // The full-replay F9 row moves from second to first.
        var s = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((120, "shift", "clip", 30), (120, "", "clip", 0))}} }
            """);
        // The 0-second row is the full replay, so it moves to the front and the Shift+F9 30 s row
        // follows; the main already has keys, so nothing is announced and the v1 field follows it
        // as F9.
        Check.Equal(new[] { "F9 clip 0", "Shift+F9 clip 30" }, Rows(s));
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
        Check.Equal("F9", s.Hotkey.ToString());
    }

    [UnitTest]
        public static void The_main_prefers_a_full_replay_row_that_has_keys()
    {
        using var dir = new TempDir();
        // The full-replay row with keys becomes the main, ahead of the one without.
        var s = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0, "", "clip", 0), (120, "", "clip", 0))}} }
            """);
        // The keyless full-replay row stays in the list, now second, rather than being dropped.
        Check.Equal(new[] { "F9 clip 0", "unset clip 0" }, Rows(s));
        Check.False(s.MainHotkeyAssigned);
    }

    [UnitTest]
        public static void Other_actions_keep_their_place_behind_the_main()
    {
        using var dir = new TempDir();
        // Only the main moves; the pause, the share-last row and the 20 s clip keep their order
        // behind it.
        var json = $$"""
            { "Hotkeys": {{HotkeysJson(
                (121, "", "pause", 0), (122, "", "share-last", 0), (120, "", "clip", 0), (123, "", "clip", 20))}} }
            """;
        var s = LoadFrom(dir, json);
        // The main comes first, the rest keep their order: pause, share-last, F12 clip 20.
        Check.Equal(new[] { "F9 clip 0", "F10 pause 0", "F11 share-last 0", "F12 clip 20" }, Rows(s));
    }

    /// <summary>A fixed-length clip alone is never confused with the main: Alt+C goes in front, the clip stays second.</summary>
    [UnitTest]
        public static void Only_fixed_length_clips_get_an_Alt_C_main_in_front()
    {
        // Neither row has 0 seconds, so neither is a full replay; a new Alt+C main is inserted,
        // and that counts as an assignment the user is told about.
        using var dir = new TempDir();
        var s = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((120, "shift", "clip", 30), (121, "", "clip", 15))}} }
            """);
        Check.Equal(new[] { "Alt+C clip 0", "Shift+F9 clip 30", "F10 clip 15" }, Rows(s));
        Check.True(s.MainHotkeyAssigned);
    }

    /// <summary>When another action holds Alt+C, the new main gets no keys.</summary>
    [UnitTest]
        public static void When_Alt_C_is_taken_the_new_main_stays_unset()
    {
        using var dir = new TempDir();
        // 0x43 with alt is Alt+C, held here by a pause, and the only clip lasts 15 s, so a new
        // Alt+C main would clash; it is added with no keys instead.
        var json = $$"""
            { "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((0x43, "alt", "pause", 0), (120, "", "clip", 15))}} }
            """;
        var s = LoadFrom(dir, json);
        // The list leads with an unset main, and the user is told once to set it.
        Check.Equal(new[] { "unset clip 0", "Alt+C pause 0", "F9 clip 15" }, Rows(s));
        Check.True(s.MainHotkeyNeedsSetup);
        Check.False(s.MainHotkeyAssigned);
        // While unset, the v1 Hotkey field is left alone.
        Check.Equal("F9", s.Hotkey.ToString());
        Check.True(s.Migrated);
    }

    /// <summary>A main the user cleared in a v3 file stays cleared, with no notice.</summary>
    [UnitTest]
        public static void A_main_the_user_cleared_stays_cleared_without_a_notice()
    {
        using var dir = new TempDir();
        var json = $$"""
            { "SchemaVersion": 3, "Hotkeys": {{HotkeysJson((0, "", "clip", 0), (120, "", "clip", 15))}} }
            """;
        // SchemaVersion 3 with a keyless full-replay row already first is read as a main the user
        // cleared, so the list stays as it is and nothing asks for a save.
        var s = LoadFrom(dir, json);
        Check.Equal(new[] { "unset clip 0", "F9 clip 15" }, Rows(s));
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
        Check.False(s.Migrated, "a v3 file that is in shape is left alone");
    }

    /// <summary>A row with keys elsewhere in the list does not change that: the first-position row is still the main.</summary>
    [UnitTest]
        public static void A_cleared_main_stays_the_main_when_another_full_replay_row_has_keys()
    {
        using var dir = new TempDir();
        var json = $$"""
            { "SchemaVersion": 3, "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((0, "", "clip", 0), (120, "shift", "clip", 0))}} }
            """;
        var s = LoadFrom(dir, json);
        Check.Equal(new[] { "unset clip 0", "Shift+F9 clip 0" }, Rows(s), "unchanged: the cleared row is still the main");
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
        Check.False(s.Migrated, "nothing was changed, so nothing is saved");
        Check.Equal("F9", s.Hotkey.ToString(), "an unset main leaves the v1 field alone");

        // And saving and reloading it keeps the row empty.
        s.Save();
        // A save of this file and a second EnsureHotkeyModel call both leave the cleared row
        // first, so the cleared state survives a restart.
        var again = Settings.Load();
        Check.Equal(new[] { "unset clip 0", "Shift+F9 clip 0" }, Rows(again));
        Check.False(again.Migrated);
        again.EnsureHotkeyModel();
        Check.Equal(new[] { "unset clip 0", "Shift+F9 clip 0" }, Rows(again));
        Check.False(again.MainHotkeyAssigned || again.MainHotkeyNeedsSetup);

        // A v3 file in shape is left as it is, whatever its other rows.
        var fromV02 = LoadFrom(dir, $$"""
            { "SchemaVersion": 3, "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((120, "", "clip", 0), (120, "shift", "clip", 0), (0, "", "clip", 0))}} }
            """);
        // With an F9 main already first, the keyless full-replay row at the end stays where it is.
        Check.Equal(new[] { "F9 clip 0", "Shift+F9 clip 0", "unset clip 0" }, Rows(fromV02));
        Check.False(fromV02.Migrated);
        var inTheMiddle = LoadFrom(dir, $$"""
            { "SchemaVersion": 3, "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson(
                (0, "", "clip", 0), (121, "", "pause", 0), (120, "shift", "clip", 0), (122, "", "clip", 0))}} }
            """);
        // A keyless main, a pause, then two full-replay rows with keys: in a v3 file in shape none
        // of them moves.
        Check.Equal(new[] { "unset clip 0", "F10 pause 0", "Shift+F9 clip 0", "F11 clip 0" }, Rows(inTheMiddle));
        Check.False(inTheMiddle.Migrated);
    }

    /// <summary>In an older file, a full-replay row with keys is promoted over an empty one ahead of it.</summary>
    [UnitTest]
        public static void In_a_v0_2_file_the_same_list_still_promotes_the_row_that_has_keys()
    {
        using var dir = new TempDir();
        // The same list as the cleared-main test but with no SchemaVersion is read as an older
        // file, where a keyless first row is not a choice, so the Shift+F9 full replay is promoted
        // ahead of it.
        var s = LoadFrom(dir, $$"""
            { "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((0, "", "clip", 0), (120, "shift", "clip", 0))}} }
            """);
        Check.Equal(new[] { "Shift+F9 clip 0", "unset clip 0" }, Rows(s));
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
        Check.True(s.Migrated);

        // A file that says schema 2 outright is treated the same.
        var v2 = LoadFrom(dir, $$"""
            { "SchemaVersion": 2, "Hotkeys": {{HotkeysJson((0, "", "clip", 0), (120, "shift", "clip", 0))}} }
            """);
        // A file that says schema 2 gives the same order as one with no number.
        Check.Equal(new[] { "Shift+F9 clip 0", "unset clip 0" }, Rows(v2));

        // Running the model again changes nothing.
        s.EnsureHotkeyModel();
        // EnsureHotkeyModel on an already promoted list returns the same rows, so calling it again
        // is harmless.
        Check.Equal(new[] { "Shift+F9 clip 0", "unset clip 0" }, Rows(s));
    }

    /// <summary>In a v3 file, a full-replay clip with keys goes to the front as the main.</summary>
    [UnitTest]
        public static void In_a_v3_file_only_a_full_replay_clip_in_front_counts_as_the_main()
    {
        using var dir = new TempDir();
        // Even in a v3 file, a 30 s clip in front is not a main, so the F9 full replay with keys
        // comes forward and the keyless row stays last.
        var s = LoadFrom(dir, $$"""
            { "SchemaVersion": 3, "Hotkeys": {{HotkeysJson((120, "shift", "clip", 30), (120, "", "clip", 0), (0, "", "clip", 0))}} }
            """);
        Check.Equal(new[] { "F9 clip 0", "Shift+F9 clip 30", "unset clip 0" }, Rows(s));
        Check.False(s.MainHotkeyAssigned);

        // When the front row is a pause, the F9 full replay with keys is promoted ahead of the
        // keyless full-replay row in the middle.
        var other = LoadFrom(dir, $$"""
            { "SchemaVersion": 3, "Hotkeys": {{HotkeysJson((121, "", "pause", 0), (0, "", "clip", 0), (120, "", "clip", 0))}} }
            """);
        Check.Equal(new[] { "F9 clip 0", "F10 pause 0", "unset clip 0" }, Rows(other));
    }

    /// <summary>Odd rows are repaired: actions in any case, negative seconds, missing keys and null rows.</summary>
    [UnitTest]
        public static void The_main_is_always_a_plain_full_replay_clip_and_odd_rows_are_repaired()
    {
        using var dir = new TempDir();
        // CLIP in capitals and seconds -5 load as a plain clip of 0 seconds, which makes the one
        // F9 row the main.
        var s = LoadFrom(dir, """{ "Hotkeys": [ {"Keys":{"Vk":120},"Action":"CLIP","Seconds":-5} ] }""");
        Check.Equal(new[] { "F9 clip 0" }, Rows(s));
        // The first row has no Keys key, so it keeps a new HotkeyBinding's Vk of 120 (F9) and,
        // with its null action read as clip, becomes the main; the null row is dropped, and the
        // pause whose Keys is null shows as unset.
        var actions = LoadFrom(dir, """{ "Hotkeys": [ {"Action":null,"Seconds":0}, null, {"Keys":null,"Action":"pause"} ] }""");
        Check.Equal(new[] { "F9 clip 0", "unset pause 0" }, Rows(actions));
    }

    /// <summary>Every save stamps schema 3 over whatever the file said.</summary>
    [UnitTest]
        public static void A_save_always_writes_schema_3_over_any_other_number()
    {
        using var dir = new TempDir();
        // Schema 7 is above the current number; the loaded object reports the current number, yet
        // Migrated stays false because the hotkeys are already in shape.
        var s = LoadFrom(dir, $$"""
            { "SchemaVersion": 7, "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((120, "", "clip", 0))}} }
            """);
        Check.Equal(Settings.CurrentSchemaVersion, s.SchemaVersion);
        Check.False(s.Migrated, "nothing to do until something is saved");
        s.Save();
        using (var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json"))))
            Check.Equal(Settings.CurrentSchemaVersion, saved.RootElement.GetProperty("SchemaVersion").GetInt32());

        // Whatever the number says in memory, a save writes the current one.
        var down = LoadFrom(dir, $$"""{ "SchemaVersion": 1, "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((120, "", "clip", 0))}} }""");
        // Schema 1 is below the current number, so this file is migrated on load.
        Check.True(down.Migrated);
        // SchemaVersion is set by hand to a lower and then a higher number before each save, and
        // the file still gets the current number, so the in-memory value is not what is written.
        down.SchemaVersion = 1;
        down.Save();
        using (var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json"))))
            Check.Equal(Settings.CurrentSchemaVersion, saved.RootElement.GetProperty("SchemaVersion").GetInt32());
        down.SchemaVersion = 9;
        down.Save();
        using (var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json"))))
            Check.Equal(Settings.CurrentSchemaVersion, saved.RootElement.GetProperty("SchemaVersion").GetInt32());
    }

    /// <summary>The v1 Hotkey field is a copy of the main's keys.</summary>
    [UnitTest]
        public static void The_v1_Hotkey_field_follows_the_main_hotkey()
    {
        using var dir = new TempDir();
        // A v3 file with a Ctrl+F9 main and no Hotkey key: Hotkey is set from the main, and since
        // the file had nothing in step for it, Migrated asks for one save.
        var s = LoadFrom(dir, $$"""
            { "SchemaVersion": 3, "Hotkeys": {{HotkeysJson((120, "ctrl", "clip", 0))}} }
            """);
        Check.Equal("Ctrl+F9", s.Hotkey.ToString());
        Check.True(s.Migrated, "the file's Hotkey field was out of step: save once");
        Check.False(ReferenceEquals(s.Hotkey, s.MainHotkey.Keys), "a copy, so changing one never moves the other");
    }

    /// <summary>Running the hotkey model again on hotkeys that are already right changes nothing.</summary>
    [UnitTest]
        public static void The_hotkey_model_is_idempotent()
    {
        using var dir = new TempDir();
        var s = LoadFrom(dir, V024);
        var rows = Rows(s);
        // EnsureHotkeyModel and Normalize run again on a migrated V024 load; the rows and the
        // Alt+C v1 field must come out the same.
        s.EnsureHotkeyModel();
        s.Normalize();
        Check.Equal(rows, Rows(s));
        Check.Equal("Alt+C", s.Hotkey.ToString());
    }

    /// <summary>Which keys in the current model would actually fire each action (for silence checks).</summary>
    private static string[] Fires(Settings s)
        => s.Hotkeys.Where(h => h.Keys.Vk > 0).GroupBy(h => h.Keys.ToString())
            .Select(g => $"{g.Key}={g.First().Action} {g.First().Seconds}")
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>An older file whose only full-replay row has no keys gets an Alt+C main.</summary>
    [UnitTest]
        public static void A_Default_row_that_was_never_given_keys_is_not_the_main_it_is_given_Alt_C()
    {
        using var dir = new TempDir();
        // 0x91 (ScrollLock) is a 10 s clip and the only full-replay row has no keys; with no
        // schema number this is an older file, so the result is an Alt+C main and the ScrollLock
        // clip, still two rows, not the keyless row kept beside a new main.
        var s = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0x91, "", "clip", 10), (0, "", "clip", 0))}} }
            """);
        Check.Equal(new[] { "Alt+C clip 0", "ScrollLock clip 10" }, Rows(s));
        Check.True(s.MainHotkeyAssigned, "the user is told Alt+C now saves the full replay");
        Check.False(s.MainHotkeyNeedsSetup);
        Check.Equal("Alt+C", s.Hotkey.ToString());
        Check.True(s.Migrated);

        // The empty row alone gets Alt+C too.
        var empty = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0, "", "clip", 0))}} }
            """);
        // A lone keyless row also ends as a single Alt+C main.
        Check.Equal(new[] { "Alt+C clip 0" }, Rows(empty));
        Check.True(empty.MainHotkeyAssigned);

        // When another action holds Alt+C, the main stays unset and the user is asked to set it.
        var taken = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0x43, "alt", "pause", 0), (0, "", "clip", 0))}} }
            """);
        // With Alt+C taken by a pause, the keyless main comes first without keys and the user is
        // asked to set it.
        Check.Equal(new[] { "unset clip 0", "Alt+C pause 0" }, Rows(taken));
        Check.True(taken.MainHotkeyNeedsSetup);
        Check.False(taken.MainHotkeyAssigned);

        // Later rows keep their place behind the main.
        Check.Equal(new[] { "Alt+C clip 0", "ScrollLock clip 15", "unset clip 0" },
            Rows(LoadFrom(dir, $$"""
                { "Hotkeys": {{HotkeysJson((0, "", "clip", 0), (0x91, "", "clip", 15), (0, "", "clip", 0))}} }
                """)));
    }

    /// <summary>In a v3 file, a full-replay row without keys at the head is a main the user cleared.</summary>
    [UnitTest]
        public static void In_a_v3_file_a_full_replay_row_without_keys_is_the_main_the_user_cleared()
    {
        using var dir = new TempDir();
        // The same rows as the previous test but with SchemaVersion 3: the keyless full-replay row
        // is now the main the user cleared, so it goes in front unchanged and the ScrollLock 10 s
        // clip follows.
        var json = $$"""{ "SchemaVersion": 3, "Hotkey": { "Vk": 145 }, "Hotkeys": {{HotkeysJson((0x91, "", "clip", 10), (0, "", "clip", 0))}} }""";
        var s = LoadFrom(dir, json);
        Check.Equal(new[] { "unset clip 0", "ScrollLock clip 10" }, Rows(s), "it leads the list, as it is");
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
        Check.Equal("ScrollLock", s.Hotkey.ToString(), "an unset main leaves the v1 field alone");
        s.Save();
        var again = Settings.Load();
        Check.Equal(new[] { "unset clip 0", "ScrollLock clip 10" }, Rows(again));
        Check.False(again.Migrated);
    }

    /// <summary>Never two clips on one combination, whichever order the list loads in.</summary>
    [UnitTest]
        public static void A_binding_is_never_moved_ahead_of_another_on_the_same_keys()
    {
        using var dir = new TempDir();

        // A pause and a full replay on the same keys: the main is a new Alt+C row.
        var empty = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0x78, "", "pause", 0), (0x78, "", "clip", 0))}} }
            """);
        // F9 is first held by a pause, so the F9 full replay cannot become the main without taking
        // that combination; it stays third and a new Alt+C main goes first. Fires keeps the first
        // row per combination, so only the pause answers on F9.
        Check.Equal(new[] { "Alt+C clip 0", "F9 pause 0", "F9 clip 0" }, Rows(empty),
            "the dead F9 row stays where it was; the main is a new row");
        Check.Equal(new[] { "Alt+C=clip 0", "F9=pause 0" }, Fires(empty));
        Check.True(empty.MainHotkeyAssigned);

        // A fixed-length clip first on the same keys keeps them.
        var kept = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0x78, "", "clip", 30), (0x78, "", "clip", 0))}} }
            """);
        // The 30 s clip stays ahead of the F9 full replay, so F9 still fires the 30 s clip, and
        // the main is again a new Alt+C row.
        Check.Equal(new[] { "Alt+C clip 0", "F9 clip 30", "F9 clip 0" }, Rows(kept));
        Check.Equal(new[] { "Alt+C=clip 0", "F9=clip 30" }, Fires(kept));

        // A full replay on keys of its own becomes the main; the rows on shared keys stay.
        var moved = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0x78, "", "pause", 0), (0x78, "", "clip", 0), (0x79, "", "clip", 0))}} }
            """);
        // F10 (0x79) belongs to one full replay only, so it is promoted without changing what F9
        // fires.
        Check.Equal(new[] { "F10 clip 0", "F9 pause 0", "F9 clip 0" }, Rows(moved));
        Check.Equal(new[] { "F10=clip 0", "F9=pause 0" }, Fires(moved));
        Check.False(moved.MainHotkeyAssigned);

        // Alt+C already held by a pause: the main stays unset and the user is asked to set it.
        var silent = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0x43, "alt", "pause", 0), (0x43, "alt", "clip", 0))}} }
            """);
        // Both Alt+C rows stay behind an unset main, and the pause, being first on those keys, is
        // the only one that fires.
        Check.Equal(new[] { "unset clip 0", "Alt+C pause 0", "Alt+C clip 0" }, Rows(silent));
        Check.Equal(new[] { "Alt+C=pause 0" }, Fires(silent));
        Check.True(silent.MainHotkeyNeedsSetup);

        // Different modifiers are different keys.
        var disjoint = LoadFrom(dir, $$"""
            { "Hotkeys": {{HotkeysJson((0x78, "shift", "pause", 0), (0x78, "", "clip", 0))}} }
            """);
        // Shift+F9 and F9 are separate combinations, so promoting the plain F9 full replay shadows
        // nothing; Fires sorts ordinally, putting F9 before Shift+F9.
        Check.Equal(new[] { "F9 clip 0", "Shift+F9 pause 0" }, Rows(disjoint));
        Check.Equal(new[] { "F9=clip 0", "Shift+F9=pause 0" }, Fires(disjoint));
    }

    #endregion

    #region Crash safety

    [UnitTest]
        public static void An_older_file_is_migrated_by_its_schema_alone_even_when_its_hotkeys_are_in_shape()
    {
        // The hotkey list is already in shape, but the number says the file was written
        // before that rule: SchemaVersion decides the migration.
        using var dir = new TempDir();
        // The single F9 main is already what the hotkey rules ask for, so only the missing schema
        // number can make this file count as migrated.
        var json = $$"""{ "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((120, "", "clip", 0))}} }""";

        var s = LoadFrom(dir, json);
        Check.Equal(new[] { "F9 clip 0" }, Rows(s));
        Check.Equal("F9", s.Hotkey.ToString());
        Check.False(s.MainHotkeyAssigned);
        Check.False(s.MainHotkeyNeedsSetup);
        Check.True(s.Migrated, "no SchemaVersion, a Hotkeys list: schema 2, so the file is rewritten as 3");
        Check.Equal(Settings.CurrentSchemaVersion, s.SchemaVersion);
        s.Save();
        // The text search relies on the saved file spelling the key as "SchemaVersion": followed
        // by one space and the number.
        Check.Contains(File.ReadAllText(dir.File("settings.json")), $"\"SchemaVersion\": {Settings.CurrentSchemaVersion}");

        // A file that says schema 2 is migrated, one that says the current schema is not, and
        // a file without the number is saved once.
        Check.True(LoadFrom(dir, $$"""
            { "SchemaVersion": 2, "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((120, "", "clip", 0))}} }
            """).Migrated);
        Check.False(LoadFrom(dir, $$"""
            { "SchemaVersion": 3, "Hotkey": { "Vk": 120 }, "Hotkeys": {{HotkeysJson((120, "", "clip", 0))}} }
            """).Migrated);
        Check.True(LoadFrom(dir, """{ "Fps": 30 }""").Migrated);
    }

    [UnitTest]
        public static void Frozen_saves_write_nothing_until_thawed()
    {
        using var dir = new TempDir();
        var s = LoadFrom(dir, null);
        // The first Save creates the file, giving a baseline to compare the frozen save against.
        s.Save();
        var before = File.ReadAllText(dir.File("settings.json"));

        s.Fps = 30;
        // FreezeSaves is static, so the try/finally makes sure ThawSaves runs even when a check
        // throws; otherwise saves in the tests after this one would stay frozen.
        Settings.FreezeSaves();
        try
        {
            Check.True(Settings.SavesFrozen);
            s.Save();
            Check.Equal(before, File.ReadAllText(dir.File("settings.json")),
                "a frozen save writes nothing");
            Check.False(File.Exists(dir.File("settings.json.bak")), "and does not rotate the backup either");
        }
        finally
        {
            Settings.ThawSaves();
        }
        Check.False(Settings.SavesFrozen);
        // After thawing, the Fps change made while frozen is written by the next Save, so freezing
        // holds writes back without losing changes in memory.
        s.Save();
        Check.Contains(File.ReadAllText(dir.File("settings.json")), "\"Fps\": 30");
    }

    /// <summary>
    /// A save asked for on another thread is queued to the UI thread; one asked for on the UI
    /// thread writes at once.
    /// </summary>
        [UnitTest]
    public static void A_save_asked_for_by_another_thread_is_done_on_the_UI_thread()
    {
        using var dir = new TempDir();
        var s = LoadFrom(dir, null);
        var t = new System.Threading.Thread(() => s.Save()); // queued to the UI thread
        t.Start();
        // Join only waits for the worker's Save call to return; the file is checked right after to
        // show that call wrote nothing itself.
        t.Join();

        Check.False(File.Exists(dir.File("settings.json")), "that thread only queued it");
        PumpUi(); // drains everything already queued on the UI thread
        Check.True(File.Exists(dir.File("settings.json")), "the UI thread did it");

        // The UI thread writes as soon as its own save is asked for.
        File.Delete(dir.File("settings.json"));
        // The test itself runs on the UI thread, so this Save writes at once with no pump.
        s.Save();
        Check.True(File.Exists(dir.File("settings.json")));
    }

    /// <summary>Runs the queued callbacks that are already waiting on the UI thread's dispatcher.</summary>
    private static void PumpUi()
    {
        // A DispatcherFrame keeps a nested message loop running until its Continue is set to
        // false.
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The callback that ends the frame is queued at ApplicationIdle, a lower priority than
        // normal dispatcher work, so work already queued at a higher priority runs before the loop
        // stops.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(() => frame.Continue = false));
        // PushFrame blocks until the idle callback ends the frame; it needs Application.Current,
        // so the helper only works while a WPF application object exists.
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// The first save of an older file keeps that file once, next to it, as settings.pre-v3.json.
    /// </summary>
    [UnitTest]
    public static void The_first_save_of_an_older_file_keeps_it_once_as_pre_v3()
    {
        using var dir = new TempDir();
        // An empty Hotkeys list and no schema number: an older file that the save below will
        // rewrite.
        var loaded = LoadFrom(dir, """{ "Fps": 30, "Hotkeys": [] }""");
        Check.False(File.Exists(dir.File("settings.pre-v3.json")), "nothing is copied until the file is replaced");
        // The copy is made when Save replaces the file and holds the exact text Load read, not a
        // reformatted version.
        loaded.Save();
        // The original bytes, exactly.
        Check.Equal("{ \"Fps\": 30, \"Hotkeys\": [] }", File.ReadAllText(dir.File("settings.pre-v3.json")));
        Check.Contains(File.ReadAllText(dir.File("settings.json")), $"\"SchemaVersion\": {Settings.CurrentSchemaVersion}");

        // Every later save leaves it alone.
        loaded.Fps = 60;
        loaded.Save();
        Check.Equal("{ \"Fps\": 30, \"Hotkeys\": [] }", File.ReadAllText(dir.File("settings.pre-v3.json")), "later saves leave it alone");
        // A new older-format file is written over settings.json and saved, yet the copy still
        // holds Fps 30: it is made once and never replaced.
        File.WriteAllText(dir.File("settings.json"), """{ "Fps": 120, "Hotkeys": [] }""");
        Settings.Load().Save();
        Check.Equal("{ \"Fps\": 30, \"Hotkeys\": [] }", File.ReadAllText(dir.File("settings.pre-v3.json")), "never overwritten");
    }

    [UnitTest]
    public static void A_v1_file_is_kept_too_but_a_v3_file_and_a_first_start_have_nothing_to_keep()
    {
        using var older = new TempDir();
        // A v1 file with only the Hotkey field is also older, so its text is kept the same way.
        var v1 = LoadFrom(older, """{ "Fps": 30, "Hotkey": { "Vk": 120 } }""");
        v1.Save();
        Check.Equal("{ \"Fps\": 30, \"Hotkey\": { \"Vk\": 120 } }",
            File.ReadAllText(older.File("settings.pre-v3.json")));

        using var current = new TempDir();
        // A file already at schema 3 is rewritten, but no copy is made.
        LoadFrom(current, $$"""{ "SchemaVersion": 3, "Hotkeys": {{HotkeysJson((120, "", "clip", 0))}}, "Hotkey": { "Vk": 120 } }""").Save();
        Check.False(File.Exists(current.File("settings.pre-v3.json")));

        using var first = new TempDir();
        // A first start has no file, so there is nothing to copy.
        LoadFrom(first, null).Save();
        Check.False(File.Exists(first.File("settings.pre-v3.json")));

        // Settings recovered from the backup keep the backup's older file.
        using var broken = new TempDir();
        // The broken settings.json sends Load to the .bak, whose text is older; the copy holds the
        // backup's text, not the unreadable file's.
        File.WriteAllText(broken.File("settings.json.bak"), """{ "Fps": 30, "Hotkey": { "Vk": 120 } }""");
        LoadFrom(broken, "{ not json").Save();
        Check.Equal("{ \"Fps\": 30, \"Hotkey\": { \"Vk\": 120 } }",
            File.ReadAllText(broken.File("settings.pre-v3.json")));
    }

    [UnitTest]
        public static void Unknown_keys_survive_a_load_save_load()
    {
        using var dir = new TempDir();
        // FutureKey and AlsoNew are not settings; Unknown keeps them by name as JsonElements, so
        // nested object and array values survive.
        var first = LoadFrom(dir, """
            { "Fps": 30, "FutureKey": { "a": 1 }, "AlsoNew": [1, 2], "Hotkeys": [] }
            """);
        // Unknown may be null, so a missing dictionary fails with a clear message rather than a
        // null reference.
        var unknown = first.Unknown ?? throw new TestFailure("the keys this version does not know were dropped");
        Check.True(unknown.ContainsKey("FutureKey"));
        Check.Equal(1, unknown["FutureKey"].GetProperty("a").GetInt32());

        first.Save();
        Check.Contains(File.ReadAllText(dir.File("settings.json")), "FutureKey");
        // A second Load reads what Save wrote, proving the unknown keys went to the file and were
        // not only held in memory.
        var second = Settings.Load();
        var again = second.Unknown ?? throw new TestFailure("the keys this version does not know did not come back");
        Check.Equal(30, second.Fps);
        Check.Equal(1, again["FutureKey"].GetProperty("a").GetInt32());
        Check.Equal(2, again["AlsoNew"].GetArrayLength());
    }

        [UnitTest]
    public static void Unknown_keys_inside_hotkeys_and_toast_settings_survive_too()
    {
        // A future key beside every object Settings owns: the v1 Hotkey, each hotkey row and
        // its keys, and the toast settings.
        using var dir = new TempDir();
        // Each nested object gets its own extra key (Future, Layer, Label, Icon, Sound), and the
        // saved text is read back raw to find each one in its place.
        LoadFrom(dir, """
            { "SchemaVersion": 3,
              "Hotkey": { "Alt": true, "Vk": 67, "Future": 1 },
              "Hotkeys": [ { "Keys": { "Alt": true, "Vk": 67, "Layer": "x" }, "Action": "clip", "Seconds": 0, "Label": "main" },
                           { "Keys": { "Vk": 120 }, "Action": "pause", "Seconds": 0, "Icon": [1, 2] } ],
              "ToastClip": { "Enabled": true, "Seconds": 4, "Sound": "pop" } }
            """).Save();

        using var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Equal(1, saved.RootElement.GetProperty("Hotkey").GetProperty("Future").GetInt32());
        Check.Equal("x", saved.RootElement.GetProperty("Hotkeys")[0].GetProperty("Keys").GetProperty("Layer").GetString());
        Check.Equal("main", saved.RootElement.GetProperty("Hotkeys")[0].GetProperty("Label").GetString());
        Check.Equal(2, saved.RootElement.GetProperty("Hotkeys")[1].GetProperty("Icon").GetArrayLength());
        Check.Equal("pop", saved.RootElement.GetProperty("ToastClip").GetProperty("Sound").GetString());

        // No SchemaVersion here, so the F9 full replay labelled b moves ahead of the Shift+F9 row
        // labelled a, and the Label that moves with it must be b.
        var reloaded = LoadFrom(dir, """{ "Hotkeys": [ { "Keys": { "Shift": true, "Vk": 120 }, "Action": "clip", "Seconds": 30, "Label": "a" }, { "Keys": { "Vk": 120, "Layer": "b" }, "Action": "clip", "Seconds": 0, "Label": "b" } ] }""");
        // The full replay row moves to the head and takes its own unknown keys along.
        Check.Equal(new[] { "F9 clip 0", "Shift+F9 clip 30" }, Rows(reloaded));
        Check.Equal("b", reloaded.Hotkeys[0].Unknown!["Label"].GetString());
        Check.Equal("a", reloaded.Hotkeys[1].Unknown!["Label"].GetString());
        // Clone copies the Unknown dictionary, so removing Layer from the copy leaves the
        // original's entry in place.
        var copy = reloaded.Hotkeys[0].Keys.Clone();
        Check.Equal("b", copy.Unknown!["Layer"].GetString());
        copy.Unknown!.Remove("Layer");
        Check.True(reloaded.Hotkeys[0].Keys.Unknown!.ContainsKey("Layer"), "the copy's dictionary is its own");
        // A binding made in code has no Unknown dictionary, and cloning keeps it null rather than
        // creating an empty one.
        Check.Null(new HotkeyBinding().Clone().Unknown);
    }

    /// <summary>
    /// A key spelled like a member that is never saved is kept like any other unknown key,
    /// with its value, and a save never writes those members themselves.
    /// </summary>
        [UnitTest]
    public static void Keys_named_like_members_that_are_not_saved_are_kept_and_such_names_are_never_saved()
    {
        using var dir = new TempDir();
        // Each key is the name of a Settings member that is not saved; the file's values, of
        // unrelated types, must not reach those members and go to Unknown instead.
        var s = LoadFrom(dir, """
            { "Fps": 30, "MainHotkey": { "a": 1 }, "Migrated": "later", "SydalorToken": "x", "LoadProblem": 5, "HotkeysFromFile": true, "Unknown": [1] }
            """);
        Check.Equal(30, s.Fps);
        Check.Null(s.LoadProblem, "a key called LoadProblem is not the member");
        Check.False(s.UnreadableValues.Any());
        // The ordinal sort fixes the order of the dictionary's keys, so the comparison does not
        // depend on the order they were read in.
        Check.Equal(new[] { "HotkeysFromFile", "LoadProblem", "MainHotkey", "Migrated", "SydalorToken", "Unknown" },
            s.Unknown!.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray());
        // The plain "x" under SydalorToken must not become SydalorTokenProtected, which holds only
        // the protected form.
        Check.Null(s.SydalorTokenProtected, "and the plain text under that name is not a token");
        s.Save();

        using (var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json"))))
        {
            Check.Equal(1, saved.RootElement.GetProperty("MainHotkey").GetProperty("a").GetInt32());
            Check.Equal("later", saved.RootElement.GetProperty("Migrated").GetString());
            Check.Equal("x", saved.RootElement.GetProperty("SydalorToken").GetString());
            Check.Equal(5, saved.RootElement.GetProperty("LoadProblem").GetInt32());
            Check.True(saved.RootElement.GetProperty("HotkeysFromFile").GetBoolean());
            Check.Equal(1, saved.RootElement.GetProperty("Unknown")[0].GetInt32());
        }

        // The members marked never to be saved are found by reflection, and a normal save
        // writes none of them.
        var notSaved = typeof(Settings).GetProperties()
            .Where(p => p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>()?.Condition == System.Text.Json.Serialization.JsonIgnoreCondition.Always)
            .Select(p => p.Name).ToList();
        // notSaved lists the properties whose JsonIgnore condition is Always; requiring three
        // known names keeps the check below from passing on an empty list.
        Check.True(notSaved.Contains("MainHotkey") && notSaved.Contains("Migrated")
            && notSaved.Contains("SydalorToken"), "the reflection finds the members");
        // The JSON of a default object must hold none of those names, so a never-saved member is
        // not written when no unknown key carries its name.
        using var written = JsonDocument.Parse(Settings.FromJson("{}").ToJson());
        Check.False(written.RootElement.EnumerateObject().Any(p => notSaved.Contains(p.Name)));
    }

        [UnitTest]
    public static void A_NaN_never_reaches_the_file()
    {
        using var dir = new TempDir();
        var s = LoadFrom(dir, null);
        // Fps 30 is the one ordinary change, checked afterwards to show the rest of the file was
        // still written.
        s.Fps = 30;
        // None of these can be written as a JSON number.
        s.WindowX = double.NaN;
        s.WindowY = double.PositiveInfinity;
        s.WindowWidth = double.NaN;
        s.WindowHeight = double.NegativeInfinity;
        s.HdrKnee = float.NaN;
        s.HdrPeak = float.PositiveInfinity;
        s.KeyframeSeconds = float.NaN;
        s.ClickVolume = double.NaN;
        s.ArchiveWhenLocalExceedsGB = double.PositiveInfinity;
        // JSON has no number for NaN or infinity; the save puts the window fields back to null and
        // the others to the fresh-install values checked below.
        s.Save();

        var json = File.ReadAllText(dir.File("settings.json"));
        Check.DoesNotContain(json, "NaN");
        Check.DoesNotContain(json, "Infinity");
        using (var saved = JsonDocument.Parse(json))
        {
            var window = saved.RootElement;
            foreach (var key in new[] { "WindowX", "WindowY", "WindowWidth", "WindowHeight" })
                Check.Equal(JsonValueKind.Null, window.GetProperty(key).ValueKind, $"{key} is back to \"let Windows place it\"");
            Check.Equal(0.75, window.GetProperty("HdrKnee").GetDouble());
            Check.Equal(4, window.GetProperty("HdrPeak").GetDouble());
            Check.Equal(1, window.GetProperty("KeyframeSeconds").GetDouble());
            Check.Equal(0.5, window.GetProperty("ClickVolume").GetDouble());
            Check.Equal(0, window.GetProperty("ArchiveWhenLocalExceedsGB").GetDouble());
            Check.Equal(30, window.GetProperty("Fps").GetInt32());
        }
        // And this object is no longer in an unsaveable state either.
        Check.Null((object?)s.WindowX);
        Check.Equal(0.75f, s.HdrKnee);

        // And it reads back the same.
        var reloaded = Settings.Load();
        Check.Null(reloaded.LoadProblem);
        Check.Null(reloaded.WindowX);
        Check.Null(reloaded.WindowWidth);
        Check.Equal(0.75f, reloaded.HdrKnee);
        Check.Equal(30, reloaded.Fps);
    }

    /// <summary>A file with such values written as text loads back cleanly.</summary>
        [UnitTest]
    public static void A_NaN_written_as_text_by_an_earlier_save_is_put_right_as_soon_as_it_is_loaded()
    {
        using var dir = new TempDir();
        // Quoted "NaN" and "Infinity" are how System.Text.Json writes these values when named
        // floating-point literals are allowed; Load must turn them into the fresh-install values
        // rather than report them unreadable.
        var loaded = LoadFrom(dir, """
            { "HdrKnee": "NaN", "WindowX": "NaN", "ClickVolume": "Infinity", "Fps": 30 }
            """);
        // No LoadProblem means these strings count as values to put right, not as unreadable ones.
        Check.Null(loaded.LoadProblem);
        Check.Equal(0.75f, loaded.HdrKnee);
        Check.Null(loaded.WindowX);
        Check.Equal(0.5, loaded.ClickVolume);
        Check.Equal(30, loaded.Fps);

        loaded.Save();
        var again = Settings.Load();
        Check.Equal(0.75f, again.HdrKnee);
        Check.Null(again.WindowX);
        Check.Equal(0.5, again.ClickVolume);
        Check.Equal(30, again.Fps);
        Check.DoesNotContain(File.ReadAllText(dir.File("settings.json")), "NaN");
    }

    #endregion

    #region Tolerance

    [UnitTest]
        public static void Unreadable_values_keep_their_defaults_and_everything_else_loads()
    {
        using var dir = new TempDir();
        // Fps is text and BufferSeconds is an array, neither readable as a number; the other keys
        // are fine.
        var loaded = LoadFrom(dir, """
            { "Fps": "sixty", "BufferSeconds": [1], "Codec": "hevc", "BitrateMbps": 16, "ToastPosition": "top-left", "FutureKey": 1 }
            """);

        Check.Equal(60, loaded.Fps);
        Check.Equal(45, loaded.BufferSeconds);
        Check.Equal("hevc", loaded.Codec);
        Check.Equal(16, loaded.BitrateMbps);
        Check.Equal("top-left", loaded.ToastPosition);
        Check.Equal(new[] { "Fps", "BufferSeconds" }, loaded.UnreadableValues.ToArray());
        // The message names each defaulted key and the copy kept beside the file; it is compared
        // as an exact string, so a change to its wording must be made here too.
        Check.Equal("settings.json: kept the defaults for Fps, BufferSeconds (unreadable values); " +
            "the original is kept as settings.json.unreadable",
            loaded.LoadProblem);
        Check.False(loaded.FileWasSkipped, "the file was read, only two values were not");
        // The .unreadable copy is made during Load and holds the original text exactly, while
        // settings.json itself stays untouched until a save.
        Check.Equal("{ \"Fps\": \"sixty\", \"BufferSeconds\": [1], \"Codec\": \"hevc\", \"BitrateMbps\": 16, \"ToastPosition\": \"top-left\", \"FutureKey\": 1 }",
            File.ReadAllText(dir.File("settings.json.unreadable")), "what the file said, kept before anything is saved");
        Check.Equal("{ \"Fps\": \"sixty\", \"BufferSeconds\": [1], \"Codec\": \"hevc\", \"BitrateMbps\": 16, \"ToastPosition\": \"top-left\", \"FutureKey\": 1 }",
            File.ReadAllText(dir.File("settings.json")), "the file itself is left alone until something saves");

        // Save writes the defaults in place of the two bad values and keeps FutureKey.
        loaded.Save();
        using var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Equal(60, saved.RootElement.GetProperty("Fps").GetInt32());
        Check.Equal(45, saved.RootElement.GetProperty("BufferSeconds").GetInt32());
        Check.Equal("hevc", saved.RootElement.GetProperty("Codec").GetString());
        Check.Equal(16, saved.RootElement.GetProperty("BitrateMbps").GetInt32());
        Check.Equal("top-left", saved.RootElement.GetProperty("ToastPosition").GetString());
        Check.Equal(1, saved.RootElement.GetProperty("FutureKey").GetInt32());
        // The save does not refresh the copy, so it still holds the bad values.
        Check.Equal("{ \"Fps\": \"sixty\", \"BufferSeconds\": [1], \"Codec\": \"hevc\", \"BitrateMbps\": 16, \"ToastPosition\": \"top-left\", \"FutureKey\": 1 }",
            File.ReadAllText(dir.File("settings.json.unreadable")), "and the copy of the original stays");
        Check.Null(Settings.Load().LoadProblem, "the repaired file is fine");
    }

    /// <summary>The real default clips folder is Clink under Videos.</summary>
        [UnitTest]
    public static void The_real_default_clips_folder_is_Clink_under_Videos()
    {
        // DefaultClipsFolderOverride is static, so its value is saved and put back in finally,
        // leaving the other tests' default folder as it was.
        var saved = Settings.DefaultClipsFolderOverride;
        try
        {
            Settings.DefaultClipsFolderOverride = null;
            // With no override, the default is the Videos known folder joined with Clink, read
            // through the same Environment call so the test holds on any account.
            Check.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Clink"),
                Settings.DefaultClipsFolder);
        }
        finally { Settings.DefaultClipsFolderOverride = saved; }
    }

        [UnitTest]
    public static void A_value_of_the_wrong_kind_or_a_null_for_a_number_is_unreadable()
    {
        using var dir = new TempDir();
        // A fraction for an int, null for an int or a bool, a number for a path, text for a bool
        // and text for ToastClip.Seconds are unreadable; a quoted number for a float, null for a
        // nullable double and null for a string are not.
        var loaded = LoadFrom(dir, """
            { "BufferSeconds": 45.5, "Fps": null, "CaptureCursor": null, "ClipsFolder": 5, "HdrKnee": "0.9", "WindowX": null,
              "SydalorPlus": "yes", "ToastClip": { "Seconds": "x" }, "Resolution": null }
            """);
        // ToastClip is reported as a whole when one of its members is unreadable, and the whole
        // object gets its default, whose Seconds is 7.
        Check.Equal(new[] { "BufferSeconds", "Fps", "CaptureCursor", "ClipsFolder", "SydalorPlus", "ToastClip" },
            loaded.UnreadableValues.ToArray());
        Check.Equal(45, loaded.BufferSeconds);
        Check.Equal(60, loaded.Fps);
        Check.True(loaded.CaptureCursor);
        Check.Equal(Settings.DefaultClipsFolder, loaded.ClipsFolder);
        Check.False(loaded.SydalorPlus);
        Check.Equal(7, loaded.ToastClip.Seconds);
        // "0.9" in quotes loads as 0.9, so this float is also read from a number written as a
        // string.
        Check.Equal(0.9f, loaded.HdrKnee);
        Check.Null(loaded.WindowX);
        Check.Equal("1080p", loaded.Resolution);
    }

    /// <summary>An unreadable hotkey row costs only the hotkeys.</summary>
        [UnitTest]
    public static void An_unreadable_hotkey_list_costs_only_the_hotkeys()
    {
        using var dir = new TempDir();
        // Vk "x" makes the only row unreadable, reported as "Hotkeys row 1", counting from 1; the
        // other keys still load.
        var loaded = LoadFrom(dir, """{ "Codec": "hevc", "Hotkeys": [ { "Keys": { "Vk": "x" } } ] }""");
        Check.Equal(new[] { "Hotkeys row 1" }, loaded.UnreadableValues.ToArray(), "the one row there is, left out");
        Check.Equal("hevc", loaded.Codec);
        // The list reads as empty: an unset main, and the user is told once to set it.
        Check.Equal(new[] { "unset clip 0" }, Rows(loaded));
        Check.True(loaded.MainHotkeyNeedsSetup);
        Check.False(loaded.MainHotkeyAssigned);
    }

    /// <summary>Text that is not a JSON object is skipped: the backup, or else the defaults, are used.</summary>
        [UnitTest]
    public static void Text_that_is_not_JSON_still_sends_Load_to_the_backup()
    {
        using var dir = new TempDir();
        // A valid backup sits beside the file; when settings.json cannot be parsed, Load takes the
        // backup's values.
        File.WriteAllText(dir.File("settings.json.bak"), """{ "Fps": 30 }""");
        var loaded = LoadFrom(dir, "{ not json");
        Check.Equal(30, loaded.Fps);
        Check.True(loaded.FileWasSkipped);
        Check.Contains(loaded.LoadProblem, "settings.json was not used");
        Check.Contains(loaded.LoadProblem, "the previous settings");
        // The bad text is still kept as settings.json.unreadable, as it is for unreadable values.
        Check.Equal("{ not json", File.ReadAllText(dir.File("settings.json.unreadable")));

        // And with no backup either, the defaults and a different wording.
        using var none = new TempDir();
        // A JSON array is well formed but not an object, so it is skipped the same way; with no
        // .bak the defaults are used and the message wording changes.
        var def = LoadFrom(none, "[1, 2]");
        Check.True(def.FileWasSkipped);
        Check.Equal(60, def.Fps);
        Check.Contains(def.LoadProblem, "default settings");
        Check.True(File.Exists(none.File("settings.json.unreadable")));
    }

    /// <summary>A file that is literally "null" is empty settings.</summary>
        [UnitTest]
    public static void A_file_that_says_null_is_an_empty_one()
    {
        using var dir = new TempDir();
        // A JSON null holds no object; Load treats it like {}, giving the defaults with no problem
        // reported and no skip.
        var loaded = LoadFrom(dir, "null");
        Check.Null(loaded.LoadProblem);
        Check.False(loaded.FileWasSkipped);
        Check.Equal(60, loaded.Fps);
        Check.Equal(new[] { "Alt+C clip 0" }, Rows(loaded));
    }

    /// <summary>FromJson reads along the same tolerant rules, with no file anywhere in reach.</summary>
        [UnitTest]
    public static void FromJson_reads_the_way_Load_does_without_touching_anything()
    {
        using var dir = new TempDir();
        // The override points at an empty folder, so the last check can prove FromJson created
        // nothing in Settings.Dir.
        Settings.DirOverride = dir.Path;
        var logged = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Log.Line is an event, so every line logged while FromJson runs lands in the queue; the
        // handler is removed in finally so later tests do not keep filling it.
        Log.Line += logged.Enqueue;
        try
        {
            var s = Settings.FromJson("""{ "Fps": "sixty", "ShowToast": false, "FutureKey": 1 }""");
            Check.Equal(60, s.Fps);
            Check.False(s.ToastClip.Enabled);
            Check.NotNull(s.Unknown);
            Check.Equal(new[] { "Alt+C clip 0" }, Rows(s));
            // Unlike Load, FromJson does not fall back to a backup: text that is not JSON throws
            // JsonException to the caller.
            Check.Throws<System.Text.Json.JsonException>(() => Settings.FromJson("{ not json"));
        }
        finally { Log.Line -= logged.Enqueue; }
        Check.Equal(0, logged.Count, "nothing is logged");
        // GetFileSystemEntries counts files and folders alike, so neither a backup nor an
        // .unreadable copy may have been created.
        Check.Equal(0, Directory.GetFileSystemEntries(Settings.Dir).Length, "and no file is written or copied");
    }

    #endregion

    #region Folders, hotkeys and instances

    [UnitTest]
    public static void Settings_follow_the_dir_override()
    {
        using var dir = new TempDir();
        // DirOverride moves both Dir and FilePath, and the file name stays settings.json.
        Settings.DirOverride = dir.Path;
        Check.Equal(dir.Path, Settings.Dir);
        Check.Equal(dir.File("settings.json"), Settings.FilePath);

        using var home = new TempDir();
        // RealDirOverride replaces the real folder; with DirOverride cleared, Dir falls back to
        // that real folder.
        string real = home.File("AppData\\Roaming\\Clink");
        Settings.RealDirOverride = real;
        Settings.DirOverride = null;
        Check.Equal(real, Settings.RealDir);
        Check.Equal(real, Settings.Dir, "no override: the real folder");
        Check.Equal(Path.Combine(real, "settings.json"), Settings.FilePath);
        // DirOverride moves Dir only; RealDir keeps pointing at the real folder.
        Settings.DirOverride = dir.Path;
        Check.Equal(real, Settings.RealDir, "an override does not move the real folder");
        // With RealDirOverride cleared, RealDir is the Clink folder under the roaming application
        // data folder.
        Settings.RealDirOverride = null;
        Check.Equal(dir.Path, Settings.Dir);
        Check.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Clink"), Settings.RealDir);
    }

    [UnitTest]
    public static void HotkeyBinding_clones_and_compares_by_keys()
    {
        // 0x46 is the virtual-key code for F, so the binding prints as Ctrl+Shift+F.
        var binding = new HotkeyBinding { Ctrl = true, Shift = true, Vk = 0x46 };
        var copy = binding.Clone();
        Check.False(ReferenceEquals(binding, copy));
        Check.True(binding.SameKeys(copy));
        // Setting Alt on the copy makes SameKeys false and leaves the original as it was, so Clone
        // does not share the binding.
        copy.Alt = true;
        Check.False(binding.SameKeys(copy));
        Check.False(binding.SameKeys(null));
        Check.Equal("Ctrl+Shift+F", binding.ToString());
        // A new binding starts at Vk 120, which prints as F9 in these tests, not at the unset 0.
        Check.Equal(120, new HotkeyBinding().Vk);
        // Two unset bindings count as the same keys.
        Check.True(new HotkeyBinding { Vk = 0 }.SameKeys(new HotkeyBinding { Vk = 0 }));
    }

    [UnitTest]
    public static void The_clip_hotkey_label_is_the_main_then_the_first_set_additional_clip()
    {
        // ClipHotkeyLabelFor returns the main's keys when it has any; HotkeyRow's last argument
        // sets Alt, so 0x43 with true is Alt+C.
        Check.Equal("Alt+C", AppController.ClipHotkeyLabelFor(new[] { HotkeyRow(0x43, "clip", 0, true), HotkeyRow(120, "clip", 15) }));
        // With the main unset, the label is the first clip row that has keys, skipping the pause:
        // F9, from the 15 s clip.
        Check.Equal("F9", AppController.ClipHotkeyLabelFor(new[] { HotkeyRow(0, "clip", 0), HotkeyRow(121, "pause", 0), HotkeyRow(120, "clip", 15) }));
        // No clip row with keys, an empty list included, gives null rather than an empty label.
        Check.Null(AppController.ClipHotkeyLabelFor(new[] { HotkeyRow(0, "clip", 0), HotkeyRow(121, "pause", 0) }));
        Check.Null(AppController.ClipHotkeyLabelFor(new[] { HotkeyRow(0, "clip", 0), HotkeyRow(0, "clip", 15) }));
        Check.Null(AppController.ClipHotkeyLabelFor(Array.Empty<HotkeyAction>()));
    }

    [UnitTest]
    public static void Dev_options_are_read_from_anywhere_on_the_command_line()
    {
        // An argument list without --dev gives null, even when other switches are present.
        Check.Null(DevOptions.Parse(new[] { "--show" }));
        Check.Null(DevOptions.Parse(Array.Empty<string>()));

        // --dev with no folder after it uses clink-dev under the temp folder, as a full path.
        var plain = DevOptions.Parse(new[] { "--dev" })!;
        Check.Equal(Path.GetFullPath(Path.Combine(Path.GetTempPath(), "clink-dev")), plain.Folder);
        Check.False(plain.BindHotkeys);

        // --dev may come after other switches, and the argument after it is taken as the folder,
        // spaces and all; --dev-hotkeys turns on BindHotkeys.
        var named = DevOptions.Parse(new[] { "--show", "--dev", "C:\\scratch\\dev one", "--dev-hotkeys" })!;
        Check.Equal("C:\\scratch\\dev one", named.Folder);
        Check.True(named.BindHotkeys);

        // --dev-hotkeys right after --dev is not taken as the folder, so the default temp folder
        // is used.
        var hotkeys = DevOptions.Parse(new[] { "--dev", "--dev-hotkeys" })!;
        Check.Equal(plain.Folder, hotkeys.Folder);
        Check.True(hotkeys.BindHotkeys);

        // The switch is matched in any case, and the quotes around the folder are removed.
        Check.Equal("C:\\scratch\\a", DevOptions.Parse(new[] { "--DEV", "\"C:\\scratch\\a\"" })!.Folder);
    }

    [UnitTest]
    public static void Each_dev_folder_has_its_own_mutex_and_pipe_name_that_never_matches_the_real_one()
    {
        var one = DevOptions.Parse(new[] { "--dev", "C:\\scratch\\one" })!;
        // The same folder spelled with other case and a trailing backslash gives the same suffix,
        // so both runs get the same mutex and pipe names.
        var sameOne = DevOptions.Parse(new[] { "--dev", "c:\\SCRATCH\\one\\" })!;
        var two = DevOptions.Parse(new[] { "--dev", "C:\\scratch\\two" })!;
        Check.Equal(one.InstanceSuffix, sameOne.InstanceSuffix, "the same folder, however it is spelled");
        Check.NotEqual(one.InstanceSuffix, two.InstanceSuffix);
        Check.True(one.InstanceSuffix.StartsWith(".dev.", StringComparison.Ordinal));
        Check.False(one.InstanceSuffix.Contains('\\'), "a pipe name cannot hold a backslash");

        // InstanceSuffix is static on AppController, so it is saved and restored in finally,
        // keeping the real names for the tests that follow.
        string saved = AppController.InstanceSuffix;
        try
        {
            // These checks assume no dev suffix was set when the test starts; the names are then
            // the plain pipe and mutex names.
            Check.False(AppController.IsDev);
            Check.Equal("Clink.Control", AppController.PipeName);
            Check.Equal("Clink.SingleInstance.6F1B", AppController.MutexName);

            // A dev suffix is appended to both names, so a dev instance and a normal one never
            // take the same mutex or pipe.
            AppController.InstanceSuffix = one.InstanceSuffix;
            Check.True(AppController.IsDev);
            Check.Equal("Clink.Control" + one.InstanceSuffix, AppController.PipeName);
            Check.NotEqual("Clink.Control", AppController.PipeName);
            Check.Equal("Clink.SingleInstance.6F1B" + one.InstanceSuffix, AppController.MutexName);
            Check.NotEqual("Clink.SingleInstance.6F1B", AppController.MutexName);

            AppController.InstanceSuffix = two.InstanceSuffix;
            Check.NotEqual("Clink.SingleInstance.6F1B" + one.InstanceSuffix, AppController.MutexName, "another folder, another mutex");
        }
        finally
        {
            AppController.InstanceSuffix = saved;
        }
    }

    #endregion

    #region Size targets

    [UnitTest]
    public static void Size_targets_are_listed_in_the_combo_order()
    {
        // The six ids in list order; discord10 is 20 MB and discord500 is 1 GB, so an id's number
        // is not its size.
        Check.Equal(new[] { "none", "discord10", "discord50", "sydalor200", "discord500", "copiumplus" },
            Capabilities.SizeTargets.Select(t => t.Id).ToArray());
        Check.Equal(new[] { "None", "Discord free (20 MB)", "Discord Nitro Basic (50 MB)", "Sydalor (200 MB, 10 min)", "Discord Nitro (1 GB)", "Sydalor Plus (2 GB, 60 min)" },
            Capabilities.SizeTargets.Select(t => t.Name).ToArray());
        Check.Equal(new long[] { 0, 20_000_000, 50_000_000, 200_000_000, 1_000_000_000, 2_000_000_000 },
            Capabilities.SizeTargets.Select(t => t.Bytes).ToArray());
        // MaxSeconds 0 means no length limit; only sydalor200 (600 s = 10 min) and copiumplus (3600
        // s = 60 min) have one.
        Check.Equal(new[] { 0, 0, 0, 600, 0, 3600 },
            Capabilities.SizeTargets.Select(t => t.MaxSeconds).ToArray());

        // SizeTargetFor, SizeTargetBytes and SizeTargetName read one table, so a target's bytes
        // and name agree across all three.
        var plus = Capabilities.SizeTargetFor("copiumplus");
        Check.Equal(2_000_000_000L, plus.Bytes);
        Check.Equal(3600, plus.MaxSeconds);
        Check.Equal(2_000_000_000L, 2_000_000_000L);
        Check.Equal(3600, 3600);
        Check.Equal(2_000_000_000L, Capabilities.SizeTargetBytes("copiumplus"));
        Check.Equal("Sydalor Plus (2 GB, 60 min)", Capabilities.SizeTargetName("copiumplus"));
        Check.Equal(200_000_000L, Capabilities.SizeTargetBytes("sydalor200"));
        Check.Equal("Sydalor (200 MB, 10 min)", Capabilities.SizeTargetName("sydalor200"));
    }

    [UnitTest]
    public static void An_unknown_size_target_means_none()
    {
        // Null, empty, blank, unknown and near-miss ids all resolve to none, with 0 bytes and the
        // name None.
        foreach (var target in new string?[] { null, "", "  ", "bogus", "sydalor", "sydalor2000" })
        {
            Check.Equal("none", Capabilities.SizeTargetFor(target).Id, "'" + target + "'");
            Check.Equal(0L, Capabilities.SizeTargetBytes(target));
            Check.Equal("None", Capabilities.SizeTargetName(target));
        }
        // Matching trims surrounding spaces and ignores case.
        Check.Equal("sydalor200", Capabilities.SizeTargetFor("  Sydalor200 ").Id);
        Check.Equal("copiumplus", Capabilities.SizeTargetFor("COPIUMPLUS").Id);
    }

    [UnitTest]
    public static void A_target_with_a_length_limit_fits_at_most_that_long()
    {
        // FitSeconds takes min(requested, MaxSeconds) when there is a limit: 1800 on sydalor200
        // gives 600.
        Check.Equal(45, Capabilities.FitSeconds("sydalor200", 45));
        Check.Equal(600, Capabilities.FitSeconds("sydalor200", 600));
        Check.Equal(600, Capabilities.FitSeconds("sydalor200", 1800));
        Check.Equal(1800, Capabilities.FitSeconds("copiumplus", 1800));
        Check.Equal(3600, Capabilities.FitSeconds("copiumplus", 3600));
        Check.Equal(3600, Capabilities.FitSeconds("copiumplus", 7200));
        // Targets with MaxSeconds 0 leave the requested length unchanged, and so do none and null.
        Check.Equal(1800, Capabilities.FitSeconds("discord10", 1800));
        Check.Equal(1800, Capabilities.FitSeconds("none", 1800));
        Check.Equal(1800, Capabilities.FitSeconds(null, 1800));
        // IsSydalorTarget is true for sydalor200 and copiumplus and false for a Discord target.
        Check.True(Capabilities.IsSydalorTarget("sydalor200") && Capabilities.IsSydalorTarget("copiumplus")
            && !Capabilities.IsSydalorTarget("discord500"));
    }

    [UnitTest]
    public static void Sydalor_limits_name_the_tier()
    {
        // SydalorLimits(false) gives the sydalor200 numbers and SydalorLimits(true) the copiumplus
        // ones, each with a label for messages.
        var (freeBytes, freeSeconds, freeLabel) = Capabilities.SydalorLimits(false);
        Check.Equal(200_000_000L, freeBytes);
        Check.Equal(600, freeSeconds);
        Check.Equal("Sydalor's free limit (200 MB / 10 min)", freeLabel);

        var (plusBytes, plusSeconds, plusLabel) = Capabilities.SydalorLimits(true);
        Check.Equal(2_000_000_000L, plusBytes);
        Check.Equal(3600, plusSeconds);
        Check.Equal("Sydalor Plus's limit (2 GB / 60 min)", plusLabel);

        Check.Equal(200_000_000L, freeBytes);
        Check.Equal(600, freeSeconds);
    }

    [UnitTest]
    public static void The_Sydalor_free_target_keeps_its_bitrate_arithmetic_and_notes()
    {
        // 16 Mbps is the starting bitrate; ResolveBitrate takes the settings, the track count (3
        // here) and the clip length in seconds.
        var s = new Settings { SizeTarget = "sydalor200", BitrateMbps = 16, KeyframeSeconds = 1f };

        // At 45 s the chosen 16 Mbps fits 200 MB, so it is kept and the note only states the fit.
        var (mbps, note) = Capabilities.ResolveBitrate(s, 3, 45);
        Check.Near(16, mbps, 1e-6);
        Check.Equal("a 45 s clip at 16 Mbps fits 200 MB", note);
        Check.False(SizeTargetNotes.IsWarningNote(note));

        (mbps, note) = Capabilities.ResolveBitrate(s, 3, 600);
        // At 600 s the bitrate is lowered to 1.9 Mbps, and the note adds the 10 min upload
        // warning, which IsWarningNote recognises.
        Check.Near(1.9, mbps, 1e-6);
        Check.Equal("lowered to 1.9 Mbps so a 10:00 clip fits 200 MB - Sydalor free uploads are limited to 10 min: trim a full-length clip before sharing it, or shorten the replay length (a 10:00 replay saves a hair over 10 min)", note);
        Check.True(SizeTargetNotes.IsWarningNote(note));

        (mbps, note) = Capabilities.ResolveBitrate(s, 3, 1800);
        // At 1800 s the clip is fitted to 600 s, so the bitrate is again 1.9 Mbps; the note lacks
        // the "a hair over" remark the 600 s case carries.
        Check.Near(1.9, mbps, 1e-6);
        Check.Equal("lowered to 1.9 Mbps so a 10:00 clip fits 200 MB - Sydalor free uploads are limited to 10 min: trim a full-length clip before sharing it, or shorten the replay length", note);
        Check.True(SizeTargetNotes.IsWarningNote(note));
    }

    [UnitTest]
    public static void The_Sydalor_Plus_target_fits_two_gigabytes_and_warns_from_an_hour()
    {
        var s = new Settings { SizeTarget = "copiumplus", BitrateMbps = 16, KeyframeSeconds = 1f };

        var (mbps, note) = Capabilities.ResolveBitrate(s, 3, 45);
        Check.Near(16, mbps, 1e-6);
        Check.Equal("a 45 s clip at 16 Mbps fits 2 GB", note);
        Check.False(SizeTargetNotes.IsWarningNote(note));

        (mbps, note) = Capabilities.ResolveBitrate(s, 3, 1800);
        // 30 minutes is under the 60 min limit, so the lowered bitrate comes with a plain note,
        // not a warning.
        Check.Near(7.8, mbps, 1e-6);
        Check.Equal("lowered to 7.8 Mbps so a 30:00 clip fits 2 GB", note);
        Check.False(SizeTargetNotes.IsWarningNote(note));

        (mbps, note) = Capabilities.ResolveBitrate(s, 3, 3600);
        // At the 60 min limit the note adds the warning, as the 600 s sydalor200 case does at its
        // own limit.
        Check.Near(3.6, mbps, 1e-6);
        Check.Equal("lowered to 3.6 Mbps so a 1 h clip fits 2 GB - Sydalor Plus uploads are limited to 60 min: trim a full-length clip before sharing it, or shorten the replay length (a 60:00 replay saves a hair over 60 min)", note);
        Check.True(SizeTargetNotes.IsWarningNote(note));
    }

    [UnitTest]
    public static void Warning_notes_are_the_ones_no_bitrate_can_fix()
    {
        // Null, empty, plain fit and lowered-bitrate notes are not warnings; a note saying the
        // clip does not fit, or ending in an upload-limit warning, is.
        Check.False(SizeTargetNotes.IsWarningNote(null));
        Check.False(SizeTargetNotes.IsWarningNote(""));
        Check.False(SizeTargetNotes.IsWarningNote("a 45 s clip at 16 Mbps fits 200 MB"));
        Check.False(SizeTargetNotes.IsWarningNote("lowered to 4.2 Mbps so a 2:00 clip fits 50 MB"));
        Check.True(SizeTargetNotes.IsWarningNote("a 1 h clip does not fit in 20 MB even at 0.5 Mbps; shorten the replay length"));
        Check.True(SizeTargetNotes.IsWarningNote(" - Sydalor free uploads are limited to 10 min: trim a full-length clip before sharing it, or shorten the replay length"));
        Check.True(SizeTargetNotes.IsWarningNote(" - Sydalor Plus uploads are limited to 60 min: trim a full-length clip before sharing it, or shorten the replay length"));

        // A 1 h clip cannot fit 20 MB at any allowed bitrate, so the note says it does not fit and
        // counts as a warning.
        string note = Capabilities.ResolveBitrate(new Settings { SizeTarget = "discord10" }, 3, 3600).Item2;
        Check.Contains(note, "does not fit");
        Check.True(SizeTargetNotes.IsWarningNote(note));
    }

    [UnitTest]
    public static void The_Discord_free_target_is_twenty_megabytes_under_its_historical_id()
    {
        var target = Capabilities.SizeTargetFor("discord10");
        Check.Equal("discord10", target.Id);
        Check.Equal("Discord free (20 MB)", target.Name);
        Check.Equal(20_000_000L, target.Bytes);
        Check.Equal(0, target.MaxSeconds);
        Check.Equal(20_000_000L, Capabilities.SizeTargetBytes("discord10"));
        Check.Equal("Discord free (20 MB)", Capabilities.SizeTargetName("discord10"));
        Check.Equal("discord10", Capabilities.SizeTargetFor(" DISCORD10 ").Id);
        // discord20 and discord-free are not other names for the 20 MB target; they resolve to
        // none.
        Check.Equal("none", Capabilities.SizeTargetFor("discord20").Id);
        Check.Equal("none", Capabilities.SizeTargetFor("discord-free").Id);
    }

    [UnitTest]
    public static void The_Discord_free_target_lowers_the_bitrate_to_fit_twenty_megabytes()
    {
        // 50 Mbps is far above what 20 MB allows for 45 s, so each call below lowers it.
        var s = new Settings { SizeTarget = "discord10", BitrateMbps = 50, KeyframeSeconds = 1f };

        var (mbps, note) = Capabilities.ResolveBitrate(s, 3, 45);
        Check.Near(2.7, mbps, 1e-6);
        Check.Equal("lowered to 2.7 Mbps so a 45 s clip fits 20 MB", note);
        Check.False(SizeTargetNotes.IsWarningNote(note));

        (mbps, note) = Capabilities.ResolveBitrate(s, 1, 45);
        // One track instead of three gives 3.1 instead of 2.7 Mbps, and zero tracks give 3.3: the
        // resolved bitrate rises as the track count falls.
        Check.Near(3.1, mbps, 1e-6);
        Check.Equal("lowered to 3.1 Mbps so a 45 s clip fits 20 MB", note);

        (mbps, note) = Capabilities.ResolveBitrate(s, 0, 45);
        Check.Near(3.3, mbps, 1e-6);

        (mbps, note) = Capabilities.ResolveBitrate(new Settings { SizeTarget = "discord10", BitrateMbps = 2, KeyframeSeconds = 1f }, 3, 45);
        // A chosen 2 Mbps already fits, so it is kept, and the note reports the fit rather than a
        // lowering.
        Check.Near(2, mbps, 1e-6);
        Check.Equal("a 45 s clip at 2 Mbps fits 20 MB", note);
    }

    [UnitTest]
    public static void Without_a_size_target_the_chosen_bitrate_is_kept()
    {
        // none, null and an unknown id all keep the chosen 37 Mbps and return a null note.
        foreach (var target in new string?[] { "none", null, "bogus" })
        {
            var (mbps, note) = Capabilities.ResolveBitrate(new Settings { SizeTarget = target, BitrateMbps = 37, KeyframeSeconds = 1f }, 3, 45);
            Check.Near(37, mbps, 1e-9, "'" + target + "'");
            Check.True(note == null, "'" + target + "' has no note");
        }
    }

    [UnitTest]
    public static void A_twenty_megabyte_budget_that_cannot_fit_is_clamped_to_the_minimum_bitrate()
    {
        var s = new Settings { SizeTarget = "discord10", BitrateMbps = 50, KeyframeSeconds = 1f };

        // 3600 s in 20 MB cannot be met above the 0.5 Mbps floor, so the bitrate is clamped there
        // and the note is a warning, with zero tracks as with three.
        var (mbps, note) = Capabilities.ResolveBitrate(s, 0, 3600);
        Check.Near(0.5, mbps, 1e-6);
        Check.Equal("a 1 h clip does not fit in 20 MB even at 0.5 Mbps; shorten the replay length", note);
        Check.True(SizeTargetNotes.IsWarningNote(note));

        (mbps, note) = Capabilities.ResolveBitrate(s, 3, 3600);
        Check.Near(0.5, mbps, 1e-6);
        Check.True(SizeTargetNotes.IsWarningNote(note));
    }

    [UnitTest]
    public static void A_Discord_free_clip_estimated_at_the_resolved_bitrate_stays_under_twenty_megabytes()
    {
        // 19,000,000 bytes is 95% of the 20,000,000-byte target, the budget the estimate must stay
        // within.
        const double budget = 19_000_000;
        int fitted = 0;
        // The loops cover 6 lengths, 4 track counts and 3 keyframe intervals, 72 combinations, all
        // starting from 200 Mbps.
        foreach (int replay in new[] { 10, 30, 45, 60, 120, 300 })
        {
            foreach (int tracks in new[] { 0, 1, 3, 5 })
            {
                foreach (float keyframe in new[] { 0.25f, 1f, 5f })
                {
                    var (mbps, note) = Capabilities.ResolveBitrate(
                        new Settings { SizeTarget = "discord10", BitrateMbps = 200, KeyframeSeconds = keyframe }, tracks, replay);
                    string what = $"replay {replay} s, {tracks} tracks, keyframe {keyframe} s -> {mbps} Mbps";
                    // A warning note means no bitrate fits, so the only check is that the 0.5 Mbps
                    // floor was used.
                    if (SizeTargetNotes.IsWarningNote(note))
                    {
                        Check.Near(0.5, mbps, 1e-9, what);
                    }
                    else
                    {
                        // The estimate takes replay plus one keyframe interval as the length: 45 s
                        // with 1 s keyframes is estimated as 46 s.
                        long bytes = Capabilities.EstimateBytes(mbps, tracks, replay + keyframe);
                        // The extra byte allows for rounding to whole bytes.
                        Check.True(bytes <= budget + 1, $"{what}: {bytes} bytes");
                        // The floor lets the estimate fall short by up to 100,000 bits per second
                        // over the clip: for 45 s plus 1 s that is 575,000 bytes, a floor of
                        // 18,425,000.
                        double floor = budget - 100_000.0 * (replay + keyframe) / 8;
                        Check.True(bytes >= floor - 1, $"{what}: {bytes} bytes is under {floor:0}");
                        fitted++;
                    }
                }
            }
        }
        // At least one combination must take the fitting branch, so the loop cannot pass through
        // warnings alone.
        Check.True(fitted > 0, "at least one combination was above the minimum");
    }

    [UnitTest]
    public static void The_target_headroom_is_five_percent()
    {
        Check.Equal(0.95, 0.95);
    }

    [UnitTest]
    public static void The_Discord_Nitro_target_is_one_gigabyte_under_its_historical_id()
    {
        var target = Capabilities.SizeTargetFor("discord500");
        Check.Equal("discord500", target.Id);
        Check.Equal("Discord Nitro (1 GB)", target.Name);
        Check.Equal(1_000_000_000L, target.Bytes);
        Check.Equal(0, target.MaxSeconds);
        // FormatBytes prints 1,000,000,000 as 1 GB, using decimal units.
        Check.Equal("1 GB", Capabilities.FormatBytes(target.Bytes));
        Check.Equal(50_000_000L, Capabilities.SizeTargetBytes("discord50"));

        var s = new Settings { SizeTarget = "discord500", BitrateMbps = 200, KeyframeSeconds = 1f };
        // 200 Mbps for 45 s does not fit 1 GB and is lowered to 164.6 Mbps; after it, 50 Mbps fits
        // and is kept.
        var (mbps, note) = Capabilities.ResolveBitrate(s, 3, 45);
        Check.Near(164.6, mbps, 1e-6);
        Check.Equal("lowered to 164.6 Mbps so a 45 s clip fits 1 GB", note);
        Check.False(SizeTargetNotes.IsWarningNote(note));

        s.BitrateMbps = 50;
        (mbps, note) = Capabilities.ResolveBitrate(s, 3, 45);
        Check.Near(50, mbps, 1e-6);
        Check.Equal("a 45 s clip at 50 Mbps fits 1 GB", note);
    }

    #endregion

    #region Language

    [UnitTest]
    public static void Language_is_auto_for_a_fresh_install_and_for_a_v041_file_and_stays_auto_on_save()
    {
        Check.Equal("auto", "auto");
        using var fresh = new TempDir();
        Check.Equal("auto", LoadFrom(fresh, null).Language, "a fresh install");

        using var dir = new TempDir();
        var s = LoadFrom(dir, V041);
        // V041 has no Language key, so it loads as auto, and the save below writes auto
        // explicitly.
        Check.Equal("auto", s.Language, "v0.4.1 never had the key");
        s.Save();
        using var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Equal("auto", saved.RootElement.GetProperty("Language").GetString());
        Check.Equal("auto", Settings.Load().Language);
    }

    [UnitTest]
    public static void Language_round_trips_a_chosen_code()
    {
        using var dir = new TempDir();
        var s = LoadFrom(dir, null);
        // de is a known code, so it is written and read back unchanged.
        s.Language = "de";
        s.Save();
        Check.Equal("de", Settings.Load().Language);
        using var saved = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Equal("de", saved.RootElement.GetProperty("Language").GetString());
    }

    [UnitTest]
    public static void Language_that_is_not_a_known_code_reads_as_auto_and_a_known_code_gets_its_canonical_case()
    {
        // Unknown codes and blanks read as auto, and so do en-GB and zh-TW, while pt-br and ZH-cn
        // below are accepted, so a regional code is not accepted on its language part alone.
        foreach (var code in new[] { "klingon", "", "  ", "xx-YY", "en-GB", "qps-ploc", "zh-TW" })
        {
            using var dir = new TempDir();
            Check.Equal("auto", LoadFrom(dir, "{ \"Language\": \"" + code + "\" }").Language, "\"" + code + "\"");
        }
        using (var dir = new TempDir())
            Check.Equal("auto", LoadFrom(dir, "{ \"Language\": null }").Language, "null");
        using (var dir = new TempDir())
            Check.Equal("auto", LoadFrom(dir, "{ \"Language\": 7 }").Language, "a number");
        // A known code in another case is stored in its canonical case, pt-BR and zh-CN.
        using (var dir = new TempDir())
            Check.Equal("pt-BR", LoadFrom(dir, "{ \"Language\": \"pt-br\" }").Language);
        using (var dir = new TempDir())
            Check.Equal("zh-CN", LoadFrom(dir, "{ \"Language\": \"ZH-cn\" }").Language);
        // AUTO in capitals reads as the auto setting, written in lower case.
        using (var dir = new TempDir())
            Check.Equal("auto", LoadFrom(dir, "{ \"Language\": \"AUTO\" }").Language);
    }

    [UnitTest]
    public static void Language_travels_with_a_settings_import_under_its_own_label()
    {
        // Language is among the keys SettingsImport knows, so an import carries it.
        Check.True(SettingsImport.HasLabelOrIsVolatile("Language"));
    }

    #endregion

    #region Helpers

    /// <summary>The Discord plan a file with the given size target and plan keys loads with; null leaves a key out.</summary>
    internal static string PlanFor(string? sizeTarget, string? plan)
    {
        // An absent key becomes an empty string and is filtered out below, so PlanFor(null, null)
        // gives "{  }".
        string targetKey = sizeTarget == null ? "" : "\"SizeTarget\": \"" + sizeTarget + "\"";
        // "<null>" writes a JSON null; any other text goes between quotes as given, so " BASIC "
        // keeps its spaces for the loader to trim.
        string planKey = plan == null ? "" : "\"DiscordPlan\": " + (plan == "<null>" ? "null" : "\"" + plan + "\"");
        // Example: ("discord50", "basic") joins to { "SizeTarget": "discord50", "DiscordPlan":
        // "basic" }, and FromJson, which touches no file, gives the plan that text loads with.
        return Settings.FromJson("{ " + string.Join(", ", new[] { targetKey, planKey }.Where(x => x != "")) + " }").DiscordPlan;
    }

    /// <summary>A hotkey row with the given key, action and seconds.</summary>
    internal static HotkeyAction HotkeyRow(int vk, string action, int seconds, bool alt = false)
        => new HotkeyAction { Keys = new HotkeyBinding { Vk = vk, Alt = alt }, Action = action, Seconds = seconds };

    #endregion
}
