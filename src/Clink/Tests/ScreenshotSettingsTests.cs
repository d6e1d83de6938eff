using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Clink.Screenshots;
using Clink.Services;

namespace Clink.Tests;

/// <summary>The screenshot settings of schema 3: what a new install starts with, how values that make no sense are
/// put back on load, the PrintScreen hotkeys that are seeded once and announced once, the dev-instance isolation
/// of the screenshots folder, and the import report. The file-migration cases drive the real loader at a scratch
/// folder; the import cases drive the real FromJson/Differences. None of it touches the tray's settings.json.</summary>
internal static class ScreenshotSettingsTests
{
    // The schema-3 file an existing install carries: the default main hotkey, one user binding, nothing seeded.
    private const string SchemaThreeFile = """
        { "SchemaVersion": 3, "Hotkeys": [
            { "Keys": { "Alt": true, "Vk": 67 }, "Action": "clip", "Seconds": 0 },
            { "Keys": { "Shift": true, "Vk": 120 }, "Action": "clip", "Seconds": 30 } ] }
        """;

    private static Settings LoadFrom(TempDir dir, string? json)
    {
        // DirOverride is static too, so every later Settings.Load() and Save() in the same test
        // reads and writes this folder until the next LoadFrom.
        Settings.DirOverride = dir.Path;
        // SeedDefaults is static and another test may have turned it off; setting it here keeps
        // each load independent of test order.
        Settings.SeedDefaults = true;                                            // Load still seeds PrintScreen rows
        // With null no file is written, so the folder stays empty and Load sees a first start.
        if (json is not null) File.WriteAllText(dir.File("settings.json"), json);  // null: a fresh install
        return Settings.Load();
    }

    // "key action seconds" rows, the way the assertions below read them.
    private static string[] Rows(Settings s)
        => s.Hotkeys.Select(h => $"{(h.Keys.Vk > 0 ? h.Keys.ToString() : "unset")} {h.Action} {h.Seconds}").ToArray();

    // ----- the grounding: a schema-3 file keeps its schema AND gets the PrintScreen rows --------------------

    [UnitTest]
    public static void The_schema_is_still_3_because_the_default_hotkeys_are_seeded_not_migrated()
    {
        // Why not schema 4: appending rows to an existing list is a safe file update (seeding is idempotent and
        // only adds), so the screenshot hotkeys needed no migration copy. This pins the decision: a schema-3 file
        // loads as 3 with the rows appended, and is saved back as 3.
        Check.Equal(3, SettingsSchema.Version);
        using TempDir dir = new();
        // The file states schema 3, so Load must neither raise nor lower the version while
        // appending the seeded rows.
        Settings loaded = LoadFrom(dir, SchemaThreeFile);
        Check.Equal(3, loaded.SchemaVersion);
        loaded.Save();
        using JsonDocument parsed = JsonDocument.Parse(File.ReadAllText(dir.File("settings.json")));
        Check.Equal(3, parsed.RootElement.GetProperty(nameof(Settings.SchemaVersion)).GetInt32());
        // The pre-v3 copy is written only for older schemas; its absence shows seeding is not
        // treated as a schema migration.
        Check.False(File.Exists(dir.File("settings.pre-v3.json")), "a schema-3 file is not an older file: no pre-v3 copy");
    }

    // ----- defaults: everything on ----------------------------------------------------------------------

    [UnitTest]
    public static void The_screenshot_settings_start_on()
    {
        // FromJson with an empty object gives every default after normalizing, the same starting
        // point Load gives a new install.
        Settings s = Settings.FromJson("{}");
        Check.True(s.ScreenshotsEnabled, "the master switch");
        Check.Null(s.ScreenshotsFolder);
        Check.Equal("none", s.ScreenshotMode);
        Check.True(s.ScreenshotCopyImage);
        Check.True(s.ScreenshotLoupe);
        Check.True(s.ToastScreenshot.Enabled);
        Check.Equal(6, s.ToastScreenshot.Seconds);
        // FromJson seeds rows but does not record the offer; the record is kept by Load alone.
        Check.Equal(0, s.SeededHotkeyDefaults.Count);
        Check.Equal("none", new Settings().ScreenshotMode, "a fresh Settings object agrees");
    }

