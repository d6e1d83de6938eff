using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// <c>--dev</c> may point a second running copy at another settings folder, so it must be able to do
/// nothing that leaks into the installed one.
/// </summary>
internal static class DevModeTests
{
    /// <summary>Parses <paramref name="args"/>, which has to be rejected; the rejection message.</summary>
    private static string Problem(params string[] args) =>
        Check.Throws<ArgumentException>(() => DevOptions.Parse(args)).Message;

    /// <summary>Parses <c>--dev &lt;folder&gt;</c> plus <paramref name="more"/>.</summary>
    private static DevOptions Dev(TempDir dir, params string[] more) =>
        DevOptions.Parse([.. new[] { "--dev", dir.Path }, .. more]);

    // ---------------------------------------------------------------- the command line ----

    [UnitTest]
    public static void A_mistake_in_a_dev_switch_is_an_error_not_a_normal_start()
    {
        // Each of these is the thing someone would type: dropping the "s", guessing the shape of another
        // switch, or putting the hyphen in the wrong place. None of them may silently mean "normal start".
        Check.Contains(Problem("--dev-hotkeys"), "--dev");
        Check.Contains(Problem("--dev-record"), "--dev");
        Check.Contains(Problem("--dev-token"), "--dev");
        Check.Contains(Problem("--dev-accept-import"), "--dev");
        // Another packages folder only belongs with --dev; on its own it is a mistake, not a "normal start".
        Check.Contains(Problem("--packages-root", "D:\\x"), "--dev");
        Check.Contains(Problem("--DEV-HOTKEYS"), "--dev");
        // A near-miss after a valid --dev is still rejected, and the message names the bad switch
        // itself.
        Check.Contains(Problem("--dev", "C:\\d", "--dev-hotkey"), "--dev-hotkey");
        Check.Contains(Problem("--devv"), "--devv");
        // The colon form is taken as an unknown switch, not as a path.
        Check.Contains(Problem("--dev:C:\\d"), "--dev:C:"); // a colon is not how path switches are written
        // One copy of Clink has one folder: silently using the first one is how an experiment ends up
        // in the real settings.
        Check.Contains(Problem("--dev", "C:\\a", "--dev", "C:\\b"), "more than once");
        // The space and = forms count as the same switch for the duplicate check.
        Check.Contains(Problem("--dev", "C:\\a", "--dev=C:\\b"), "more than once");
        Check.Contains(Problem("--dev=C:\\a", "--dev=C:\\b"), "more than once");
        // An = with nothing, empty quotes or only spaces is an error, not a bare --dev that would
        // take the default folder.
        Check.Contains(Problem("--dev="), "folder");
        Check.Contains(Problem("--dev=\"\""), "folder");
        Check.Contains(Problem("--dev=  "), "folder");

        // ...while a perfectly normal command line is untouched.
        Check.Null(DevOptions.Parse([]));
        Check.Null(DevOptions.Parse(["--show", "--minimized", "--no-update", "--clip", "--trim-last", "--share-last"]));
    }

    [UnitTest]
    public static void Dev_can_be_written_with_an_equals_sign()
    {
        // The space form is the documented one, but a person (and a shortcut's properties box) writes
        // "--dev=C:\Clink-dev". Either way the rest of what was asked is read.
        var both = DevOptions.Parse(["--dev=C:\\scratch\\dev one", "--dev-hotkeys"]);
        Check.Equal(@"C:\scratch\dev one", both.Folder);
        Check.True(both.BindHotkeys);
        // The switch name matches in any case, and surrounding quotes are stripped from the
        // folder.
        Check.Equal(@"C:\q", DevOptions.Parse(["--DEV=\"C:\\q\""]).Folder, "quotes and case do not matter");

        // A bare --dev followed by another switch does not take that switch as its folder.
        Check.Equal(DevOptions.DefaultFolder, DevOptions.Parse(["--dev", "--dev-record"]).Folder, "a bare --dev: the default folder");

        Check.Equal(@"C:\a", DevOptions.Parse(["--show", "--dev=C:\\a", "--minimized"]).Folder, "anywhere on the command line");
        // Both spellings of the same folder give the same instance suffix, so they count as one
        // instance.
        Check.Equal(DevOptions.Parse(["--dev", @"C:\a"]).InstanceSuffix, DevOptions.Parse(["--dev=C:\\a"]).InstanceSuffix);
    }

