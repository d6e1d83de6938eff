using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Clink.Services;

namespace Clink.Tests;

/// <summary>Packaging coexistence: a Framework-dependent copy is told apart from a
/// self-contained one, settles for the exe it downloaded, adopts an update its own
/// folder already holds and leaves the other copy's download and record alone.</summary>
internal static class PackagingTests
{
    private const string ExeAsset = "\"exe\":{\"url\":\"https://cdn.example/v0.4.2/Clink.exe\",\"size\":1234,\"sha256\":\"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\"}";
    private const string FxAsset = "\"exeFramework\":{\"url\":\"https://cdn.example/v0.4.2/Clink-framework.exe\",\"size\":777,\"sha256\":\"eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee\"}";

    private static ReleaseVersion V(string text) =>
        ReleaseVersion.Parse(text) ?? throw new TestFailure($"'{text}' is not a version");

    private static T OffUi<T>(Func<Task<T>> run) => Task.Run(run).GetAwaiter().GetResult();

    private static byte[] FakeExe(byte fill)
    {
        var b = new byte[300];
        Array.Fill(b, fill);
        b[0] = (byte)'M';
        b[1] = (byte)'Z';
        return b;
    }

    private static string Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>The runtime signals combined with the build's stamp: the table, in both
    /// directions, for each combination that matters.</summary>
    [UnitTest]
    public static void Packaging_decision_table()
    {
        const string runtimeDir = @"C:\Program Files\dotnet\shared\Microsoft.NETCore.App\10.0.0";

        // (corelibPath, depsFile, buildLabel, expected packaging, disagreement expected, why)
        var cases = new (string? corelib, string? deps, string? label, Packaging expect, bool disputed, string why)[]
        {
            (runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", null, Packaging.Framework, false,
                "framework runtime, no label"),
            (runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", "Framework", Packaging.Framework, false,
                "framework, label agrees"),
            (runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", "SelfContained", Packaging.SelfContained, true,
                "runtime framework, label self-contained: disagreement = self-contained"),
            ("", null, null, Packaging.SelfContained, false,
                "single-file self-contained, no label"),
            ("", null, "SelfContained", Packaging.SelfContained, false,
                "self-contained, label agrees"),
            ("", null, "Framework", Packaging.SelfContained, true,
                "runtime self-contained, label framework: disagreement"),
            (null, "", "SelfContained", Packaging.SelfContained, false,
                "null and empty count as missing"),
            ("", runtimeDir + @"\Microsoft.NETCore.App.deps.json", null, Packaging.SelfContained, false,
                "bundled core library but a deps file: not a framework copy"),
            (runtimeDir + @"\System.Private.CoreLib.dll", null, null, Packaging.SelfContained, false,
                "core library on disk but no FX_DEPS_FILE: not a framework copy"),
            (runtimeDir + @"\System.Private.CoreLib.dll", "", "Framework", Packaging.SelfContained, true,
                "label says framework, runtime does not show a shared framework"),
            (runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", "garbage", Packaging.Framework, false,
                "an unknown label is ignored"),
            (runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", "1", Packaging.Framework, false,
                "a number is no label"),
            (runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", "framework", Packaging.Framework, false,
                "labels are exact"),
            (runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", " Framework ", Packaging.Framework, false,
                "a label is trimmed"),
        };

        foreach (var c in cases)
        {
            var d = PackagingInfo.Decide(c.corelib, c.deps, c.label);
            Check.Equal(c.expect, d.Packaging, c.why);
            Check.Equal(c.disputed, d.Disagreement is not null, $"{c.why}: disagreement");
        }

        // The runtime's own verdict is kept even when the label wins.
        var x = PackagingInfo.Decide(runtimeDir + @"\System.Private.CoreLib.dll", runtimeDir + @"\Microsoft.NETCore.App.deps.json", "SelfContained");
        Check.Equal(Packaging.Framework, x.RuntimeSays, "the runtime's own verdict is kept for the log");
    }

    /// <summary>In this process the runtime's evidence and the build's stamp agree, and no
    /// disagreement is reported.</summary>
    [UnitTest]
    public static void Packaging_of_this_process_matches_its_build_label()
    {
        PackagingDecision d = PackagingInfo.Current;
        Console.WriteLine($"packaging: {d.Packaging} (runtime says {d.RuntimeSays}, build label {d.BuildLabel ?? "none"}, disagreement {d.Disagreement ?? "none"})");

        Check.NotNull(d.BuildLabel, "Clink.csproj stamps the Packaging AssemblyMetadata");
        Check.Null(d.Disagreement);
        Check.Equal(d.RuntimeSays, d.Packaging);
        Check.Equal(d.BuildLabel, d.Packaging.ToString());
    }

    // ===============================================================
    // Update feed: the exeFramework asset
    // ===============================================================

    private static string ManifestJson(string assets, string minRuntime = "10.0") =>
        $$"""
        {"schema":1,"channel":"stable","version":"0.4.2","tag":"v0.4.2","published":"{{DateTimeOffset.UtcNow.AddDays(-1):yyyy-MM-ddTHH:mm:ssZ}}","notesUrl":"https://example.invalid/n","minRuntime":"{{minRuntime}}","assets":{ {{assets}} } }
        """;

    private static FeedManifest Parse(string json) =>
        UpdateFeed.ParseManifest(System.Text.Encoding.UTF8.GetBytes(json), "stable", out var problem)
        ?? throw new TestFailure("manifest refused: " + problem);

    /// <summary>exeFramework is read when present, unknown keys are ignored, and an
    /// exeFramework that fails validation refuses the manifest, naming the asset.</summary>
    [UnitTest]
    public static void Packaging_manifest_reads_exeFramework_and_ignores_unknown_keys()
    {
        // Unknown keys are ignored.
        FeedManifest m = Parse(ManifestJson(
            ExeAsset + "," + FxAsset + ",\"portable\":{\"url\":\"http://not-even-https\",\"size\":0},\"future\":{}"));
        Check.NotNull(m.ExeFramework);
        Check.Equal(777, m.ExeFramework!.Size);
        Check.Null(m.Installer);

        FeedManifest bad = Parse(ManifestJson(
            ExeAsset + ",\"portable\":{\"url\":\"https://cdn.example/Clink.exe\",\"size\":5,\"sha256\":\"" + new string('a', 64) + "\"}"));
        Check.Null(bad.ExeFramework, "portable is not exeFramework");

        // An exeFramework that fails validation refuses the manifest, and the refusal names the asset.
        Check.Null(UpdateFeed.ParseManifest(System.Text.Encoding.UTF8.GetBytes(ManifestJson(
            ExeAsset + ",\"exeFramework\":{\"url\":\"http://x/y.exe\",\"size\":1,\"sha256\":\"" + new string('a', 64) + "\"}")),
            "stable", out var p));
        Check.Contains(p!, "exeFramework");
    }

    /// <summary>Asset selection per packaging, and the wrong-flavour guard: a Framework copy
    /// gets the framework exe only when the manifest has one and a suitable runtime is
    /// installed; otherwise it gets the self-contained exe.</summary>
    [UnitTest]
    public static void Packaging_asset_selection_from_the_manifest()
    {
        FeedManifest withFx = Parse(ManifestJson(ExeAsset + "," + FxAsset));
        FeedManifest noFx = Parse(ManifestJson(ExeAsset));

        Version[] has = [new Version(10, 0, 1)];
        Version[] none = [new Version(9, 0, 8)];
        Version[] unknown = [];

        // A self-contained host gets the self-contained exe whatever is installed.
        foreach (Version[] probed in new[] { has, none, unknown })
        {
            UpdateInfo a = UpdateFeed.ToUpdateInfo(withFx, Packaging.SelfContained, probed);
            Check.Equal("https://cdn.example/v0.4.2/Clink.exe", a.ExeUrl);
            Check.Equal(1234L, a.ExeSize);
            Check.Equal(new string('a', 64), a.Sha256);
            Check.Equal(Packaging.SelfContained, a.Flavour);
        }
        Check.Equal("https://cdn.example/v0.4.2/Clink.exe",
            UpdateFeed.ToUpdateInfo(withFx, Packaging.SelfContained, null).ExeUrl, "the default is today's behaviour");

        // A Framework copy with the runtime installed: the framework exe, and its own hash.
        UpdateInfo fx = UpdateFeed.ToUpdateInfo(withFx, Packaging.Framework, has);
        Check.Equal("https://cdn.example/v0.4.2/Clink-framework.exe", fx.ExeUrl);
        Check.Equal(777L, fx.ExeSize);
        Check.Equal(new string('e', 64), fx.Sha256);
        Check.Equal(Packaging.Framework, fx.Flavour);

        // A Framework copy without exeFramework in the manifest gets the self-contained exe.
        UpdateInfo fallback = UpdateFeed.ToUpdateInfo(noFx, Packaging.Framework, has);
        Check.Equal("https://cdn.example/v0.4.2/Clink.exe", fallback.ExeUrl);
        Check.Equal(Packaging.SelfContained, fallback.Flavour);

        // The guard: a Framework copy with no suitable runtime, or none that can be seen,
        // falls back the same way, even though the framework asset exists.
        foreach (Version[] probed in new[] { none, unknown })
        {
            UpdateInfo g = UpdateFeed.ToUpdateInfo(withFx, Packaging.Framework, probed);
            Check.Equal("https://cdn.example/v0.4.2/Clink.exe", g.ExeUrl);
            Check.Equal(Packaging.SelfContained, g.Flavour);
        }

        // One suitable install among others is enough.
        Check.Equal(Packaging.Framework,
            UpdateFeed.ToUpdateInfo(withFx, Packaging.Framework, [new Version(9, 0, 8), new Version(10, 0, 0)]).Flavour);

        // An empty or unreadable minRuntime asks for nothing.
        Check.Equal(Packaging.Framework,
            UpdateFeed.ToUpdateInfo(Parse(ManifestJson(ExeAsset + "," + FxAsset, "")),
                Packaging.Framework, unknown).Flavour);
        Check.Equal(Packaging.Framework,
            UpdateFeed.ToUpdateInfo(Parse(ManifestJson(ExeAsset + "," + FxAsset, "soon")),
                Packaging.Framework, unknown).Flavour);

        // A prerelease minimum is read as its release version; a newer patch than the one
        // installed is not met.
        Check.Equal(Packaging.Framework,
            UpdateFeed.ToUpdateInfo(Parse(ManifestJson(ExeAsset + "," + FxAsset, "10.0.0-preview.7")),
                Packaging.Framework, has).Flavour);
        Check.Equal(Packaging.SelfContained,
            UpdateFeed.ToUpdateInfo(Parse(ManifestJson(ExeAsset + "," + FxAsset, "10.0.2")),
                Packaging.Framework, has).Flavour);
    }

