using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Clink.Services;

namespace Clink.Tests;

internal static partial class UpdateFeedTests
{
    [UnitTest]
    public static void Feed_download_uses_the_signed_hash_and_size_only()
    {
        // Lists whatever is left in the updates folder; a folder that was never created counts as
        // empty, so a failed download that never made it is not mistaken for one that left files.
        string[] Left() => Directory.Exists(Updater.UpdatesDir) ? Directory.GetFiles(Updater.UpdatesDir) : [];
        // Every offer here points at the same exe URL and differs only in the signed digest and
        // size, so each case tests the check itself and not which file was fetched.
        static UpdateInfo Offer(string sha256, long size) => new(V("0.4.2"), "v0.4.2", "https://cdn.example/clink/releases/v0.4.2/Clink.exe", size, sha256, "", Packaging.SelfContained);

        using var dir = new TempDir();
        // Redirected into a temporary folder so that the files these tests leave behind, or
        // remove, are never the real updates folder.
        Updater.UpdatesDirOverride = dir.File("updates");
        var exe = FakeExe(300);
        var settings = new Settings();
        using (var up = new Updater(settings, V("0.4.1")))
        {
            // Only a file that matches both the signed hash and the signed size is kept.
            foreach (var (what, body, sha, size) in new (string, byte[], string, long)[]
            {
                ("wrong hash", exe, new string('0', 64), exe.Length),
                ("body longer than the signed size", [.. exe, .. new byte[10]], Hex(exe), exe.Length),
                ("body shorter than the signed size", exe[..200], Hex(exe), exe.Length),
            })
            {
                // A fresh fake host for each case, so the hash-file check below sees only the
                // requests made by this one download.
                var net = new FakeNet();
                net.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe", body);
                Updater.HttpOverride = net.Send;
                // OffUi runs the download away from any UI thread, the way the background loop
                // runs it, so a hidden wait on the UI thread would hang here.
                Check.Throws<InvalidDataException>(() => OffUi(() => up.DownloadAsync(Offer(sha, size), progress: null, CancellationToken.None)), what);
                Check.Equal<string[]>([], Left(), what + ": no .partial and no final file");
                // No hash file is ever downloaded: a second request to the same host could answer for the file it checks.
                Check.False(net.AskedSha256File, what);
                // A rejected download must leave no pending hash behind, or a later start could
                // take the rejected file for a verified one.
                Check.Null(settings.PendingUpdateSha256, what);
            }

            // More bytes than the signed size: the stream is cut off, not downloaded to its end.
            var endless = new EndlessStream();
            var netE = new FakeNet();
            netE.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe", () => new StreamContent(endless));
            Updater.HttpOverride = netE.Send;
            Check.Throws<InvalidDataException>(() => OffUi(() => up.DownloadAsync(Offer(Hex(exe), exe.Length), progress: null, CancellationToken.None)));
            // The cap sits well above the 300-byte body and well below an unbounded read: reading
            // must stop soon after the signed size is passed, without waiting for the stream to
            // end.
            Check.True(endless.Served < 1024L * 1024, $"read {endless.Served} bytes");
            Check.Equal<string[]>([], Left());

            // Errors never carry the file: the update prompt echoes them, so the message is built here without the host's body.
            var netFail = new FakeNet();
            // The body is a string a user might follow if it reached the prompt; the exact message
            // "HTTP 404" checked below proves it never gets there.
            netFail.Status("https://cdn.example/clink/releases/v0.4.2/Clink.exe", 404, "VISIT-EVIL");
            Updater.HttpOverride = netFail.Send;
            var e = Check.Throws<HttpRequestException>(() => OffUi(() => up.DownloadAsync(Offer(Hex(exe), exe.Length), progress: null, CancellationToken.None)));
            Check.Equal("HTTP 404", e.Message);
            Check.Equal<string[]>([], Left());

            // A matching download: only the exe itself is fetched, no .sha256.
            var netOk = new FakeNet();
            netOk.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe", exe);
            Updater.HttpOverride = netOk.Send;
            var path = OffUi(() => up.DownloadAsync(Offer(Hex(exe), exe.Length), progress: null, CancellationToken.None));
            // The kept file sits at the name FileFor gives the offered version, which is where a
            // later start looks for it.
            Check.Equal(Updater.FileFor(V("0.4.2")), path);
            Check.Equal<byte[]>(exe, File.ReadAllBytes(path));
            Check.Equal<string[]>(["https://cdn.example/clink/releases/v0.4.2/Clink.exe"], netOk.Asked.ToArray(), "only the exe: no hash file");
            // Compared in lower case so the test holds whether the digest is recorded in upper or
            // lower case hex.
            Check.Equal(Hex(exe), settings.PendingUpdateSha256!.ToLowerInvariant());
            Check.Equal(Hex(exe), settings.PendingUpdateSignedSha256!.ToLowerInvariant(), "recorded as a signed download, tied to its hash");
            // The signed hash is written under the same value as the pending hash, which is what
            // ties the recorded signature to this exact file.
            Check.Contains(settings.ToJson(), "\"PendingUpdateSignedSha256\": \"" + settings.PendingUpdateSha256 + "\"");
            // Only the retired bool key with its colon is looked for, so the live
            // PendingUpdateSignedSha256 key does not match.
            Check.DoesNotContain(settings.ToJson(), "\"PendingUpdateSigned\":", "the retired bool is never written");

            // Removed so the next case starts from an empty folder and its checks see only what it
            // leaves itself.
            File.Delete(path);

            // An offer without a signed hash: refused, and asking the host for a hash file is the step removed.
            var old = new FakeNet();
            old.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe", exe);
            // The host would answer a hash-file request with the right digest, so the refusal
            // below shows the updater never asks for one.
            old.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe.sha256", Bytes(Hex(exe) + "  Clink.exe\n"));
            Updater.HttpOverride = old.Send;
            // An empty signed hash is refused before any request is made, with no fallback to the
            // host's own hash file.
            Check.Throws<InvalidOperationException>(() => OffUi(() => up.DownloadAsync(new UpdateInfo(V("0.4.2"), "v0.4.2", "https://cdn.example/clink/releases/v0.4.2/Clink.exe", exe.Length, "", "", Packaging.SelfContained), progress: null, CancellationToken.None)));
            Check.Equal(0, old.Asked.Count, "nothing was requested, no hash file either");

            // A cancelled download leaves no partial file behind either.
            using var cts = new CancellationTokenSource();
            // Cancelled before the call, so the download is stopped as soon as it starts.
            cts.Cancel();
            Check.Throws<OperationCanceledException>(() => OffUi(() => up.DownloadAsync(Offer(Hex(exe), exe.Length), progress: null, cts.Token)));
            // Only .partial and .exe files are looked at here, so only a leftover download fails
            // this check.
            Check.Equal<string[]>([], Left().Where(f => f.EndsWith(".partial", StringComparison.Ordinal) || f.EndsWith(".exe", StringComparison.Ordinal)).ToArray());
        }
    }

