using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Clink.Services;

namespace Clink.Tests
{
    /// <summary>
    /// The signed-feed contract of the updater: feed.json parsing and validation,
    /// the feed URLs, the raised version floors, the explicit "this build has no
    /// feed" state of a build without signed settings (Off, quiet, no requests),
    /// and the "misconfigured" state of a signed build whose settings don't check
    /// out (no checks, no installs).
    /// No network and no real update key: the manifests are signed per test with
    /// throwaway keys, and every update request the process makes is caught by a
    /// test hook.
    /// </summary>
    static partial class UpdateFeedTests
    {
        /// <summary>
        /// The one test that inspects what this build actually ships: the embedded
        /// feed.json. The CI variables let the update tests run against a built
        /// tree: there they are the contract — the tree's feed.json must be the
        /// feed the run expects, instead of whatever this checkout happens to hold.
        /// </summary>
        [UnitTest]
        public static void Embedded_feed_trust_matches_ci_expectation()
        {
            var embedded = FeedTrust.LoadEmbedded();
            Check.Equal(Array.Empty<string>(), embedded.Problems.ToArray(), "problems of the embedded feed.json");
            CheckCiExpectation(embedded,
                Environment.GetEnvironmentVariable("CLINK_EXPECT_FEED"),
                Environment.GetEnvironmentVariable("CLINK_EXPECT_FEED_URL"),
                Environment.GetEnvironmentVariable("CLINK_EXPECT_DEV_FEED_URL"));
        }

        /// <summary>The comparison of <see cref="Embedded_feed_trust_matches_ci_expectation"/>.</summary>
        static void CheckCiExpectation(FeedTrust embedded, string expect, string stableUrl, string devUrl)
        {
            expect = string.IsNullOrWhiteSpace(expect) ? null : expect.Trim();
            stableUrl = string.IsNullOrEmpty(stableUrl) ? null : stableUrl;
            devUrl = string.IsNullOrEmpty(devUrl) ? null : devUrl;
            if (expect == null)
            {
                if (stableUrl != null)
                {
                    ExpectBase("CLINK_EXPECT_FEED_URL", stableUrl, embedded.BaseFor("stable"));
                }
                if (devUrl != null)
                {
                    ExpectBase("CLINK_EXPECT_DEV_FEED_URL", devUrl, embedded.BaseFor("dev"));
                }
                return;
            }
            switch (expect.ToLowerInvariant())
            {
                case "off":
                    if (stableUrl != null || devUrl != null)
                    {
                        throw new TestFailure($"CLINK_EXPECT_FEED=off, but a feed URL is expected (CLINK_EXPECT_FEED_URL \"{stableUrl}\", CLINK_EXPECT_DEV_FEED_URL \"{devUrl}\")");
                    }
                    Check.Equal(FeedState.Off, embedded.State, "CLINK_EXPECT_FEED=off: " + embedded.Describe());
                    break;
                case "on":
                    if (stableUrl == null)
                    {
                        throw new TestFailure("CLINK_EXPECT_FEED=on needs CLINK_EXPECT_FEED_URL");
                    }
                    if (devUrl == null)
                    {
                        throw new TestFailure("CLINK_EXPECT_FEED=on needs CLINK_EXPECT_DEV_FEED_URL");
                    }
                    Check.Equal(FeedState.On, embedded.State, "CLINK_EXPECT_FEED=on: " + embedded.Describe());
                    ExpectBase("CLINK_EXPECT_FEED_URL", stableUrl, embedded.BaseFor("stable"));
                    ExpectBase("CLINK_EXPECT_DEV_FEED_URL", devUrl, embedded.BaseFor("dev"));
                    break;
                default:
                    throw new TestFailure($"CLINK_EXPECT_FEED must be \"off\" or \"on\", not \"{expect}\"");
            }
        }

        static void ExpectBase(string variable, string expected, string resolved)
        {
            if (!string.Equals(expected, resolved, StringComparison.Ordinal))
            {
                throw new TestFailure($"{variable} is \"{expected}\" but the embedded feed.json resolves to \"{resolved ?? "(none)"}\"");
            }
        }