    /// <summary>The runtime probe is injectable, and never throws.</summary>
    [UnitTest]
    public static void Packaging_installed_runtimes_are_injectable_and_never_throw()
    {
        DotNetRuntimes.Override = [new Version(9, 0, 0)];
        FeedManifest m = Parse(ManifestJson(ExeAsset + "," + FxAsset));
        Check.Equal(Packaging.SelfContained,
            UpdateFeed.ToUpdateInfo(m, Packaging.Framework, null).Flavour, "the injected runtimes decide");
        DotNetRuntimes.Override = null;

        // The real probe answers without throwing (nothing is asserted about what is
        // actually installed on the machine running the tests).
        Check.NotNull(DotNetRuntimes.InstalledDesktop());

        // The runtime's version string parses past a prerelease tag.
        Check.Equal(new Version(10, 0, 0), DotNetRuntimes.ParseVersion("10.0.0-preview.2.25163.2"));
        Check.Equal(new Version(10, 0, 1), DotNetRuntimes.ParseVersion("10.0.1"));
        Check.Null(DotNetRuntimes.ParseVersion("x"));
    }

    private static string RuntimeRoot(TempDir dir, string name, params string[] versions)
    {
        string s = dir.File(name);
        Directory.CreateDirectory(s);
        foreach (string v in versions)
        {
            Directory.CreateDirectory(Path.Combine(s, "shared", "Microsoft.WindowsDesktop.App", v));
        }
        return s;
    }

    /// <summary>The guard's decision, over data: at or above the minimum, same major.</summary>
    [UnitTest]
    public static void Packaging_minimum_runtime_needs_the_same_major()
    {
        foreach ((string? minRuntime, Version[] have, bool expect, string why) in new (string?, Version[], bool, string)[]
        {
            ("10.0.5", [new Version(10, 0, 3), new Version(11, 0, 1)], false, "10.0.3 + 11.0.1 vs 10.0.5: a higher major does not count"),
            ("10.0.5", [new Version(10, 0, 5)], true, "exactly the minimum"),
            ("10.0.5", [new Version(10, 1, 0)], true, "a higher minor of the same major"),
            ("10.0.5", [new Version(11, 0, 1)], false, "only a higher major"),
            ("10.0.5", [new Version(9, 0, 9)], false, "a lower major"),
            ("10.0.5", [], false, "nothing installed"),
            ("10.0.0", [new Version(8, 0, 11), new Version(9, 0, 0)], false, "only older majors"),
            ("", [], true, "no minimum asks for nothing"),
            ("soon", [], true, "an unreadable minimum asks for nothing"),
            (null, [], true, "a missing minimum asks for nothing"),
        })
        {
            Check.Equal(expect, DotNetRuntimes.MeetsMinimum(minRuntime, have), why);
        }
    }

    /// <summary>The scan reads Microsoft.WindowsDesktop.App folders under the roots given:
    /// versions parse, junk names are skipped, missing roots are nothing, duplicates
    /// collapse, and the running runtime joins in first.</summary>
    [UnitTest]
    public static void Packaging_runtime_scan_over_given_roots()
    {
        using var dir = new TempDir();
        string old = RuntimeRoot(dir, "old", "8.0.11", "9.0.0");
        Check.False(DotNetRuntimes.MeetsMinimum("10.0.0", DotNetRuntimes.ScanDesktop([old], null)),
            "only 8.0.11 and 9.0.0: .NET 10 is missing");

        string rc = RuntimeRoot(dir, "rc", "10.0.0-rc.2", "notaversion", "x.y");
        IReadOnlyList<Version> got = DotNetRuntimes.ScanDesktop([rc], null);
        Check.Equal(1, got.Count, "junk folders are skipped");
        Check.Equal(new Version(10, 0, 0), got[0]);
        Check.True(DotNetRuntimes.MeetsMinimum("10.0.0", got));

        Check.Equal(0, DotNetRuntimes.ScanDesktop([dir.File("missing"), "", "  "], null).Count,
            "a missing or empty root is nothing");
        Check.Equal(0, DotNetRuntimes.ScanDesktop([], null).Count);

        // The same root, spelled in another case, is one root, not two.
        Check.Equal(1, DotNetRuntimes.ScanDesktop([rc, rc.ToUpperInvariant(), rc], null).Count,
            "the same root in another case is scanned once");

        // A missing root in front of the others does not hide them.
        IReadOnlyList<Version> back = DotNetRuntimes.ScanDesktop([dir.File("missing"), old, rc], null);
        Check.Equal(3, back.Count, "every root is read, a missing one in front included");

        // The running runtime is included even though no root names it.
        IReadOnlyList<Version> just = DotNetRuntimes.ScanDesktop([], new Version(10, 0, 5));
        Check.Equal(1, just.Count, "the running runtime counts with an empty scan");
        Check.Equal(new Version(10, 0, 5), just[0]);
        IReadOnlyList<Version> both = DotNetRuntimes.ScanDesktop([old], new Version(10, 0, 5));
        Check.Equal(new Version(10, 0, 5), both[0], "the running version comes first");
        Check.Equal(3, both.Count);
    }

    /// <summary>One unreadable root does not hide what another root holds.</summary>
    [UnitTest]
    public static void Packaging_runtime_scan_survives_an_unreadable_root()
    {
        using var dir = new TempDir();
        string good = RuntimeRoot(dir, "good", "10.0.1");
        string locked = RuntimeRoot(dir, "locked", "10.0.7");

        // Deny this user the right to list the directory, so the scan has to step over it.
        string lockedSub = Path.Combine(locked, "shared", "Microsoft.WindowsDesktop.App");
        var target = new DirectoryInfo(lockedSub);
        var rule = new FileSystemAccessRule(
            System.Security.Principal.WindowsIdentity.GetCurrent().User!,
            FileSystemRights.ListDirectory, AccessControlType.Deny);
        DirectorySecurity acl = target.GetAccessControl();
        acl.AddAccessRule(rule);
        target.SetAccessControl(acl);
        try
        {
            IReadOnlyList<Version> got = DotNetRuntimes.ScanDesktop([locked, good], null);
            Check.True(got.Contains(new Version(10, 0, 1)),
                "the readable root is still scanned after the unreadable one");
            Check.False(got.Contains(new Version(10, 0, 7)),
                "nothing is invented from the unreadable root");
        }
        finally
        {
            DirectorySecurity acl2 = target.GetAccessControl();
            acl2.RemoveAccessRule(rule);
            target.SetAccessControl(acl2);
        }
    }

    /// <summary>A DOTNET_ROOT that is not among the default roots is not what the scan reads.</summary>
    [UnitTest]
    public static void Packaging_runtime_scan_ignores_DOTNET_ROOT()
    {
        using var dir = new TempDir();
        string tree = RuntimeRoot(dir, "envroot", "10.99.99");
        string? before = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        Environment.SetEnvironmentVariable("DOTNET_ROOT", tree);
        try
        {
            Check.False(DotNetRuntimes.DefaultRoots(null).Any(r =>
                string.Equals(r.TrimEnd('\\'), tree, StringComparison.OrdinalIgnoreCase)), "DOTNET_ROOT is not a root");
            Check.False(DotNetRuntimes.ScanDesktop(DotNetRuntimes.DefaultRoots(null), null).Contains(new Version(10, 99, 99)));

            DotNetRuntimes.Override = null;
            Check.False(DotNetRuntimes.InstalledDesktop().Contains(new Version(10, 99, 99)), "nor does the real scan read it");
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOTNET_ROOT", before);
        }
    }

    /// <summary>Each packaging has its own updates folder, and the other one is named so
    /// cleanup can look at it.</summary>
    [UnitTest]
    public static void Packaging_updates_folders_are_per_packaging()
    {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Updater.PackagingOverride = Packaging.SelfContained;
        Check.Equal(dir.File("updates"), Updater.UpdatesDir, "SelfContained keeps today's folder");
        Check.Equal(Path.Combine(dir.File("updates"), "Clink-1.2.3.exe"), Updater.FileFor(V("1.2.3")));

        Updater.PackagingOverride = Packaging.Framework;
        Check.Equal(Path.Combine(dir.File("updates"), "fx"), Updater.UpdatesDir);
        Check.Equal(Path.Combine(dir.File("updates"), "fx", "Clink-1.2.3.exe"), Updater.FileFor(V("1.2.3")));
        Check.Equal(dir.File("updates"), Updater.UpdatesDirFor(Packaging.SelfContained),
            "both are reachable by name");
    }

