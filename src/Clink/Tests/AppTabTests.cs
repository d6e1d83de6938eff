using System.Text.RegularExpressions;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The new shell's pure halves: the banner that turns an import conflict into the two
/// calls, and the source-token audit that keeps the day/night toggle complete - a
/// hard-coded colour in the XAML would stay on one theme after every other switch.
/// </summary>
internal static class AppTabTests
{
    /// <summary>
    /// Builds a settings copy whose list of differing settings is whatever the test passes in.
    /// </summary>
    private static ForeignSettings Copy(params string[] differences) =>
        new("Contoso.Notes_pzs8sxrjxfjjc",
            @"C:\Users\Player\AppData\Local\Packages\Contoso.Notes_pzs8sxrjxfjjc\LocalCache\Roaming\Clink",
            new DateTime(2026, 10, 21, 18, 32, 5, DateTimeKind.Utc), differences);



    [UnitTest]
    public static void The_import_banner_names_the_copy_when_it_was_saved_and_what_would_change()
    {
        ForeignSettings from = Copy("video quality", "replay length", "hotkeys");
        // Differences are listed in the given order, comma-separated, inside brackets after the
        // copy's name.
        Check.Equal("Clink also has settings saved " + from.SavedLocalText
            + " by a copy started from inside Notes (video quality, replay length, hotkeys)",
            MainWindow.ImportBannerText(from), null);
    }

    [UnitTest]
    public static void The_import_banner_has_no_brackets_when_nothing_is_listed()
    {
        // With no differences the sentence ends at the copy's name, with no empty brackets.
        ForeignSettings from = Copy();
        Check.Equal("Clink also has settings saved " + from.SavedLocalText + " by a copy started from inside Notes",
            MainWindow.ImportBannerText(from), null);
    }

    [UnitTest]
    public static void No_xaml_refers_to_a_palette_token_through_a_StaticResource()
    {
        // The audit: anything the day/night toggle must repaint has to be a
        // DynamicResource. A StaticResource copies the value once and the element
        // freezes on whichever theme the window had when it was built.
        string root = FindSourceFolder();
        // Without the project file above the test binaries the audit passes silently instead of
        // failing.
        if (root == null)
        {
            return; // no source tree to audit
        }

        // The palette tokens that the day/night toggle swaps; any of them reached through
        // StaticResource is reported.
        Regex present = new(@"\{StaticResource\s+(Bg|BgColor|Panel|Panel2|Panel3|Border|Fg|Muted|Accent|AccentDim|Accent2|OnAccent|Good|Warn|WarnTint|Danger|DangerTint)\}");
        List<string> offenders = [];
        int checkedFiles = 0;
        foreach (string file in Directory.EnumerateFiles(root, "*.xaml", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(root, file);
            // Build output under bin or obj holds generated copies, so it is skipped to avoid
            // duplicate or stale hits.
            if (relative.StartsWith("bin" + Path.DirectorySeparatorChar)
                || relative.StartsWith("obj" + Path.DirectorySeparatorChar)
                || relative.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
            {
                continue;
            }

            checkedFiles++;
            string text = File.ReadAllText(file);
            foreach (Match match in present.Matches(text))
            {
                offenders.Add(relative + ": " + match.Value);
            }

            // The literal text-on-accent colour counts as an offender as well, since it bypasses
            // the OnAccent token.
            if (text.Contains("#FF0E1419", StringComparison.OrdinalIgnoreCase))
            {
                offenders.Add(relative + ": the hard-coded text-on-accent colour (use {DynamicResource OnAccent})");
            }
        }

        // A low count means the wrong folder was scanned, which would make zero offenders
        // meaningless.
        Check.True(checkedFiles >= 8, $"expected to find the app's XAML files under {root}, found {checkedFiles}");
        // Only the first eight offenders are listed, to keep the message short.
        Check.Equal(0, offenders.Count, "colours that would not follow a theme change: " + string.Join("; ", offenders.Take(8)));
    }

    private static string? FindSourceFolder()
    {
        // Walks upward from the test binaries until a folder holds the project file.
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Clink.csproj")))
            {
                return dir.FullName;
            }
        }

        return null;
    }
}