    [UnitTest]
    public static void Feed_existing_download_is_reused_only_with_the_signed_hash()
    {
        var (pub, priv) = NewKey();
        using (priv)
        {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        var exe = FakeExe(300);
        var path = Updater.FileFor(V("0.4.2"));
        File.WriteAllBytes(path, exe);

        // The settings record a matching local hash but no signed hash, and the manifest below
        // names another digest, so only the signed digest can decide.
        var st = new Settings { PendingUpdateVersion = "0.4.2", PendingUpdateSha256 = Convert.ToHexString(SHA256.HashData(exe)) };
        // A file whose hash is not the one the signed manifest names: not adopted, downloaded again.
        var net = new FakeNet();
        var stale = Bytes(Manifest("0.4.2", "stable", 1, size: exe.Length, sha256: new string('d', 64)));
        net.Feed("stable", stale, Sign(priv, stale));
        net.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe", exe);
        st.UseDevBuilds = false;
        Updater.HttpOverride = net.Send;
        Updater.FeedOverride = Trust([pub], null, Base);
        using (var up = new Updater(st, V("0.4.1")))
        {
            OffUi(() => up.CheckNowAsync()!);
            Check.Null(up.PendingPath, "not adopted");
            Check.True(net.Asked.Contains("https://cdn.example/clink/releases/v0.4.2/Clink.exe"), "downloaded again instead");
            // The new download failed its hash and the old file is gone too: a pending file that
            // the signed manifest does not name is never left ready to install.
            Check.False(File.Exists(path), "the old file was discarded and the new download failed its hash");
            Check.Contains(up.LastError!, "downloading v0.4.2 failed");

            // A download without a recorded signed hash is not reused while the feed is on: it is fetched again.
            var signed = Bytes(Manifest("0.4.2", "stable", 1, size: exe.Length, sha256: Hex(exe)));
            File.WriteAllBytes(path, exe);
            st.PendingUpdateVersion = "0.4.2";
            st.PendingUpdateSha256 = Convert.ToHexString(SHA256.HashData(exe));
            // Cleared on purpose: a local hash that matches the file is not enough while the feed
            // is on.
            st.PendingUpdateSignedSha256 = null;
            var netU = new FakeNet();
            netU.Feed("stable", signed, Sign(priv, signed));
            Updater.HttpOverride = netU.Send;
            using (var upU = new Updater(st, V("0.4.1")))
            {
                OffUi(() => upU.CheckNowAsync()!);
                Check.True(netU.Asked.Contains("https://cdn.example/clink/releases/v0.4.2/Clink.exe"), "an unsigned download is not reused while the feed is on");

                // And once its signed hash is recorded, it is the same file the signed manifest names: it is shown as ready.
                File.WriteAllBytes(path, exe);
                st.PendingUpdateVersion = "0.4.2";
                st.PendingUpdateSha256 = Convert.ToHexString(SHA256.HashData(exe));
                // Only with both recorded, and equal to the manifest's digest, is the file reused
                // without a request.
                st.PendingUpdateSignedSha256 = Convert.ToHexString(SHA256.HashData(exe));
                var net2 = new FakeNet();
                net2.Feed("stable", signed, Sign(priv, signed));
                Updater.HttpOverride = net2.Send;
                using (var up2 = new Updater(st, V("0.4.1")))
                {
                    OffUi(() => up2.CheckNowAsync()!);
                    Check.Equal(path, up2.PendingPath);
                    Check.False(net2.Asked.Contains("https://cdn.example/clink/releases/v0.4.2/Clink.exe"), "reused");

                    // A manifest naming another digest does not lend it to this file.
                    var netV = new FakeNet();
                    var otherDigest = Bytes(Manifest("0.4.2", "stable", 1, size: exe.Length, sha256: new string('e', 64)));
                    netV.Feed("stable", otherDigest, Sign(priv, otherDigest));
                    netV.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe", exe);
                    Updater.HttpOverride = netV.Send;
                    // The same updater checks again, so a pending file it accepted earlier must
                    // still match the new manifest's digest.
                    OffUi(() => up2.CheckNowAsync()!);
                    Check.True(netV.Asked.Contains("https://cdn.example/clink/releases/v0.4.2/Clink.exe"), "the pending file is not taken for a manifest that describes another one");
                    Check.False(File.Exists(path));
                }
            }
        }
        }
    }