    [UnitTest]
    public static void The_other_dev_flags_are_read()
    {
        var all = DevOptions.Parse(["--dev", @"C:\d", "--dev-record", "--dev-token", "--dev-hotkeys", "--dev-accept-import"]);
        Check.True(all.Record && all.AllowToken && all.BindHotkeys && all.AcceptImport);

        var bare = DevOptions.Parse(["--dev", @"C:\d"]);
        Check.False(bare.Record || bare.AllowToken || bare.BindHotkeys || bare.AcceptImport, "everything is off unless asked for");
    }

    [UnitTest]
    public static void A_dev_folder_that_is_the_real_settings_folder_is_refused()
    {
        var real = Settings.RealDir; // %AppData%\Clink
        Check.Contains(Problem("--dev", real), "real");
        Check.Contains(Problem($"--dev={real}"), "real");
        // The comparison normalises case, trailing separators, forward slashes and ".." before
        // matching the real folder.
        Check.Contains(Problem("--dev", real.ToUpperInvariant() + "\\"), "real"); // case and a trailing slash
        Check.Contains(Problem("--dev", real.Replace('\\', '/')), "real");
        Check.Contains(Problem("--dev", Path.Combine(real, "..", Path.GetFileName(real))), "real", "spelled another way");
        // ...but a folder next to it, or one inside it, is a normal scratch folder.
        Check.Equal(real + "-dev", DevOptions.Parse(["--dev", real + "-dev"]).Folder);
        Check.Equal(Path.Combine(real, "dev"), DevOptions.Parse(["--dev", Path.Combine(real, "dev")]).Folder);
    }

    [UnitTest]
    public static void A_dev_folder_that_is_not_a_path_is_an_error_too()
    {
        // An embedded NUL cannot form a path, so the folder is rejected while parsing rather than
        // failing later.
        Check.Contains(Problem("--dev", "C:\\bad\0name"), "not a valid path");
    }

    // -------------------------------------------------- the settings the copy is forced to use ----

    /// <summary>The copy that was already running: a real token, all the archiving on.</summary>
    private static Settings Realistic()
    {
        var s = Settings.FromJson("{}");
        s.ClipsFolder = @"C:\Users\Someone\Videos\Clink";
        s.ArchiveEnabled = true;
        s.ArchivePath = @"\\nas\clips\Clink";
        s.ArchiveAfterDays = 1;
        s.AutoUpdate = true;
        s.RunAtStartup = true;
        s.SydalorToken = "the-real-token";
        return s;
    }

    [UnitTest]
    public static void Whatever_the_settings_file_says_a_dev_instance_stays_away_from_the_real_world()
    {
        using var dir = new TempDir();
        var dev = Dev(dir);

        // The point of the whole feature, in one assertion: however this copy's settings file reads, the
        // instance that is going to do things in it is forced onto the instance's own folders, with the
        // parts of the app that would do anything outside it switched off.
        var settings = Realistic();
        Check.NotNull(settings.SydalorTokenProtected);
        // False marks an existing store, which keeps its toast settings; only a fresh store turns
        // the Recording started toast off.
        var said = string.Join("; ", dev.Isolate(settings, false));

        Check.False(settings.AutoUpdate);
        Check.False(settings.RunAtStartup);
        Check.Equal(Path.Combine(dir.Path, "clips"), settings.ClipsFolder, "the real clips are not scanned, trimmed, shared or archived");
        Check.False(settings.ArchiveEnabled, "nothing is moved or deleted");
        Check.Null(settings.ArchivePath, "and a manual Archive now, which needs no switch, has nowhere to write");
        Check.Null(settings.SydalorTokenProtected);
        Check.Null(settings.SydalorToken, "nothing can be shared to the real account");

        // The toasts are part of a person's settings and are NOT switched off in an existing store: a dev
        // instance exists to test the app the way it really behaves, and those toasts are how you can tell
        // how it went without a game running.
        Check.True(settings.ToastRecording.Enabled, "an existing store keeps its toast settings");
        foreach (var word in new[] { "automatic updates off", "run at startup off", "clips folder", @"C:\Users\Someone\Videos\Clink",
            "archive off", "no Sydalor token" })
        {
            Check.Contains(said, word);
        }
        Check.DoesNotContain(said, "the-real-token"); // and the token is never written to the console
        Check.DoesNotContain(said, "Recording started"); // an existing store keeps that toast
        // Isolate returns one message per change it made, so an empty list proves every guard
        // already holds.
        Check.Equal(0, dev.Isolate(settings, false).Count, "and a second time there is nothing left to do");
    }

