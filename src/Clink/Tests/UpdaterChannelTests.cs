/*
 * Tests for the update channel rules: how ReleaseVersion parses, prints and orders versions, when
 * Updater installs or keeps a pending download, how update files are named, and when AppController
 * reports an older copy still running. Several tests point the static Updater.UpdatesDirOverride
 * at their own temp folder before calling FileFor or UpdatesDir. Each such test sets it again
 * itself, because the value is shared across tests. Tests that write an installer store its
 * SHA-256 hex in both PendingUpdateSha256 and PendingUpdateSignedSha256, so the pending record
 * matches the file. Where the runner itself cannot install, a refusal passes only if
 * InstallProblem explains it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// Each [UnitTest] method stands alone and reports through Check; the only shared state is the
/// static updates-folder override.
/// </summary>
static class UpdaterChannelTests
{
    /// <summary>A version from its text, failing the test when it does not parse.</summary>
    static ReleaseVersion V(string text)
    {
        // Parse returns null for bad text, and the ?? throw turns that into a TestFailure, so
        // every test can use the result without a null check.
        return ReleaseVersion.Parse(text) ?? throw new TestFailure($"'{text}' is not a version");
    }

    [UnitTest]
    public static void Versions_parse_and_order()
    {
        // The leading v and the +abc build metadata are both accepted. The checks below show
        // Number is 0.3.1, Prerelease is "dev.10" with no metadata, and DevBuild is 10.
        ReleaseVersion ci = V("v0.3.1-dev.10+abc");
        Check.Equal(new Version(0, 3, 1), ci.Number);
        Check.Equal("dev.10", ci.Prerelease);
        Check.Equal(10, ci.DevBuild);
        Check.True(ci.IsDevBuild);
        Check.True(ci.IsPrerelease);
        // A beta is a prerelease but not a dev build; only the dev.N form counts.
        Check.False(V("0.3.1-beta.1").IsDevBuild);
        Check.False(V("0.3.1").IsPrerelease);
        // A two-part number gets a zero third part, so "1.2" equals a three-part 1.2.0.
        Check.Equal(new Version(1, 2, 0), V("1.2").Number, "normalized to three parts");
        Check.Null(ReleaseVersion.Parse("nonsense"));
        Check.Null(ReleaseVersion.Parse(null));

        // Compared as text, "99" would sort above "100" because '9' > '1'; dev numbers must
        // compare as integers.
        Check.True(V("0.3.1-dev.100") > V("0.3.1-dev.99"), "numeric, not text, order");
        // A release sorts above every prerelease of its own number, and a prerelease sorts above
        // any lower release.
        Check.True(V("0.3.1") > V("0.3.1-dev.99"));
        Check.True(V("0.3.1-dev.99") > V("0.3.0"));
        Check.True(V("0.3.0") < V("0.3.1-dev.57"));
        Check.True(V("0.2.0") > V("0.2.0-beta.1"));
        Check.True(V("0.3.1-dev.1") >= V("0.3.1-dev.1") && V("0.3.1") <= V("0.3.1"));

        // ToString drops the v and the +metadata. The round trip on the last line therefore
        // compares values, not the original text.
        Check.Equal("0.3.1", V("v0.3.1+57").ToString());
        Check.Equal("0.3.1-dev.57", V("0.3.1-dev.57+abc").ToString());
        Check.Equal(V("0.3.1-dev.57"), V(V("0.3.1-dev.57").ToString()), "round-trips");
    }

    /// <summary>
    /// Arguments are the candidate, the running version, the dev channel flag and a fourth flag.
    /// Each case pins one outcome of the rule.
    /// </summary>
    [UnitTest]
    public static void ShouldInstall_follows_the_channel()
    {
        // Published release, stable channel: only a higher release.
        Check.True(Updater.ShouldInstall(V("0.3.1"), V("0.3.0"), false, false));
        // An equal version is never installed, and neither is a lower one.
        Check.False(Updater.ShouldInstall(V("0.3.0"), V("0.3.0"), false, false));
        Check.False(Updater.ShouldInstall(V("0.2.6"), V("0.3.0"), false, true));
        Check.False(Updater.ShouldInstall(V("0.3.1-dev.57"), V("0.3.0"), false, true),
            "a dev build is never installed on the stable channel");
        Check.True(Updater.ShouldInstall(V("0.2.0"), V("0.2.0-beta.1"), false, false),
            "a release replaces a beta of its own number");

        // On the dev channel, a dev build replaces a release below it or an older dev build, and a
        // release replaces dev builds of its own number.
        Check.True(Updater.ShouldInstall(V("0.3.1-dev.57"), V("0.3.0"), true, false));
        Check.True(Updater.ShouldInstall(V("0.3.1-dev.57"), V("0.3.1-dev.56"), true, false));
        Check.True(Updater.ShouldInstall(V("0.3.1"), V("0.3.1-dev.99"), true, false));
        Check.False(Updater.ShouldInstall(V("0.3.1-dev.57"), V("0.3.1-dev.57"), true, true));
        // A dev build lower than the running one is refused even on the dev channel.
        Check.False(Updater.ShouldInstall(V("0.3.1-dev.57"), V("0.3.1-dev.58"), true, true));
        Check.False(Updater.ShouldInstall(V("0.3.0"), V("0.3.1-dev.99"), true, true), "the dev channel never goes down to an older release");
        Check.False(Updater.ShouldInstall(V("0.3.0"), V("0.3.0"), false, false));
        // On the stable channel, a release replaces dev builds of its own number (0.3.0 >
        // 0.3.0-dev.99). A newer dev build is still refused, as the last case shows.
        Check.True(Updater.ShouldInstall(V("0.3.0"), V("0.3.0-dev.99"), false, true));
        Check.True(Updater.ShouldInstall(V("0.3.1"), V("0.3.0"), false, false));
        Check.True(Updater.ShouldInstall(V("0.3.1"), V("0.3.1-dev.57"), false, true));
        Check.False(Updater.ShouldInstall(V("0.3.1-dev.57"), V("0.3.1-dev.56"), false, true));
    }

    [UnitTest]
    public static void File_names_round_trip_with_a_prerelease()
    {
        using TempDir temp = new();
        // Set here so that FileFor resolves into this test's folder rather than the real updates
        // folder.
        Updater.UpdatesDirOverride = temp.Path;
        ReleaseVersion version = V("v0.3.1-dev.57+57");
        // The name is "Clink-" plus the printed version plus ".exe", so the v and the +57 are
        // gone.
        string file = Updater.FileFor(version);

        Check.Equal("Clink-0.3.1-dev.57.exe", Path.GetFileName(file));
        // The version read back from the name lacks the +57 metadata and still equals the parsed
        // version, so equality ignores metadata.
        Check.Equal(version, Updater.VersionFromFile(file));
        Check.Equal("Clink-0.3.1.exe", Path.GetFileName(Updater.FileFor(V("0.3.1"))));
        Check.Equal(V("0.3.1"), Updater.VersionFromFile(@"C:\x\Clink-0.3.1.exe"));
        // Only names starting with "Clink-" yield a version.
        Check.Null(Updater.VersionFromFile(@"C:\x\Other-0.3.1.exe"));
    }

    [UnitTest]
    public static void A_downloaded_dev_build_is_only_picked_up_on_the_dev_channel()
    {
        using TempDir temp = new();
        Updater.UpdatesDirOverride = temp.File("updates");
        // The updates folder must exist before the installer is written into it.
        Directory.CreateDirectory(Updater.UpdatesDir);

        ReleaseVersion version = V("v0.3.1-dev.57+57");
        string file = Updater.FileFor(version);
        byte[] content = [0x4D, 0x5A, 0, 0, 0, 0];
        File.WriteAllBytes(file, content);
        // The hash is taken from the bytes on disk and hex-encoded with Convert.ToHexString. The
        // same value goes into both hash fields of the pending record.
        byte[] digest = SHA256.HashData(File.ReadAllBytes(file));
        string hash = Convert.ToHexString(digest);

        Settings settings = new();
        settings.PendingUpdateVersion = version.ToString();
        settings.PendingUpdateSha256 = hash;
        settings.PendingUpdateSignedSha256 = hash;

        Updater updater = new(settings);

        // UseDevBuilds is left at its default, so the stable channel applies. InstallProblem stays
        // null because the channel refused the build, not the runner.
        bool gotStable = updater.TryGetPendingUpdate(out string? stablePath, out ReleaseVersion stableVersion);
        Check.False(gotStable, "stable channel: a dev build in the folder is ignored");
        Check.Null(updater.InstallProblem);

        // This is the same Settings instance the updater holds, so the changed channel shows in
        // the next call.
        settings.UseDevBuilds = true;
        // Either outcome passes: the build is offered, or it is refused with InstallProblem set.
        if (updater.TryGetPendingUpdate(out string? path, out ReleaseVersion pending))
        {
            Check.Equal(file, path);
            Check.Equal(version, pending);
        }
        else
        {
            // The runner is elevated or could not open the test dir for writing.
            Check.NotNull(updater.InstallProblem, "refused only because this runner cannot install (elevated or read-only folder)");
        }
    }

    [UnitTest]
    public static void Dev_suffixes_are_strict_and_a_default_version_does_not_throw()
    {
        // "dev.07" still parses as a version, but a dev number with a leading zero is not a dev
        // build.
        Check.False(V("0.3.1-dev.07").IsDevBuild, "a leading zero is not a dev build number");
        Check.True(V("0.3.1-dev.0").IsDevBuild);

        // Equality must agree with CompareTo.
        Check.False(V("0.3.1-dev.07") == V("0.3.1-dev.7"));
        Check.False(V("0.3.1-dev.07").CompareTo(V("0.3.1-dev.7")) == 0, "equality and ordering agree");

        // A default ReleaseVersion prints as "0.0.0" and sorts below 0.0.1, so an unset value
        // neither throws nor ranks above a real version.
        ReleaseVersion none = default;
        Check.Equal("0.0.0", none.ToString());
        Check.Equal(0, none.CompareTo(default));
        Check.True(none < V("0.0.1"));
        Check.True(V("0.0.1") > none);
    }

    [UnitTest]
    public static void An_exe_must_report_the_dev_suffix_its_tag_promises()
    {
        // The first argument is what the exe reports and the second is the tag. A different
        // prerelease or dev number gives a problem message.
        Check.NotNull(Updater.EmbeddedVersionProblem(V("0.3.1"), V("0.3.1-dev.57+57")), "a release exe in a dev build's place");
        Check.NotNull(Updater.EmbeddedVersionProblem(V("0.3.1-dev.57+57"), V("0.3.1")));
        Check.NotNull(Updater.EmbeddedVersionProblem(V("0.3.1-dev.56+56"), V("0.3.1-dev.57+57")));
        // Only the +metadata differs here, so there is no problem.
        Check.Null(Updater.EmbeddedVersionProblem(V("0.3.1-dev.57+abc"), V("0.3.1-dev.57+57")));
        Check.Null(Updater.EmbeddedVersionProblem(V("0.3.1"), V("0.3.1")));
    }

    [UnitTest]
    public static void The_channel_and_the_download_origin_are_never_imported()
    {
        // IsOwnKey is true for the channel flag and for the record of which exe accepted a
        // download.
        Check.True(SettingsImport.IsOwnKey(nameof(Settings.UseDevBuilds)));
        Check.True(SettingsImport.IsOwnKey(nameof(Settings.PendingUpdateFrom)));
    }

    [UnitTest]
    public static void A_download_finished_after_the_channel_switched_is_not_offered()
    {
        Settings settings = new();
        using Updater updater = new(settings, V("0.3.0"));
        int ready = 0, cleared = 0;
        updater.UpdateReady += _ => { ready++; };
        updater.PendingCleared += () => { cleared++; };

        using TempDir temp = new();
        Updater.UpdatesDirOverride = temp.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        string devFile = Updater.FileFor(V("0.3.1-dev.57+57"));
        File.WriteAllBytes(devFile, [0x4D, 0x5A, 0, 0, 0, 0]);

        // The user ticks Dev Build while the dev installer is still downloading.
        Check.False(updater.TrySetPending(devFile, V("0.3.1-dev.57+57"), "downloaded and verified", true));
        Check.Null(updater.PendingVersion);
        Check.Null(updater.PendingPath);
        Check.Equal(0, ready);

        settings.UseDevBuilds = true;
        // With the dev channel on, the same file is accepted and UpdateReady fires once.
        Check.True(updater.TrySetPending(devFile, V("0.3.1-dev.57+57"), "downloaded and verified", false));
        Check.Equal(V("0.3.1-dev.57+57"), updater.PendingVersion);
        Check.Equal(1, ready);

        // The user turns the dev channel back off while it is still there.
        Check.False(updater.DropStalePending(), "still wanted on the dev channel");
        Check.Equal(0, cleared);
        settings.UseDevBuilds = false;
        Check.True(updater.DropStalePending());
        Check.Null(updater.PendingVersion);
        Check.Null(updater.PendingPath);
        Check.Equal(1, cleared);
        Check.False(updater.DropStalePending(), "nothing left to drop");
        Check.Equal(1, cleared);
    }

    [UnitTest]
    public static void Leaving_a_dev_build_needs_a_manual_check()
    {
        Settings settings = new();
        using Updater updater = new(settings, V("0.3.1-dev.57+57"));
        using TempDir temp = new();
        Updater.UpdatesDirOverride = temp.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        string releaseFile = Updater.FileFor(V("0.3.0"));
        File.WriteAllBytes(releaseFile, [0x4D, 0x5A, 0, 0, 0, 0]);

        // The background loop never goes back to a release.
        Check.False(updater.TrySetPending(releaseFile, V("0.3.0"), "downloaded and verified", false),
            "the background loop never goes back to an older release");
        Check.Null(updater.PendingVersion);
        Check.Null(settings.PendingUpdateFrom, "nothing accepted, nothing recorded");

        // A deliberate download of the release remembers it was accepted by this exe ...
        Check.True(updater.TrySetPending(releaseFile, V("0.3.0"), "downloaded and verified", true));
        // The running exe's version is recorded without its +57 metadata, matching how ToString
        // prints it.
        Check.Equal("0.3.1-dev.57", settings.PendingUpdateFrom, "accepted by this exe, so the next start may install it");
        Check.False(updater.DropStalePending(), "a deliberate switch back stays installable");

        // ... until the channel comes back.
        settings.UseDevBuilds = true;
        // Turning the dev channel back on makes the older release stale again, so it is dropped.
        Check.True(updater.DropStalePending(), "ticking Dev Build again drops it");
        Check.Null(updater.PendingVersion);

        settings.UseDevBuilds = false;
        Check.True(updater.TrySetPending(releaseFile, V("0.3.0"), "downloaded and verified", true));
        int cleared = 0;
        // The handler is attached after TrySetPending, so it counts only the drop below.
        updater.PendingCleared += () => { cleared++; };
        File.Delete(releaseFile);
        // The pending entry is also stale when its file is gone.
        Check.True(updater.DropStalePending(), "the file is missing");
        Check.Null(updater.PendingVersion);
        Check.Equal(1, cleared);
    }

    [UnitTest]
    public static void At_startup_only_this_exes_own_download_takes_a_dev_build_back_to_a_release()
    {
        using TempDir temp = new();
        Updater.UpdatesDirOverride = temp.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        ReleaseVersion release = V("0.3.0");
        string file = Updater.FileFor(release);
        byte[] content = [0x4D, 0x5A, 0, 0, 0, 0];
        File.WriteAllBytes(file, content);
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

        Settings settings = new();
        settings.PendingUpdateVersion = release.ToString();
        settings.PendingUpdateSha256 = hash;
        settings.PendingUpdateSignedSha256 = hash;
        // "0.2.9" is not the running exe's version, so this exe never accepted the download.
        settings.PendingUpdateFrom = "0.2.9";

        using Updater updater = new(settings, V("0.3.1-dev.57+57"));

        // The downloaded release is older than the running dev build, so it is not offered. It is
        // not a runner problem, and the file is kept.
        Check.False(updater.TryGetPendingUpdate(out _, out _), "a release downloaded by another exe does not replace a newer dev build");
        Check.Null(updater.InstallProblem);
        Check.True(File.Exists(file), "the scan does not delete it");

        settings.PendingUpdateFrom = null;
        Check.False(updater.TryGetPendingUpdate(out _, out _), "no record of who downloaded it");
        Check.Null(updater.InstallProblem);

        // This matches the running version as printed (no metadata), so the release may be
        // installed if the runner allows it.
        settings.PendingUpdateFrom = "0.3.1-dev.57";
        if (updater.TryGetPendingUpdate(out string? path, out ReleaseVersion pending))
        {
            Check.Equal(file, path);
            Check.Equal(release, pending);
        }
        else
            // The runner is elevated or could not open the test dir for writing.
            Check.NotNull(updater.InstallProblem, "refused only because this runner cannot install (elevated or read-only folder)");

        // Even with its own record, the dev channel refuses to go down to a release.
        settings.UseDevBuilds = true;
        Check.False(updater.TryGetPendingUpdate(out _, out _), "the dev channel never goes down to an older release");
        Check.Null(updater.InstallProblem);
    }

    [UnitTest]
    public static void Canonical_versions_are_X_Y_Z_or_X_Y_Z_dev_N_and_nothing_else()
    {
        // Only digits in X.Y.Z form, optionally followed by -dev.N, are canonical.
        Check.Equal(V("0.4.2"), ReleaseVersion.ParseCanonical("0.4.2"));
        Check.Equal(V("10.20.30"), ReleaseVersion.ParseCanonical("10.20.30"));
        Check.Equal(V("0.4.3-dev.7"), ReleaseVersion.ParseCanonical("0.4.3-dev.7"));
        Check.Equal(V("0.4.3-dev.0"), ReleaseVersion.ParseCanonical("0.4.3-dev.0"));

        // The rejected inputs cover a v prefix, the wrong number of parts, other or malformed
        // suffixes, build metadata, leading zeros, surrounding whitespace, non-ASCII digits,
        // values beyond int range (99999999999 > 2147483647) and path-like text.
        string?[] rejected = {
            null, "", " ", "v9.9.9", "V9.9.9",
            "9.9", "9", "9.9.9.9",
            "9.9.9-beta", "9.9.9-beta.1", "9.9.9-rc.1",
            "9.9.9-dev", "9.9.9-dev.", "9.9.9-dev.x", "9.9.9-dev.07", "9.9.9-Dev.1", "9.9.9-dev.1.2",
            "9.9.9+abc", "9.9.9-dev.1+abc",
            "09.9.9", "9.09.9", "9.9.09", "-1.0.0",
            "1.0.0 ", " 1.0.0", "1.0.0\n", "1.0.0٠", "١0.0.0",
            "99999999999.0.0", "1.0.0-dev.99999999999",
            "1..0", "1.0.0-", "latest", "../1.0.0", "1.0.0/../x",
        };
        foreach (string? text in rejected)
            Check.Null(ReleaseVersion.ParseCanonical(text), $"'{text}' is not a canonical version");

        Check.Null(ReleaseVersion.ParseCanonical("v1.2.3"), "the file/manifest form has no v");
        Check.Null(ReleaseVersion.ParseCanonical("1.2"));
        Check.Equal(V("1.2.3-dev.4"), ReleaseVersion.ParseCanonical("1.2.3-dev.4"));
    }

    [UnitTest]
    public static void A_pre_release_that_is_not_a_dev_build_is_never_installed()
    {
        // A well-formed version field with any other pre-release suffix: never installed, no crash.
        Check.False(Updater.ShouldInstall(V("9.9.9-beta"), V("0.4.1"), false, true));
        Check.False(Updater.ShouldInstall(V("9.9.9-beta"), V("0.4.1"), true, true));
        Check.False(Updater.ShouldInstall(V("9.9.9-beta.1"), V("0.4.1"), false, true));
        // Real releases keep working.
        Check.True(Updater.ShouldInstall(V("9.9.9"), V("0.4.1"), false, false));
        Check.True(Updater.ShouldInstall(V("0.4.2-dev.1"), V("0.4.1"), true, false));
    }

    [UnitTest]
    public static void Only_canonical_versions_become_update_files()
    {
        using TempDir temp = new();
        Updater.UpdatesDirOverride = temp.File("updates");

        Check.Equal("Clink-1.2.3-dev.4.exe", Path.GetFileName(Updater.FileFor(V("1.2.3-dev.4"))));
        // Comparing full paths shows that the file lands directly in the override folder.
        Check.Equal(Path.GetFullPath(temp.File("updates")), Path.GetDirectoryName(Path.GetFullPath(Updater.FileFor(V("1.2.3")))));

        // A forged version must never be able to name a file (nor overwrite one).
        foreach (string suffix in new[] { "beta.1", "dev.07", @"..\..\x", "a/b", "x:y", "dev.1+meta" })
        {
            // The constructor skips parsing, so any suffix text reaches FileFor here.
            ReleaseVersion forged = new(new Version(1, 2, 3), suffix);
            bool refused;
            // Only an ArgumentException counts as a refusal. Any other exception propagates and
            // fails the test.
            try { Updater.FileFor(forged); refused = false; }
            catch (ArgumentException) { refused = true; }
            Check.True(refused, $"suffix '{suffix}'");
        }

        // Every one of these names must give null: not "Clink-" plus a canonical version plus
        // ".exe".
        foreach (string name in new[] { "Clink-1.2.exe", "Clink-v1.2.3.exe", "Clink-1.2.3-beta.1.exe",
            "Clink-1.2.3+x.exe", "Clink-1.2.3.exe.failed", "Clink-01.2.3.exe", "Clink-.exe", "Clink-1.2.3-dev.07.exe" })
        {
            Check.Null(Updater.VersionFromFile(@"C:\x\" + name), name);
        }
        Check.Equal(V("1.2.3"), Updater.VersionFromFile(@"C:\x\Clink-1.2.3.exe"));
        Check.Equal(V("1.2.3-dev.4"), Updater.VersionFromFile(@"C:\x\Clink-1.2.3-dev.4.exe"));
    }

    [UnitTest]
    public static void A_plain_start_names_an_older_copy_still_running_from_another_exe()
    {
        ReleaseVersion own = V("0.4.2");

        // The other arguments are fixed: this exe's path, own version 0.4.2, pid 100 and session
        // 1. The last flag, false, is not the --after-pid restart case. A null ownVersion falls
        // back to own, so the unreadable-version case calls OlderRunningCopy directly.
        string? message(
            IEnumerable<AppController.RunningClink> running,
            string? command = null,
            bool dev = false,
            ReleaseVersion? ownVersion = null)
            => AppController.OlderRunningCopy(
                running,
                @"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe",
                ownVersion ?? own,
                100,
                1,
                command,
                dev,
                false);

        // The message shows the older copy's version with a v and without its +abc123 metadata,
        // followed by its path.
        Check.Equal(
            "An older Clink (v0.4.1) is still running from C:\\Users\\Me\\Downloads\\Clink.exe. Right-click its tray icon, choose Quit, then start Clink again.",
            message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1+abc123")]));
        // 0.4.2-dev.9 sorts below 0.4.2, so it counts as older.
        Check.NotNull(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.2-dev.9")]), "a dev build of this version is older too");
        // The unparseable entry is skipped and the 0.3.0 copy is reported.
        Check.NotNull(message(
            [Running(@"C:\Users\Me\Downloads\Clink.exe", "garbage"),
             Running(@"C:\Users\Me\Downloads\Clink.exe", "0.3.0", pid: 300)]), "the one that reads as older is found");
        Check.Null(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.2")]), "the same version");
        Check.Null(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.3")]), "a newer one");
        Check.Null(message([Running(@"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe", "0.4.1")]), "the same exe (path)");
        // Path comparison ignores case, so the upper-cased own path still counts as this exe.
        Check.Null(message([Running(
            @"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe".ToUpperInvariant(), "0.4.1")]), "the same exe, other case");
        Check.Null(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1")], command: "clip"), "a forwarded command (--clip, ...)");
        Check.Null(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1")], dev: true), "a --dev start");
        Check.Null(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1", session: 2)]), "another Windows session");
        // Pid 100 is this process, so it is skipped.
        Check.Null(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1", pid: 100)]), "this process itself");
        Check.Null(message([Running(@"C:\Users\Me\Downloads\Clink.exe", null)]), "an unreadable version");
        Check.Null(message([new AppController.RunningClink(200, 1, null, "0.4.1")]), "an unreadable path");
        Check.Null(message([]), "nothing else running");
        Check.Null(AppController.OlderRunningCopy(
            [Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1")],
            @"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe",
            null, 100, 1, null, false, false), "this exe's own version unreadable");
        // A copy running from this exe's path, or one at an equal or newer version in this
        // session, stops the message even when an older copy is also running. Their order in the
        // list does not matter.
        Check.Null(message([
            Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1"),
            Running(@"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe", "0.4.2", pid: 300)]),
            "an older copy plus a copy running from this very exe path");
        Check.Null(message([
            Running(@"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe", "0.4.2", pid: 300),
            Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1", pid: 200)]), "same-path copy listed first");
        Check.Null(message([
            Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1"),
            Running(@"C:\Other\Clink.exe", "0.4.2", pid: 300)]),
            "an older copy plus an equal-version copy");
        Check.Null(message([
            Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1"),
            Running(@"C:\Other\Clink.exe", "0.5.0", pid: 300)]),
            "an older copy plus a newer copy");
        // Copies in another session are ignored, so only the older copy counts here and it is
        // reported.
        Check.NotNull(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1"), Running(@"C:\Other\Clink.exe", "0.4.2", session: 2, pid: 300)]),
            "an equal copy in another session does not count");
        Check.NotNull(message([Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1"), Running(@"C:\Other\Clink.exe", "0.3.0", pid: 300)]),
            "two older copies still name one");
        // With the last flag true, the --after-pid restart case, nothing is reported.
        Check.Null(AppController.OlderRunningCopy(
            [Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1")],
            @"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe",
            own, 100, 1, null, false, true), "an --after-pid restart");
        Check.NotNull(AppController.OlderRunningCopy(
            [Running(@"C:\Users\Me\Downloads\Clink.exe", "0.4.1")],
            @"C:\Users\Me\AppData\Local\Programs\Clink\Clink.exe",
            own, 100, 1, null, false, false), "not a restart");
    }

    /// <summary>
    /// The defaults are session 1, the same as this exe's, and pid 200, which is not this process.
    /// So a default entry is another process in the same session.
    /// </summary>
    static AppController.RunningClink Running(string path, string? version, int session = 1, int pid = 200)
        => new(pid, session, path, version);
}