    [UnitTest]
    public static void Feed_a_pending_download_newer_than_the_signed_offer_still_wins()
    {
        var (pub, priv) = NewKey();
        using (priv)
        {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        var path = Updater.FileFor(V("0.4.3"));
        File.WriteAllBytes(path, FakeExe());
        var st = new Settings();
        var net = new FakeNet();
        var manifest = Bytes(Manifest("0.4.2", "stable", 1, size: 1234));
        net.Feed("stable", manifest, Sign(priv, manifest));
        st.UseDevBuilds = false;
        Updater.HttpOverride = net.Send;
        Updater.FeedOverride = Trust([pub], null, Base);
        using var up = new Updater(st, V("0.4.1"));
        // A pending download newer than anything the feed offers is set up first, so the check
        // must not swap it for the older offer.
        Check.True(up.TrySetPending(path, V("0.4.3"), "downloaded and verified", false));

        var info = OffUi(() => up.CheckNowAsync()!);
        Check.Equal<ReleaseVersion?>(V("0.4.2"), info?.Version, up.LastError);
        Check.Equal(path, up.PendingPath, "v0.4.3 stays the pending update");
        // Matched on the file name so a request for any exe would count, not just the exact offer
        // URL.
        Check.False(net.Asked.Any(u => u.EndsWith("Clink.exe", StringComparison.Ordinal)), "the older offer is not downloaded");
        }
    }