    [UnitTest]
    public static void A_fresh_dev_store_gets_no_Recording_started_toast()
    {
        // A store that is not there yet: a dev instance records behind the user's game and must not put a
        // toast over it.
        using var dir = new TempDir();
        var settings = Settings.FromJson("{}");
        Check.True(settings.ToastRecording.Enabled); // the product default

        // True marks a store that is not there yet.
        var said = string.Join("; ", Dev(dir).Isolate(settings, true));

        Check.False(settings.ToastRecording.Enabled, "a recording dev instance does not put a toast over the game");
        Check.Contains(said, "Recording started");
        Check.True(settings.ToastClip.Enabled, "the others stay: a test of the clip toast needs it");
    }

    [UnitTest]
    public static void Paths_inside_the_dev_folder_are_left_alone()
    {
        using var dir = new TempDir();
        var dev = Dev(dir);

        var settings = Settings.FromJson("{}");
        settings.ClipsFolder = Path.Combine(dir.Path, "my clips");
        settings.ArchiveEnabled = true;
        settings.ArchivePath = Path.Combine(dir.Path, "archive");
        dev.Isolate(settings, false);
        // An experiment that is supposed to trim, share and archive real files, kept inside its own
        // folder, is untouched: its files cannot be anywhere else.
        Check.Equal(Path.Combine(dir.Path, "my clips"), settings.ClipsFolder);
        Check.True(settings.ArchiveEnabled, "an archive to a folder of the dev instance's own is what the archive tests need");
        Check.Equal(Path.Combine(dir.Path, "archive"), settings.ArchivePath);

        // ...but with archiving off the location is cleared too: a stored location is what the archive
        // button would look at.
        var offWithPath = Settings.FromJson("{}");
        offWithPath.ArchiveEnabled = false;
        offWithPath.ArchivePath = @"\\nas\clips";
        Check.Contains(string.Join("; ", dev.Isolate(offWithPath, false)), "archive off and its location cleared");
        Check.Null(offWithPath.ArchivePath);

        // Same string as the dev folder, so the clips folder is left as it is rather than replaced
        // by the clips subfolder.
        settings.ClipsFolder = dir.Path; // the saved folder IS the dev folder: same string, so left alone
        dev.Isolate(settings, false);
        Check.Equal(dir.Path, settings.ClipsFolder);

        // A *prefix* of the dev folder is not the dev folder; nor is a relative or empty one.
        foreach (var folder in new[] { dir.Path + "2", dir.Path + "2\\clips", dir.Path + "-copy", "..\\clips", "clips", "", "  ", null })
        {
            var off = Settings.FromJson("{}");
            off.ClipsFolder = folder;
            off.ArchiveEnabled = true;
            off.ArchivePath = folder;
            dev.Isolate(off, false);
            Check.Equal(Path.Combine(dir.Path, "clips"), off.ClipsFolder, $"'{folder}'");
            Check.False(off.ArchiveEnabled, $"'{folder}'");
        }

        // Paths are normalised before comparing, so a ".." step is resolved first.
        Check.True(dev.IsInsideFolder(Path.Combine(dir.Path, "a", "..", "b"))); // ".." that stays inside
        Check.False(dev.IsInsideFolder(Path.Combine(dir.Path, "..", "b")));     // ".." that escapes
        Check.True(dev.IsInsideFolder(dir.Path.ToUpperInvariant() + "\\X"), "paths ignore case");
        // A path that cannot be normalised counts as outside rather than throwing.
        Check.False(dev.IsInsideFolder("C:\\bad\0name"));                        // not a path, not inside anything
    }