    [UnitTest]
    public static void Normalize_puts_screenshot_settings_that_make_no_sense_back_to_their_defaults()
    {
        using TempDir dir = new();
        // Four bad values in one file: an unknown mode, a blank folder, and two null objects that
        // must be rebuilt rather than left null.
        Settings unknownMode = LoadFrom(dir, """{ "ScreenshotMode": "sideways", "ScreenshotsFolder": "   ", "ToastScreenshot": null, "SeededHotkeyDefaults": null }""");
        Check.Equal("none", unknownMode.ScreenshotMode, "an unknown mode");
        Check.Null(unknownMode.ScreenshotsFolder, "blank = the default folder");
        Check.True(unknownMode.ToastScreenshot.Enabled);
        Check.Equal(6, unknownMode.ToastScreenshot.Seconds);
        Check.NotNull(unknownMode.SeededHotkeyDefaults);
        // A known mode is kept whatever its case or spacing.
        Check.Equal("after", LoadFrom(dir, """{ "ScreenshotMode": " After " }""").ScreenshotMode, "known modes are kept, tidied");
        Check.Equal("none", LoadFrom(dir, """{ "ScreenshotMode": "" }""").ScreenshotMode);
        Check.Equal("none", LoadFrom(dir, """{ "ScreenshotMode": null }""").ScreenshotMode);
        Check.Equal("E:\\Shots", LoadFrom(dir, """{ "ScreenshotsFolder": "E:\\Shots" }""").ScreenshotsFolder);
        Check.False(LoadFrom(dir, """{ "ScreenshotsEnabled": false }""").ScreenshotsEnabled, "the switch is kept");
    }

    [UnitTest]
    public static void Normalize_drops_a_screenshots_folder_that_is_not_a_full_path()
    {
        // Both places a folder is cleaned: the settings.json load and the settings copy a folder import brings in
        // (FromJson — which is not a Load). A relative screenshots folder would steer a screenshot somewhere
        // without saying so.
        using TempDir dir = new();
        // "C:Shots" and "C:" name a drive but not a root, so they are relative to that drive's
        // current folder and count as not full paths.
        foreach (string relative in new[] { "Shots", "..\\Shots", "\\Shots", "C:Shots", "C:" })
        {
            // Each backslash is doubled so the JSON string decodes back to the relative path under
            // test.
            string json = "{ \"ScreenshotsFolder\": \"" + relative.Replace("\\", "\\\\") + "\" }";
            Check.Null(LoadFrom(dir, json).ScreenshotsFolder, $"'{relative}' from settings.json");
            Check.Null(Settings.FromJson(json).ScreenshotsFolder, $"'{relative}' from an imported copy");
        }

        // A full local path and a UNC one are Windows paths and stay; FolderFor uses them.
        Check.Equal("D:\\Shots", Settings.FromJson("{ \"ScreenshotsFolder\": \"D:\\\\Shots\" }").ScreenshotsFolder);
        // Four escaped backslashes in C# give two in JSON, which decode to the single leading pair
        // of a UNC path.
        Check.Equal("\\\\nas\\share\\Shots", Settings.FromJson("{ \"ScreenshotsFolder\": \"\\\\\\\\nas\\\\share\\\\Shots\" }").ScreenshotsFolder,
            "a UNC path is a full path");
        Settings kept = Settings.FromJson("{ \"ScreenshotsFolder\": \"Shots\", \"ClipsFolder\": \"D:\\\\Clips\" }");
        // The relative folder was dropped, so FolderFor falls back to a "Screenshots" folder under
        // ClipsFolder.
        Check.Equal("D:\\Clips\\Screenshots", ScreenshotService.FolderFor(kept), "the default instead");
    }

    // ----- taking a key that was idle, once; never twice ------------------------------------------------