    /// <summary>The Fx settings keys are per installation: declared, persisted, and two
    /// installations never see each other's record.</summary>
    [UnitTest]
    public static void Packaging_settings_key_is_per_installation()
    {
        // Each Fx key is this copy's own: never imported.
        foreach (string key in new[]
                 {
                     nameof(Settings.PendingUpdateFxVersion),
                     nameof(Settings.PendingUpdateFxSha256),
                     nameof(Settings.PendingUpdateFxSignedSha256),
                     nameof(Settings.PendingUpdateFxFrom),
                 })
        {
            Check.True(SettingsImport.IsOwnKey(key), $"{key}: covered by the PendingUpdate* prefix, never imported");
            Check.True(SettingsImport.HasLabelOrIsVolatile(key), key);

            // Absent while null, like every optional field.
            Check.DoesNotContain(new Settings().ToJson(), key, "left out while null");
        }

        var m = new Settings { PendingUpdateFxVersion = "1.2.3", PendingUpdateFxSha256 = new string('f', 64), PendingUpdateFxSignedSha256 = new string('f', 64), PendingUpdateFxFrom = "1.0.0" };
        Check.Contains(m.ToJson(), "\"PendingUpdateFxVersion\": \"1.2.3\"");
        Settings back = Settings.FromJson(m.ToJson());
        Check.Equal("1.2.3", back.PendingUpdateFxVersion);
        Check.Equal(new string('f', 64), back.PendingUpdateFxSha256);
        Check.Equal(new string('f', 64), back.PendingUpdateFxSignedSha256);
        Check.Equal("1.0.0", back.PendingUpdateFxFrom);

        // KeepOurOwn: this installation's record survives an adopted import.
        var incomingOther = new Settings { PendingUpdateFxVersion = "0.0.1", PendingUpdateFxSha256 = new string('0', 64) };
        Settings kept = Settings.FromJson(SettingsImport.KeepOurOwn(incomingOther.ToJson(), m.ToJson(), true, null));
        Check.Equal("1.2.3", kept.PendingUpdateFxVersion, "another copy's record is not taken over");
        Check.Equal(new string('f', 64), kept.PendingUpdateFxSha256);

        // And a copy that never had one does not receive the foreign one either.
        Settings none = Settings.FromJson(SettingsImport.KeepOurOwn(m.ToJson(), new Settings().ToJson(), true, null));
        Check.Null(none.PendingUpdateFxVersion, "and a foreign Fx record does not arrive either");
    }

    // Either the pending update is the expected file, or the refusal says why.
    private static void Adopts(Updater up, string expectFile)
    {
        if (up.TryGetPendingUpdate(out string? p, out _))
        {
            Check.Equal(expectFile, p);
        }
        else
        {
            Check.NotNull(up.InstallProblem, "refused only because this runner cannot install");
        }
    }

    /// <summary>Each flavour adopts the download its own record names, and leaves the other
    /// flavour's file and record alone.</summary>
    [UnitTest]
    public static void Packaging_each_flavour_adopts_its_own_record_and_keeps_the_others()
    {
        using var two = new TwoFlavours();
        var target = V("1.0.0");
        Settings s = two.Settings(two.ScExe, two.FxExe);
        string before = s.ToJson();

        // Framework copy: the fx\ download, verified by the Fx record — and the root
        // download, pending in the same settings, is not touched.
        Updater.PackagingOverride = Packaging.Framework;
        Adopts(new Updater(s, target), two.FxFile);
        two.AssertUntouched("Framework copy scanned");

        // SelfContained copy: the root download, verified by the legacy record.
        Updater.PackagingOverride = Packaging.SelfContained;
        Adopts(new Updater(s, target), two.ScFile);
        two.AssertUntouched("SelfContained copy scanned");

        Check.Equal(before, s.ToJson(), "no record was rewritten");
    }

    /// <summary>A legacy record that does not match the root download: the Framework copy
    /// ignores it and keeps its own; the self-contained copy drops its mismatched file but
    /// leaves the Fx download and record alone.</summary>
    [UnitTest]
    public static void Packaging_foreign_legacy_keys_leave_the_fx_download_and_record_alone()
    {
        using var two = new TwoFlavours();
        var target = V("1.0.0");

        Settings s = two.Settings(FakeExe(7), two.FxExe); // legacy record for some other bytes
        string real = s.PendingUpdateSha256!;
        Updater.PackagingOverride = Packaging.Framework;
        Adopts(new Updater(s, target), two.FxFile);
        two.AssertUntouched("Framework copy scanned");
        Check.Equal(Hex(two.FxExe), s.PendingUpdateFxSha256, "the Fx record is untouched");
        Check.Equal(real, s.PendingUpdateSha256, "and so is the legacy one");

        // A SelfContained copy drops its own mismatched root file but keeps the fx\
        // download and its record.
        Updater.PackagingOverride = Packaging.SelfContained;
        Check.False(new Updater(s, target).TryGetPendingUpdate(out _, out _));
        Check.False(File.Exists(two.ScFile), "the root file does not match the legacy record");
        Check.Equal(two.FxExe, File.ReadAllBytes(two.FxFile), "fx\\ untouched");
        Check.Equal(Hex(two.FxExe), s.PendingUpdateFxSha256, "the Fx record is untouched");
        Check.Equal("9.9.9", s.PendingUpdateFxVersion);
        Check.Equal("1.0.0", s.PendingUpdateFxFrom);
    }

    /// <summary>A settings file written by v0.4.1 — only the legacy keys, no Fx* — is the
    /// root self-contained record: a Framework copy leaves it alone, and the self-contained
    /// copy adopts its download only once a signed hash backs it. The retired
    /// PendingUpdateSigned field is dropped.</summary>
    [UnitTest]
    public static void Packaging_a_v0_4_1_settings_file_is_the_root_selfcontained_record()
    {
        using var two = new TwoFlavours();
        Settings s = Settings.FromJson(
            "{\"UpdateRepo\":\"owner/repo\",\"PendingUpdateVersion\":\"9.9.9\",\"PendingUpdateSha256\":\""
            + Hex(two.ScExe) + "\",\"PendingUpdateFrom\":\"1.0.0\",\"PendingUpdateSigned\":true}");
        Check.Null(s.PendingUpdateFxVersion);
        Check.Null(s.PendingUpdateFxSha256);
        Check.Null(s.PendingUpdateSignedSha256);
        Check.DoesNotContain(s.ToJson(), "PendingUpdateFx", "nothing Fx is written for a file that had none");
        Check.DoesNotContain(s.ToJson(), "PendingUpdateSigned\"", "the retired mark is dropped, not carried along");

        // A Framework copy has no record under its own keys: the root download is not its
        // business, and its unverifiable fx\ file is discarded.
        Updater.PackagingOverride = Packaging.Framework;
        Check.False(new Updater(s, V("1.0.0")).TryGetPendingUpdate(out _, out _));
        Check.False(File.Exists(two.FxFile), "no Fx record: the unverifiable fx\\ file is discarded");
        Check.Equal(two.ScExe, File.ReadAllBytes(two.ScFile), "the root download is untouched");
        Check.Equal(Hex(two.ScExe), s.PendingUpdateSha256, "the legacy record is untouched");
        Check.Null(s.PendingUpdateFxSha256);

        // The self-contained copy discards the download while no signed hash backs it, and
        // adopts it once one does.
        Updater.PackagingOverride = Packaging.SelfContained;
        Check.False(new Updater(s, V("1.0.0")).TryGetPendingUpdate(out _, out _));
        Check.False(File.Exists(two.ScFile), "an unsigned v0.4.1 download is discarded");
        File.WriteAllBytes(two.ScFile, two.ScExe);
        s.PendingUpdateSignedSha256 = Hex(two.ScExe);
        Adopts(new Updater(s, V("1.0.0")), two.ScFile);
        Check.Equal(two.ScExe, File.ReadAllBytes(two.ScFile),
            "the root download is verified by the legacy keys and the signed hash");
    }

    /// <summary>Cleanup in one copy cleans its own folder and leaves the other copy's
    /// downloads alone.</summary>
    [UnitTest]
    public static void Packaging_cleanup_only_touches_its_own_folder()
    {
        using var two = new TwoFlavours();

        // A stray old download beside each copy's current one.
        string strayDir = Path.GetDirectoryName(two.ScFile)!;
        string strayRoot = Path.Combine(strayDir, "Clink-0.0.1.exe");
        string strayFx = Path.Combine(Path.GetDirectoryName(two.FxFile)!, "Clink-0.0.1.exe");
        File.WriteAllBytes(strayRoot, two.ScExe);
        File.WriteAllBytes(strayFx, two.FxExe);
        Settings s = two.Settings(two.ScExe, two.FxExe);

        Updater.PackagingOverride = Packaging.Framework;
        new Updater(s, V("99.0.0")).CleanupUpdatesFolder();
        Check.False(File.Exists(two.FxFile) || File.Exists(strayFx), "the Framework copy cleaned its folder");
        Check.True(File.Exists(two.ScFile) && File.Exists(strayRoot), "and left the SelfContained downloads alone");
        Check.Equal(Hex(two.ScExe), s.PendingUpdateSha256!.ToLowerInvariant());

        // The self-contained copy cleans only its own folder; fx\ is a subfolder it leaves alone.
        File.WriteAllBytes(two.FxFile, two.FxExe);
        Updater.PackagingOverride = Packaging.SelfContained;
        new Updater(s, V("99.0.0")).CleanupUpdatesFolder();
        Check.False(File.Exists(two.ScFile) || File.Exists(strayRoot), "the SelfContained copy cleaned its folder");
        Check.True(File.Exists(two.FxFile), "and left the Framework download alone (it is in a subfolder)");
    }

