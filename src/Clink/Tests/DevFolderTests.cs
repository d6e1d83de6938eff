using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The --dev FOLDER is a command line argument that decides where a test instance keeps its data.
/// DevOptions reads it verbatim, so a look alike switch (an en dash from a copy and paste, a Unicode
/// dash, a no break space, a switch glued to a name) must be an error, not a normal start into the
/// real Clink's data, and the folder itself must never be one that holds real data.
/// </summary>
internal static class DevFolderTests
{
    /// <summary>The message a --dev folder is refused with, whether a folder looks like one or not.</summary>
    private static string Problem(params string[] args) => Check.Throws<ArgumentException>(
        () => DevOptions.Parse(args)).Message;

    // ──────────────────────────────────────────────────────────────────────────
    // A switch that only looks like --dev
    // ──────────────────────────────────────────────────────────────────────────

    [UnitTest]
    public static void A_switch_that_only_looks_like_a_dev_switch_is_an_error_not_a_normal_start()
    {
        // The dashes come out of Unicode escapes, never typed: an em dash is exactly what Word and
        // Outlook put in where two hyphens were typed, and this file has no character that would
        // not survive a copy and paste as itself.
        string[] lookAlikes =
        [
            "-dev",                                               // one hyphen
            "---dev",                                             // three hyphens
            "/dev",                                               // a Windows switch sign
            "\u2013dev",                                          // –  en dash
            "\u2014dev",                                          // —  em dash
            "\u2212dev",                                          // −  minus sign
            "\u2010dev",                                          // ‐  hyphen
            "\u2011dev",                                          // ‑  non breaking hyphen
            "\u2012dev",                                          // figure dash
            "\u2015dev",                                          // ―  horizontal bar
            "\uFF0Ddev",                                          // －  fullwidth hyphen minus
            "\uFE63dev",                                          // ﹣  small hyphen minus
            " --dev",                                             // a switch as written on the command line but not by the shell
            "--dev ",
            "\t--dev",
            "--DEV\t",
            "\u200B--dev",                                        // zero width space
            "\u00AD--dev",                                        // soft hyphen
            "\uFEFF--dev",                                        // zero width no break space, a BOM pasted in
            "\"--dev\"",                                         // quotes are the shell's to strip
            "'--dev'",
            "- -dev", "dev", "––dev", "——dev", "-–dev", "/—dev",
            "-dev-record", "/dev-hotkeys", "—dev-token", "––dev-accept-import", " --dev-record", "--dev-hotkeys ", "--dev-recordx", "--dev-hotkey",
            "–dev=C:\\x", "/dev=C:\\x", "-dev=C:\\x", "--devx=C:\\x", " --dev=C:\\x", "-packages-root", "/packages-root", "—packages-root", " --packages-root", "--packages-roots", "packages-root", "––packages-root",
        ];
        // Each look-alike is tried alone, before and after a real --dev, and among ordinary
        // arguments, so a parser that stops at the first real --dev or only checks the first
        // argument still fails here.
        foreach (string lookAlike in lookAlikes)
        {
            // Alone, the message must say "not a dev switch", so it cannot pass by throwing some
            // other ArgumentException, such as a missing folder.
            Check.Contains(Check.Throws<ArgumentException>(() => DevOptions.Parse([lookAlike]), $"'{lookAlike}' alone").Message, "not a dev switch", $"'{lookAlike}' alone");
            // A real --dev later on must not excuse a look-alike that came first.
            Check.Throws<ArgumentException>(() => DevOptions.Parse([lookAlike, "--dev", @"C:\scratch\x"]), $"'{lookAlike}' before a real --dev");
            // A look-alike after the folder is still an error, so the parser keeps reading past
            // the folder.
            Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", @"C:\scratch\x", lookAlike]), $"'{lookAlike}' after a real --dev");
            // Without any --dev present, a look-alike still throws instead of returning null for a
            // normal start.
            Check.Throws<ArgumentException>(() => DevOptions.Parse(["--show", "--minimized", lookAlike]), $"'{lookAlike}' among ordinary arguments");
        }
    }