    [UnitTest]
    public static void A_Sydalor_token_is_kept_only_with_dev_token()
    {
        using var dir = new TempDir();

        var settings = Realistic();
        Dev(dir).Isolate(settings, false);
        Check.Null(settings.SydalorToken);

        var token = Realistic();
        Dev(dir, "--dev-token").Isolate(token, false);
        Check.Equal("the-real-token", token.SydalorToken);
        Check.False(token.AutoUpdate, "the other guards do not depend on it");
        Check.False(token.ArchiveEnabled);
    }

    [UnitTest]
    public static void The_guards_hold_on_every_start_for_a_file_that_is_already_there_unreadable_or_imported()
    {
        // A dev instance's own file: the guards are not about the file being new, they are about the
        // folders, so whatever is already in it is still switched off...
        using var dir = new TempDir();
        var dev = Dev(dir);
        File.WriteAllText(dir.File("settings.json"), Realistic().ToJson());

        Settings.DirOverride = dir.Path;
        var settings = Settings.Load();
        Check.True(settings.LoadedFromFile);
        // The second argument says whether the store is fresh; a file that loaded is not fresh, so
        // the Recording started toast is kept here.
        dev.Isolate(settings, !settings.LoadedFromFile);
        Check.Equal(Path.Combine(dir.Path, "clips"), settings.ClipsFolder);
        Check.False(settings.ArchiveEnabled);
        Check.Null(settings.SydalorToken);
        Check.False(settings.AutoUpdate);

        // Isolate changes only the object in memory; the file on disk still has the real clips
        // path until a save.
        Check.Contains(File.ReadAllText(dir.File("settings.json")), "Videos\\\\Clink", "in memory: the file is left as it is until something saves");

        // An unreadable one (a skipped settings.json): the dev folders are what a missing value falls back to.
        using var skipped = new TempDir();
        File.WriteAllText(skipped.File("settings.json"), "{ not json");
        Settings.DirOverride = skipped.Path;
        var unreadable = Settings.Load();
        Check.True(unreadable.LoadedFromFile);
        Check.True(unreadable.FileWasSkipped);
        // A skipped file falls back to defaults, and the default clips folder is the real one, so
        // the guard still has to move it.
        Check.Equal(Settings.DefaultClipsFolder, unreadable.ClipsFolder); // ...which is the REAL Videos folder

        // The skipped file still counts as loaded, so this is not a fresh store.
        Dev(skipped).Isolate(unreadable, !unreadable.LoadedFromFile);
        Check.Equal(Path.Combine(skipped.Path, "clips"), unreadable.ClipsFolder);

        // One that was imported from another copy: the import rebuilds the settings from that copy's file,
        // paths and all.
        using var importDir = new TempDir();
        using var packages = new TempDir();
        var other = Realistic();
        var pkg = packages.File(@"Packages\Notes_x\LocalCache\Roaming\Clink");
        Directory.CreateDirectory(pkg);
        File.WriteAllText(Path.Combine(pkg, "settings.json"), other.ToJson());

        Settings.DirOverride = importDir.Path;
        SettingsImport.PackagesRoot = packages.File("Packages");
        Check.NotNull(SettingsImport.ImportNewest());
        var imported = Settings.Load();
        Check.Equal(@"C:\Users\Someone\Videos\Clink", imported.ClipsFolder, "the import brings the other copy's paths");
        // True because an imported store counts as a new one, as if no file had been there.
        Dev(importDir).Isolate(imported, true);                                // ...forced back
        Check.Equal(Path.Combine(importDir.Path, "clips"), imported.ClipsFolder);
        Check.False(imported.ArchiveEnabled);
        Check.Null(imported.SydalorToken);

        // ...and isolating it twice changes nothing the second time.
        var twice = Realistic();
        dev.Isolate(twice, true);
        var once = twice.ToJson();
        dev.Isolate(twice, true);
        // Isolate must be idempotent: the JSON after a second call is identical to the first.
        Check.Equal(once, twice.ToJson());
    }