    [UnitTest]
    public static void Only_a_signed_download_is_installed_at_startup()
    {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        var exe = FakeExe();
        // The same file and local hash every time; only the recorded signed hash changes between
        // the cases below.
        Settings Pending(string? signedSha256) => new() { PendingUpdateVersion = "0.4.9", PendingUpdateSha256 = Hex(exe), PendingUpdateSignedSha256 = signedSha256 };
        var path = Updater.FileFor(V("0.4.9"));
        File.WriteAllBytes(path, exe);

        // The feed switched off: the download is not offered, and left where it is.
        Updater.FeedOverride = FeedTrust.None;
        var up = new Updater(Pending(Hex(exe)), V("0.4.1"));
        Check.False(up.TryGetPendingUpdate(out _, out _));
        Check.Null(up.InstallProblem);
        Check.True(File.Exists(path));

        // The feed switched on and no signed hash recorded: the download is thrown away.
        Updater.FeedOverride = Trust(null, null, Base);
        up = new Updater(Pending(null), V("0.4.1"));
        Check.False(up.TryGetPendingUpdate(out _, out _));
        Check.Null(up.InstallProblem);
        Check.False(File.Exists(path), "the unsigned download is thrown away");

        // With its signed hash recorded the download is found, unless this runner cannot install it.
        File.WriteAllBytes(path, exe);
        var sel = new Updater(Pending(Hex(exe)), V("0.4.1"));
        // Either outcome passes, because whether this runner can install depends on the machine
        // the test runs on; the file must stay in both.
        Check.True(sel.TryGetPendingUpdate(out var found, out _) ? found == path : sel.InstallProblem is not null, "found, or refused only because this runner cannot install");
        Check.True(File.Exists(path));
    }

    [UnitTest]
    public static void Feed_check_and_download_need_no_ui_thread()
    {
        var (pub, priv) = NewKey();
        using (priv)
        {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var exe = FakeExe();
        var manifest = Bytes(Manifest("0.4.2", "stable", 1, size: exe.Length, sha256: Hex(exe)));
        var net = new FakeNet();
        net.Feed("stable", manifest, Sign(priv, manifest));
        net.Ok("https://cdn.example/clink/releases/v0.4.2/Clink.exe", () => new StreamContent(new MemoryStream(exe)));
        var st = new Settings { UseDevBuilds = false };
        Updater.HttpOverride = net.Send;
        Updater.FeedOverride = Trust([pub], null, Base);
        var up = new Updater(st, V("0.4.1"));
        try
        {
            // A check and a download: both finish while this thread blocks on them, as the background loop runs them.
            var check = up.CheckAsync(CancellationToken.None, force: false);
            Check.True(check.Wait(TimeSpan.FromSeconds(20)), "the check finishes while this thread is blocked");
            Check.NotNull(check.Result, up.LastError);
            var download = up.DownloadAsync(check.Result!, progress: null, CancellationToken.None);
            Check.True(download.Wait(TimeSpan.FromSeconds(20)), "the download finishes while this thread is blocked");
            Check.Equal(Updater.FileFor(V("0.4.2")), download.Result);
        }
        finally
        {
            up?.Dispose();
        }
        }
    }

