/*
 * Tests Shortcuts.Create and Shortcuts.Remove against shortcuts written into a TempDir, so each
 * test plants its own .lnk files. None of the exe paths is ever created on disk; the tests build
 * them with dir.File and expect Create and Remove to work from the path alone. Each test calls
 * SkipPastMaxPath before its first Create, so a runner with a deep temp path skips before anything
 * is written. After that, a test checks the Outcome of each call and reads the stored target back
 * through ReadTarget.
 */
using System.IO;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// Desktop and Start Menu shortcuts: what Create writes or leaves alone, and what Remove deletes.
/// </summary>
internal static class ShortcutTests
{
    /// <summary>
    /// IShellLink refuses to save past MAX_PATH with "Filename too long". A runner deep inside
    /// its own temp tree can reach that limit, so these tests step aside rather than fail.
    /// </summary>
    private static void SkipPastMaxPath(string[] folders, params string[] paths)
    {
        // Keeps the longest full path among the link paths and the exe paths, because any one of
        // them past the limit is enough to break a save.
        int worst = 0;
        foreach (var folder in folders)
            worst = Math.Max(worst, Path.GetFullPath(Shortcuts.LinkPath(folder)).Length);
        foreach (var path in paths)
            worst = Math.Max(worst, Path.GetFullPath(path).Length);
        // 260 is MAX_PATH, and it counts the terminating null, so 259 characters is the longest
        // path that fits. That is why the check is >= and not >.
        if (worst >= 260)
            Check.Skip($"IShellLink cannot save past MAX_PATH; path is {worst} chars");
    }

    [UnitTest]
    public static void A_shortcut_round_trips_its_target()
    {
        using var dir = new TempDir();
        var exe = dir.File(@"app\Clink.exe");
        var folder = dir.File("StartMenu");
        // Runs before Create, so a skipped test leaves nothing behind in the folder.
        SkipPastMaxPath([folder], exe);

        ShortcutResult made = Shortcuts.Create(folder, exe, "Clink");

        Check.Equal(ShortcutOutcome.Created, made.Outcome, made.Detail);
        Check.Equal(Path.Combine(folder, "Clink.lnk"), made.Path);
        Check.True(File.Exists(made.Path));
        Check.Equal(exe, Shortcuts.ReadTarget(made.Path), "the target as stored");
    }

    [UnitTest]
    public static void An_existing_link_to_a_clink_exe_is_overwritten()
    {
        using var dir = new TempDir();
        var folder = dir.File("Desktop");
        var newExe = dir.File(@"new\Clink.exe");
        SkipPastMaxPath([folder], dir.File(@"old\Clink.exe"), newExe);

        // Plants a link to a different Clink.exe, so the second Create finds a file of the same
        // name already in the folder.
        Shortcuts.Create(folder, dir.File(@"old\Clink.exe"), "Clink");

        ShortcutResult made = Shortcuts.Create(folder, newExe, "Clink");
        Check.Equal(ShortcutOutcome.Replaced, made.Outcome, made.Detail);
        Check.Equal(newExe, Shortcuts.ReadTarget(made.Path));
    }

    [UnitTest]
    public static void A_link_of_that_name_to_something_else_is_left_alone()
    {
        using var dir = new TempDir();
        var folder = dir.File("Desktop");
        var notClink = dir.File(@"tools\Notepad.exe");
        SkipPastMaxPath([folder], notClink, dir.File(@"new\Clink.exe"));

        // Same link name "Clink" but a target that is not a Clink.exe; the test expects Create to
        // keep it.
        Shortcuts.Create(folder, notClink, "Clink");

        ShortcutResult made = Shortcuts.Create(folder, dir.File(@"new\Clink.exe"), "Clink");
        Check.Equal(ShortcutOutcome.LeftAlone, made.Outcome);
        Check.Equal(notClink, Shortcuts.ReadTarget(made.Path), "unchanged");
    }

    [UnitTest]
    public static void A_file_that_is_not_a_link_is_left_alone()
    {
        using var dir = new TempDir();
        var folder = dir.File("Desktop");
        SkipPastMaxPath([folder], dir.File(@"new\Clink.exe"));
        // WriteAllText does not create folders, so the Desktop folder is made first.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Clink.lnk"), "not a shortcut");

        ShortcutResult made = Shortcuts.Create(folder, dir.File(@"new\Clink.exe"), "Clink");

        Check.Equal(ShortcutOutcome.LeftAlone, made.Outcome);
        Check.Equal("not a shortcut", File.ReadAllText(made.Path));
        // ReadTarget is expected to return null for a file that is not a link, rather than throw.
        Check.Null(Shortcuts.ReadTarget(made.Path));
    }