    [UnitTest]
    public static void A_dev_instance_compares_the_other_copy_as_it_would_be_after_the_guards()
    {
        // Fields the guards force on a dev instance are never a difference that needs an accept.
        using var dir = new TempDir();
        var dev = Dev(dir);

        var mine = Settings.FromJson("{}");
        mine.ArchiveAfterDays = 1;
        dev.Isolate(mine, false); // what is already on this instance's window

        // Another copy of the app, running for real: loaded as it stands (its own folders in it), but
        // with a change that belongs shared and the paths and the token that must not be.
        var other = Realistic();
        other.Codec = "hevc";
        var newerJson = mine.ToJson();
        var otherJson = other.ToJson();

        // Compared raw, the folders, the startup and update switches and the token all differ.
        var raw = string.Join(",", SettingsImport.Differences(newerJson, otherJson, null));
        foreach (var label in new[] { "video quality", "clips folder", "archive", "startup", "updates", "Sydalor token" })
        {
            Check.Contains(raw, label);
        }

        // ...and as a dev instance sees it: the same fields, now agreed on, because it would forget all
        // of them the next time it saved. Only the change that belongs shared is left to accept.
        Check.Equal(["video quality"], SettingsImport.Differences(newerJson, otherJson, s => dev.Isolate(s, false)).ToArray());

        // ...which is what the scan does with the same two files.
        using var packages = new TempDir();
        var pkg = packages.File(@"Packages\Notes_x\LocalCache\Roaming\Clink");
        Directory.CreateDirectory(pkg);

        var installed = Realistic();
        File.WriteAllText(Path.Combine(pkg, "settings.json"), installed.ToJson());
        SettingsImport.PackagesRoot = packages.File("Packages");
        SettingsImport.Scan(mine).Wait();
        // Without ForeignGuard the other copy differs in its folders, switches and token, so the
        // scan offers it for import.
        Check.NotNull(SettingsImport.Pending); // without the guard the other copy is offered

        // Reset clears Pending and PackagesRoot from the first scan, so PackagesRoot is set again
        // before the second scan.
        SettingsImport.Reset();
        SettingsImport.PackagesRoot = packages.File("Packages");
        // The guard is applied to the other copy before comparing, so only the fields a dev
        // instance would keep can count as a difference.
        SettingsImport.ForeignGuard = s => dev.Isolate(s, false);
        SettingsImport.Scan(mine).Wait();
        Check.Null(SettingsImport.Pending); // with the guard there is nothing left to offer
    }

    [UnitTest]
    public static void A_dev_instance_starts_paused_unless_it_is_asked_to_record()
    {
        Check.False(AppController.StartsPaused, "a normal Clink records");

        // Any non-empty suffix makes the process a dev instance.
        AppController.InstanceSuffix = ".dev.test";
        Check.True(AppController.StartsPaused, "a dev instance does not record next to the user's game");

        AppController.DevRecord = true;
        Check.False(AppController.StartsPaused, "--dev-record");
    }

    // --------------------------------------------------- updates, in a process that is a dev one ----

    [UnitTest]
    public static void The_updater_does_nothing_in_a_dev_instance()
    {
        // A dev instance must never download or apply an update.
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);

        // An update already waiting in the folder.
        var real = Path.Combine(Updater.UpdatesDir, "Clink-9.9.9.exe");
        File.WriteAllText(real, "exe");

        var settings = Settings.FromJson("{ \"UpdateRepo\": \"owner/repo\", \"AutoUpdate\": true }");
        var normal = new Updater(settings);
        Check.True(normal.UpdatesEnabled, "outside --dev a build with a signed feed updates");
        Check.Null(normal.LastError, "a normal Clink starts without a complaint");

        // Set after the normal Updater was built: the dev check applies when an Updater is
        // constructed.
        AppController.InstanceSuffix = ".dev.test";
        var dev = new Updater(settings);