    [UnitTest]
    public static void Feed_floors_are_saved_read_and_never_imported()
    {
        Check.True(SettingsImport.IsOwnKey("FeedFloorStable"));
        Check.True(SettingsImport.IsOwnKey("FeedFloorDev"));
        Check.True(SettingsImport.IsOwnKey("PendingUpdateSignedSha256"));
        Check.True(SettingsImport.HasLabelOrIsVolatile("FeedFloorDev"));
        Check.True(SettingsImport.HasLabelOrIsVolatile("PendingUpdateSignedSha256"));

        // Saved and read back as settings.
        var s = new Settings { FeedFloorStable = "0.4.2", FeedFloorDev = "0.4.3-dev.1" };
        var json = s.ToJson();
        Check.Contains(json, "\"FeedFloorStable\": \"0.4.2\"");
        var read = Settings.FromJson(json);
        Check.Equal("0.4.2", read.FeedFloorStable);
        Check.Equal("0.4.3-dev.1", read.FeedFloorDev);
        // Unknown may be null when nothing unknown was read, so both forms pass.
        Check.True(read.Unknown is null || !read.Unknown.ContainsKey("FeedFloorStable"), "read as a setting, not kept as an unknown key");
        var again = read.ToJson();
        // One more part than there are matches, so 1 means the key was written exactly once.
        Check.Equal(1, again.Split("FeedFloorStable", StringSplitOptions.None).Length - 1, "written once");

        // The floor in this copy's own file is kept; an imported one never arrives.
        var own = new Settings { FeedFloorStable = "0.1.0" }.ToJson();
        // The first argument is this copy's own file and the second the one being imported; the
        // floor of 0.4.2 in the file kept here stays as it is.
        var kept = SettingsImport.KeepOurOwn(own, json, true);
        Check.Equal("0.4.2", Settings.FromJson(kept).FeedFloorStable);
        // With no floor in the file kept here, the imported file's 0.1.0 still does not fill the
        // gap.
        Check.Null(Settings.FromJson(SettingsImport.KeepOurOwn(own, new Settings().ToJson(), true)).FeedFloorStable, "left out when we have none");

        // The outage window is the same kind of single dated note: only ever written to this build's own file, every
        // copy in between treats it as this copy's business, and its shape is checked before anything reads it.
        Check.True(SettingsImport.IsOwnKey("FeedFloorFailingSince"));
        Check.True(SettingsImport.HasLabelOrIsVolatile("FeedFloorFailingSince"));
        Check.DoesNotContain(new Settings().ToJson(), "FeedFloorFailingSince");

        var since = Updater.FormatStamp(V("0.4.2"), new DateTime(2026, 10, 28, 9, 0, 0, DateTimeKind.Utc));
        // A stamp is the version, an "@" and the time in round-trip UTC form, so a parse can tie
        // it to a version and read the time back exactly.
        Check.Equal("0.4.2@2026-10-28T09:00:00.0000000Z", since);
        var mine = new Settings { FeedFloorFailingSince = since };
        Check.Equal(since, Settings.FromJson(mine.ToJson()).FeedFloorFailingSince);
        Check.Null(Settings.FromJson(SettingsImport.KeepOurOwn(mine.ToJson(), new Settings().ToJson(), true)).FeedFloorFailingSince, "another copy's streak does not arrive");
        // Written by an older build: none of it is understood here, and none of it is echoed into the next time this copy writes its settings file.
        var old = Settings.FromJson("{\"FeedFloorStableUpToDate\":\"0.4.2@2026-10-28T09:00:00.0000000Z\",\"FeedFloorDevGitHubConfirm\":\"x\",\"FeedFloorStableSoftSince\":\"x\",\r\n \"FeedFloorDevSoftGrace\":\"x\",\"PendingUpdateSigned\":true,\"PendingUpdateFxSigned\":true,\"SomethingNewer\":1}");
        Check.Null(old.FeedFloorFailingSince);
        Check.Equal<string[]>(["SomethingNewer"], old.Unknown?.Keys.ToArray(), "only a key a newer Clink may know is kept");
        // The quote after the bool names means only the whole old key is looked for, not the start
        // of PendingUpdateSignedSha256.
        foreach (var dead in (string[])["FeedFloorStableUpToDate", "FeedFloorDevGitHubConfirm", "FeedFloorStableSoftSince", "FeedFloorDevSoftGrace", "PendingUpdateSigned\"", "PendingUpdateFxSigned\""])
        {
            Check.DoesNotContain(old.ToJson(), dead, "not written back");
        }
        // Only whole retired keys count as retired, in any casing; a near miss or a live key does not.
        foreach (var key in (string[])["FeedFloorFailingSince", "FeedFloorStable", "FeedFloorDev", "FeedFloorStableUpToDate\n", "FeedFloorStableUpToDateX", "FeedFloorStableConfirm", "PendingUpdateSignedSha256", "PendingUpdateSigned\n"])
        {
            Check.False(Settings.IsRetiredKey(key), "'" + key.Replace("\n", "\\n") + "' is not a retired key");
        }
        // Lower case input still counts as retired, so matching ignores case.
        foreach (var key in (string[])["FeedFloorStableUpToDate", "feedfloordevsoftgrace", "PendingUpdateFxSigned"])
        {
            Check.True(Settings.IsRetiredKey(key), key);
        }
        var legacy = Settings.FromJson("{\"FeedFloorFailingSince\":\"" + since + "\",\"FeedFloorStable\":\"0.4.2\",\"SomethingNewer\":1}");
        Check.Equal(since, legacy.FeedFloorFailingSince, "a live FeedFloor key is read, not dropped");
        Check.Equal("0.4.2", legacy.FeedFloorStable);
        var now = new DateTime(2026, 10, 28, 12, 0, 0, DateTimeKind.Utc);
        Check.Equal(new DateTime(2026, 10, 28, 9, 0, 0, DateTimeKind.Utc), Updater.ParseStamp(since, V("0.4.2"), now));
        Check.Null(Updater.ParseStamp(since, V("0.4.3"), now), "another version's");
        // Parsed against a "now" two days earlier, the stamp lies about two days ahead and is
        // refused, so a clock that was set back cannot keep an outage window open.
        Check.Null(Updater.ParseStamp(since, V("0.4.2"), now.AddDays(-2)), "more than a day ahead of now");
        // Empty, missing parts, no time zone, an unreadable time and a 200-character value are all
        // read as no stamp at all.
        foreach (var bad in (string?[])[null, "", "nonsense", "0.4.2@", "0.4.2@yesterday", "@2026-10-28T09:00:00.0000000Z", "0.4.2@2026-10-28T09:00:00", new string('x', 200)])
        {
            Check.Null(Updater.ParseStamp(bad, V("0.4.2"), now), "'" + bad + "'");
        }
    }