    /// <summary>Cleanup removes applied downloads (those with an .installed marker) in the
    /// other flavour's folder too, never recursively, and leaves unmarked, failed and
    /// unrelated files alone.</summary>
    [UnitTest]
    public static void Packaging_cleanup_sweeps_applied_files_of_the_other_flavour_only()
    {
        using var two = new TwoFlavours();

        // An applied download (marker beside it), an unmarked one, one marked failed, an
        // unrelated file, and an applied one nested a level deeper.
        string fxDir = Path.GetDirectoryName(two.FxFile)!;
        string marker = two.FxFile + ".installed";
        string strayFx = Path.Combine(fxDir, "Clink-9.9.11.exe");
        string failedFx = Path.Combine(fxDir, "Clink-9.9.12.exe");
        string junk = Path.Combine(fxDir, "notes.txt");
        string nested = Path.Combine(fxDir, "sub", "Clink-9.9.13.exe");
        File.WriteAllBytes(marker, []);
        File.WriteAllBytes(strayFx, two.FxExe);
        File.WriteAllBytes(failedFx, two.FxExe);
        File.WriteAllText(failedFx + ".failed", "boom");
        File.WriteAllText(junk, "x");
        Directory.CreateDirectory(Path.GetDirectoryName(nested)!);
        File.WriteAllBytes(nested, two.FxExe);
        File.WriteAllBytes(nested + ".installed", []);

        Updater.PackagingOverride = Packaging.SelfContained;
        new Updater(two.Settings(two.ScExe, two.FxExe), V("1.0.0")).CleanupUpdatesFolder();
        Check.False(File.Exists(two.FxFile) || File.Exists(marker), "the applied file and its marker are gone");
        Check.True(File.Exists(strayFx), "an unmarked pending file survives");
        Check.True(File.Exists(failedFx) && File.Exists(failedFx + ".failed"), "a failed-only file is not an applied one");
        Check.True(File.Exists(junk), "no other file is touched");
        Check.True(File.Exists(nested) && File.Exists(nested + ".installed"), "never recursive");
        Check.True(File.Exists(two.ScFile), "its own pending download is kept");

        // The Framework copy sweeps an applied root file the same way, and leaves the
        // unmarked one alone.
        string scDir = Path.GetDirectoryName(two.ScFile)!;
        File.WriteAllBytes(two.ScFile + ".installed", []);
        string rootStray = Path.Combine(scDir, "Clink-9.9.14.exe");
        File.WriteAllBytes(rootStray, two.ScExe);
        Updater.PackagingOverride = Packaging.Framework;
        new Updater(two.Settings(two.ScExe, two.FxExe), V("1.0.0")).CleanupUpdatesFolder();
        Check.False(File.Exists(two.ScFile) || File.Exists(two.ScFile + ".installed"), "the applied root file is gone");
        Check.True(File.Exists(rootStray), "the unmarked root file survives");
    }