        Check.Equal("updates are off in dev mode", dev.LastError, "the window shows this in the Updates card from the start");
        Check.True(dev.CheckFailed);
        Check.False(dev.UpdatesEnabled, "a dev instance never updates, whatever the feed says");

        // The update that is already there is not offered, and a check does nothing...
        Check.False(dev.TryGetPendingUpdate(out _, out _));
        Check.Null(dev.CheckNowAsync().GetAwaiter().GetResult());
        Check.True(dev.CheckFailed);
        // The check replaces the constructor's lower-case message with the same text in sentence
        // case.
        Check.Equal("Updates are off in dev mode".ToLowerInvariant(), dev.LastError);
        Check.Contains(dev.LastError!, "dev mode");

        // ...and a call that would hand one to the running process is refused.
        Check.Throws<InvalidOperationException>(
            () => dev.LaunchApply(real, @"C:\x\Clink.exe", [], timeout: null));
        Check.Throws<InvalidOperationException>(
            () => dev.PrepareApply(real, timeout: null));
        // The hash is 64 hex characters and the URL uses a reserved domain; the call must throw
        // before any download.
        var release = new UpdateInfo(new ReleaseVersion(new Version(9, 9, 9), null), "v9.9.9", "https://example.invalid/Clink.exe",
            1, new string('a', 64), "", Packaging.SelfContained);
        Check.Throws<InvalidOperationException>(
            () => dev.DownloadAsync(release).GetAwaiter().GetResult());