    // The payload a framework-dependent client takes: its own URL, size and digest, so the offer needs no second file.
    private static string WithFramework(string manifest, string version) => manifest.Replace(
        "\"installer\":",
        $"\"exeFramework\":{{\"url\":\"https://cdn.example/clink/releases/v{version}/Clink-framework.exe\",\"size\":777,\"sha256\":\"{FxSha}\"}},\"installer\":");

    [UnitTest]
    public static void Feed_a_framework_client_takes_exeFramework_unless_it_cannot_use_it()
    {
        var (pub, priv) = NewKey();
        // Set before Net is first called; Net reads the current manifest each time, so each run
        // below can sign a different one.
        byte[] manifest = null!;
        using var _1 = priv;
        FakeNet Net()
        {
            var n = new FakeNet();
            n.Feed("stable", manifest, Sign(priv, manifest));
            return n;
        }

        manifest = Bytes(WithFramework(Manifest("0.4.2", "stable", 1, size: 1234), "0.4.2"));
        var feed = Trust([pub], null, Base);

        // A framework-dependent client with the .NET 10 runtime present gets the framework-dependent file, and nothing else changes.
        DotNetRuntimes.Override = [new Version(10, 0, 1)];
        Updater.PackagingOverride = Packaging.Framework;
        var on = Run(Net(), feed, false, "0.4.1");
        Check.NotNull(on.Info, on.Up.LastError);
        Check.Equal("https://cdn.example/clink/releases/v0.4.2/Clink-framework.exe", on.Info!.ExeUrl);
        Check.Equal(777L, on.Info.ExeSize);
        Check.Equal(FxSha, on.Info.Sha256);
        Check.Equal(Packaging.Framework, on.Info.Flavour);

        // Without a .NET 10 runtime it falls back to the self-contained exe.
        DotNetRuntimes.Override = [new Version(9, 0, 9)];
        on = Run(Net(), feed, false, "0.4.1");
        Check.Equal("https://cdn.example/clink/releases/v0.4.2/Clink.exe", on.Info!.ExeUrl);
        Check.Equal(Sha, on.Info.Sha256);
        Check.Equal(Packaging.SelfContained, on.Info.Flavour);

        // A self-contained client is not its business either: it has everything in the file it is already running.
        DotNetRuntimes.Override = [new Version(10, 0, 1)];
        Updater.PackagingOverride = Packaging.SelfContained;
        on = Run(Net(), feed, false, "0.4.1");
        Check.Equal("https://cdn.example/clink/releases/v0.4.2/Clink.exe", on.Info!.ExeUrl);
        Check.Equal(Packaging.SelfContained, on.Info.Flavour);

        // An offer without exeFramework: a framework-dependent client falls back to the exe.
        var noFramework = Bytes(Manifest("0.4.2", "stable", 1, size: 1234));
        var old = new FakeNet();
        old.Feed("stable", noFramework, Sign(priv, noFramework));
        Updater.PackagingOverride = Packaging.Framework;
        on = Run(old, feed, false, "0.4.1");
        Check.Equal("https://cdn.example/clink/releases/v0.4.2/Clink.exe", on.Info!.ExeUrl, "falls back to exe");
    }
}