    /// <summary>DownloadAsync goes to its own packaging's folder and records in its own
    /// keys; the other copy's download and record are untouched; and each copy's download
    /// replaces its own older one as always.</summary>
    [UnitTest]
    public static void Packaging_a_download_goes_to_its_own_folder_and_leaves_the_other_alone()
    {
        byte[] exe = FakeExe(5);
        string sha = Hex(exe);

        using (var two = new TwoFlavours())
        {
            Updater.HttpOverride = (req, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(req.RequestUri!.AbsoluteUri.EndsWith(".sha256", StringComparison.Ordinal)
                    ? System.Text.Encoding.ASCII.GetBytes(sha)
                    : exe),
            });
            var info = new UpdateInfo(V("9.9.10"), "v9.9.10", "https://cdn.example/clink/Clink-framework.exe",
                exe.Length, sha, "", Packaging.Framework);

            Updater.PackagingOverride = Packaging.Framework;
            var s = two.Settings(two.ScExe, null);
            var up = new Updater(s, V("1.0.0"));
            string file = OffUi(() => up.DownloadAsync(info, null, CancellationToken.None));
            Check.Equal(Path.Combine(Updater.UpdatesDirFor(Packaging.Framework), "Clink-9.9.10.exe"), file);
            Check.Equal(exe, File.ReadAllBytes(file));
            Check.Equal("9.9.10", s.PendingUpdateFxVersion, "a Framework download is recorded in the Fx keys");
            Check.Equal(sha, s.PendingUpdateFxSha256!.ToLowerInvariant());
            Check.Equal("9.9.9", s.PendingUpdateVersion, "the legacy record is not rewritten");
            Check.Equal(Hex(two.ScExe), s.PendingUpdateSha256);
            Check.False(File.Exists(two.FxFile), "its own folder's older download was replaced, as always");
            Check.Equal(two.ScExe, File.ReadAllBytes(two.ScFile), "the SelfContained download was not deleted");

            Updater.PackagingOverride = Packaging.SelfContained;
            var sS = new Settings();
            var upS = new Updater(sS, V("1.0.0"));
            string scFile = OffUi(() => upS.DownloadAsync(info with { Flavour = Packaging.SelfContained },
                null, CancellationToken.None));
            Check.Equal(Path.Combine(Updater.UpdatesDirFor(Packaging.SelfContained), "Clink-9.9.10.exe"), scFile);
            Check.Equal(sha, sS.PendingUpdateSha256!.ToLowerInvariant());
            Check.Equal("9.9.10", sS.PendingUpdateVersion);
            Check.Null(sS.PendingUpdateFxVersion, "the SelfContained download writes the legacy keys only");
            Check.True(File.Exists(file), "the Framework download is still there");
            Check.False(File.Exists(two.ScFile), "the SelfContained copy replaced its own older download");
        }
    }

    /// <summary>Alternating downloads through the real path: each copy's download refreshes
    /// exactly its own record, and each flavour afterwards adopts the download of its own
    /// folder while the other record and folder survive.</summary>
    [UnitTest]
    public static void Packaging_alternating_downloads_keep_both_records()
    {
        var server = new FakeServer();
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        server.Body = FakeExe(1);
        Updater.HttpOverride = server.Respond;
        server.Settings = new Settings();

        // SC 9.9.10, Fx 9.9.11, SC 9.9.12, Fx 9.9.13, SC 9.9.14, each through its own
        // real download.
        server.Download(Packaging.SelfContained, "9.9.10", 1);
        server.Download(Packaging.Framework, "9.9.11", 2);
        server.Download(Packaging.SelfContained, "9.9.12", 3);
        server.Download(Packaging.Framework, "9.9.13", 4);
        server.Download(Packaging.SelfContained, "9.9.14", 5);

        Check.Equal("9.9.14", server.Settings.PendingUpdateVersion);
        Check.Equal(Hex(FakeExe(5)), server.Settings.PendingUpdateSha256!.ToLowerInvariant());
        Check.Equal("9.9.13", server.Settings.PendingUpdateFxVersion);
        Check.Equal(Hex(FakeExe(4)), server.Settings.PendingUpdateFxSha256!.ToLowerInvariant());
        Check.True(File.Exists(Path.Combine(dir.File("updates"), "Clink-9.9.14.exe"))
                   && File.Exists(Path.Combine(dir.File("updates"), "fx", "Clink-9.9.13.exe")),
            "both flavours' latest downloads are in place");

        // Each flavour judges the pending record by its own keys only.
        Updater.PackagingOverride = Packaging.Framework;
        Adopts(new Updater(server.Settings, V("1.0.0")), Path.Combine(dir.File("updates"), "fx", "Clink-9.9.13.exe"));
        Updater.PackagingOverride = Packaging.SelfContained;
        Adopts(new Updater(server.Settings, V("1.0.0")), Path.Combine(dir.File("updates"), "Clink-9.9.14.exe"));
        Check.True(File.Exists(Path.Combine(dir.File("updates"), "fx", "Clink-9.9.13.exe"))
                   && File.Exists(Path.Combine(dir.File("updates"), "Clink-9.9.14.exe")));
    }

    /// <summary>Check now under the Framework flavour through the real CheckNowAsync path:
    /// the copy reads its own asset from the signed feed, downloads into its own folder and
    /// touches only its own settings keys — the other copy's download and record survive.</summary>
    [UnitTest]
    public static void Packaging_checknow_leaves_the_other_flavours_download_and_record_alone()
    {
        using var two = new TwoFlavours();
        byte[] exe = FakeExe(9);
        string sha = Hex(exe);
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using ECDsa next = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        const string BaseUrl = "https://cdn.example/clink/";
        string manifestJson = $"{{\"schema\":1,\"channel\":\"stable\",\"version\":\"9.9.9\",\"tag\":\"v9.9.9\",\"published\":\"2026-10-01T00:00:00Z\",\"notesUrl\":\"\",\"minRuntime\":\"10.0\",\"assets\":{{\"exe\":{{\"url\":\"{BaseUrl}releases/v9.9.9/Clink.exe\",\"size\":300,\"sha256\":\"{sha}\"}},\"exeFramework\":{{\"url\":\"{BaseUrl}releases/v9.9.9/Clink-framework.exe\",\"size\":300,\"sha256\":\"{sha}\"}}}}}}";
        byte[] manifestBytes = System.Text.Encoding.UTF8.GetBytes(manifestJson);
        byte[] signature = System.Text.Encoding.ASCII.GetBytes(
            Convert.ToBase64String(key.SignData(manifestBytes, HashAlgorithmName.SHA256)));
        var calls = new List<string>();
        Updater.HttpOverride = (req, _) =>
        {
            string url = req.RequestUri!.AbsoluteUri;
            calls.Add(url);
            byte[]? body = url switch
            {
                BaseUrl + "stable.json" => manifestBytes,
                BaseUrl + "stable.json.sig" => signature,
                _ when url.EndsWith(".exe", StringComparison.Ordinal) => exe,
                _ => null,
            };
            return Task.FromResult(body is not null
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        };
        Updater.FeedOverride = FeedTrust.Create(BaseUrl, [Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())], [Convert.ToBase64String(next.ExportSubjectPublicKeyInfo())], null, null);
        var s = two.Settings(two.ScExe, null);
        s.UseDevBuilds = false;
        s.AutoUpdate = true;

        // Framework copy: downloads the framework exe into fx\, the root untouched.
        Updater.PackagingOverride = Packaging.Framework;
        var up = new Updater(s, V("1.0.0"));
        UpdateInfo? info = OffUi(() => up.CheckNowAsync());
        Check.NotNull(info, up.LastError);
        Check.Equal(BaseUrl + "releases/v9.9.9/Clink-framework.exe", info!.ExeUrl,
            "a Framework copy asks for the framework exe");
        Check.Equal(two.ScExe, File.ReadAllBytes(two.ScFile), "the SelfContained download is untouched");
        Check.Equal(exe, File.ReadAllBytes(two.FxFile), "its own folder holds the fresh framework download");
        Check.Equal(sha, s.PendingUpdateFxSha256!.ToLowerInvariant());
        Check.Equal(Hex(two.ScExe), s.PendingUpdateSha256, "the legacy record is not rewritten");
        Check.True(calls.All(u => u.StartsWith(BaseUrl, StringComparison.Ordinal)), "only the feed was asked");
    }

    /// <summary>The preflight outcomes, through a seam: exit 0 passes with the right
    /// executable and timeout; every other outcome is the reason text of the refusal.</summary>
    [UnitTest]
    public static void Packaging_preflight_outcomes()
    {
        TimeSpan? seenTimeout = null;
        string? seenExe = null;
        Func<Updater.PreflightResult, Func<string, TimeSpan, Updater.PreflightResult>> With =
            r => (exe, t) => { seenExe = exe; seenTimeout = t; return r; };

        Check.Null(Updater.PreflightProblem("C:\\u\\Clink-1.exe", TimeSpan.FromSeconds(15),
            With(new Updater.PreflightResult(0, false, null)), Packaging.SelfContained), "exit 0 passes");
        Check.Equal("C:\\u\\Clink-1.exe", seenExe);
        Check.Equal(TimeSpan.FromSeconds(15), seenTimeout);

        Check.Contains(Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1),
            With(new Updater.PreflightResult(unchecked((int)0x8000808C), false, null)), Packaging.SelfContained),
            "exit code -2147450740", "a failing exit code fails");
        Check.Contains(Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1),
            With(new Updater.PreflightResult(3, false, null)), Packaging.SelfContained), "exit code 3");
        Check.Contains(Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1),
            With(new Updater.PreflightResult(null, true, null)), Packaging.SelfContained), "did not finish");
        Check.Contains(Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1),
            With(new Updater.PreflightResult(null, false, "access denied")), Packaging.SelfContained), "access denied");

        // The process contract constants.
        Check.Equal("--preflight", Updater.PreflightArg);
        Check.Equal(TimeSpan.FromSeconds(15), Updater.PreflightTimeout);
        Check.Null(Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1), null, Packaging.SelfContained));
    }

    /// <summary>A failed preflight stops the apply, launches nothing and marks the download
    /// failed with the bare reason; a passed preflight launches the apply directly, and a
    /// launch that exits right away is marked failed too. PrepareApply + StartApply is the
    /// same, split.</summary>
    [UnitTest]
    public static void Packaging_a_failed_preflight_stops_the_apply_and_marks_the_download_failed()
    {
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        var up = new Updater(two.Settings(two.ScExe, two.FxExe), V("1.0.0"));
        string file = two.ScFile;
        string target = Path.Combine(two.Dir.Path, "Clink.exe");
        int launched = 0;
        var started = new List<ProcessStartInfo>();
        Updater.LaunchOverride = psi => { started.Add(psi); return false; };
        try
        {
            // A failing exit code, and a preflight error.
            foreach (Updater.PreflightResult result in new[]
                     {
                         new Updater.PreflightResult(1, false, null),
                         new Updater.PreflightResult(null, false, "blocked"),
                     })
            {
                launched = 0;
                Updater.PreflightOverride = (exe, _) => { launched++; Check.Equal(file, exe); return result; };
                Check.Contains(Check.Throws<Updater.ApplyRefusedException>(() =>
                    up.LaunchApply(file, target, ["--minimized"])).Message, "not applied");
                Check.Equal(1, launched);
                Check.Equal(0, started.Count, "a failed preflight launches nothing");
                Check.True(File.Exists(file + ".failed"), "marked failed, like a bad hash");
                Check.Contains(File.ReadAllText(file + ".failed"), "preflight failed");
                Check.DoesNotContain(File.ReadAllText(file + ".failed"), "not applied",
                    "the marker stores the reason, not the prefixed sentence");
                File.Delete(file + ".failed");
            }

            // The preflight passes but the launched process exits right away (as the fake
            // launch reports): that is not a refusal, it is a failed launch.
            Updater.PreflightOverride = (_, _) => { launched++; return new Updater.PreflightResult(0, false, null); };
            launched = 0;
            try
            {
                up.LaunchApply(file, target, []);
                Check.Fail("the fake process exited right away: the apply cannot have succeeded");
            }
            catch (TestFailure)
            {
                throw;
            }
            catch (Updater.ApplyRefusedException)
            {
                Check.Fail("the preflight passed: the apply process was to be started");
            }
            catch (Exception ex)
            {
                Check.DoesNotContain(ex.Message, "not applied");
                Check.Contains(ex.Message, "exited right away");
            }
            Check.Equal(1, launched);
            Check.Equal(1, started.Count, "the apply was launched once");
            Check.Equal(file, started[0].FileName);
            Check.Equal(["--apply-update", target, Environment.ProcessId.ToString()],
                started[0].ArgumentList.ToArray());
            Check.False(started[0].UseShellExecute, "no shell: the apply is started directly");
            Check.True(File.Exists(file + ".failed"), "a launch that exited right away is marked failed");

            // PrepareApply + StartApply is the same, split: the preflight runs in the
            // first, the launch is the separate call.
            launched = 0;
            started.Clear();
            File.Delete(file + ".failed");
            Updater.ApplyToken token = up.PrepareApply(file);
            Check.Equal(1, launched);
            Check.Equal(0, started.Count, "preparing starts nothing");
            Updater.LaunchOverride = psi => { started.Add(psi); return true; };
            Updater.StartApply(token, target, ["--minimized"]);
            Check.Equal(1, launched);
            Check.Equal(1, started.Count);
            Check.Equal(["--apply-update", target, Environment.ProcessId.ToString(), "--minimized"],
                started[0].ArgumentList.ToArray());

            // A failed preflight gives no token, and nothing is launched.
            File.Delete(file + ".failed");
            Updater.PreflightOverride = (_, _) => { launched++; return new Updater.PreflightResult(1, false, null); };
            Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(file), "a failed Prepare gives no token to Start");
            Check.Equal(1, started.Count, "and nothing more was launched");
        }
        finally
        {
            Updater.LaunchOverride = null;
        }
    }

    /// <summary>With no launch seam installed, a test cannot start the apply: StartApply
    /// refuses, the refusal is recorded with the running test's name, and the download is
    /// marked failed.</summary>
    [UnitTest]
    public static void Packaging_with_no_launch_seam_a_test_cannot_start_the_apply()
    {
        Check.True(TestGuard.Active, "this test only runs in test mode: without the guard it would start a real process");
        Check.Equal(0, TestGuard.ViolationCount, "no refusal left over from before");
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        Updater.PreflightOverride = (_, _) => new Updater.PreflightResult(0, false, null);
        var up = new Updater(two.Settings(two.ScExe, two.FxExe), V("1.0.0"));
        Check.Null(Updater.LaunchOverride);

        Updater.ApplyToken token = up.PrepareApply(two.ScFile);
        File.Delete(two.ScFile);

        // StartApply refuses: it is this call that would start the process.
        var ex = Check.Throws<InvalidOperationException>(() =>
            Updater.StartApply(token, Path.Combine(two.Dir.Path, "Clink.exe"), []));
        Check.Contains(ex.Message, "refused");
        string[] violations = TestGuard.TakeViolations();
        Check.Equal(1, violations.Length);
        Check.Contains(violations[0], "--apply-update");
        // The detail names the running test.
        Check.Contains(violations[0], nameof(Packaging_with_no_launch_seam_a_test_cannot_start_the_apply), "names the running test");
        Check.True(File.Exists(two.ScFile + ".failed"), "the failed launch is marked like any other");
    }

    /// <summary>The ".NET 10 Desktop Runtime" hint belongs to the Framework flavour; a
    /// self-contained copy keeps the generic text, since it needs no installed runtime.</summary>
    [UnitTest]
    public static void Packaging_the_runtime_hint_belongs_to_the_framework_flavour()
    {
        Func<string, TimeSpan, Updater.PreflightResult> badRuntime =
            (_, _) => new Updater.PreflightResult(unchecked((int)0x8000808C), false, null);
        Check.Contains(Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1),
            badRuntime, Packaging.Framework), ".NET 10 Desktop Runtime");
        string contained = Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1),
            badRuntime, Packaging.SelfContained);
        Check.Contains(contained, "exit code -2147450740");
        Check.DoesNotContain(contained, "Desktop Runtime", "a self-contained exe needs no runtime");

        // The self-contained text is the generic one.
        Check.DoesNotContain(Updater.PreflightProblem("x.exe", TimeSpan.FromSeconds(1),
            badRuntime, Packaging.SelfContained), "Desktop Runtime", "the default is the generic text");

        // And the Framework refusal carries the hint end to end, through PrepareApply.
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        var up = new Updater(two.Settings(two.ScExe, two.FxExe), V("1.0.0"));
        Updater.PreflightOverride = badRuntime;
        var ex = Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(two.ScFile));
        Check.DoesNotContain(ex.Message, "Desktop Runtime");
        var exFx = Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(two.FxFile));
        Check.Contains(exFx.Message, ".NET 10 Desktop Runtime");
        Check.Contains(File.ReadAllText(two.FxFile + ".failed"), "Desktop Runtime");
    }

    /// <summary>The file is verified at the moment of use: bytes changed since it was
    /// adopted are refused and thrown away without being run; once the right bytes are
    /// back, the preflight is reached.</summary>
    [UnitTest]
    public static void Packaging_apply_verifies_the_file_at_the_moment_of_use()
    {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Updater.IsElevatedOverride = false;
        byte[] exe = FakeExe(5);

        Updater.HttpOverride = (req, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(req.RequestUri!.AbsoluteUri.EndsWith(".sha256", StringComparison.Ordinal)
                ? System.Text.Encoding.ASCII.GetBytes(Hex(exe))
                : exe),
        });
        int preflights = 0;
        Updater.PreflightOverride = (_, _) => { preflights++; return new Updater.PreflightResult(0, false, null); };
        var s = new Settings();
        var up = new Updater(s, V("1.0.0"));
        var info = new UpdateInfo(V("9.9.10"), "v9.9.10", "https://cdn.example/clink/Clink.exe",
            exe.Length, Hex(exe), "", Packaging.SelfContained);
        string path = OffUi(() => up.DownloadAsync(info, null, CancellationToken.None));
        Check.True(up.TrySetPending(path, V("9.9.10"), "downloaded and verified", true));
        Check.Equal(path, up.PendingPath);

        // The same path now holds different bytes: refused, never run, thrown away.
        byte[] changed = (byte[])exe.Clone();
        changed[100] ^= 0xFF;
        File.WriteAllBytes(path, changed);
        string target = dir.File("Clink.exe");
        Check.Contains(Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(up.PendingPath!)).Message,
            "no longer matches");
        Check.Equal(0, preflights, "the changed file was never run");
        Check.False(File.Exists(path), "and was thrown away");
        Check.Null(up.PendingPath, "no 'Update to v…' for a file that is gone");
        Check.False(File.Exists(target), "nothing was applied");

        // LaunchApply verifies the same way.
        File.WriteAllBytes(path, changed);
        Check.Contains(Check.Throws<Updater.ApplyRefusedException>(() =>
            up.LaunchApply(path, target, [])).Message, "no longer matches");
        Check.Equal(0, preflights);

        // Put back: verification passes and the preflight is reached.
        File.WriteAllBytes(path, exe);
        Check.NotNull(up.PrepareApply(path));
        Check.Equal(1, preflights);
    }

    /// <summary>A file is verified against the record of the folder it sits in: one that
    /// fails its record is refused unrun and removed; the copy's own recorded download is
    /// accepted; a file outside the updates folders is refused and left where it is.</summary>
    [UnitTest]
    public static void Packaging_apply_verifies_against_the_record_of_the_files_own_folder()
    {
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        int preflights = 0;
        Updater.PreflightOverride = (_, _) => { preflights++; return new Updater.PreflightResult(0, false, null); };
        Settings s = two.Settings(two.ScExe, FakeExe(9)); // the Fx record names other bytes
        Updater.PackagingOverride = Packaging.SelfContained;
        var up = new Updater(s, V("1.0.0"));

        Check.Contains(Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(two.FxFile)).Message,
            "no longer matches");
        Check.Equal(0, preflights);
        Check.False(File.Exists(two.FxFile), "the file that fails its own record is removed");
        Check.NotNull(up.PrepareApply(two.ScFile));
        Check.Equal(1, preflights);
        Check.Equal(two.ScExe, File.ReadAllBytes(two.ScFile));

        // A matching file outside the updates folders is refused and not touched.
        string stray = Path.Combine(two.Dir.Path, "Clink-9.9.9.exe");
        File.WriteAllBytes(stray, two.ScExe);
        Check.Contains(Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(stray))
            .Message, "updates folder");
        Check.Equal(1, preflights);
        Check.True(File.Exists(stray), "a stranger's file is not deleted");
    }

    /// <summary>An elevated process neither prepares nor applies: both refuse with no
    /// preflight started and no marker, and RunApplyUpdate refuses with a non-zero exit
    /// code, leaving the target untouched.</summary>
    [UnitTest]
    public static void Packaging_an_elevated_process_neither_prepares_nor_applies()
    {
        using var two = new TwoFlavours();
        int preflights = 0;
        Updater.PreflightOverride = (_, _) => { preflights++; return new Updater.PreflightResult(0, false, null); };
        Updater.IsElevatedOverride = true;
        var up = new Updater(two.Settings(two.ScExe, two.FxExe), V("1.0.0"));
        string target = Path.Combine(two.Dir.Path, "Clink.exe");

        var prep = Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(two.ScFile));
        Check.Contains(prep.Message, "administrator");
        var launch = Check.Throws<Updater.ApplyRefusedException>(() => up.LaunchApply(two.ScFile, target, []));
        Check.Contains(launch.Message, "administrator");
        Check.Equal(0, preflights, "no start-up check when elevated");
        Check.False(File.Exists(two.ScFile + ".failed"), "the file is not at fault: no marker");
        two.AssertUntouched("elevated");

        File.WriteAllText(target, "installed exe");
        int code = Updater.RunApplyUpdate(["--apply-update", target, "0", "--show"]);
        Check.Equal(3, code);
        Check.NotEqual(0, code);
        Check.Equal("installed exe", File.ReadAllText(target));
        Check.False(File.Exists(target + ".new") || File.Exists(target + ".bak"), "nothing staged, nothing backed up");
    }

    /// <summary>A preflight that does not finish defers the apply without condemning the
    /// download: no failed marker, the file and its record stay, and the start-up path uses
    /// its own, longer timeout.</summary>
    [UnitTest]
    public static void Packaging_a_preflight_timeout_does_not_condemn_the_download()
    {
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        Settings s = two.Settings(two.ScExe, null);
        Updater.PackagingOverride = Packaging.SelfContained;
        var up = new Updater(s, V("1.0.0"));
        string target = Path.Combine(two.Dir.Path, "Clink.exe");
        TimeSpan? seen = null;
        Updater.PreflightOverride = (_, t) => { seen = t; return new Updater.PreflightResult(null, true, null); };

        var refused = Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(two.ScFile));
        Check.True(refused.Deferred, "a timeout defers");
        Check.Equal(Updater.PreflightTimeout, seen, "the interactive timeout");
        Check.False(File.Exists(two.ScFile + ".failed"), "no failed marker");
        Check.Equal(two.ScExe, File.ReadAllBytes(two.ScFile), "the download stays");
        Check.Equal("9.9.9", s.PendingUpdateVersion, "and so does its record");

        Check.Throws<Updater.ApplyRefusedException>(() => up.LaunchApply(two.ScFile, target, []));
        Check.Equal(Updater.StartupPreflightTimeout, seen, "the start-up timeout");
        Check.True(Updater.StartupPreflightTimeout > Updater.PreflightTimeout);

        up.ReportInstallFailure(refused, V("9.9.9"), two.ScFile);
        Check.Contains(up.InstallProblem!, "tried again");
        Check.False(File.Exists(two.ScFile + ".failed"), "reporting it writes no marker either");
        Check.False(File.Exists(target), "nothing was applied");
        Check.True(up.TryGetPendingUpdate(out _, out _) || up.InstallProblem is not null,
            "still offered (or refused only because this runner cannot install)");

        Updater.PreflightOverride = (_, _) => new Updater.PreflightResult(0, false, null);
        Check.NotNull(up.PrepareApply(two.ScFile));
    }

    /// <summary>Every install failure message fits a notification balloon, and a failed
    /// preflight's message does not repeat the marker's prefix.</summary>
    [UnitTest]
    public static void Packaging_user_messages_fit_a_balloon_and_do_not_repeat_themselves()
    {
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        var up = new Updater(two.Settings(two.ScExe, null), V("1.0.0"));
        ReleaseVersion version = V("9.9.9");
        string longText = new string('x', 400);

        up.ReportInstallFailure(new Updater.ApplyRefusedException(longText, longText, false), version, two.ScFile);
        Check.True(up.InstallProblem!.Length <= 250, $"refused: {up.InstallProblem.Length} characters");
        up.ReportInstallFailure(new Updater.ApplyRefusedException(longText, longText, true), version, two.ScFile);
        Check.True(up.InstallProblem!.Length <= 250, $"deferred: {up.InstallProblem.Length} characters");
        up.ReportInstallFailure(new InvalidOperationException(longText), version, two.ScFile);
        Check.True(up.InstallProblem!.Length <= 250, $"other failure: {up.InstallProblem.Length} characters");
        up.ReportInstallFailure(new InvalidOperationException("blocked by Application Control policy"), version, two.ScFile);
        Check.True(up.InstallProblem!.Length <= 250, $"Smart App Control: {up.InstallProblem.Length} characters");

        File.Delete(two.ScFile + ".failed");
        Updater.PreflightOverride = (_, _) => new Updater.PreflightResult(1, false, null);
        var refused = Check.Throws<Updater.ApplyRefusedException>(() =>
            up.LaunchApply(two.ScFile, "C:\\x\\Clink.exe", []));
        string marker = File.ReadAllText(two.ScFile + ".failed");
        up.ReportInstallFailure(refused, V("9.9.9"), two.ScFile);
        Check.Equal(marker, File.ReadAllText(two.ScFile + ".failed"), "the marker LaunchApply wrote is not overwritten");
        Check.DoesNotContain(up.InstallProblem!, "could not start");
        Check.DoesNotContain(up.InstallProblem!, "was not applied");
        Check.Contains(up.InstallProblem!, "start-up check failed");
        Check.True(up.InstallProblem!.Length <= 250);
    }

    /// <summary>The packaging check verb: its exit code per decision and expectation, and
    /// its one-line report.</summary>
    [UnitTest]
    public static void Packaging_check_verb_decides_exit_code_and_line()
    {
        PackagingDecision selfContained = PackagingInfo.Decide("", null, "SelfContained");
        PackagingDecision framework = PackagingInfo.Decide("C:\\dotnet\\System.Private.CoreLib.dll", "C:\\dotnet\\Microsoft.NETCore.App.deps.json", "Framework");
        PackagingDecision disputed = PackagingInfo.Decide("", null, "Framework");
        const string fxDir = "C:\\Program Files\\dotnet\\shared\\Microsoft.NETCore.App\\10.0.1";

        // (decision, corelib, deps, expected packaging, exit code, why or expected line part)
        var cases = new (PackagingDecision decision, string corelib, string? deps, string? expected, int exit, string why)[]
        {
            (selfContained, "", null, null, 0,
                "packaging=SelfContained build=SelfContained runtime=SelfContained corelib=bundled fx_deps=absent fx_version=10.0.1 fx_dir=\"\" result=ok"),
            (selfContained, "", null, "SelfContained", 0, "result=ok"),
            (selfContained, "", null, "selfcontained", 0, "case does not matter"),
            (selfContained, "", null, "Framework", 2, "result=unexpected (wanted Framework)"),
            (framework, "C:\\dotnet\\System.Private.CoreLib.dll", "C:\\dotnet\\Microsoft.NETCore.App.deps.json", "Framework", 0,
                "packaging=Framework build=Framework runtime=Framework corelib=on-disk fx_deps=present fx_version=10.0.1 fx_dir=\"" + fxDir + "\" result=ok"),
            (framework, "C:\\dotnet\\System.Private.CoreLib.dll", "C:\\dotnet\\Microsoft.NETCore.App.deps.json", "SelfContained", 2,
                "result=unexpected (wanted SelfContained)"),
            (framework, "C:\\dotnet\\System.Private.CoreLib.dll", "C:\\dotnet\\Microsoft.NETCore.App.deps.json", null, 0, "result=ok"),
            (disputed, "", null, null, 1, "result=disagreement"),
            (disputed, "", null, "SelfContained", 1, "a disagreement fails even when the expected value matches"),
            (selfContained, "", null, "Both", 64, "result=bad-argument"),
            (selfContained, "", null, "1", 64, "a number is no packaging"),
            (PackagingInfo.Decide("", null, null), "", null, null, 0, "build=none"),
        };

        foreach (var c in cases)
        {
            string dir = ReferenceEquals(c.decision, framework) ? fxDir : "";
            int exit = PackagingCheck.Evaluate(c.decision, c.corelib, c.deps, "10.0.1", dir, c.expected, out string line);
            Check.Equal(c.exit, exit, c.why);
            Check.DoesNotContain(line, "\n", "one line");
            if (c.why.Contains('='))
            {
                Check.Contains(line, c.why);
            }
        }

        // This process passes its own check.
        Check.Equal(0, PackagingCheck.Evaluate(PackagingInfo.Current, PackagingInfo.RuntimeSignals().Item1,
            PackagingInfo.RuntimeSignals().Item2, Environment.Version.ToString(), "",
            PackagingInfo.Current.Packaging.ToString(), out _));
    }

    /// <summary>The check line shows the runtime version and the quoted framework folder,
    /// in order, and an empty folder as empty quotes.</summary>
    [UnitTest]
    public static void Packaging_check_line_shows_runtime_version_and_quoted_dir_in_order()
    {
        PackagingCheck.Evaluate(PackagingInfo.Decide("C:\\dotnet\\System.Private.CoreLib.dll", "C:\\dotnet\\x.deps.json", "Framework"),
            "C:\\dotnet\\System.Private.CoreLib.dll", "C:\\dotnet\\x.deps.json", "10.0.7",
            "D:\\My Programs\\dotnet\\shared\\App\\10.0.7", null, out string line);
        int deps = line.IndexOf("fx_deps=present", StringComparison.Ordinal);
        int version = line.IndexOf(" fx_version=10.0.7 ", StringComparison.Ordinal);
        int dir = line.IndexOf(" fx_dir=\"D:\\My Programs\\dotnet\\shared\\App\\10.0.7\" ", StringComparison.Ordinal);
        int result = line.IndexOf(" result=ok", StringComparison.Ordinal);
        Check.True(deps >= 0 && deps < version && version < dir && dir < result,
            "fx_deps, fx_version, fx_dir, result in that order: " + line);

        PackagingCheck.Evaluate(PackagingInfo.Decide("", null, "SelfContained"), "", null, "10.0.7", null, null, out string selfLine);
        Check.Contains(selfLine, " fx_dir=\"\" result=ok");
    }

    /// <summary>An elevated RunApplyUpdate refuses before opening a log: it exits non-zero
    /// and writes nothing anywhere.</summary>
    [UnitTest]
    public static void Packaging_an_elevated_apply_update_writes_nothing()
    {
        using var appdata = new TempDir();
        string settingsDir = appdata.File("settings");
        Settings.DirOverride = settingsDir;
        Updater.IsElevatedOverride = true;
        string target = appdata.File("Clink.exe");
        File.WriteAllText(target, "installed exe");
        string[] before = Directory.GetFileSystemEntries(appdata.Path, "*", SearchOption.AllDirectories);

        Check.Equal(3, Updater.RunApplyUpdate(["--apply-update", target, "0", "--show"]));
        Check.False(Directory.Exists(settingsDir), "no log folder or file was created");
        Check.Equal("installed exe", File.ReadAllText(target), "target untouched");
        Check.Equal(before.Length, Directory.GetFileSystemEntries(appdata.Path, "*", SearchOption.AllDirectories).Length,
            "nothing was written anywhere");
    }

    /// <summary>While another task holds the gate, PrepareApply and LaunchApply refuse with
    /// a deferral: no preflight, nothing deleted, no marker; once the gate is free the call
    /// runs and gives the gate back.</summary>
    [UnitTest]
    public static void Packaging_prepare_apply_refuses_while_the_gate_is_held()
    {
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        int preflights = 0;
        Updater.PreflightOverride = (_, _) => { preflights++; return new Updater.PreflightResult(0, false, null); };
        var up = new Updater(two.Settings(two.ScExe, two.FxExe), V("1.0.0"));
        File.WriteAllBytes(two.ScFile, FakeExe(77));
        up._gate.Wait();
        try
        {
            var ex = Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(two.ScFile));
            Check.True(ex.Deferred, "busy defers");
            Check.Contains(ex.Reason, "try again");
            Check.Throws<Updater.ApplyRefusedException>(() => up.LaunchApply(two.ScFile, "C:\\x\\Clink.exe", []));
            Check.Equal(0, preflights, "no start-up check");
            Check.True(File.Exists(two.ScFile), "nothing deleted");
            Check.False(File.Exists(two.ScFile + ".failed") || File.Exists(two.ScFile + ".timeout") || File.Exists(two.ScFile + ".installed"), "no marker");
        }
        finally { up._gate.Release(); }

        Check.Equal(1, up._gate.CurrentCount, "PrepareApply took nothing it did not give back");
        File.WriteAllBytes(two.ScFile, two.ScExe);
        Check.NotNull(up.PrepareApply(two.ScFile));
        Check.Equal(1, up._gate.CurrentCount, "and released the gate after a run");
    }

    /// <summary>Start-up preflight timeouts are counted per file: the first ones defer, the
    /// one at the cap fails the download for good; a successful preflight resets the count
    /// and an orphaned counter is swept.</summary>
    [UnitTest]
    public static void Packaging_startup_preflight_timeouts_are_capped()
    {
        using var two = new TwoFlavours();
        Updater.IsElevatedOverride = false;
        Updater.PackagingOverride = Packaging.SelfContained;
        var up = new Updater(two.Settings(two.ScExe, null), V("1.0.0"));
        string target = Path.Combine(two.Dir.Path, "Clink.exe");
        string file = two.ScFile;

        // The interactive path defers without counting.
        int runs = 0;
        Updater.PreflightOverride = (_, _) => { runs++; return new Updater.PreflightResult(null, true, null); };
        Check.True(Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(file)).Deferred);
        Check.False(File.Exists(file + ".timeout"));

        // The start-up path counts each timeout.
        for (int i = 1; i < 3; i++)
        {
            var ex = Check.Throws<Updater.ApplyRefusedException>(() => up.LaunchApply(file, target, []));
            Check.True(ex.Deferred, $"start {i} defers");
            Check.Equal(i.ToString(), File.ReadLines(file + ".timeout").First().Trim(), $"count after start {i}");
            Check.False(File.Exists(file + ".failed"), $"not failed after {i}");
        }
        var final = Check.Throws<Updater.ApplyRefusedException>(() => up.LaunchApply(file, target, []));
        Check.False(final.Deferred, "the last one is final");
        Check.True(File.Exists(file + ".failed"), "marked failed at the cap");
        Check.Contains(File.ReadAllText(file + ".failed"), "did not finish");
        Check.DoesNotContain(File.ReadAllText(file + ".failed"), "was not applied");
        Check.False(File.Exists(file + ".timeout"), "the counter is gone");

        // The message tells the user what to do next, and fits a balloon.
        up.ReportInstallFailure(final, V("9.9.9"), file);
        Check.Contains(up.InstallProblem!, "Check now");
        Check.True(up.InstallProblem!.Length <= 250);

        Check.False(up.TryGetPendingUpdate(out _, out _), "start-up stops auto-applying it");

        // A passing preflight resets the count.
        File.Delete(file + ".failed");
        File.WriteAllText(file + ".timeout", "2\n");
        Updater.PreflightOverride = (_, _) => new Updater.PreflightResult(0, false, null);
        Check.NotNull(up.PrepareApply(file));
        Check.False(File.Exists(file + ".timeout"), "a successful check resets the count");

        // An orphan counter whose file is gone goes with CleanupUpdatesFolder.
        File.Delete(file);
        File.WriteAllText(file + ".timeout", "1\n");
        up.CleanupUpdatesFolder();
        Check.False(File.Exists(file + ".timeout"), "orphaned counter swept");
    }

    /// <summary>A fresh download over an older file at the same path starts its timeout
    /// count from zero.</summary>
    [UnitTest]
    public static void Packaging_a_fresh_download_resets_the_timeout_count()
    {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Updater.IsElevatedOverride = false;
        byte[] exe = FakeExe(5);
        Updater.HttpOverride = (req, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(req.RequestUri!.AbsoluteUri.EndsWith(".sha256", StringComparison.Ordinal)
                ? System.Text.Encoding.ASCII.GetBytes(Hex(exe))
                : exe),
        });
        var up = new Updater(new Settings(), V("1.0.0"));
        string file = Updater.FileFor(V("9.9.10"));

        // A different file once at this exact path, with a timeout count.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, FakeExe(6));
        File.WriteAllText(file + ".timeout", "2\n");

        var info = new UpdateInfo(V("9.9.10"), "v9.9.10", "https://cdn.example/clink/Clink.exe",
            exe.Length, Hex(exe), "", Packaging.SelfContained);
        string downloaded = OffUi(() => up.DownloadAsync(info, null, CancellationToken.None));
        Check.Equal(file, downloaded);
        Check.False(File.Exists(file + ".timeout"), "the new download starts from zero");
    }

    /// <summary>The registered install location comes first among the default roots; a
    /// missing, empty or throwing reader adds no root and breaks nothing.</summary>
    [UnitTest]
    public static void Packaging_default_roots_use_the_registered_install_location()
    {
        IReadOnlyList<string> roots = DotNetRuntimes.DefaultRoots(() => "D:\\Tools\\dotnet");
        Check.Equal("D:\\Tools\\dotnet", roots[0], "the registered location comes first");
        Check.True(DotNetRuntimes.DefaultRoots(() => null).All(r => r != "D:\\Tools\\dotnet"));
        Check.True(DotNetRuntimes.DefaultRoots(() => "").All(r => r.Length > 0), "an empty value is no root");
        Check.NotNull(DotNetRuntimes.DefaultRoots(() => throw new InvalidOperationException("boom")),
            "a throwing reader is survived");

        // The real reader runs without throwing.
        DotNetRuntimes.ReadInstallLocation();
    }

    /// <summary>After the await, Update now goes on only if the same download is still
    /// pending, still newer than the running exe, and the app is not quitting.</summary>
    [UnitTest]
    public static void Packaging_update_now_rechecks_after_the_await()
    {
        ReleaseVersion pending = V("9.9.9");
        ReleaseVersion running = V("1.0.0");
        const string file = "C:\\u\\Clink-9.9.9.exe";

        Check.True(AppController.StillTheUpdateToInstall(false, file, file, pending, running, false), "unchanged: go on");
        Check.True(AppController.StillTheUpdateToInstall(false, file.ToUpperInvariant(), file, pending, running, false),
            "path case does not matter");
        Check.False(AppController.StillTheUpdateToInstall(true, file, file, pending, running, false), "quitting");
        Check.False(AppController.StillTheUpdateToInstall(false, null, file, pending, running, false), "pending dropped");
        Check.False(AppController.StillTheUpdateToInstall(false, "C:\\u\\Clink-9.9.10.exe", file, pending, running, false),
            "a different download became pending");
        Check.False(AppController.StillTheUpdateToInstall(false, file, file, V("0.9.0"), running, false),
            "no longer newer than the running exe");
    }

    /// <summary>A failed preflight is remembered like any failed install: reported with the
    /// version, not offered again at every start, and the download kept for a manual retry.</summary>
    [UnitTest]
    public static void Packaging_a_failed_preflight_is_remembered_like_any_failed_install()
    {
        using var two = new TwoFlavours();
        Updater.PackagingOverride = Packaging.SelfContained;
        Settings s = two.Settings(two.ScExe, null);
        var up = new Updater(s, V("1.0.0"));
        Updater.IsElevatedOverride = false;
        Updater.PreflightOverride = (_, _) => new Updater.PreflightResult(1, false, null);

        var refused = Check.Throws<Updater.ApplyRefusedException>(() =>
            up.LaunchApply(two.ScFile, "C:\\x\\Clink.exe", []));
        up.ReportInstallFailure(refused, V("9.9.9"), two.ScFile);
        Check.Contains(up.InstallProblem!, "9.9.9");
        Check.False(up.TryGetPendingUpdate(out _, out _), "not offered again at every start");
        Check.Contains(up.InstallProblem!, "could not be installed");
        Check.Equal(two.ScExe, File.ReadAllBytes(two.ScFile), "the download stays for a manual retry");
    }

    /// <summary>A temporary updates folder holding a 9.9.9 download for each flavour.</summary>
    private sealed class TwoFlavours : IDisposable
    {
        public readonly string ScFile;
        public readonly string FxFile;
        public readonly TempDir Dir = new TempDir();
        public readonly byte[] ScExe = FakeExe(1);
        public readonly byte[] FxExe = FakeExe(2);

        public TwoFlavours()
        {
            Updater.UpdatesDirOverride = Dir.File("updates");
            Updater.PackagingOverride = Packaging.SelfContained;
            ScFile = Updater.FileFor(V("9.9.9"));
            Updater.PackagingOverride = Packaging.Framework;
            FxFile = Updater.FileFor(V("9.9.9"));
            Directory.CreateDirectory(Path.GetDirectoryName(ScFile)!);
            Directory.CreateDirectory(Path.GetDirectoryName(FxFile)!);
            File.WriteAllBytes(ScFile, ScExe);
            File.WriteAllBytes(FxFile, FxExe);
        }

        // Settings with a pending record for each flavour whose bytes are given.
        public Settings Settings(byte[]? scRecord, byte[]? fxRecord)
        {
            var s = new Settings();
            if (scRecord is not null)
            {
                s.PendingUpdateVersion = "9.9.9";
                s.PendingUpdateSha256 = Hex(scRecord);
                s.PendingUpdateFrom = "1.0.0";
                s.PendingUpdateSignedSha256 = Hex(scRecord);
            }
            if (fxRecord is not null)
            {
                s.PendingUpdateFxVersion = "9.9.9";
                s.PendingUpdateFxSha256 = Hex(fxRecord);
                s.PendingUpdateFxFrom = "1.0.0";
                s.PendingUpdateFxSignedSha256 = Hex(fxRecord);
            }
            return s;
        }

        public void AssertUntouched(string why)
        {
            Check.Equal(ScExe, File.ReadAllBytes(ScFile), why + ": SelfContained download");
            Check.Equal(FxExe, File.ReadAllBytes(FxFile), why + ": Framework download");
        }

        public void Dispose()
        {
            Dir.Dispose();
        }
    }

    /// <summary>Serves one body (and its sha256) and downloads it through the real path.</summary>
    private sealed class FakeServer
    {
        public byte[] Body = null!;
        public Settings Settings = null!;

        internal Task<HttpResponseMessage> Respond(HttpRequestMessage req, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(req.RequestUri!.AbsoluteUri.EndsWith(".sha256", StringComparison.Ordinal)
                    ? System.Text.Encoding.ASCII.GetBytes(Hex(Body))
                    : Body),
            });

        internal string Download(Packaging packaging, string version, byte fill)
        {
            Body = FakeExe(fill);
            Updater.PackagingOverride = packaging;
            var up = new Updater(Settings, V("1.0.0"));
            var info = new UpdateInfo(V(version), "v" + version, "https://cdn.example/clink/Clink.exe",
                Body.Length, Hex(Body), "", packaging);
            return OffUi(() => up.DownloadAsync(info, null, CancellationToken.None));
        }
    }
}