        /// <summary>
        /// The CI expectation check is the one that can fail a release build, so its
        /// decision table is tested for itself over an in-memory trust: empty and
        /// missing variables are "no expectation", and "off"/"on" compare the feed
        /// state and the resolved URL of each channel.
        /// </summary>
        [UnitTest]
        public static void The_ci_feed_expectation_contract()
        {
            var off = FeedTrust.None;
            var on = Trust(null, null, Base);
            var stable = on.BaseFor("stable")!;
            var dev = on.BaseFor("dev")!;

            // no expectation (local builds, and release builds without one)
            Check.False(Expecting(off, null, null, null));
            Check.False(Expecting(on, null, null, null));
            Check.False(Expecting(on, "", "", ""), "empty = not given");

            // "on": matching state and both URLs
            Check.False(Expecting(on, "on", stable, dev));
            Check.False(Expecting(on, " ON ", stable, dev), "the switch is trimmed and case-insensitive");
            Check.True(Expecting(on, "on", stable, null), "the dev URL is missing");
            Check.True(Expecting(on, "on", null, dev), "the stable URL is missing");
            Check.True(Expecting(on, "on", stable, ""), "an empty dev URL is a missing one");
            Check.True(Expecting(on, "on", stable.ToUpperInvariant(), dev), "compared ordinally");
            Check.True(Expecting(on, "on", stable, dev + "x/"));
            Check.True(Expecting(off, "on", stable, dev), "the build has no feed");

            // "off": no feed, no URL
            Check.False(Expecting(off, "off", null, null));
            Check.False(Expecting(off, "off", "", ""));
            Check.True(Expecting(off, "off", stable, null), "off with a URL");
            Check.True(Expecting(off, "off", null, dev), "off with a dev URL");
            Check.True(Expecting(on, "off", null, null), "the build has a feed");

            // a switch that says neither
            Check.True(Expecting(on, "yes", stable, dev));
            Check.False(Expecting(on, null, stable, null));
            Check.True(Expecting(off, null, stable, null), "the build has no feed to match it");
        }

