namespace Clink.Tests;

using System.Text.RegularExpressions;
using Clink.Services;

/// <summary>The build's update manifest: signature, channels, floors and failure messages.</summary>
internal static partial class UpdateFeedTests
{
    [UnitTest]
    public static void Feed_leaving_a_dev_build_still_needs_a_manual_check()
    {
        var (trusted, key) = NewKey();
        using (key)
        {
            var body = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true, "", null, 1, true));

            // A manual check on the stable channel goes back to the release on it.
            var manualNet = new FakeNet();
            manualNet.Feed("stable", body, Sign(key, body));
            var manual = Run(manualNet, Trust(new[] { trusted }, null, Base), false, "0.4.3-dev.5", true, null, default);
            Check.Equal(V("0.4.2"), manual.Info!.Version,
                "a manual check on the stable channel goes back to the release");
            Check.Equal(Sha, manual.Info.Sha256);

            // The background check on the same state adopts nothing: nobody asks to be
            // downgraded behind their back.
            var backgroundNet = new FakeNet();
            backgroundNet.Feed("stable", body, Sign(key, body));
            var background = Run(backgroundNet, Trust(new[] { trusted }, null, Base), false, "0.4.3-dev.5", false, null, default);
            Check.Null(background.Info,
                "the background check does not");
            Check.Null(background.Up.LastError,
                "nothing failed: the release is older than the running dev build, so nothing " +
                    "newer exists");
            Check.False(background.Up.CheckFailed);
        }
    }

    /// <summary>
    ///     A UTF-8 byte-order mark before the manifest and before the detached signature is
    ///     accepted; the signature still has to cover the manifest's exact bytes, BOM included.
    /// </summary>
    [UnitTest]
    public static void Feed_bom_in_manifest_and_signature_is_accepted()
    {
        var (trusted, key) = NewKey();
        using (key)
        {
            // 0xEF 0xBB 0xBF is the UTF-8 byte-order mark; the signature below is made over these
            // prefixed bytes, so the verifier has to check the raw body before any BOM is stripped
            // for parsing.
            var body = new byte[] { 0xEF, 0xBB, 0xBF }
                .Concat(Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true, "", null, 1, true)))
                .ToArray();

            var net = new FakeNet();
            net.Ok(Base + "stable.json", body);
            // The signature file gets its own BOM and a trailing CRLF, so the signature text must
            // be trimmed of both before decoding, while the manifest is verified untrimmed.
            net.Ok(Base + "stable.json.sig", new byte[] { 0xEF, 0xBB, 0xBF }
                .Concat(Bytes(Sign(key, body) + "\r\n"))
                .ToArray());
            var r = Run(net, Trust(new[] { trusted }, null, Base), false, "0.4.1", false, null, default);
            Check.Equal(new ReleaseVersion?(V("0.4.2")), r.Info?.Version, r.Up.LastError);

            // A signature over anything but the manifest's exact bytes — BOM included —
            // verifies nothing.
            var wrongMessage = new FakeNet();
            // Signed over the same manifest without the BOM: the parsed content matches, but the
            // bytes do not, so verification fails.
            wrongMessage.Feed("stable", body, Sign(key, Bytes(Manifest(
                "0.4.2", "stable", 1, null, null, null, 1234, true, "", null, 1, true))));
            var refused = Run(wrongMessage, Trust(new[] { trusted }, null, Base), false, "0.4.1", false, null, default);
            Check.Null(refused.Info);
            Check.True(refused.Up.CheckFailed);
            Check.Equal("Couldn't verify the update server's answer (cdn.example)", refused.Up.LastError);
        }
    }

    /// <summary>
    ///     A verified manifest that offers nothing newer than the running build is "up to
    ///     date", not a failure, however long ago it was signed; and the signing date alone
    ///     never keeps a newer version from being offered.
    /// </summary>
    [UnitTest]
    public static void An_old_manifest_of_the_running_version_is_up_to_date_not_a_failure()
    {
        var (trusted, key) = NewKey();
        var (trustedDev, keyDev) = NewKey();
        using (key)
        using (keyDev)
        {
            var feed = Trust(new[] { trusted }, new[] { trustedDev }, Base);
            foreach (int days in new[] { 200, 3650 })
            {
                foreach (bool even in new[] { false, true })
                {
                    foreach (bool manual in new[] { false, true })
                    {
                        var where =
                            $"published {days} days ago, dev {even}, manual {manual}";
                        var net = new FakeNet();
                        // In the dev case the stable offer is 0.4.1, below the running build
                        // 0.4.3-dev.2, so neither channel offers anything newer and the check is
                        // up to date.
                        var body = Bytes(Manifest(even ? "0.4.1" : "0.4.2", "stable", 1, null, null, null, 1234, true, "", null, days, true));
                        net.Feed("stable", body, Sign(key, body));
                        var useBuild = "0.4.2";
                        if (even)
                        {
                            // Dev on its own channel: the old dev file verifies on its own
                            // key, and that earns nothing either.
                            useBuild = "0.4.3-dev.2";
                            var d = Bytes(Manifest(useBuild, "dev", 1, null, null, null, 1234, true, "", null, days, true));
                            net.Feed("dev", d, Sign(keyDev, d));
                        }

                        var r = Run(net, feed, even, useBuild, manual, null, default);
                        Check.Null(r.Info, where);
                        Check.Null(r.Up.LastError, where);
                        Check.False(r.Up.CheckFailed, where);
                        // A verified but old manifest is a success for the failure streak, so no
                        // failing-since time is recorded.
                        Check.Null(r.Settings.FeedFloorFailingSince, where);
                        // The floor still rises to the version just verified even though nothing
                        // was offered, so a later replay of an even older manifest is refused.
                        Check.Equal(even ? "0.4.3-dev.2" : "0.4.2",
                            even ? r.Settings.FeedFloorDev : r.Settings.FeedFloorStable, where +
                            ": the floor still goes up");
                        Check.False(net.AskedGitHub, where + ": and nobody else is asked");
                    }
                }
            }

            // The date half: the same build (0.4.1) against the same offer (0.4.2), signed
            // long ago and then in the future — the newer version is offered either way.
            foreach (int age in new[] { 200, -30 })
            {
                var net = new FakeNet();
                var body = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true, "", null, age, true));
                net.Feed("stable", body, Sign(key, body));
                var r = Run(net, feed, false, "0.4.1", false, null, default);
                Check.Equal(new ReleaseVersion?(V("0.4.2")), r.Info?.Version,
                    $"published {age} days ago: {r.Up.LastError}");
            }
        }
    }

    /// <summary>
    /// The replayed update: a verified manifest of a lower version than its channel has
    /// already named is refused by that channel's floor (FeedFloor*), and a floor never
    /// goes down.
    /// </summary>
    [UnitTest]
    public static void A_replayed_lower_version_is_refused_by_the_floor()
    {
        var (trusted, key) = NewKey();
        var (trustedDev, keyDev) = NewKey();
        using (key)
        using (keyDev)
        {
            var trusted2 = Trust(new[] { trusted }, new[] { trustedDev }, Base);

            // A replayed manifest below the floor verifies like any other and is still refused.
            foreach (var useBuild in new[] { "0.4.1", "0.4.2" })
            {
                var net = new FakeNet();
                var body = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true, "", null, 1, true));
                net.Feed("stable", body, Sign(key, body));
                var floor = new Settings { FeedFloorStable = "0.4.3" };
                var result = Run(net, trusted2, false, useBuild, false, floor, default);
                Check.Null(result.Info, useBuild + ": the replay is not offered");
                Check.True(result.Up.CheckFailed, useBuild + ": and it is no 'up to date' either");
                Check.Equal("The update server (cdn.example) offered an older version than before, so it was not used",
                    result.Up.LastError, useBuild);
                Check.Equal("0.4.3", result.Settings.FeedFloorStable,
                    useBuild + ": a floor never goes down");
            }

            // The version that sits exactly on the floor is still offered.
            var atFloor = new FakeNet();
            // The floor check is inclusive: a manifest equal to the floor (0.4.3 vs 0.4.3) passes.
            var same = Bytes(Manifest("0.4.3", "stable", 1, null, null, null, 1234, true, "", null, 1, true));
            atFloor.Feed("stable", same, Sign(key, same));
            Check.Equal(new ReleaseVersion?(V("0.4.3")),
                Run(atFloor, trusted2, false, "0.4.1", false, new Settings { FeedFloorStable = "0.4.3" }, default).Info?.Version);

            // A verified stable manifest and a replayed dev one in the same run: the dev
            // replay is refused and raises nothing, the stable floor goes up.
            var stableBody = Bytes(Manifest("0.4.3", "stable", 1, null, null, null, 1234, true, "", null, 1, true));
            var devBody = Bytes(Manifest("0.4.4-dev.1", "dev", 1, null, null, null, 1234, true, "", null, 1, true));
            var mixed = new FakeNet();
            mixed.Feed("stable", stableBody, Sign(key, stableBody));
            mixed.Feed("dev", devBody, Sign(keyDev, devBody));
            // A dev build reads both channels; dev 0.4.4-dev.1 is below its floor 0.4.4-dev.5 and
            // is refused, while the verified stable 0.4.3 still raises the stable floor.
            var pass = Run(mixed, trusted2, true, "0.4.4-dev.1", false,
                new Settings { FeedFloorDev = "0.4.4-dev.5" }, default);
            Check.Null(pass.Info);
            Check.True(pass.Up.CheckFailed);
            Check.Contains(pass.Up.LastError, "older version than before");
            Check.Equal("0.4.4-dev.5", pass.Settings.FeedFloorDev);
            Check.Equal("0.4.3", pass.Settings.FeedFloorStable,
                "the stable manifest verified, so its floor goes up; the refused one raises nothing");

            // A floor raised by an accepted manifest refuses a later, lower one.
            var patchNet = new FakeNet();
            var raised = Bytes(Manifest("0.4.3", "stable", 1, null, null, null, 1234, true, "", null, 1, true));
            var past = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true, "", null, 1, true));
            patchNet.Feed("stable", raised, Sign(key, raised));
            // The same Settings object is shared by both runs, so the floor raised to 0.4.3 by the
            // first run is what refuses 0.4.2 in the second.
            var rs = new Settings();
            Check.Equal(new ReleaseVersion?(V("0.4.3")),
                Run(patchNet, trusted2, false, "0.4.1", false, rs, default).Info?.Version);
            var pastNet = new FakeNet();
            pastNet.Feed("stable", past, Sign(key, past));
            var back = Run(pastNet, trusted2, false, "0.4.1", false, rs, default);
            Check.Null(back.Info);
            Check.True(back.Up.CheckFailed);
        }
    }

    /// <summary>
    /// Every way the update server can fail to produce a usable answer fails the check with
    /// one short sentence that carries nothing the server or the stack said.
    /// </summary>
    [UnitTest]
    public static void Feed_every_fetch_failure_fails_the_check_with_a_plain_message()
    {
        const string Reach = "Couldn't reach the update server (cdn.example)";
        const string Verify = "Couldn't verify the update server's answer (cdn.example)";

        var (trusted, key) = NewKey();
        var (_, wrongKey) = NewKey();
        using (key)
        using (wrongKey)
        {
            var good = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true, "", null, 1, true));

            void Signed(FakeNet n, string text)
            {
                var bytes = Bytes(text);
                n.Feed("stable", bytes, Sign(key, bytes));
            }

            // Transport and status failures on either half of the envelope.
            var cases = new (string Name, Action<FakeNet> Break, string Expected)[]
            {
                ("404", _ => { }, Reach + ": HTTP 404"),
                ("HTTP 500", n => n.Status(Base + "stable.json", 500), Reach + ": HTTP 500"),
                ("connection error", n => n.Throw(Base + "stable.json",
                    () => new HttpRequestException("SERVER-TEXT connection refused")),
                    Reach),
                ("timeout", n => n.Throw(Base + "stable.json",
                    () => new TaskCanceledException("SERVER-TEXT timed out")),
                    Reach + ": no answer within 10 s"),
                ("signature HTTP 503", n =>
                {
                    n.Ok(Base + "stable.json", good);
                    n.Status(Base + "stable.json.sig", 503);
                }, Reach + ": HTTP 503"),
                ("signature connection error", n =>
                {
                    n.Ok(Base + "stable.json", good);
                    n.Throw(Base + "stable.json.sig",
                        () => new HttpRequestException("SERVER-TEXT connection refused"));
                }, Reach),
                ("bad signature", n => n.Feed("stable", good, Sign(wrongKey, good)), Verify),
                ("flipped byte", n =>
                {
                    var flipped = (byte[])good.Clone();
                    // XOR with 1 flips the lowest bit of the middle byte, so the body differs from
                    // the signed bytes in exactly one bit and the signature over the original must
                    // fail.
                    flipped[flipped.Length / 2] ^= 1;
                    n.Feed("stable", flipped, Sign(key, good));
                }, Verify),
                ("missing signature", n => n.Ok(Base + "stable.json", good), Verify),
                ("signature gone (410)", n =>
                {
                    n.Ok(Base + "stable.json", good);
                    n.Status(Base + "stable.json.sig", 410);
                }, Verify),
                ("garbage signature", n => n.Feed("stable", good,
                    "this is not a signature at all\n"), Verify),
                ("short signature", n => n.Feed("stable", good,
                    "QUJD"), Verify),
                ("oversize signature", n => n.Feed("stable", good,
                    Sign(key, good) + "\n" + new string('x', 600)), Verify),

                // And a manifest that verifies but is not one the build will act on.
                ("unparseable", n => Signed(n, "definitely not a manifest"), Verify),
                ("schema 2", n => Signed(n, Regex.Replace(
                    Manifest("0.4.2", "stable", 1, null, null, null, 1234, true, "", null, 1, true),
                    "(\"schema\"\\s*:\\s*)1", "${1}2")), Verify),
                ("wrong channel", n => Signed(n, Manifest("0.4.2",
                    channel: "dev", sequence: 1)), Verify),
                ("dev version on stable", n => Signed(n, Manifest("0.4.3-dev.1",
                    sequence: 1)), Verify),
                ("non-https exe", n => Signed(n, Manifest("0.4.2", sequence: 1,
                        exeUrl: (Base + "releases/v0.4.2/Clink.exe").Replace("https://", "http://", StringComparison.Ordinal))), Verify),
                ("malformed exe url", n => Signed(n, Manifest("0.4.2", sequence: 1,
                        exeUrl: (Base + "releases/v0.4.2/Clink.exe").Replace("releases", "rele|ases", StringComparison.Ordinal))), Verify),
                // A manifest naming a URL outside the feed's one base is not "the update".
                ("exe outside the feed's base", n => Signed(n, Manifest(
                    "0.4.2", sequence: 1, exeUrl: "http://127.0.0.1:1/steal/Clink.exe")), Verify),
                ("no exe asset", n => Signed(n, Manifest("0.4.2", sequence: 1,
                        exeUrl: "")), Verify),
                ("bad sha", n => Signed(n, Manifest("0.4.2", sequence: 1,
                        exeSha: "abc")), Verify),
                ("size 0", n => Signed(n, Manifest("0.4.2", sequence: 1,
                        exeSize: 0)), Verify),
                ("no published", n => Signed(n, Manifest("0.4.2", sequence: 1,
                        published: "")), Verify),
                ("tag mismatch", n => Signed(n, Manifest("0.4.2", sequence: 1,
                        tag: "v0.4.3")), Verify),

                // The UTF-16 BOM: 0xFF and 0xFE are not UTF-8, so a body opening with them
                // is refused even when signed.
                ("UTF-16 BOM", n =>
                {
                    // A UTF-16 little-endian mark in front of otherwise valid UTF-8 JSON; signing
                    // these exact bytes shows the refusal comes from decoding, not from the
                    // signature.
                    var utf16 = new byte[] { 0xFF, 0xFE }.Concat(good).ToArray();
                    n.Feed("stable", utf16, Sign(key, utf16));
                }, Verify),
            };
            foreach (var (name, break_, expected) in cases)
            {
                var net = new FakeNet();
                break_(net);
                var r = Run(net, Trust(new[] { trusted }, null, Base), false, "0.4.1", false, null, default);
                Check.Null(r.Info, name);
                Check.True(r.Up.CheckFailed, name);
                // StartsWith rather than Equal lets the message carry a trailing detail after the
                // expected sentence while the prefix stays fixed per failure kind; the SERVER-TEXT
                // check below keeps that detail free of anything the server or exception said.
                Check.True(r.Up.LastError.StartsWith(expected, StringComparison.Ordinal),
                    $"{name}: '{r.Up.LastError}' should start with '{expected}'");
                Check.DoesNotContain(r.Up.LastError, "SERVER-TEXT", name +
                    ": nothing the server or the stack said");
                // A failed check has no fallback source; AskedGitHub must stay false in every
                // case.
                Check.False(net.AskedGitHub, name + ": there is no fallback");
                // No floor from a failed check, but the failing start is counted.
                Check.Null(r.Settings.FeedFloorStable, name + ": no floor from a manifest " +
                    "that was not used");
                // Every failed case records the start of a failure streak, while the floor stays
                // unset because no manifest was used.
                Check.NotNull(r.Settings.FeedFloorFailingSince, name + ": the failure streak starts");
            }
        }
    }

    /// <summary>
    ///     A failed request says its HTTP status, but never the reason phrase the server
    ///     sent with it: not in LastError and not in the tray notice.
    /// </summary>
    [UnitTest]
    public static void A_server_reason_phrase_never_reaches_the_user()
    {
        var (trusted, key) = NewKey();
        using (key)
        {
            using var t = new TempDir();
            Updater.UpdatesDirOverride = t.File("updates");

            // The body is a real artifact behind a verified manifest, so the exe download
            // fails for its status and nothing else.
            var artifact = FakeExe(300, 7);
            const string version = "0.4.2";
            const string tag = "stable";
            const int sequence = 1;
            var manifest = Bytes(Manifest(
                version, tag, sequence, null, null, Hex(artifact), artifact.Length, true, "", null, 1, true));

            foreach (var file in new[] { "stable.json", "stable.json.sig" })
            {
                var net = new FakeNet();
                net.Feed("stable", manifest, Sign(key, manifest));
                // The reason phrase is set to a marker text so any leak of the server's phrase
                // into LastError shows up; only the status number may appear.
                net.Status(Base + file, 503, "VISIT-EVIL");
                var r = Run(net, Trust(new[] { trusted }, null, Base), false, "0.4.1", false, null, default);
                Check.True(r.Up.CheckFailed, file);
                Check.DoesNotContain(r.Up.LastError, "VISIT-EVIL", file);
                Check.Contains(r.Up.LastError, "HTTP 503", file);
                Check.Contains(r.Up.LastError, "cdn.example", file);
            }

            var exe = new FakeNet();
            exe.Feed("stable", manifest, Sign(key, manifest));
            exe.Status(Base + "releases/v0.4.2/Clink.exe", 503, "VISIT-EVIL");
            // AllowOnly limits the fake to URLs under the feed base, and AssertNoStray below
            // confirms no request went elsewhere during the passes.
            exe.AllowOnly(Trust(null, null, Base));
            Updater.HttpOverride = exe.Send;
            Updater.FeedOverride = Trust(new[] { trusted }, null, Base);
            using var updater = new Updater(new Settings { AutoUpdate = true }, V("0.4.1"));

            var fourNotices = new List<UpdateNotice>();
            updater.CheckFinished += n =>
            {
                lock (fourNotices)
                {
                    fourNotices.Add(n);
                }
            };
            // Four background passes: each re-offers 0.4.2 and fails its download with 503; the
            // notices are checked for the marker on every pass, including the one raised when the
            // retry cap is reached.
            for (var pass = 1; pass <= 4; pass++)
            {
                Check.Equal(new ReleaseVersion?(V("0.4.2")),
                    OffUi(() => updater.RunBackgroundPassAsync(CancellationToken.None))?.Version,
                    $"pass {pass}");
                Check.DoesNotContain(updater.LastError, "VISIT-EVIL", $"pass {pass}");
                Check.Contains(updater.LastError, "HTTP 503", $"pass {pass}");
                // The tray notice is the other way the server's text could reach the user.
                var last = fourNotices[fourNotices.Count - 1];
                // A pass may raise a null notice when there is nothing to announce yet, so only
                // non-null notices are inspected.
                if (last is not null)
                {
                    Check.DoesNotContain(last.Text, "VISIT-EVIL", $"pass {pass}: the tray text");
                    Check.DoesNotContain(last.Title, "VISIT-EVIL", $"pass {pass}");
                    Check.Contains(last.Text, "HTTP 503", $"pass {pass}");
                }
            }
            Check.NotNull(fourNotices.FirstOrDefault(n => n != null),
                "the cap was reached and announced");
            // The feed check succeeded each time; only the exe download failed, so CheckFailed
            // stays false.
            Check.False(updater.CheckFailed,
                "the check itself worked: it is the download that failed");
            exe.AssertNoStray();
            // A manual check after the cap must also keep the server's phrase out of LastError.
            OffUi(() => updater.CheckNowAsync());
            Check.DoesNotContain(updater.LastError, "VISIT-EVIL");
            Check.Contains(updater.LastError, "HTTP 503");
        }
    }
}