    [UnitTest]
    public static void Remove_deletes_only_a_link_that_points_at_this_exe()
    {
        using var dir = new TempDir();
        var folder = dir.File("StartMenu");
        var mine = dir.File(@"a\Clink.exe");
        var other = dir.File(@"b\Clink.exe");
        SkipPastMaxPath([folder], mine, other);

        // No link exists yet, so the test expects Missing, not an error.
        Check.Equal(ShortcutOutcome.Missing, Shortcuts.Remove(folder, mine).Outcome);

        Shortcuts.Create(folder, other, "Clink");
        // The link points at the other exe, so the test expects Remove to keep the file and report
        // NotOurs.
        ShortcutResult kept = Shortcuts.Remove(folder, mine);
        Check.Equal(ShortcutOutcome.NotOurs, kept.Outcome);
        Check.True(File.Exists(kept.Path));

        Shortcuts.Create(folder, mine, "Clink");
        // The path is upper-cased, so the test expects the stored target to be compared without
        // regard to case.
        ShortcutResult removed = Shortcuts.Remove(folder, mine.ToUpperInvariant());
        Check.Equal(ShortcutOutcome.Removed, removed.Outcome, removed.Detail);
        Check.False(File.Exists(removed.Path));
    }

    [UnitTest]
    public static void Remove_leaves_an_unreadable_file_alone()
    {
        using var dir = new TempDir();
        // This is the TempDir root, which already exists, so the CreateDirectory below changes
        // nothing.
        var folder = dir.Path;
        SkipPastMaxPath([folder], dir.File("Clink.exe"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "Clink.lnk");
        File.WriteAllText(path, "junk");

        // A file that cannot be read as a link is expected to count as NotOurs, and to be kept.
        Check.Equal(ShortcutOutcome.NotOurs, Shortcuts.Remove(folder, dir.File("Clink.exe")).Outcome);
        Check.True(File.Exists(path));
    }

    [UnitTest]
    public static void A_dev_folder_refuses_anything_outside_it()
    {
        using var dir = new TempDir();
        var dev = dir.File("dev");
        var inside = Path.Combine(dev, "Programs");
        var outside = dir.File("StartMenu");
        // A check that only compares the start of the string would accept this path, because
        // "devX" begins with "dev".
        var near = Path.Combine(dev + "X", "p"); // a sibling that starts with the same letters
        var underDev = Path.Combine(dev, "Clink.exe");
        SkipPastMaxPath([inside, outside, near], underDev, dir.File(@"real\Clink.exe"));

        ShortcutResult made = Shortcuts.Create(outside, underDev, "Clink", devFolder: dev);
        Check.Equal(ShortcutOutcome.Refused, made.Outcome);
        // A refused Create is expected not to create even the target folder.
        Check.False(Directory.Exists(outside), "nothing created outside");

        // Here the link folder is inside dev but the exe is not, and the test expects that to be
        // refused too.
        Check.Equal(ShortcutOutcome.Refused,
            Shortcuts.Create(inside, dir.File(@"real\Clink.exe"), "Clink", devFolder: dev).Outcome,
            "exe outside");
        Check.False(Directory.Exists(inside));

        Check.Equal(ShortcutOutcome.Created, Shortcuts.Create(inside, underDev, "Clink", devFolder: dev).Outcome);
        Check.Equal(ShortcutOutcome.Refused, Shortcuts.Create(near, underDev, "Clink", devFolder: dev).Outcome,
            "a sibling that starts with the same letters");
        // Called without devFolder, so the guard does not apply and a link now exists outside dev.
        Shortcuts.Create(outside, underDev, "Clink"); // a real shortcut, planted without the guard

        // With the guard on, Remove is expected to refuse even though this link does point at
        // underDev.
        Check.Equal(ShortcutOutcome.Refused, Shortcuts.Remove(outside, underDev, devFolder: dev).Outcome);
        Check.True(File.Exists(Shortcuts.LinkPath(outside)), "left in place");
        // Removes the link that was created inside dev by the successful Create above.
        Check.Equal(ShortcutOutcome.Removed, Shortcuts.Remove(inside, underDev, devFolder: dev).Outcome);
    }
}