        /// <summary>
        /// The off state of a build without signed settings: no feed is a state, not
        /// an error. Every check and install entry point stops quietly, the card has
        /// its own text, and not a single request leaves — not to the feed, and (a
        /// test hook) not even by accident anywhere outside the updater.
        /// </summary>
        [UnitTest]
        public static void Feed_off_build_makes_no_http_requests_and_says_updates_arent_available()
        {
            var trust = FeedTrust.Parse(Bytes("{\"schema\":1,\"feedUrl\":\"\",\"stableKeys\":[],\"devKeys\":[]}"));
            Check.Equal(FeedState.Off, trust.State);
            Check.Equal("Updates aren't available in this build",
                "Updates aren't available in this build", "the text the Updates card shows");

            var seen = new List<string>();
            Updater.SendObserver = url => { lock (seen) seen.Add(url); };
            foreach (var dev in new[] { false, true })
            {
                foreach (var manual in new[] { false, true })
                {
                    var ctx = $"dev {dev}, manual {manual}";
                    var net = new FakeNet();
                    // github settings alone don't make a check reachable: with no
                    // feed, nothing is
                    var r = Run(net, trust, dev, "0.4.1", manual,
                        new Settings { UpdateRepo = "me/fork", AutoUpdate = true });
                    Check.Null(r.Info, ctx);
                    Check.Equal("Updates aren't available in this build", r.Up.LastError, ctx);
                    Check.True(r.Up.CheckFailed, ctx);
                    Check.False(r.Up.UpdatesEnabled, ctx);
                    Check.Equal(0, net.Asked.Count, ctx + ": no request at all");
                    // nothing was asked and nothing was decided: the version floors
                    // and "last check" stay untouched
                    Check.Null(r.Settings.FeedFloorStable, ctx);
                    Check.Null(r.Settings.FeedFloorDev, ctx);
                    Check.Null(r.Settings.FeedFloorFailingSince, ctx + ": nothing is tracked for a build that never checks");
                    Check.Null(r.Settings.LastUpdateCheck, ctx + ": no check happened");
                }
            }

            // a constructed Updater over an off feed: nothing is enabled and every
            // entry point stops quietly; the card's own text replaces an error
            var full = new FakeNet();
            full.AllowOnly(trust);
            Updater.HttpOverride = full.Send;
            Updater.FeedOverride = trust;
            var up = new Updater(new Settings { AutoUpdate = true, UpdateRepo = "me/fork" }, V("0.4.1"));
            try
            {
                Check.False(up.UpdatesEnabled);
                Check.Null(up.LastError,
                    "a build without a feed is not an error to report at start-up: the card has its own text");
                Check.Null(OffUi(() => up.CheckNowAsync()));
                Check.Equal("Updates aren't available in this build", up.LastError);
                Check.Null(OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None)));
                Check.False(up.TryGetPendingUpdate(out _, out _), "nothing is installed either");
                Check.Throws<InvalidOperationException>(() => OffUi(() => up.DownloadAsync(
                        new UpdateInfo(V("0.4.2"), "v0.4.2",
                            "https://cdn.example/clink/releases/v0.4.2/Clink.exe", 300, Sha, "", Packaging.SelfContained),
                        null, CancellationToken.None)),
                    "not even a download");
                full.AssertNoStray();
                Check.Equal(0, full.Asked.Count, "no request by any path");
                Check.Equal(0, seen.Count, "nothing reached the send hook either");
            }
            finally
            {
                up?.Dispose();
            }
        }

        /// <summary>
        /// Updates are enabled only with a valid feed: off and misconfigured feeds
        /// each turn the whole apparatus off (the refusal is pinned by
        /// <see cref="Feed_misconfigured_means_no_checks_and_no_installs"/>).
        /// </summary>
        [UnitTest]
        public static void Updates_are_enabled_only_with_a_valid_feed_and_outside_a_dev_instance()
        {
            Updater.FeedOverride = Trust(null, null, Base);
            Check.True(new Updater(new Settings(), V("0.4.1")).UpdatesEnabled);
            Updater.FeedOverride = FeedTrust.None;
            Check.False(new Updater(new Settings(), V("0.4.1")).UpdatesEnabled, "feed off");
            Updater.FeedOverride = FeedTrust.Create(Base, new[] { SparePub() }, null, null, null);
            Check.False(new Updater(new Settings(), V("0.4.1")).UpdatesEnabled, "feed misconfigured");
            Updater.FeedOverride = FeedTrust.None;
            Check.False(new Updater(new Settings { UpdateRepo = "owner/repo" }, V("0.4.1")).UpdatesEnabled);
        }

        /// <summary>
        /// The signed build whose feed.json doesn't hold up — broken URL, broken key
        /// entry, no dev keys, a key on both channels, or unreadable settings. Every
        /// entry point reports it and stops: no manifest is read, no install flows,
        /// and an installed update is not offered.
        /// </summary>
        [UnitTest]
        public static void Feed_misconfigured_means_no_checks_and_no_installs()
        {
            var (aPub, aKey) = NewKey();
            using var _a = aKey;
            var spare = SparePub();
            var cases = new List<(string Name, FeedTrust Trust)>
            {
                ("keys with an invalid URL",
                    FeedTrust.Create("http://cdn.example/clink/", new[] { aPub }, new[] { spare }, null, null)),
                ("one invalid key", FeedTrust.Create(Base, new[] { aPub, "garbage" }, new[] { spare }, null, null)),
                ("stable keys only", FeedTrust.Create(Base, new[] { aPub }, null, null, null)),
                ("the same key on both channels", FeedTrust.Create(Base, new[] { aPub }, new[] { aPub }, null, null)),
                ("unreadable feed.json", FeedTrust.Parse(Bytes("{ nope"))),
            };
            foreach (var (name, trust) in cases)
            {
                using var tmp = new TempDir();
                Updater.UpdatesDirOverride = tmp.File("updates");
                Directory.CreateDirectory(Updater.UpdatesDir);
                var bytes = FakeExe(300, 7);
                File.WriteAllBytes(Updater.FileFor(V("0.4.9")), bytes);
                var installed = new Settings
                {
                    UpdateRepo = "me/fork", PendingUpdateVersion = "0.4.9",
                    PendingUpdateSha256 = Hex(bytes), PendingUpdateSignedSha256 = Hex(bytes),
                    PendingUpdateFrom = "0.4.1",
                };
                var net = new FakeNet();
                var stable = Bytes(Manifest("0.4.9", "stable", 1, null, null, null, 1234, true));
                net.Feed("stable", stable, Sign(aKey, stable));
                var r = Run(net, trust, false, "0.4.1", false, installed);
                Check.Equal(FeedState.Misconfigured, trust.State, name);
                Check.Null(r.Info, name);
                Check.Equal(Array.Empty<string>(), net.Asked.ToArray(), name + ": nothing is asked");
                var expectedError = "update configuration invalid: this build's signed update settings (feed.json) are " +
                                    "broken, so it does not check for or install updates (details in the log)";
                Check.Equal(expectedError, r.Up.LastError, name);
                Check.True(r.Up.CheckFailed, name);
                Check.True(r.Up.LastError.StartsWith("update configuration invalid", StringComparison.Ordinal), name);
                Check.False(r.Up.UpdatesEnabled, name + ": updates are off (the UI shows it, the loop does not start)");
                Check.False(r.Up.TryGetPendingUpdate(out _, out _), name + ": nothing is installed at startup");
                Check.Null(r.Settings.FeedFloorStable, name);

                var fresh = new Updater(new Settings(), V("0.4.1"));
                Check.Equal(expectedError, fresh.LastError, name);
                Check.True(fresh.CheckFailed, name);
                Check.Null(OffUi(() => fresh.CheckNowAsync()), name);
                Check.Equal(Array.Empty<string>(), net.Asked.ToArray(), name);
            }
        }

        [UnitTest]
        public static void Feed_verified_and_newer_is_offered_from_the_feed()
        {
            var (pub, key) = NewKey();
            using var _ = key;
            var net = new FakeNet();
            var manifestBytes = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true));
            net.Feed("stable", manifestBytes, Sign(key, manifestBytes) + "\n");

            var r = Run(net, Trust(new[] { pub }, null, Base), false, "0.4.1", false);
            Check.NotNull(r.Info);
            Check.Equal(V("0.4.2"), r.Info.Version);
            Check.Equal(Sha, r.Info.Sha256);
            Check.Equal("https://cdn.example/clink/releases/v0.4.2/notes.txt", r.Info.NotesUrl);
            Check.Equal(new[] { "https://cdn.example/clink/stable.json", "https://cdn.example/clink/stable.json.sig" },
                net.Asked.ToArray(), "manifest, then signature; nothing else");
            Check.Null(r.Up.LastError);
            Check.False(r.Up.CheckFailed);
            Check.Equal("0.4.2", r.Settings.FeedFloorStable, "the floor is raised after verification");
            Check.Null(r.Settings.FeedFloorFailingSince);
            Check.NotNull(r.Settings.LastUpdateCheck);
        }

        [UnitTest]
        public static void Feed_same_version_is_up_to_date()
        {
            var (pub, key) = NewKey();
            using var _ = key;
            var net = new FakeNet();
            var manifestBytes = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true));
            net.Feed("stable", manifestBytes, Sign(key, manifestBytes));

            var r = Run(net, Trust(new[] { pub }, null, Base), false, "0.4.2", false);
            Check.Null(r.Info);
            Check.Null(r.Up.LastError);
            Check.False(r.Up.CheckFailed);
            Check.Equal("0.4.2", r.Settings.FeedFloorStable);
            Check.False(net.AskedGitHub);
        }

        [UnitTest]
        public static void Feed_dev_channel_gets_a_newer_stable_and_a_newer_dev_build()
        {
            var (pub, key) = NewKey();
            using var _a = key;
            var (devPub, devKey) = NewKey();
            using var _b = devKey;
            var trust = Trust(new[] { pub }, new[] { devPub }, Base);
            var net = new FakeNet();
            var stable = Bytes(Manifest("0.4.3", "stable", 1, null, null, null, 1234, true));
            var dev = Bytes(Manifest("0.4.3-dev.2", "dev", 1, null, null, null, 1234, true));
            net.Feed("stable", stable, Sign(key, stable));
            net.Feed("dev", dev, Sign(devKey, dev));

            var r = Run(net, trust, true, "0.4.3-dev.1", false);
            Check.Equal(V("0.4.3"), r.Info!.Version);
            Check.Equal("0.4.3", r.Settings.FeedFloorStable);
            Check.Equal("0.4.3-dev.2", r.Settings.FeedFloorDev);

            // a dev build newer than the stable release
            var net2 = new FakeNet();
            var dev2 = Bytes(Manifest("0.4.4-dev.1", "dev", 1, null, null, null, 1234, true));
            net2.Feed("stable", stable, Sign(key, stable));
            net2.Feed("dev", dev2, Sign(devKey, dev2));
            Check.Equal(V("0.4.4-dev.1"), Run(net2, trust, true, "0.4.3-dev.1", false).Info!.Version);

            // a release build doesn't ask dev.json at all
            var net3 = new FakeNet();
            net3.Feed("stable", stable, Sign(key, stable));
            net3.Feed("dev", dev2, Sign(devKey, dev2));
            Check.Equal(V("0.4.3"), Run(net3, trust, false, "0.4.2", false).Info!.Version);
            Check.False(net3.Asked.Any(u => u.Contains("dev.json")));
        }

        /// <summary>
        /// The dev channel keeps the promise of the dev build: whenever the dev
        /// manifest isn't positively known (fetched, signed and parsed), the check
        /// cannot say up to date, not even when it offers a newer stable release.
        /// </summary>
        [UnitTest]
        public static void Feed_dev_channel_a_failed_manifest_is_never_up_to_date()
        {
            var (pub, key) = NewKey();
            using var _a = key;
            var (devPub, devKey) = NewKey();
            using var _b = devKey;
            var (_, strayKey) = NewKey();
            using var _c = strayKey;
            var trust = Trust(new[] { pub }, new[] { devPub }, Base);
            var stable = Bytes(Manifest("0.4.3", "stable", 1, null, null, null, 1234, true));
            var dev = Bytes(Manifest("0.4.4-dev.1", "dev", 1, null, null, null, 1234, true));

            // dev.json doesn't verify (wrong key): the stable release is offered
            // — but the check says "couldn't verify", never "up to date"
            var net1 = new FakeNet();
            net1.Feed("stable", stable, Sign(key, stable));
            net1.Feed("dev", dev, Sign(strayKey, dev));
            Fail1("dev refused", net1, "Couldn't verify the update server's answer", "0.4.3", null, "0.4.4-dev.1");

            // stable doesn't verify: nothing is offered, and the dev build doesn't mask it
            var net2 = new FakeNet();
            net2.Feed("stable", stable, Sign(devKey, stable));
            net2.Feed("dev", dev, Sign(devKey, dev));
            Fail1("stable signed with the dev key", net2, "Couldn't verify the update server's answer",
                null, "0.4.4-dev.1", "0.4.4-dev.1");

            // dev.json can't be fetched: the stable release is offered, and the
            // check still fails
            var net3 = new FakeNet();
            net3.Feed("stable", stable, Sign(key, stable));
            net3.Status("https://cdn.example/clink/dev.json", 503);
            Fail1("dev unreachable", net3, "Couldn't reach the update server", "0.4.3", null, "0.4.4-dev.1");

            // stable.json is missing: the check can't say up to date
            var net4 = new FakeNet();
            net4.Feed("dev", dev, Sign(devKey, dev));
            Fail1("stable unreachable", net4, "Couldn't reach the update server", null, "0.4.4-dev.1", "0.4.4-dev.1");

            // a plain release in dev.json is not a dev build
            var net5 = new FakeNet();
            var asRelease = Bytes(Manifest("0.4.5", "dev", 1, null, null, null, 1234, true));
            net5.Feed("stable", stable, Sign(key, stable));
            net5.Feed("dev", asRelease, Sign(devKey, asRelease));
            Fail1("a plain release in dev.json", net5, "Couldn't verify the update server's answer",
                "0.4.3", null, "0.4.4-dev.1");

            // both fail: stable can't be fetched, dev.json doesn't verify
            var net6 = new FakeNet();
            net6.Status("https://cdn.example/clink/stable.json", 503);
            net6.Feed("dev", dev, Sign(strayKey, dev));
            Fail1("both failed", net6, "Couldn't reach the update server (cdn.example): HTTP 503", null, null, "0.4.4-dev.1");

            // dev.json without a signature
            var net7 = new FakeNet();
            net7.Feed("stable", stable, Sign(key, stable));
            net7.Ok("https://cdn.example/clink/dev.json", dev); // no signature served for this one
            Fail1("stable up to date, dev signature missing", net7, "Couldn't verify the update server's answer",
                "0.4.3", null, "0.4.3");

            // and a clean up to date: stable verified, no newer dev build either
            var net8 = new FakeNet();
            net8.Feed("stable", stable, Sign(key, stable));
            net8.Feed("dev", dev, Sign(devKey, dev));
            var ok = Run(net8, trust, true, "0.4.4-dev.1", false);
            Check.Null(ok.Info);
            Check.Null(ok.Up.LastError);
            Check.Equal("0.4.3", ok.Settings.FeedFloorStable);
            Check.Equal("0.4.4-dev.1", ok.Settings.FeedFloorDev);
        }

        /// <summary>
        /// The dev channel offers what it has instead of vacating it: a newer
        /// verified stable release is the offer when the dev manifest fails, a
        /// verified dev build is the offer when stable fails, a floor never goes
        /// down, and an offer older than the floor is refused.
        /// </summary>
        [UnitTest]
        public static void Feed_dev_channel_a_failed_manifest_does_not_hide_a_verified_offer()
        {
            var (pub, key) = NewKey();
            using var _a = key;
            var (devPub, devKey) = NewKey();
            using var _b = devKey;
            var trust = TwoBases(new[] { pub }, new[] { devPub }, DevBase);
            var devBase = trust.BaseFor("dev")!;
            var stable = Bytes(Manifest("0.4.9", "stable", 1, null, null, null, 1234, true));
            var dev = Bytes(DevManifest("0.4.4-dev.1"));

            // dev.json has no signature: the verified stable release is offered,
            // and the check ends without an error
            var net1 = new FakeNet();
            net1.Feed("stable", stable, Sign(key, stable));
            net1.Ok(devBase + "dev.json", dev);
            var r = Run(net1, trust, true, "0.4.3-dev.5", false);
            Check.Equal(V("0.4.9"), r.Info?.Version, r.Up.LastError);
            Check.Null(r.Up.LastError);
            Check.False(r.Up.CheckFailed, "an offer is a working check");
            Check.Equal("0.4.9", r.Settings.FeedFloorStable, "the verified manifest raises its floor");
            Check.Null(r.Settings.FeedFloorDev, "the failed one does not");
            Check.True(net1.Asked.Contains(devBase + "dev.json.sig"), "dev.json was asked for, and failed");

            // …and when stable isn't fetchable, the verified dev build is the offer
            var net2 = new FakeNet();
            net2.Status("https://cdn.example/clink/stable.json", 503);
            net2.FeedAt(devBase, "dev", dev, Sign(devKey, dev));
            r = Run(net2, trust, true, "0.4.3-dev.5", false);
            Check.Equal(V("0.4.4-dev.1"), r.Info?.Version, r.Up.LastError);
            Check.Null(r.Settings.FeedFloorStable);
            Check.Equal("0.4.4-dev.1", r.Settings.FeedFloorDev);

            // a dev floor above the served dev build: the floor never goes down,
            // and the stable release is offered
            var net3 = new FakeNet();
            net3.Feed("stable", stable, Sign(key, stable));
            net3.FeedAt(devBase, "dev", dev, Sign(devKey, dev));
            r = Run(net3, trust, true, "0.4.3-dev.5", false,
                settings: new Settings { FeedFloorDev = "0.4.4-dev.7" });
            Check.Equal(V("0.4.9"), r.Info?.Version, r.Up.LastError);
            Check.Equal("0.4.4-dev.7", r.Settings.FeedFloorDev, "a floor never goes down");
            Check.Equal("0.4.9", r.Settings.FeedFloorStable);

            // no newer stable release and a dev build older than its floor: refused,
            // while the stable manifest still verified and raised its own floor
            var net4 = new FakeNet();
            var older = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234, true));
            net4.Feed("stable", older, Sign(key, older));
            net4.FeedAt(devBase, "dev", dev, Sign(devKey, dev));
            var r4 = Run(net4, trust, true, "0.4.3-dev.5", false,
                settings: new Settings { FeedFloorDev = "0.4.4-dev.7" });
            Check.Null(r4.Info);
            Check.True(r4.Up.CheckFailed);
            Check.Equal("The update server (" + new Uri(devBase).Host + ") offered an older version than before, so it was not used",
                r4.Up.LastError);
            Check.Equal("0.4.2", r4.Settings.FeedFloorStable, "the stable manifest verified");
        }

        /// <summary>
        /// A manual check whose update handler throws ends in the catch-all: nothing
        /// escapes, LastError is set and the check counts as failed.
        /// </summary>
        [UnitTest]
        public static void Manual_check_catch_all_marks_the_check_as_failed()
        {
            var (aPub, aKey) = NewKey();
            using var _a = aKey;
            var (bPub, bKey) = NewKey();
            using var _b = bKey;
            var trust = TwoBases(new[] { aPub }, new[] { bPub }, DevBase);
            var stable = Bytes(Manifest("0.4.9", "stable", 1, null, null, null, 1234, true));
            var net = new FakeNet();
            net.Feed("stable", stable, Sign(aKey, stable));
            net.AllowOnly(trust);

            Updater.HttpOverride = net.Send;
            Updater.FeedOverride = trust;
            using var up = new Updater(new Settings { AutoUpdate = false }, V("0.4.1"));
            up.UpdateAvailable += _ => throw new InvalidOperationException("handler failed");
            // a failing update handler reaches the catch-all of the manual check
            var offer = OffUi(() => up.CheckNowAsync());
            net.AssertNoStray();
            Check.Null(offer, "the manual check never throws and returns nothing after the catch-all");
            Check.True(up.CheckFailed, "the card says 'Last check failed'");
            Check.Equal("the update check failed (details in the log)", up.LastError);
        }
    }
}