    [UnitTest]
    public static void A_fresh_install_and_an_existing_file_get_a_PrintScreen_screenshot_row_once()
    {
        using TempDir dir = new();

        // A fresh install: no file. The rows are seeded and recorded.
        Settings fresh = LoadFrom(dir, null);
        Check.Equal(new[] { "Alt+C clip 0", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(fresh));
        Check.Equal(new[] { "screenshot", "screenshot-edit-last" }, fresh.SeededHotkeyDefaults.ToArray());
        // Migrated tells the caller to save, which is how the record reaches the file and stops a
        // second seeding.
        Check.True(fresh.Migrated, "so the caller saves it");

        // The second run finds the record and changes nothing — the settings stay the user's.
        fresh.Save();
        // No LoadFrom here: DirOverride still points at the same folder, so this reads the file
        // just saved.
        Settings second = Settings.Load();
        Check.Equal(new[] { "Alt+C clip 0", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(second), "a second load adds nothing");
        Check.False(second.Migrated, "and has nothing to save");

        // An existing file, written by a build that took no native keys: the user's bindings come first
        // untouched, and the main hotkey is left alone — it is not unset, so there is nothing to set up.
        using TempDir older = new();
        Settings old = LoadFrom(older, SchemaThreeFile);
        Check.Equal(new[] { "Alt+C clip 0", "Shift+F9 clip 30", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(old),
            "appended after the user's rows; the main is untouched");
        Check.True(old.Migrated);
        // The existing main binding stays, so neither main-hotkey notice is raised.
        Check.False(old.MainHotkeyAssigned || old.MainHotkeyNeedsSetup, "no main-hotkey notice");
        old.Save();
        Check.Equal(Rows(old), Rows(Settings.Load()));
    }

    // The same file loaded with seeding off: what the hotkey model alone makes of it.
    private static Settings LoadUnseeded(TempDir dir, string json)
    {
        Settings.DirOverride = dir.Path;
        // Seeding off gives the rows the hotkey model alone produces, which the seeded load in the
        // caller is compared against.
        Settings.SeedDefaults = false;
        File.WriteAllText(dir.File("settings.json"), json);
        try
        {
            return Settings.Load();
        }
        finally
        {
            // The static switch is restored in a finally block, so a failing load cannot leave
            // seeding off for every test that runs after this one.
            Settings.SeedDefaults = true;
        }
    }

    // A settings.json of an older schema keeps the hotkey-model migration exactly as before (its notice, the
    // pre-v3 copy); and on top of it the native keys are taken once.
    [UnitTest]
    public static void Older_schema_files_keep_their_main_hotkey_rules_and_get_the_PrintScreen_row_after_them()
    {
        (string What, string Json, string[] Expected)[] cases =
        {
            ("schema 1", """{ "Hotkey": { "Ctrl": true, "Vk": 120 } }""",
                new[] { "Ctrl+F9 clip 0", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }),
            ("schema 2, promoted", """{ "Hotkeys": [ { "Keys": { "Shift": true, "Vk": 120 }, "Action": "clip", "Seconds": 30 }, { "Keys": { "Ctrl": true, "Vk": 121 }, "Action": "clip", "Seconds": 0 } ] }""",
                new[] { "Ctrl+F10 clip 0", "Shift+F9 clip 30", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }),
            ("schema 2, assigned", """{ "Hotkeys": [ { "Keys": { "Shift": true, "Vk": 120 }, "Action": "clip", "Seconds": 30 } ] }""",
                new[] { "Alt+C clip 0", "Shift+F9 clip 30", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }),
            // Unset main: no default was written; the notice still fires, and the screenshot rows are still seeded.
            ("schema 2, needs setup", """{ "Hotkeys": [ { "Keys": { "Alt": true, "Vk": 67 }, "Action": "pause", "Seconds": 0 } ] }""",
                new[] { "unset clip 0", "Alt+C pause 0", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" })
        };

        foreach ((string what, string json, string[] expected) in cases)
        {
            // What the hotkey model alone gives this file: Load must add on top of it and never differently —
            // its rows first, the take-over after them.
            using TempDir layout = new();
            // A separate folder keeps the unseeded load's save and pre-v3 copy apart from the
            // seeded one.
            Settings seededOnly = LoadUnseeded(layout, json);

            using TempDir dir = new();
            Settings m = LoadFrom(dir, json);
            Check.Equal(expected, Rows(m), what);
            // Rebuilds the same "key action seconds" text as Rows, then appends the two seeded
            // rows, so seeding must only add at the end and never reorder or alter the model's
            // rows.
            Check.Equal(seededOnly.Hotkeys.Select(h => $"{(h.Keys.Vk > 0 ? h.Keys.ToString() : "unset")} {h.Action} {h.Seconds}")
                .Concat(new[] { "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }).ToArray(), Rows(m),
                $"{what}: the hotkey model's rows, then the PrintScreen rows");
            // Seeding must not change either main-hotkey flag; the tuple compares both in one
            // assertion.
            Check.Equal((seededOnly.MainHotkeyAssigned, seededOnly.MainHotkeyNeedsSetup), (m.MainHotkeyAssigned, m.MainHotkeyNeedsSetup),
                $"{what}: the main-hotkey notices are unchanged");
            Check.True(m.SchemaMigrated && m.Migrated, $"{what}: an older file is migrated");
            Check.Equal(new[] { "screenshot", "screenshot-edit-last" }, m.AddedHotkeyDefaults.ToArray(), what);
            Check.NotNull(AppController.SeededHotkeyNotice(m), $"{what}: the user is told about PrintScreen");

            m.Save();
            string copy = dir.File("settings.pre-v3.json");
            Check.True(File.Exists(copy), $"{what}: the old file is kept");
            // The pre-v3 copy holds the file byte for byte as the user had it, not a re-serialized
            // version.
            Check.Equal(json, File.ReadAllText(copy), $"{what}: as it was");
            Settings second = Settings.Load();
            Check.Equal(expected, Rows(second), $"{what}: a second load changes nothing");
            Check.False(second.Migrated, what);
            // The notice comes from what this load added, so a load that added nothing has nothing
            // to announce.
            Check.Null(AppController.SeededHotkeyNotice(second), $"{what}: told once");
            second.Save();
            // A second Save must not overwrite the copy with the already migrated file, or the
            // user's original would be lost.
            Check.Equal(json, File.ReadAllText(copy), $"{what}: the copy is written once and never replaced");
        }
    }

    [UnitTest]
    public static void Taking_over_PrintScreen_is_announced_once_and_the_log_reason_is_told_apart()
    {
        using TempDir dir = new();
        // A schema-3 file with a free PrintScreen gets both rows, so the notice names the plain
        // screenshot key.
        Settings taken = LoadFrom(dir, SchemaThreeFile);
        Check.Equal("PrintScreen now takes a Clink screenshot — change it under Capture → Hotkeys",
            AppController.SeededHotkeyNotice(taken));
        Check.True(taken.Migrated, "saved once");
        // Migrated asks for a save, while SchemaMigrated drives the pre-v3 copy and the log
        // reason; seeding sets only the first.
        Check.False(taken.SchemaMigrated, "but it is no schema migration: the log says the defaults were offered");
        Check.Equal(new[] { "screenshot", "screenshot-edit-last" }, taken.OfferedHotkeyDefaults.ToArray());
        taken.Save();
        Check.Null(AppController.SeededHotkeyNotice(Settings.Load()), "not again on the next start");

        // A user who had PrintScreen their own way for recording: both are offered, only the free key is
        // added, and the announcement names what actually changed.
        using TempDir second = new();
        Settings half = LoadFrom(second, """
            { "SchemaVersion": 3, "Hotkeys": [
                { "Keys": { "Alt": true, "Vk": 67 }, "Action": "clip", "Seconds": 0 },
                { "Keys": { "Vk": 44 }, "Action": "record", "Seconds": 0 } ] }
            """);
        Check.Equal(new[] { "screenshot", "screenshot-edit-last" }, half.OfferedHotkeyDefaults.ToArray(), "offered");
        // Offered records every default considered; Added holds only those whose key was free and
        // that were actually inserted.
        Check.Equal(new[] { "screenshot-edit-last" }, half.AddedHotkeyDefaults.ToArray(), "but PrintScreen was theirs; Shift+PrintScreen was free");
        Check.Equal("Shift+PrintScreen now edits your last Clink screenshot — change it under Capture → Hotkeys",
            AppController.SeededHotkeyNotice(half), "only the key that was taken is announced");

        // Screenshots switched off: the keys are still seeded (they are free), and the notice stays silent the
        // way the screenshot feature is.
        using TempDir third = new();
        Settings off = LoadFrom(third, SchemaThreeFile);
        Check.Equal(new[] { "screenshot", "screenshot-edit-last" }, off.AddedHotkeyDefaults.ToArray(), "seeded as before");
        // The flag is flipped after loading to show the notice checks the master switch at the
        // time it is asked, not at seeding.
        off.ScreenshotsEnabled = false;
        Check.Null(AppController.SeededHotkeyNotice(off), "tools off: no notice");
    }

    [UnitTest]
    public static void A_PrintScreen_binding_the_user_already_has_is_respected_and_the_offer_is_still_recorded()
    {
        // Their PrintScreen already does something else: the screenshot key does not get PrintScreen — but the
        // offer is recorded either way, while the Shift+PrintScreen half is still seeded.
        using TempDir dir = new();
        Settings taken = LoadFrom(dir, """
            { "SchemaVersion": 3, "Hotkeys": [
                { "Keys": { "Alt": true, "Vk": 67 }, "Action": "clip", "Seconds": 0 },
                { "Keys": { "Vk": 44 }, "Action": "record", "Seconds": 0 } ] }
            """);
        Check.Equal(new[] { "Alt+C clip 0", "PrintScreen record 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(taken),
            "their PrintScreen stays what it was");
        // The record holds both names even though only one row was added; that record is what
        // stops PrintScreen being offered again once freed.
        Check.Equal(new[] { "screenshot", "screenshot-edit-last" }, taken.SeededHotkeyDefaults.ToArray(),
            "offered once, even though it could not be added");

        taken.Hotkeys.RemoveAt(1);     // they deleted theirs
        taken.Save();
        // After RemoveAt(1) the user's binding is gone and PrintScreen is free, yet the reload
        // adds nothing because the record already names "screenshot".
        Check.Equal(new[] { "Alt+C clip 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(Settings.Load()),
            "freeing the key later does not bring the offer back");
    }

    [UnitTest]
    public static void A_screenshot_row_the_user_has_on_other_keys_is_enough()
    {
        // "User in the list" is by action, not by key: a row with the same action on a different key means no
        // second screenshot row is added.
        using TempDir dir = new();
        Settings kept = LoadFrom(dir, """
            { "SchemaVersion": 3, "Hotkeys": [
                { "Keys": { "Alt": true, "Vk": 67 }, "Action": "clip", "Seconds": 0 },
                { "Keys": { "Ctrl": true, "Vk": 44 }, "Action": "Screenshot", "Seconds": 0 } ] }
            """);
        // The action match ignores case: "Screenshot" counts as the seeded "screenshot" action, so
        // no second row is added.
        Check.Equal(new[] { "Alt+C clip 0", "Ctrl+PrintScreen Screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(kept),
            "no second screenshot row");
        Check.Equal(2, kept.SeededHotkeyDefaults.Count);
    }

    // ----- deleting a screenshot row is settable, and stays set ------------------------------------------

    [UnitTest]
    public static void A_deleted_screenshot_row_stays_deleted_across_restarts()
    {
        using TempDir dir = new();
        // Two rows from the file plus the two seeded ones.
        Settings first = LoadFrom(dir, SchemaThreeFile);
        Check.Equal(4, first.Hotkeys.Count);

        // Removes index 2 and 3, the two seeded rows appended after the user's two rows.
        first.Hotkeys.RemoveRange(2, 2);     // the user removes both screenshot keys
        first.Save();

        // Every later start finds the record — nothing is added, nothing is written, so the deletion survives
        // every restart.
        for (int restart = 0; restart < 3; restart++)
        {
            Settings loaded = Settings.Load();
            Check.Equal(new[] { "Alt+C clip 0", "Shift+F9 clip 30" }, Rows(loaded), $"restart {restart + 1}");
            Check.False(loaded.Migrated);
            loaded.Save();
        }

        // And the record is what keeps the seeding from coming back: with it, only the record decides.
        Settings withRecord = LoadFrom(dir, SchemaThreeFile.Replace("\"SchemaVersion\": 3,",
            "\"SchemaVersion\": 3, \"SeededHotkeyDefaults\": [\"screenshot\", \"screenshot-edit-last\"],"));
        Check.Equal(2, withRecord.Hotkeys.Count);
        Check.False(withRecord.Migrated, "nothing changed, nothing to save");

        // A partial record: only the action left out of it is seeded, so each default is tracked
        // by its own name.
        Settings halfRecord = LoadFrom(dir, SchemaThreeFile.Replace("\"SchemaVersion\": 3,",
            "\"SchemaVersion\": 3, \"SeededHotkeyDefaults\": [\"screenshot\"],"));
        Check.Equal(new[] { "Alt+C clip 0", "Shift+F9 clip 30", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(halfRecord),
            "edit-last is added, screenshot is not");
        Check.Equal(new[] { "screenshot-edit-last" }, halfRecord.AddedHotkeyDefaults.ToArray());
        Check.True(halfRecord.Migrated, "saved once");
    }

    [UnitTest]
    public static void Seeding_is_part_of_Load_and_of_the_import_comparison_but_not_of_Normalize()
    {
        // Tested directly: Normalize leaves a settings object with only the main hotkey, while FromJson (seeding
        // on) brings the rows, and with seeding off it does not.
        Settings.SeedDefaults = true;
        Settings host = new();
        // Normalize is called directly to show the cleaning step alone does no seeding; seeding
        // belongs to Load and FromJson.
        host.Normalize();
        Check.Equal(new[] { "Alt+C clip 0" }, Rows(host), "Normalize alone adds nothing");
        Check.Equal(new[] { "Alt+C clip 0", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(Settings.FromJson("{}")),
            "FromJson reads a copy as Load would");
        // SeedDefaults is left off when this test ends, and later tests that depend on it set it
        // again themselves.
        Settings.SeedDefaults = false;
        Check.Equal(new[] { "Alt+C clip 0" }, Rows(Settings.FromJson("{}")));
    }

    [UnitTest]
    public static void The_screenshot_hotkey_survives_a_save_and_a_load_with_its_action_text()
    {
        // The round trip a settings.json takes: the action persists as its own text and the screenshot settings
        // come back as they were saved.
        using TempDir dir = new();
        // A fresh install, so the saved file holds the seeded rows and the offer record too.
        Settings first = LoadFrom(dir, null);
        first.ScreenshotsEnabled = false;
        first.ScreenshotMode = "after";
        first.ScreenshotsFolder = "E:\\Shots";
        first.ScreenshotLoupe = false;
        first.Save();

        Settings loaded = Settings.Load();
        Check.Equal(new[] { "Alt+C clip 0", "PrintScreen screenshot 0", "Shift+PrintScreen screenshot-edit-last 0" }, Rows(loaded));
        Check.False(loaded.ScreenshotsEnabled);
        Check.Equal("after", loaded.ScreenshotMode);
        Check.Equal("E:\\Shots", loaded.ScreenshotsFolder);
        Check.False(loaded.ScreenshotLoupe);
        // A setting not touched before saving comes back at its default.
        Check.True(loaded.ScreenshotCopyImage);
    }

    // A dev instance runs against a scratch folder: a screenshots folder outside it is put back to the default,
    // and the log line says so without naming the real path.
    [UnitTest]
    public static void A_dev_instance_does_not_keep_a_screenshots_folder_outside_its_own_folder()
    {
        using TempDir scratch = new();
        DevOptions dev = DevOptions.Parse(new[] { "--dev", scratch.Path });
        Settings s = Settings.FromJson("{}");
        s.ScreenshotsFolder = "C:\\Users\\Someone\\Pictures\\Shots";

        // Isolate returns the log lines for what it changed; they are joined into one string so
        // the checks can search all of them at once.
        string said = string.Join("; ", dev.Isolate(s));
        Check.Null(s.ScreenshotsFolder, "back to the default, which is inside the (redirected) clips folder");
        Check.Contains(said, "screenshots folder");
        // The log must not repeat the replaced folder, so no part of the path outside the scratch
        // folder shows up.
        Check.DoesNotContain(said, "Pictures", "no path of the real world in the log line");
        // The dev instance redirects the clips folder into the scratch folder, so the default
        // screenshots folder ends up there too.
        Check.Equal(Path.Combine(scratch.Path, "clips", "Screenshots"), ScreenshotService.FolderFor(s));

        // A folder of the scratch's own is no conflict and stays.
        s.ScreenshotsFolder = Path.Combine(scratch.Path, "my shots");
        // The result is ignored here; only the folder being kept matters.
        dev.Isolate(s);
        Check.Equal(Path.Combine(scratch.Path, "my shots"), s.ScreenshotsFolder, "a folder of its own is kept");

        Settings untouched = Settings.FromJson("{}");    // the default folder: nothing to say
        Check.False(string.Join("; ", dev.Isolate(untouched)).Contains("screenshots folder"), "nothing to say when it was the default");
        Check.Null(untouched.ScreenshotsFolder);
    }

    // ----- the import report -----------------------------------------------------------------------------

    private static string Json(Action<Settings>? change = null)
    {
        // Starts from the parsed defaults so both sides of a comparison share every value except
        // the one the change sets.
        Settings s = Settings.FromJson("{}");
        change?.Invoke(s);
        return s.ToJson();
    }

    [UnitTest]
    public static void Import_names_a_changed_screenshot_setting_screenshots_and_the_toast_alerts()
    {
        foreach (Action<Settings> change in new Action<Settings>[]
        {
            s => s.ScreenshotsEnabled = false,
            s => s.ScreenshotsFolder = "E:\\Shots",
            s => s.ScreenshotMode = "after",
            s => s.ScreenshotCopyImage = false,
            s => s.ScreenshotLoupe = false,
        })
        {
            // Each of these settings alone must give exactly the one "screenshots" group, nothing
            // more.
            Check.Equal(new[] { "screenshots" }, SettingsImport.Differences(Json(null), Json(change)).ToArray());
        }

        // The editor's settings change no group in the report.
        Check.Equal(0, SettingsImport.Differences(Json(null), Json(s =>
        {
            s.ScreenshotEditor.Width = 9;
            s.ScreenshotEditor.TextBackdrop = "box";
        })).Count());
        Check.Equal(new[] { "alerts" }, SettingsImport.Differences(Json(null), Json(s => s.ToastScreenshot.Seconds = 12)).ToArray());
        Check.Equal(new[] { "alerts" }, SettingsImport.Differences(Json(null), Json(s => s.ToastScreenshot.Enabled = false)).ToArray());
        // The offer record says which defaults were tried, not what the user chose, so an import
        // that differs only there reports nothing.
        Check.Equal(0, SettingsImport.Differences(Json(null), Json(s => s.SeededHotkeyDefaults.Add("screenshot"))).Count,
            "which defaults were offered says nothing");
        // The result follows the label order, not the order the settings were changed in.
        Check.Equal(new[] { "alerts", "screenshots" },
            SettingsImport.Differences(Json(null), Json(s => { s.ScreenshotLoupe = false; s.ToastScreenshot.Seconds = 2; })).ToArray(), "listed in the label order");
    }

    [UnitTest]
    public static void Every_setting_a_file_can_hold_has_an_import_label_or_is_volatile()
    {
        // Every public instance property that CAN appear in a settings.json has a settings-group label, or is
        // declared volatile. A new setting without one would be invisible in an import's report — silent, which
        // is exactly what the groups exist to prevent.
        List<string> present = typeof(Settings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && p.SetMethod!.IsPublic && p.GetIndexParameters().Length == 0
                && p.GetCustomAttribute<JsonIgnoreAttribute>() is not { Condition: JsonIgnoreCondition.Always }
                && !p.IsDefined(typeof(JsonExtensionDataAttribute), inherit: true))
            .Select(p => p.Name).ToList();

        // If the binding flags or filter matched nothing, the label check below would pass on an
        // empty list; the lower bound guards against that.
        Check.True(present.Count > 40, $"found {present.Count} settings");  // a reflection accident would pass every assertion below
        Check.True(present.Contains(nameof(Settings.ScreenshotsFolder)) && present.Contains(nameof(Settings.ToastScreenshot)),
            "the screenshot settings are among them");
        Check.Equal(Array.Empty<string>(),
            present.Where(n => !SettingsImport.HasLabelOrIsVolatile(n)).ToArray(), "settings with no label");
        // An unknown key has no label and is not volatile, so it is reported in the catch-all
        // group.
        Check.False(SettingsImport.HasLabelOrIsVolatile("FutureKey"), "a key this version does not know is \"other settings\"");
    }
}