    /// <summary>
    /// The message names the difference: the look alike shows as an escape, and a single hyphen
    /// is told that the switch takes two plain hyphens.
    /// </summary>
    [UnitTest]
    public static void The_message_for_a_look_alike_shows_which_dash_it_was()
    {
        // The expected text is a verbatim string, so the message must spell the dash as the six
        // characters of its escape, not as the dash itself.
        Check.Contains(Problem("\u2013dev"), @"'\u2013dev'");
        Check.Contains(Problem("\u2014dev-record"), @"'\u2014dev-record'");
        // An invisible zero-width space also shows as its escape, otherwise the message would look
        // identical to a correct switch.
        Check.Contains(Problem("\u200B--dev"), @"'\u200B--dev'");
        // A leading space has no escape here, so the quotes around the argument are what make it
        // visible.
        Check.Contains(Problem(" --dev"), "' --dev'");
        Check.Contains(Problem("-dev"), "'-dev'");
        // A single hyphen gets the extra hint on top of being quoted back.
        Check.Contains(Problem("-dev"), "two plain hyphens");
    }

    /// <summary>
    /// A look alike after --dev is never read as the folder: it is an error wherever it stands.
    /// </summary>
    [UnitTest]
    public static void A_dash_after_dev_is_another_switch_and_never_the_folder()
    {
        // A switch that only looks like a dev switch is an error, also where the folder would go.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "-dev-record"]));
        // An en dash where the folder would go is an error, not a folder whose name starts with a
        // dash.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "–dev-record"]));
        // A slash-led look-alike in the folder slot is refused the same way.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "/dev-record"]));
        // A name that starts with "dev" is another switch too, however plain. A folder called
        // dev-record is written with its dot, .\dev-record.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "dev-record"]),
            "a name that starts with dev is not taken as a folder either: write .\\dev-record");
        // A look-alike of --packages-root is caught in the slot where the packages root value
        // would go.
        Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", "C:\\scratch\\x", "--packages-root", "—packages-root"]));
        // And when the dash is whatever a name needs: "–x" is the next switch's name, never a
        // folder called –x (a folder that reads like a switch is written as .\ first).
        string defaultFolder = Path.GetFullPath(DevOptions.DefaultFolder);
        // A plain single-hyphen name that is not a dev look-alike is taken as the next switch, so
        // --dev gets no value and falls back to the default folder.
        Check.Equal(defaultFolder, DevOptions.Parse(["--dev", "-x"]).Folder);
        // An en dash before a name that is not dev is treated the same way: it is a switch, not a
        // folder, and not an error.
        Check.Equal(defaultFolder, DevOptions.Parse(["--dev", "–x"]).Folder);
        // A real dev switch right after --dev leaves --dev without a folder, so the default is
        // used.
        Check.Equal(defaultFolder, DevOptions.Parse(["--dev", "--dev-record"]).Folder);
    }

    /// <summary>
    /// The real switches, in any case, "–x" the next switch's own name and every other
    /// argument, parse with no exception: a look alike is only a problem where a switch goes.
    /// </summary>
    [UnitTest]
    public static void The_real_switches_and_the_other_arguments_are_not_taken_for_look_alikes()
    {
        using TempDir t = new();
        // The folder is made only as a path inside the temp folder, so it does not exist yet and
        // passes the check that a folder is new, empty or Clink's own.
        string folder = t.File("one");
        // Switch names are matched case-blind, since --DEV and --Dev-Hotkeys both count. --show,
        // --minimized, --no-update and --after-pid are ordinary arguments that can sit alongside.
        DevOptions options = DevOptions.Parse(["--show", "--minimized", "--DEV", folder, "--Dev-Hotkeys", "--dev-record", "--dev-token", "--dev-accept-import", "--packages-root", t.File("Packages"), "--no-update", "--after-pid", "1234"]);
        Check.Equal(folder, options.Folder);               // --dev, case blind
        // All four boolean dev switches are set by their plain spellings.
        Check.True(options.BindHotkeys && options.Record && options.AllowToken && options.AcceptImport);
        Check.Equal(t.File("Packages"), options.PackagesRoot);   // the packages root is read as well
        // The folder written with an equals sign, with and without quotes around it.
        Check.Equal(folder, DevOptions.Parse([$"--dev={folder}", "--clip"]).Folder);
        // Quotes around the value after the equals sign are stripped, unlike quotes around the
        // whole switch, which the look-alike list makes an error.
        Check.Equal(folder, DevOptions.Parse([$"--dev=\"{folder}\""]).Folder);
        // With no --dev, a null result means a normal start. Single-hyphen, slash and en-dash
        // switches whose names are not dev look-alikes must not throw.
        Check.Null(DevOptions.Parse(["--clip", "--minimized", "--no-update", "-x", "/x", "–minimized", "--after-pid", "1234", "-v", "/?"]));
        // Ordinary arguments such as a file path and a bare word are also left alone.
        Check.Null(DevOptions.Parse(["--trim-last", "--share-last", "--show", @"C:\a\b.mp4", "d"]));
    }

    // ──────────────────────────────────────────────────────────────────────────
    // A folder no test run ever uses, whether it looks like one or not
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The Packages folder itself or anything below it holds the private data of packaged apps,
    /// so a test folder there is refused. Checked on the text, which is all there is to check
    /// for a folder that has not been made.
    /// </summary>
    [UnitTest]
    public static void A_dev_folder_inside_the_Packages_folder_is_refused()
    {
        // This builds the real LocalAppData\Packages path of the machine running the tests. The
        // refusal is decided on the text alone, so nothing is created there.
        string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        // The rule is not about the folder's name: every folder below Packages is refused.
        string[] candidates =
        [
            packages,                                             // any:     the folder everything lives under
            Path.Combine(packages, "Contoso.Notes_pzs8sxrjxfjjc"),                              // win:     any package's own copy of AppData
            Path.Combine(packages, "Contoso.Notes_pzs8sxrjxfjjc", "LocalCache", "Roaming", "Clink-dev"),   // win:     a test folder inside a package's roaming data
            Path.Combine(packages, "Foo_abc", "LocalState", "dev"), // win:     below a package's own settings folder
            packages.ToUpperInvariant() + @"\Foo_abc",              // win:     a different case, the same folder
            Path.Combine(packages, "Foo_abc").Replace('\\', '/'),   // win:     with slashes
            Path.Combine(packages, "Foo_abc", "..", "Bar_x"),       // win:     steps out of the folder and back in again
        ];
        // Each candidate is tried as a separate value and with an equals sign, because the two
        // forms must reach the same check.
        foreach (string folder in candidates)
        {
            // The candidate is passed as the failure label, so a failure names the spelling that
            // got through.
            Check.Contains(Problem("--dev", folder), "Packages", folder);
            Check.Contains(Problem($"--dev={folder}"), "Packages", folder);
        }
        // The message says what the folder is: the one that keeps the private copies of AppData.
        Check.Contains(Problem("--dev", Path.Combine(packages, "Foo_abc")), "keeps the private copies of AppData");
    }

    /// <summary>
    /// A package family's private copy of AppData (LocalCache\Local, LocalCache\Roaming) is refused
    /// wherever it lies, judged by the final path and not by the folder's own name.
    /// </summary>
    [UnitTest]
    public static void A_dev_folder_whose_final_path_is_a_packaged_apps_private_AppData_is_refused()
    {
        using TempDir t = new();
        // The drive's own root, written out: GetPathRoot spells the root "C:\", which TrimEnd('\\')
        // turns back into the drive, so the paths below start from a separator after it.
        string drive = Path.GetPathRoot(t.Path)!.TrimEnd('\\');
        // Both cases, at greater depth as well, and folders that do not exist yet.
        string[] candidates =
        [
            drive + "\\Users\\Someone\\AppData\\Local\\Packages\\Fake_abc\\LocalCache\\Roaming\\Clink-dev",  // win: what an AppData reroute returns
            drive + "\\x\\AppData\\Local\\Packages\\Foo_1\\LocalCache\\Local\\dev",                            // win: another name, another tree, a folder yet to be made
            t.File("AppData\\Local\\Packages\\Fake_abc\\LocalCache\\Roaming\\dev"),                                              // win: the name alone, on any drive
            t.File("appdata\\local\\packages\\fake_abc\\localcache\\roaming\\dev"),                                              // win: and the case is the system's, not the refusal's
        ];
        // None of these folders is created. The rule goes by the
        // AppData\Local\Packages\<family>\LocalCache\(Local|Roaming) shape of the full path, in
        // any case, on any drive.
        foreach (string folder in candidates)
        {
            // The candidate is the failure label, as in the Packages test.
            Check.Contains(Problem("--dev", folder), "private copy of AppData", folder);
        }
        // The message names the package family that owns the private copy.
        Check.Contains(Problem("--dev", drive + @"\Users\Someone\AppData\Local\Packages\Fake_abc\LocalCache\Roaming\Clink-dev"), "Fake_abc");
        // Counter-examples: the package's own settings folder (LocalState\dev) is not a private copy
        // of AppData, and neither is a LocalCache tree outside AppData\Local\Packages.
        Check.NotNull(DevOptions.Parse(["--dev", t.File("AppData\\Local\\Packages\\Foo_1\\LocalState\\dev")]));
        // The same LocalCache\Roaming tail under a bare Packages folder, outside AppData\Local, is
        // accepted.
        Check.NotNull(DevOptions.Parse(["--dev", t.File("Packages\\Foo_1\\LocalCache\\Roaming\\dev")]), "not in an AppData\\Local\\Packages");
    }

    /// <summary>
    /// The folder that holds the real Clink's settings, at any depth, is refused: a test run there
    /// would read and overwrite the real settings.
    /// </summary>
    [UnitTest]
    public static void A_dev_folder_that_holds_the_real_Clinks_settings_is_refused()
    {
        using TempDir t = new();
        // The real settings folder, moved into the temp folder so the check touches nothing real.
        string realDir = t.File("AppData\\Roaming\\Clink");
        // This is a static override that later tests also set. The override points the real
        // settings folder into the temp folder, so a broken check would touch only temp files.
        Settings.RealDirOverride = realDir;
        // The check uses the override's path even though the folder was never created.
        Check.Contains(Problem("--dev", realDir), "real Clink's settings folder");
        // The folders above it: each of them holds the real Clink's settings.
        foreach (string parent in new[] { t.File(@"AppData\Roaming"), t.File("AppData"), t.Path, t.Path + @"\", t.File(@"AppData\Roaming\Clink\..") })
        {
            // Every ancestor up to the temp folder counts, including one spelled with a trailing
            // separator and one reached through "..".
            Check.Contains(Problem("--dev", parent), "holds the real Clink's settings folder", parent);
        }
        // A look alike spelling (different case, "/") comes to the same comparison.
        Check.Contains(Problem($"--dev={t.File("AppData")}"), "holds the real Clink's settings folder");
        // Forward slashes and upper case together still match after normalisation, so the
        // comparison is by full path and case-blind.
        Check.Contains(Problem("--dev", t.File("AppData").Replace('\\', '/').ToUpperInvariant()), "holds the real Clink's settings folder");
        // A name that merely starts the same and a subfolder are other folders, untouched.
        Check.Equal(realDir + "-dev", DevOptions.Parse(["--dev", realDir + "-dev"]).Folder);
        // A subfolder of the real settings folder is accepted, so only the folder itself and its
        // ancestors are refused.
        Check.Equal(Path.Combine(realDir, "dev"), DevOptions.Parse(["--dev", Path.Combine(realDir, "dev")]).Folder);
        // A sibling beside the real settings tree inside the temp folder is free.
        Check.Equal(t.File("dev"), DevOptions.Parse(["--dev", t.File("dev")]).Folder);
    }

    /// <summary>
    /// A folder that is, or holds, the real Clink's clips folder or archive is refused, as are the
    /// default clips folder and the real Clink's local data folder: a test instance there would
    /// take the real clips for its own.
    /// </summary>
    [UnitTest]
    public static void A_dev_folder_that_is_or_holds_the_real_clips_or_archive_is_refused()
    {
        using TempDir t = new();
        // The real folder is created here, unlike the settings test, so settings.json can be
        // written into it.
        string realDir = t.File(@"AppData\Roaming\Clink");
        // The override is set before writing so the parser reads the clips and archive paths from
        // this file.
        Settings.RealDirOverride = realDir;
        // The real folder has to exist before settings.json can be written into it.
        Directory.CreateDirectory(realDir);
        // The real settings, written where the app reads them, naming a clips folder and an archive.
        Settings s = Settings.FromJson("{}");
        // Both paths sit inside the temp folder and are never created. The refusal rests on the
        // paths the settings name, not on the disk.
        s.ClipsFolder = t.File(@"Videos\MyClips");
        // The archive counts only when it is enabled. This test covers just the enabled case.
        s.ArchiveEnabled = true;
        s.ArchivePath = t.File(@"nas\archive");
        // settings.json is the file name the parser reads the real clips and archive paths from.
        File.WriteAllText(Path.Combine(realDir, "settings.json"), s.ToJson());
        // The real clips folder and archive, and the folders above them.
        Check.Contains(Problem("--dev", t.File(@"Videos\MyClips")), "the real clips folder");
        // An ancestor of the clips folder is refused, because a test run there would hold the
        // clips below it.
        Check.Contains(Problem("--dev", t.File("Videos")), "the real clips folder");       // the folder above it
        Check.Contains(Problem("--dev", t.File(@"nas\archive")), "the real archive folder");
        // An ancestor of the archive is refused for the same reason.
        Check.Contains(Problem("--dev", t.File("nas")), "the real archive folder");
        // A trailing separator is trimmed before the comparison.
        Check.Contains(Problem("--dev", t.File(@"Videos\MyClips\")), "the real clips folder");    // the same folder with a trailing slash
        // The comparison is case-blind.
        Check.Contains(Problem("--dev", t.File(@"videos\myclips")), "the real clips folder", "the case does not matter");
        // ".." is resolved before the comparison.
        Check.Contains(Problem("--dev", t.File(@"Videos\x\..\MyClips")), "the real clips folder"); // walking up and back down is the same folder
        // The default clips folder (My Videos\Clink). Skipped where the base folder reads empty.
        string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // GetFolderPath returns an empty string when the special folder cannot be resolved, and
        // Path.Combine would then give a relative "Clink".
        if (videos.Length > 0)
        {
            // "Clink" is the default clips folder under the user's Videos folder.
            Check.Contains(Problem("--dev", Path.Combine(videos, "Clink")), "the default clips folder");
            // The Videos folder itself is refused as the folder above the default clips folder.
            Check.Contains(Problem("--dev", videos), "the default clips folder");                 // the folder above it
        }
        // Not the real Clink's local data folder either.
        string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // LocalApplicationData is refused as an ancestor, so only the word "holds" is checked.
        Check.Contains(Problem("--dev", localData), "holds");
        // LocalApplicationData\Clink is the real Clink's local data folder, and it is refused
        // itself.
        Check.Contains(Problem("--dev", Path.Combine(localData, "Clink")), "the real Clink's local data folder");
        // The folders right beside them stay free, and so does a folder inside the clips folder.
        Check.NotNull(DevOptions.Parse(["--dev", t.File(@"Videos\Other")]));
        // nas\other is a sibling of the archive and stays free.
        Check.NotNull(DevOptions.Parse(["--dev", t.File(@"nas\other")]));
        // A prefix match of the name alone is not containment.
        Check.NotNull(DevOptions.Parse(["--dev", t.File(@"Videos\MyClips-dev")]));             // not inside the real clips folder
        // Unlike the settings folder's ancestors, folders inside the clips folder are allowed.
        Check.NotNull(DevOptions.Parse(["--dev", t.File(@"Videos\MyClips\dev")]), "inside the real clips folder is not the real clips folder");
    }

    // ──────────────────────────────────────────────────────────────────────────
    // A drive root, a user profile folder and the folder above it
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// A drive's root, a user profile folder and the folder above the user profiles hold system and
    /// user data, never a test instance's: each is refused, in any spelling.
    /// </summary>
    [UnitTest]
    public static void A_dev_folder_that_is_a_drive_root_or_the_user_profile_is_refused()
    {
        // A drive's root.
        string drive = Path.GetPathRoot(Path.GetTempPath())!;            // "C:\"
        // The root keeps its trailing backslash here, as GetPathRoot returns it.
        Check.Contains(Problem("--dev", drive), "drive's root");
        // The equals-sign form of a drive root is refused the same way.
        Check.Contains(Problem($"--dev={drive}"), "drive's root");
        // The root is refused in lower case too.
        Check.Contains(Problem("--dev", drive.ToLowerInvariant()), "drive's root");                 // the same folder, any case
        // A user profile folder.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The real profile of the user running the tests is used. Only the text is judged, so
        // nothing inside it is read as Clink data.
        Check.Contains(Problem("--dev", profile), "user profile folder");
        // The profile with a trailing separator is still the profile.
        Check.Contains(Problem("--dev", profile + @"\"), "user profile folder");
        // The profile in upper case is the same folder.
        Check.Contains(Problem("--dev", profile.ToUpperInvariant()), "user profile folder");
        // The profile written with forward slashes in the equals-sign form is the same folder.
        Check.Contains(Problem($"--dev={profile.Replace('\\', '/')}"), "user profile folder");
        // The folder above a user profile folder (C:\Users): never the folder to take either.
        Check.Contains(Problem("--dev", Path.GetDirectoryName(profile)!), "holds");
        // Counter examples: a new folder inside the profile folder or on the drive is the ordinary case.
        Check.NotNull(DevOptions.Parse(["--dev", Path.Combine(profile, "clink-dev-unittest-nothing-here")]));
        // The child folder is not created, so it passes the check that a folder is new, empty or
        // Clink's own.
        Check.NotNull(DevOptions.Parse(["--dev", Path.Combine(drive, "clink-dev-unittest-nothing-here")]));
    }

    /// <summary>
    /// A folder is new, empty or one an earlier run made, never a folder of unrelated files that
    /// would become a test run's data in place.
    /// </summary>
    [UnitTest]
    public static void A_dev_folder_is_new_empty_or_one_an_earlier_run_made_never_a_folder_of_other_files()
    {
        using TempDir t = new();
        // Whether a folder is Clink's own is answered by the disk, never by how it is named: a
        // folder that does not exist yet, an empty one, one with a leftover file of Clink's or one
        // with a clips folder of its own is fine, and a folder of other files is refused.
        Check.NotNull(DevOptions.Parse(["--dev", t.File("not-there-yet")]), "a leaf folder Clink makes");
        // An existing empty folder is accepted.
        Directory.CreateDirectory(t.File("empty"));
        Check.NotNull(DevOptions.Parse(["--dev", t.File("empty")]), "empty");
        // Any one of these file names marks a folder as Clink's own, even alongside an unrelated
        // notes.txt. The ".bak", ".unreadable" and ".pre-*" names are leftovers Clink itself
        // writes.
        foreach (string leftover in new[] { "settings.json", "settings.json.bak", "settings.json.unreadable", "clips.json", "clips.json.bak", "clink.log", "clink.prev.log", "clink-cli.log", "settings.pre-import.json", "settings.pre-v3.json" })
        {
            // Each leftover gets its own folder, so one marker file never vouches for another
            // case.
            string made = t.File("earlier-" + leftover);
            Directory.CreateDirectory(made);
            // notes.txt is the unrelated file, so the leftover has to do the vouching.
            File.WriteAllText(Path.Combine(made, "notes.txt"), "x");
            // This is the leftover whose name makes the folder Clink's own.
            File.WriteAllText(Path.Combine(made, leftover), "x");
            // The leftover name is the failure label, so a failure names the file that did not
            // vouch.
            Check.NotNull(DevOptions.Parse(["--dev", made]), leftover);
        }
        // A subfolder named clips also counts as Clink data.
        Directory.CreateDirectory(t.File(@"with-clips\clips"));
        // a.txt is unrelated. The clips subfolder is what makes the folder acceptable.
        File.WriteAllText(t.File(@"with-clips\a.txt"), "x");
        // The clips subfolder vouches for the folder despite the unrelated file.
        Check.NotNull(DevOptions.Parse(["--dev", t.File("with-clips")]), "a clips folder of its own");
        Directory.CreateDirectory(t.File("documents"));
        // One file that is not Clink's is enough to refuse a folder with no Clink data.
        File.WriteAllText(t.File(@"documents\report.docx"), "x");
        Check.Contains(Problem("--dev", t.File("documents")), "other files and no Clink data");
        // The equals-sign form is refused the same way, and the message also says what to use
        // instead.
        Check.Contains(Problem($"--dev={t.File("documents")}"), "use a new or an empty one");
        // A folder holding only an unrelated subfolder is refused too, so "empty" means no entries
        // at all, not just no files.
        Directory.CreateDirectory(t.File(@"just-a-subfolder\inner"));
        // The refusal message is the same as for unrelated files.
        Check.Contains(Problem("--dev", t.File("just-a-subfolder")), "other files and no Clink data");
        // The temp folder's own marker files sit in subfolders, not at its top level, so they do
        // not vouch for it.
        Check.Contains(Problem("--dev", t.Path), "other files and no Clink data", "this folder holds all of the above and no Clink data of its own");
    }

    // ──────────────────────────────────────────────────────────────────────────
    // A folder reads by where it really is, never by how it is written
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// A junction is judged by where it really goes: a link to a package's private AppData or to
    /// the real settings folder is refused, also for a folder yet to be made inside the link, and a
    /// link to an ordinary empty folder is an ordinary folder. A machine that cannot make a
    /// junction skips the test and says so.
    /// </summary>
    [UnitTest]
    public static void A_dev_folder_that_is_a_junction_is_judged_by_where_it_really_is()
    {
        using TempDir t = new();
        // The real target has the AppData\Local\Packages shape, but the link's own path does not,
        // so only a resolved path can refuse it.
        string realFolder = t.File(@"AppData\Local\Packages\Fake_abc\LocalCache\Roaming\Clink");
        string whatItLooksLike = t.File(@"the-real-settings");
        string anotherFolder = t.File(@"a-folder-of-its-own");
        Directory.CreateDirectory(realFolder);
        Directory.CreateDirectory(whatItLooksLike);
        Directory.CreateDirectory(anotherFolder);
        // The override points the real settings at a folder that only a second junction reaches.
        Settings.RealDirOverride = whatItLooksLike;
        string innocentLink = t.File("looks-innocent");
        string pointsAtSettings = t.File("also-innocent");
        string pointsAtNothing = t.File("fine");
        // Making a junction can fail on some machines or file systems. The test then reports a
        // skip instead of passing silently.
        if (!TestJunction.TryMake(innocentLink, realFolder, out string cannot))
        {
            TestJunction.Skipped(nameof(A_dev_folder_that_is_a_junction_is_judged_by_where_it_really_is), cannot);
            return;
        }
        // The first junction is removed in the outer finally even if making the others fails.
        try
        {
            // A skip here still reaches the outer finally, so the first junction is removed.
            if (!TestJunction.TryMake(pointsAtSettings, whatItLooksLike, out cannot) || !TestJunction.TryMake(pointsAtNothing, anotherFolder, out cannot))
            {
                TestJunction.Skipped(nameof(A_dev_folder_that_is_a_junction_is_judged_by_where_it_really_is), cannot);
                return;
            }
            try
            {
                // A link that goes to a package's private AppData: where it really goes is judged.
                string diedInJunction = Problem("--dev", innocentLink);
                // The message names the resolved target, not the link's own path.
                Check.Contains(diedInJunction, "private copy of AppData");
                Check.Contains(diedInJunction, "Fake_abc");
                Check.Contains(diedInJunction, "really", "it says where the link goes");
                // For a path that does not exist yet, the nearest existing ancestor is resolved,
                // so a path below the link is judged by the link's target.
                Check.Contains(Problem("--dev", Path.Combine(innocentLink, "not-yet", "deeper")), "private copy of AppData",
                    "a folder yet to be made inside the link");
                // A link to the real settings folder, directly and through the link and back out again.
                Check.Contains(Problem("--dev", pointsAtSettings), "real Clink's settings folder");
                // Going through the link and back out with ".." lands on the link itself again, so
                // the result turns on whether ".." is applied to the text or the resolved path.
                Check.Contains(Problem($"--dev={Path.Combine(pointsAtSettings, "..", "also-innocent")}"), "real Clink's settings folder");
                // The returned folder is the link path as given, not its resolved target.
                Check.Equal(pointsAtNothing, DevOptions.Parse(["--dev", pointsAtNothing]).Folder,
                    "a link to an ordinary empty folder is an ordinary folder");
            }
            finally
            {
                // Only the junctions are removed here, not their targets. TempDir deletes the
                // targets.
                TestJunction.Remove(pointsAtSettings);
                TestJunction.Remove(pointsAtNothing);
            }
        }
        finally
        {
            // This removes the link itself before TempDir is disposed, so that deleting the temp
            // tree does not follow the junction.
            TestJunction.Remove(innocentLink);
        }
    }
}