        Check.Equal("exe", File.ReadAllText(real), "what is in the updates folder is left alone");
        // Only the one file written above exists, so nothing was downloaded, staged or removed.
        Check.Equal(1, Directory.GetFileSystemEntries(Updater.UpdatesDir).Length);
    }

    [UnitTest]
    public static void Every_restart_of_a_dev_instance_carries_its_dev_switches()
    {
        AppController.InstanceSuffix = ".dev.test";
        // The space makes a missing quote split the folder into two arguments on restart.
        Settings.DirOverride = @"C:\dev one"; // a folder with a space, to make sure it is stashed quoted
        AppController.DevHotkeys = true;
        AppController.DevToken = true;
        AppController.DevRecord = false;
        AppController.DevAcceptImport = true;
        SettingsImport.PackagesRoot = @"D:\fake";

        var expected = new[] { "--show", "--dev", @"C:\dev one", "--dev-hotkeys", "--dev-token", "--packages-root", @"D:\fake" };

        // The user's own switches are carried over, and the per-run ones are not: whatever was
        // accepted when this copy started must not ride along on the next one, and the folders the restart
        // itself aims at (--dev, --packages-root) are rebuilt from the live state, not copied.
        Check.Equal(expected, AppController.RestartArguments([
            "--dev", @"C:\dev one", "--dev-hotkeys", "--dev-token", "--packages-root", @"D:\fake", "--dev-accept-import",
        ]).ToArray());

        // =... spellings are read by the parser, so the restart writes them in the shape it already reads.
        Check.Equal(expected, AppController.RestartArguments([
            @"--dev=C:\dev one", "--minimized", "--dev-accept-import",
        ]).ToArray());

        // A restart always shows its window, and a --show already given is not repeated.
        Check.Equal(expected, AppController.RestartArguments(["--show", @"--dev=C:\dev one"]).ToArray());

        // UpdateNow adds the same switches as a restart, without --show.
        Check.Equal(
            ["--dev", @"C:\dev one", "--dev-hotkeys", "--dev-token", "--packages-root", @"D:\fake"],
            AppController.DevSwitches().ToArray(), "what UpdateNow adds");

        // ...and handing the result to the parser gives back exactly the instance that was running.
        var reparsed = DevOptions.Parse(AppController.RestartArguments(["--dev", @"C:\dev one"]).ToArray())!;
        Check.Equal(@"C:\dev one", reparsed.Folder);
        Check.True(reparsed.BindHotkeys && reparsed.AllowToken && !reparsed.Record && !reparsed.AcceptImport);
        Check.Equal(@"D:\fake", reparsed.PackagesRoot);

        // ...and --dev-record is carried when it is on.
        AppController.DevRecord = true;
        Check.Contains(string.Join(' ', AppController.RestartArguments(["--dev", @"C:\dev one"])), "--dev-record");
    }

    [UnitTest]
    public static void The_updates_folder_in_a_test_is_a_scratch_folder_not_the_real_Clinks()
    {
        // The guard above only makes a difference if the folder it guards is NOT the real one.
        var real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clink", "updates");
        Check.NotNull(Updater.UpdatesDirOverride);
        // Asserts the runner set an override, so the dev-mode updater test above could never touch
        // the real updates folder.
        Check.NotEqual(real, Updater.UpdatesDir);
        Check.False(Updater.UpdatesDir.StartsWith(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clink"), StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------- the runner's own state is what the runner arranged ----

    // These two always run in this order. The first leaves every dev switch on, with a scratch folder
    // attached to everything a test could get its hands on (the settings, the clip index, the updates, the
    // packages, the real Clink). The second runs AFTER it and tests that none of that survived the run:
    // if it did, it was left behind by a test, and every test after that would be running against it.

    [UnitTest]
    public static void The_runner_puts_the_dev_state_back_1_change_everything()
    {
        // Each assignment sets one piece of shared static state that the _2 test expects the
        // runner to have reset; adding a new static override means adding it here and to the
        // checks there.
        AppController.InstanceSuffix = ".dev.leftover";
        AppController.DevHotkeys = true;
        AppController.DevToken = true;
        AppController.DevRecord = true;
        AppController.DevAcceptImport = true;
        Settings.DirOverride = @"C:\leftover";
        ClipLibrary.IndexPathOverride = @"C:\leftover\clips.json";
        Updater.UpdatesDirOverride = @"C:\leftover\updates";
        SettingsImport.PackagesRoot = @"C:\leftover\Packages";
        Settings.RealDirOverride = @"C:\leftover\RealClink";
        // Frozen saves are part of the shared state too: left on, later tests that save settings
        // would see no file written.
        Settings.FreezeSaves();
    }

    [UnitTest]
    public static void The_runner_puts_the_dev_state_back_2_nothing_is_left()
    {
        // Runs only after the _1 test; every value checked here was set to a "leftover" one there,
        // so a failure means the runner did not put the shared statics back between tests and
        // later tests would inherit them.
        Check.Equal("", AppController.InstanceSuffix);
        Check.False(AppController.IsDev);
        Check.False(AppController.DevHotkeys || AppController.DevToken || AppController.DevRecord || AppController.DevAcceptImport);
        Check.False(Settings.DirOverride.Contains("leftover"));
        Check.False(ClipLibrary.IndexPathOverride.Contains("leftover"));
        Check.False(Updater.UpdatesDirOverride.Contains("leftover"));
        Check.False(SettingsImport.PackagesRoot.Contains("leftover"));
        Check.False(Settings.SavesFrozen);
        Check.False(Settings.RealDir.Contains("leftover"));
    }

    [UnitTest]
    public static void The_runner_points_the_other_apps_packages_and_the_real_Clink_at_scratch_folders()
    {
        // A test of an import must never scan the real %LOCALAPPDATA%\Packages or touch this Clink's own
        // real settings folder.
        var scratch = Path.Combine(Path.GetTempPath(), "clink-unittest");
        var real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        Check.NotNull(SettingsImport.PackagesRoot);
        Check.True(SettingsImport.PackagesRoot.StartsWith(scratch, StringComparison.OrdinalIgnoreCase), SettingsImport.PackagesRoot);
        Check.NotEqual(real, SettingsImport.PackagesRoot);
        // The scratch packages root must start empty; a leftover copy would make import tests
        // offer it.
        Check.Equal(0, SettingsImport.FindForeignCopies().Count, "nothing is there");

        Check.NotNull(Settings.RealDirOverride);
        // RealDir follows RealDirOverride, so the refusal tests compare against the scratch
        // folder, not the user's.
        Check.True(Settings.RealDir.StartsWith(scratch, StringComparison.OrdinalIgnoreCase), Settings.RealDir);
        Check.NotEqual(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Clink"), Settings.RealDir);
    }
}
