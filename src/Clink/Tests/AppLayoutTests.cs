/*
 * Exercises AppLayout.Resolve, which turns an executable path, a dev flag and a local app-data
 * path into a mode, an executable folder and an updates folder. It also checks that Settings.Save
 * writes exactly the text of Settings.ToJson. Each layout case passes the data directory in
 * explicitly, so results do not depend on the machine running them. The precedence proved here is
 * dev over installed over standalone. The updates folder sits under local app data in every mode
 * and is null when that path is not fully qualified.
 */
using System.Text.Json;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The upgrade track's pure half, and the check that must be proved on the settings file
/// itself rather than on a stand-in: "non-portable output is exactly as before" (checked
/// byte-for-byte against Settings.ToJson).
/// </summary>
internal static class AppLayoutTests
{
    private const string Local = @"C:\Users\Test\AppData\Local";

    /// <summary>
    /// Every call through this helper shares the fixed Local, so expected paths can be built with
    /// Path.Combine(Local, ...).
    /// </summary>
    private static AppLayout At(string exe, bool dev = false) => AppLayout.Resolve(exe, dev, Local);

    [UnitTest]
    public static void Layout_standalone_is_todays_behaviour()
    {
        AppLayout here = At(@"D:\Tools\Clink.exe");
        Check.Equal(AppMode.Standalone, here.Mode, null);
        Check.Equal(@"D:\Tools", here.ExeDir, null);
        Check.Equal(Path.Combine(Local, "Clink", "updates"), here.UpdatesDir, null);
        // A null path is resolved rather than rejected: the mode falls back to Standalone and
        // ExeDir is null.
        Check.Equal(AppMode.Standalone, At(null!).Mode, null);
        Check.Null(At(null!).ExeDir, null);
        Check.Equal(AppMode.Standalone, At("   ").Mode, "blank path");
    }

    [UnitTest]
    public static void Layout_a_marker_file_beside_the_exe_changes_nothing()
    {
        using TempDir dir = new();
        // An empty Clink.portable file is created next to the exe, and the mode and updates folder
        // must stay as they are without it.
        File.WriteAllText(dir.File("Clink.portable"), "");
        AppLayout layout = AppLayout.Resolve(dir.File("Clink.exe"), false, Local);
        Check.Equal(AppMode.Standalone, layout.Mode, null);
        Check.Equal(Path.Combine(Local, "Clink", "updates"), layout.UpdatesDir, null);
    }

    [UnitTest]
    public static void Layout_dev_wins_over_installed()
    {
        string installed = Path.Combine(Local, "Programs", "Clink", "Clink.exe");
        AppLayout layout = At(installed, dev: true);
        Check.Equal(AppMode.Dev, layout.Mode, "--dev beats the installed location");
        Check.Equal(Path.Combine(Local, "Clink", "updates"), layout.UpdatesDir, null);
        Check.Equal(AppMode.Installed, At(installed).Mode, null);
    }

    [UnitTest]
    public static void Layout_installed_matches_normalised_and_case_insensitive()
    {
        string dir = Path.Combine(Local, "Programs", "Clink");
        Check.Equal(AppMode.Installed, At(Path.Combine(dir, "Clink.exe")).Mode, null);
        Check.Equal(AppMode.Installed, At(dir.ToUpperInvariant() + @"\Clink.exe").Mode, "case");
        // Dot, dot-dot and forward-slash forms must all resolve to the same folder as the plain
        // path, so the comparison works on normalised full paths.
        Check.Equal(AppMode.Installed, At(dir + @"\.\Clink.exe").Mode, "dot segment");
        Check.Equal(AppMode.Installed, At(Path.Combine(Local, "Programs", "Other", "..", "Clink", "Clink.exe")).Mode, "dotdot");
        Check.Equal(AppMode.Installed, At(dir + "/Clink.exe").Mode, "forward slash");
        Check.Equal(AppMode.Standalone, At(Path.Combine(dir, "bin", "Clink.exe")).Mode, "a subfolder is not it");
        // "...\Programs\Clink2" begins with the installed folder's text but is a different folder,
        // so a plain string-prefix match would wrongly report Installed.
        Check.Equal(AppMode.Standalone, At(dir + @"2\Clink.exe").Mode, "a longer sibling name is not it");
        // A trailing separator on the data directory must not break the match.
        Check.Equal(AppMode.Installed, AppLayout.Resolve(Path.Combine(dir, "Clink.exe"), false, @"C:\Users\Test\AppData\Local\").Mode, null);
    }

    [UnitTest]
    public static void Layout_every_mode_uses_todays_updates_dir()
    {
        string expected = Path.Combine(Local, "Clink", "updates");
        Check.Equal(expected, At(@"D:\Stick\Clink.exe").UpdatesDir, null);
        Check.Equal(expected, At(Path.Combine(Local, "Programs", "Clink", "Clink.exe")).UpdatesDir, null);
        Check.Equal(expected, At(@"D:\Stick\Clink.exe", dev: true).UpdatesDir, null);
    }

    [UnitTest]
    public static void Layout_without_local_app_data_never_uses_the_current_directory()
    {
        // Without a usable data directory there is no updates folder at all, and a copy
        // parked where the layout looks for one is NOT seen.
        string dir = Path.Combine(Directory.GetCurrentDirectory(), "Programs", "Clink");
        // The values are empty, whitespace, null, relative, rooted without a drive, and a drive
        // without a root; none is fully qualified.
        foreach (string sad in new[] { "", "   ", null!, @"relative\Local", @"\NoDrive\Local", @"C:NoSlash" })
        {
            AppLayout layout = AppLayout.Resolve(Path.Combine(dir, "Clink.exe"), false, sad);
            Check.Equal(AppMode.Standalone, layout.Mode, $"'{sad}': not installed");
            Check.Null(layout.UpdatesDir, $"'{sad}': no updates folder");
            // ExeDir is still derived from the exe path even when the data directory is rejected.
            Check.Equal(dir, layout.ExeDir, $"'{sad}'");
            Check.Null(AppLayout.Resolve(Path.Combine(dir, "Clink.exe"), true, sad).UpdatesDir, $"'{sad}' (dev)");
        }
    }

    [UnitTest]
    public static void Layout_non_portable_settings_json_is_unchanged()
    {
        // "Non-portable output is exactly as before": a standalone copy writes the SAME
        // bytes a plain serialize gives, and reads them back to the same record.
        using TempDir dir = new();
        Settings.DirOverride = dir.Path;
        Settings settings = new() { ClipsFolder = Path.Combine(dir.Path, "Clips"), ScreenshotsFolder = Path.Combine(dir.Path, "Shots") };
        settings.Save();

        string disk = File.ReadAllText(Settings.FilePath);
        Check.Equal(settings.ToJson(), disk, "the same text a plain serialize gives");
        // Serializing the path gives its quoted JSON form with doubled backslashes, which is how
        // it appears in the file.
        Check.Contains(disk, JsonSerializer.Serialize(Path.Combine(dir.Path, "Clips")), null);
        Check.DoesNotContain(disk, "FeedFloor", null);

        Settings loaded = Settings.Load();
        Check.Equal(Path.Combine(dir.Path, "Clips"), loaded.ClipsFolder, null);
        Check.Equal(Path.Combine(dir.Path, "Shots"), loaded.ScreenshotsFolder, null);
    }
}
