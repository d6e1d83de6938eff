/*
 * Tests the optional second feed base (devFeedUrl), the containment of manifest links under their
 * own base, the release-notes link the tray opens, the notice for background checks that fail for
 * over three days, and the feed HTTP client's settings. FeedTrust values are built directly or
 * parsed from JSON, then used by the shared Run helper against a FakeNet that records every
 * address asked for. Several tests set static Updater overrides (FeedOverride, BrowserOverride,
 * ClockOverride, HttpOverride) that later steps and tests reassign. Each test sets the overrides
 * it relies on before using them.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Clink.Services;
using Packaging = Clink.Services.Packaging;

namespace Clink.Tests;

/// <summary>The second base (<c>devFeedUrl</c>), the release-notes link, and the
/// three-day background notice.</summary>
internal static partial class UpdateFeedTests
{
    /// <summary>
    /// Builds a dev-channel manifest whose binaries all sit under DevBase. The exe defaults to
    /// DevBase releases/v{version}/Clink.exe, so "0.4.4-dev.1" gives
    /// "{DevBase}releases/v0.4.4-dev.1/Clink.exe". The stable installer URL that Manifest emits is
    /// rewritten to DevBase's Clink-Setup.exe.
    /// </summary>
    private static string DevManifest(string version, string? exeUrl = null) =>
        Manifest(version, "dev", exeUrl: exeUrl ?? $"{DevBase}releases/v{version}/Clink.exe")
            .Replace("https://cdn.example/clink/releases/Clink-Setup.exe", $"{DevBase}releases/Clink-Setup.exe");

    /// <summary>
    /// Builds a trust whose dev channel has its own base. If the trust is not On, it stops the test
    /// at once and lists the trust's Problems, so a bad setup is not mistaken for a failure of the
    /// behaviour under test.
    /// </summary>
    private static FeedTrust TwoBases(string[]? stable = null, string[]? dev = null, string devUrl = DevBase)
    {
        // A null key list falls back to the spare stable or dev key, so callers that only care
        // about the bases can omit the keys.
        FeedTrust trust = FeedTrust.Create(Base, stable ?? new[] { s_spareStableKey.Value }, dev ?? new[] { s_spareDevKey.Value }, devFeedUrl: devUrl);
        if (!trust.On)
            throw new TestFailure("the test's trust is not on: " + string.Join("; ", trust.Problems));
        return trust;
    }

    // ---- devFeedUrl ----

    [UnitTest]
    public static void DevFeedUrl_is_optional_and_validated_like_feedUrl()
    {
        // Two distinct keys, so the stable and dev key lists cannot be confused.
        string stable = SparePub(), dev = SparePub();
        // Builds a schema-1 trust document in which extra goes between feedUrl and stableKeys. It
        // must be empty or end with a comma: Json("") has no devFeedUrl field at all.
        string Json(string extra) => $"{{\"schema\":1,\"feedUrl\":\"{Base}\",{extra}\"stableKeys\":[\"{stable}\"],\"devKeys\":[\"{dev}\"]}}";

        // Good: each channel has its own base.
        FeedTrust two = FeedTrust.Create(Base, [stable], [dev], devFeedUrl: DevBase);
        Check.Equal(FeedState.On, two.State);
        Check.Equal(Base, two.FeedUrl);
        Check.Equal(DevBase, two.DevFeedUrl);
        // BaseFor chooses the base by channel name, stable to feedUrl and dev to devFeedUrl.
        Check.Equal(Base, two.BaseFor("stable"));
        Check.Equal(DevBase, two.BaseFor("dev"));
        // Describe names devFeedUrl only when it differs from feedUrl, as the absent and empty
        // cases below check.
        Check.Contains(two.Describe(), "devFeedUrl https://dl-dev.example/clink-dev/");

        // Absent or empty: the dev channel uses feedUrl.
        foreach (string value in new string?[] { null, "" })
        {
            // Null and empty are treated alike: DevFeedUrl falls back to feedUrl, and the trust
            // stays On.
            FeedTrust trust = FeedTrust.Create(Base, [stable], [dev], devFeedUrl: value);
            Check.Equal(FeedState.On, trust.State, $"devFeedUrl {value ?? "null"}");
            Check.Equal(Base, trust.DevFeedUrl, "absent or empty: the dev channel uses feedUrl");
            Check.Equal(Base, trust.BaseFor("dev"));
            Check.False(trust.Describe().Contains("devFeedUrl"), "nothing to say about it");
        }

        // Bad: an address that isn't https, isn't a directory, carries a query, a fragment
        // or user info, or isn't a URL at all. The whole trust is refused.
        foreach (string bad in new[]
        {
            "http://dl-dev.example/clink-dev/", "https://dl-dev.example/clink-dev",
            "https://dl-dev.example/x/?a=b", "https://dl-dev.example/x/#f",
            "https://u:p@dl-dev.example/x/", "dl-dev.example/x/", "   ", "ftp://dl-dev.example/x/",
        })
        {
            // One bad dev address refuses the whole trust. The state is Misconfigured, both URLs
            // are null and neither channel has keys, so no channel is left partly configured.
            FeedTrust trust = FeedTrust.Create(Base, [stable], [dev], devFeedUrl: bad);
            Check.Equal(FeedState.Misconfigured, trust.State, $"'{bad}'");
            Check.Contains(string.Join("; ", trust.Problems), "devFeedUrl is invalid", $"'{bad}'");
            Check.Null(trust.FeedUrl, bad);
            Check.Null(trust.DevFeedUrl, bad);
            // Keys are counted across both channels, so a key left on either one fails the check.
            Check.Equal(0, trust.KeysFor("stable").Count + trust.KeysFor("dev").Count, bad);
        }

        // An empty feedUrl with a nonempty devFeedUrl is misconfigured, with keys or without.
        foreach ((string[] keys, string[] devKeys) in new[] { (new[] { stable }, new[] { dev }), (Array.Empty<string>(), Array.Empty<string>()) })
        {
            // Run once with keys and once without. Both are Misconfigured because the dev base is
            // set while feedUrl is empty.
            FeedTrust trust = FeedTrust.Create("", keys, devKeys, devFeedUrl: DevBase);
            Check.Equal(FeedState.Misconfigured, trust.State);
            Check.Contains(string.Join("; ", trust.Problems), "feedUrl is empty");
        }

        // Through Parse: the same rules.
        Check.Equal(DevBase, FeedTrust.Parse(Bytes(Json($"\"devFeedUrl\":\"{DevBase}\","))).DevFeedUrl);
        // Three spellings of "absent" in the file: no field, an empty string, and JSON null.
        foreach (string absent in new[] { "", "\"devFeedUrl\":\"\",", "\"devFeedUrl\":null," })
        {
            FeedTrust trust = FeedTrust.Parse(Bytes(Json(absent)));
            Check.Equal(FeedState.On, trust.State, absent);
            Check.Equal(Base, trust.DevFeedUrl, absent);
        }
        // A number, an array or an http address in devFeedUrl makes the parsed trust
        // Misconfigured, with no dev URL kept.
        foreach (string bad in new[] { "\"devFeedUrl\":5,", "\"devFeedUrl\":[],", "\"devFeedUrl\":\"http://x.example/a/\"," })
        {
            FeedTrust trust = FeedTrust.Parse(Bytes(Json(bad)));
            Check.Equal(FeedState.Misconfigured, trust.State, bad);
            Check.Null(trust.DevFeedUrl, bad);
        }
        // Unlike the all-empty template below, a nonempty devFeedUrl next to an empty feedUrl is
        // Misconfigured rather than Off.
        Check.Equal(FeedState.Misconfigured, FeedTrust.Parse(Bytes(
            $"{{\"schema\":1,\"feedUrl\":\"\",\"devFeedUrl\":\"{DevBase}\",\"stableKeys\":[],\"devKeys\":[]}}")).State);
        Check.Equal(FeedState.Off, FeedTrust.Parse(Bytes(
            "{\"schema\":1,\"feedUrl\":\"\",\"devFeedUrl\":\"\",\"stableKeys\":[],\"devKeys\":[]}")).State,
            "the empty template with an empty devFeedUrl is still off");
    }

    [UnitTest]
    public static void Binary_urls_must_sit_under_the_manifests_own_base()
    {
        // IsUnder is true only for an https URL strictly below the base. The host is compared
        // without regard to case, so CDN.example matches cdn.example.
        Check.True(UpdateFeed.IsUnder($"{Base}releases/v1/Clink.exe", Base));
        Check.True(UpdateFeed.IsUnder($"https://CDN.example/clink/releases/v1/Clink.exe", Base), "host case");

        // Each entry is refused: the base itself, a query, a fragment, http, another port, another
        // host, a sibling path that shares a prefix, raw or percent-encoded traversal, an encoded
        // backslash, user info, a host that merely starts with the base's host, an empty string
        // and a relative path.
        foreach (string bad in new[]
        {
            Base, Base + "x?y=1", Base + "x#f", "http://cdn.example/clink/x.exe",
            "https://cdn.example:8443/clink/x.exe", "https://evil.example/clink/x.exe",
            "https://cdn.example/clink-other/x.exe", "https://cdn.example/clinkx.exe",
            "https://cdn.example/x.exe", "https://cdn.example/clink/../x.exe",
            "https://cdn.example/clink/%2e%2e/x.exe", "https://cdn.example/clink/a/..%2f..%2fx.exe",
            "https://cdn.example/clink/a%5c..%5cx.exe", "https://user@cdn.example/clink/x.exe",
            "https://cdn.example.evil.example/clink/x.exe", "", "relative/x.exe",
        })
            Check.False(UpdateFeed.IsUnder(bad, Base), $"'{bad}' is not under {Base}");

        // A stable binary is not under the dev base either.
        Check.False(UpdateFeed.IsUnder($"{Base}x.exe", DevBase), "the stable base is not the dev base");
    }

    // ---- the feed ----

    [UnitTest]
    public static void Feed_dev_client_reads_stable_json_from_feedUrl_and_dev_json_from_the_dev_base()
    {
        (string stablePub, ECDsa stableKey) = NewKey();
        (string devPub, ECDsa devKey) = NewKey();
        // Both ECDsa keys are disposed when the block ends.
        using (stableKey)
        using (devKey)
        {
            // Fresh keys, so only the signatures made here can verify.
            FeedTrust two = TwoBases([stablePub], [devPub], DevBase);
            byte[] stable = Bytes(Manifest("0.4.3", "stable"));
            byte[] dev = Bytes(DevManifest("0.4.4-dev.1"));
            // Gives each scenario its own FakeNet with the same routes, so each Asked list holds
            // only that scenario's requests. stable.json is served through Feed, and dev.json with
            // its signature only under DevBase.
            FakeNet Net()
            {
                FakeNet net = new();
                net.Feed("stable", stable, Sign(stableKey, stable));
                net.Ok($"{DevBase}dev.json", dev);
                net.Ok($"{DevBase}dev.json.sig", Bytes(Sign(devKey, dev)));
                return net;
            }

            // Dev client, newer dev build: dev.json is fetched from DevBase.
            FakeNet net1 = Net();
            // The installed 0.4.3-dev.1 is older than 0.4.4-dev.1, so the dev build is found.
            // LastError is passed as the failure message.
            Result found = Run(net1, two, includeDev: true, installed: "0.4.3-dev.1");
            Check.Equal(V("0.4.4-dev.1"), found.Info?.Version, found.Up.LastError);
            Check.Equal($"{DevBase}releases/v0.4.4-dev.1/Clink.exe", found.Info!.ExeUrl);
            Check.True(net1.Asked.Contains($"{Base}stable.json") && net1.Asked.Contains($"{Base}stable.json.sig"), "stable.json under feedUrl");
            Check.True(net1.Asked.Contains($"{DevBase}dev.json") && net1.Asked.Contains($"{DevBase}dev.json.sig"), "dev.json under the dev base");
            Check.False(net1.Asked.Contains($"{Base}dev.json") || net1.Asked.Contains($"{DevBase}stable.json"),
                "neither file is looked for under the other base");
            // No fallback to GitHub is tried.
            Check.False(net1.AskedGitHub);

            // A stable client never reads dev.json.
            FakeNet net2 = Net();
            // With includeDev false, stable 0.4.3 beats the installed 0.4.2, and no request
            // touches DevBase.
            Check.Equal(V("0.4.3"), Run(net2, two, includeDev: false, installed: "0.4.2").Info?.Version);
            Check.False(net2.Asked.Any(u => u.StartsWith(DevBase, StringComparison.Ordinal)));

            // The stable feed's address is feedUrl: a copy of dev.json under feedUrl is never read.
            FakeNet net3 = new();
            // net3 serves dev.json only through Feed, which the assertions below show is not
            // DevBase. The dev fetch therefore gets a 404.
            net3.Feed("stable", stable, Sign(stableKey, stable));
            net3.Feed("dev", dev, Sign(devKey, dev));
            // The failed dev fetch fails the whole check: Info is null even though the stable
            // manifest was available. The error names the dev host.
            Result wrongBase = Run(net3, two, includeDev: true, installed: "0.4.3");
            Check.Null(wrongBase.Info);
            Check.True(wrongBase.Up.CheckFailed);
            Check.Equal("Couldn't reach the update server (dl-dev.example): HTTP 404", wrongBase.Up.LastError);
            Check.False(net3.Asked.Contains($"{Base}dev.json"), "a dev.json under feedUrl is never read");

            // And the dev manifest's signature is the DEV key's: the stable key does not verify it.
            FakeNet net4 = Net();
            // Replaces the route set by Net() with a signature made by the stable key over the dev
            // manifest, which the dev keys must not accept.
            net4.Ok($"{DevBase}dev.json.sig", Bytes(Sign(stableKey, dev)));
            Result badSig = Run(net4, two, includeDev: true, installed: "0.4.3");
            Check.Null(badSig.Info);
            Check.Equal("Couldn't verify the update server's answer (dl-dev.example)", badSig.Up.LastError);
            // An unverified dev manifest leaves the dev floor unset.
            Check.Null(badSig.Settings.FeedFloorDev);
        }
    }

    [UnitTest]
    public static void Feed_refuses_a_manifest_whose_binaries_are_outside_its_base()
    {
        (string stablePub, ECDsa stableKey) = NewKey();
        (string devPub, ECDsa devKey) = NewKey();
        using (stableKey)
        using (devKey)
        {
            FeedTrust two = TwoBases([stablePub], [devPub], DevBase);
            // The same keys with a single base, so dev binaries are expected under Base.
            FeedTrust oneBase = Trust([stablePub], [devPub], Base); // devFeedUrl empty: both channels under feedUrl

            // The stable manifest names a binary outside its base: refused, nothing about it is learnt.
            foreach (string url in new[]
            {
                $"{DevBase}releases/v0.4.9/Clink.exe",              // the dev base
                "https://evil.example/clink/Clink.exe",            // another host
                $"{Base}../other/Clink.exe",                       // traversal out of the base
                "https://cdn.example/clink-evil/Clink.exe",        // prefix without the "/"
            })
            {
                // A fresh net per URL, so each refusal is judged alone.
                FakeNet net = new();
                byte[] manifest = Bytes(Manifest("0.4.9", "stable", exeUrl: url));
                net.Feed("stable", manifest, Sign(stableKey, manifest));
                Result r = Run(net, two, includeDev: false, installed: "0.4.1");
                Check.Null(r.Info, url);
                // The error names only the stable host, and no floor is raised from a refused
                // manifest.
                Check.Equal($"Couldn't verify the update server's answer (cdn.example)", r.Up.LastError, url);
                Check.Null(r.Settings.FeedFloorStable, $"{url}: raises no floor");
            }

            // The dev manifest names a binary under feedUrl: refused.
            FakeNet devWrong = new();
            // With a separate dev base, a dev exe under Base is outside the dev manifest's base
            // and is refused.
            byte[] dev = Bytes(DevManifest("0.4.9-dev.1", exeUrl: $"{Base}releases/v0.4.9-dev.1/Clink.exe"));
            byte[] stable = Bytes(Manifest("0.4.1", "stable"));
            devWrong.Feed("stable", stable, Sign(stableKey, stable));
            devWrong.Ok($"{DevBase}dev.json", dev);
            devWrong.Ok($"{DevBase}dev.json.sig", Bytes(Sign(devKey, dev)));
            Result devBad = Run(devWrong, two, includeDev: true, installed: "0.4.1");
            Check.Null(devBad.Info);
            Check.Equal("Couldn't verify the update server's answer (dl-dev.example)", devBad.Up.LastError);

            // A dev build when the feed's only base (and binary location) is feedUrl: accepted.
            FakeNet devOk = new();
            // Manifest's default links lie under Base, which is the dev channel's base in oneBase,
            // so this manifest is accepted.
            byte[] devOkManifest = Bytes(Manifest("0.4.9-dev.1", "dev"));
            byte[] stable2 = Bytes(Manifest("0.4.1", "stable"));
            devOk.Feed("dev", devOkManifest, Sign(devKey, devOkManifest));
            devOk.Feed("stable", stable2, Sign(stableKey, stable2));
            Check.Equal(V("0.4.9-dev.1"), Run(devOk, oneBase, includeDev: true, installed: "0.4.1").Info?.Version);

            // The installer link and the framework exe must be under the base too.
            byte[] badDocs = Bytes(Manifest("0.4.9", "stable").Replace(
                "\"installer\":{\"url\":\"https://cdn.example/clink/releases/Clink-Setup.exe\"",
                "\"installer\":{\"url\":\"https://evil.example/Setup.exe\""));
            // Confirms the Replace matched. Without this, an unchanged manifest would make the
            // refusal check below mean nothing.
            Check.Contains(Encoding.UTF8.GetString(badDocs), "evil.example/Setup.exe");
            FakeNet docsNet = new();
            docsNet.Feed("stable", badDocs, Sign(stableKey, badDocs));
            Check.Null(Run(docsNet, oneBase, includeDev: false, installed: "0.4.1").Info, "the installer URL is outside the base");
            // WithFramework adds the framework-exe entry, whose URL is then moved to another host.
            byte[] badFramework = Bytes(WithFramework(Manifest("0.4.9", "stable"), "0.4.9").Replace(
                "https://cdn.example/clink/releases/v0.4.9/Clink-framework.exe", "https://evil.example/Clink-framework.exe"));
            FakeNet fwNet = new();
            fwNet.Feed("stable", badFramework, Sign(stableKey, badFramework));
            Check.Null(Run(fwNet, oneBase, includeDev: false, installed: "0.4.1").Info, "the framework exe URL is outside the base");
        }
    }

    // ---- notesUrl → the release page the tray opens ----

    [UnitTest]
    public static void Release_notes_open_only_when_https_and_under_the_base_of_the_manifest_they_came_from()
    {
        // Makes an UpdateInfo from a manifest carrying the given notesUrl. Serializing the string
        // and stripping its quotes escapes it for JSON, so "a\r\nb" goes in as a\r\nb. The bad
        // addresses below still parse, so the notes are judged when the page is chosen, not when
        // the manifest is read.
        static UpdateInfo Info(string version, string channel, string notes)
        {
            string json = JsonSerializer.Serialize(notes);
            FeedManifest manifest = UpdateFeed.ParseManifest(Bytes(Manifest(version, channel, notes: json[1..^1])), channel, out string? error)
                ?? throw new TestFailure(error ?? "manifest refused");
            return UpdateFeed.ToUpdateInfo(manifest, Packaging.SelfContained, null)!;
        }

        // The static FeedOverride decides which base each channel's notes must sit under.
        FeedTrust two = TwoBases();                 // the dev channel under DevBase
        Updater.FeedOverride = two;
        // The built-in page used whenever a notesUrl is refused.
        Check.Equal("https://product-home.example/", Clink.Services.Updater.ProductPageAddress);
        List<string> opened = [];
        // Records the addresses instead of starting a browser.
        Updater.BrowserOverride = url => opened.Add(url);
        Updater up = new(new Settings(), V("0.4.1"));

        // Opens the page, then checks the address ReleasePageFor picks for the same info. The
        // opened list itself is checked only after the null case.
        void Opens(UpdateInfo info, string expected, string why)
        {
            up.OpenReleasePage(info);
            Check.Equal(expected, up.ReleasePageFor(info), why);
        }

        // A notesUrl under its own manifest's base is what is opened (the
        // normalised form, exactly as the manifest said it after normalisation).
        Opens(Info("0.4.9", "stable", $"{Base}releases/v0.4.9/notes.txt"), $"{Base}releases/v0.4.9/notes.txt", "stable notes next to the binaries");
        // Upper-case host and the default port 443 normalise away, and the normalised form is what
        // is opened.
        Opens(Info("0.4.9", "stable", "https://CDN.example:443/clink/releases/v0.4.9/notes.txt"), $"{Base}releases/v0.4.9/notes.txt", "the normalised AbsoluteUri is what is opened");

        // A dev manifest's notes live under its base (devFeedUrl).
        Opens(Info("0.4.9-dev.1", "dev", $"{DevBase}dev/v0.4.9-dev.1/notes.txt"), $"{DevBase}dev/v0.4.9-dev.1/notes.txt", "dev notes under the dev base");

        // Refused, and the page is the one built into the app: outside the base, another
        // host, another scheme, traversal, doubtful characters, too long.
        foreach (string bad in new[]
        {
            "http://cdn.example/clink/releases/v0.4.9/notes.txt",
            "https://example.invalid/notes", "https://cdn.example/other/notes.txt", Base,
            $"{Base}releases/v0.4.9/notes.txt?x=1", $"{Base}releases/v0.4.9/notes.txt#f",
            $"{Base}../x/notes.txt", $"{Base}%2e%2e/x/notes.txt", "https://u@cdn.example/clink/releases/v0.4.9/notes.txt",
            "https://cdn.example:8443/clink/releases/v0.4.9/notes.txt", $"{DevBase}dev/v0.4.9/notes.txt",
            "https://github.com/o/r/releases/latest", "https://cdn.example.evil.example/clink/releases/v0.4.9/notes.txt",
            "", "   ", "javascript:alert(1)", "file:///C:/Windows/System32/calc.exe", "calc.exe",
            "C:\\Windows\\System32\\calc.exe", $"{Base}releases/v0.4.9/notes.txt\r\nHost: x",
            $"{Base}releases/v0.4.9/notes.txt calc.exe", Base + new string('a', 3000),
        })
        {
            // CR LF is escaped in the message so the failure text stays on one line.
            Opens(Info("0.4.9", "stable", bad), "https://product-home.example/", $"stable notesUrl '{bad.Replace("\r\n", "\\r\\n")}'");
        }

        // A dev manifest's notes under the STABLE base are refused (the dev feed's
        // base is the only address a dev manifest's notes may be under).
        Opens(Info("0.4.9-dev.1", "dev", $"{Base}dev/v0.4.9-dev.1/notes.txt"), "https://product-home.example/", "the stable base's address in a dev manifest");
        // The right host, but http, so it is refused.
        Opens(Info("0.4.9-dev.1", "dev", "http://dl-dev.example/clink-dev/dev/v0.4.9-dev.1/notes.txt"), "https://product-home.example/", "http in a dev manifest");

        // No update, or the trust off: the product page, which comes from no manifest.
        Check.Equal("https://product-home.example/", up.ReleasePageFor(null));
        // With no update, OpenReleasePage returns null (no error) and still opens the product
        // page.
        Check.Null(up.OpenReleasePage(null));
        Check.Equal("https://product-home.example/", opened[^1]);
        UpdateInfo stableNotes = Info("0.4.9", "stable", $"{Base}releases/v0.4.9/notes.txt");
        // With the trust off, even a valid notesUrl yields the product page. The trust is restored
        // afterwards for the browser step.
        Updater.FeedOverride = FeedTrust.None;
        Check.Equal("https://product-home.example/", up.ReleasePageFor(stableNotes));
        Updater.FeedOverride = two;

        // A browser that will not open it says so in the tray's words, not as an exception.
        Clink.Services.Updater.BrowserOverride = _ => throw new InvalidOperationException("no browser");
        // A throwing browser becomes a returned message with English text instead of an exception.
        Check.Contains(up.OpenReleasePage(stableNotes)?.English, "Could not open the browser");
    }

    // ---- background checks failing for over three days ----

    [UnitTest]
    public static void Background_checks_failing_for_over_three_days_earn_one_notice_per_session()
    {
        (string stablePub, ECDsa stableKey) = NewKey();
        using (stableKey)
        {
            // A stable-only trust, so failures are keyed by the stable channel.
            FeedTrust trust = Trust([stablePub], null, Base);
            DateTimeOffset now0 = DateTimeOffset.UtcNow;
            DateTimeOffset now = now0;
            // The lambda captures the local now, so each later assignment moves the updater's
            // clock.
            Updater.ClockOverride = () => now;
            FakeNet net = new(); // nothing answers: every check fails

            net.AllowOnly(trust);
            // All of the updater's requests go to the FakeNet, which has no routes, so every check
            // fails.
            Updater.HttpOverride = net.Send;
            Updater.FeedOverride = trust;
            Settings settings = new();
            using Updater up = new(settings, V("0.4.1"));
            // Every finished check reports either a notice or null, and fired[^1] is the latest
            // one.
            List<UpdateNotice> fired = [];
            up.CheckFinished += fired.Add;
            UpdateNoticeGate gate = new();
            int requested = 0;

            // Background passes ask to notify, manual ones do not. Each result goes through the
            // gate, and requested counts the times the gate asks to show one.
            void Pass(string what, bool manual)
            {
                up.CheckNow(manual: manual, notify: !manual).Wait();
                gate.NoticeReady(fired[^1], () => requested++);
            }

            // The streak starts at the first failed check, in the app's stamp format.
            Pass("the first failure", manual: false);
            // The streak stamp is built from the running version and the time of the first
            // failure.
            Check.Equal(Updater.FormatStamp(V("0.4.1"), now0.UtcDateTime), settings.FeedFloorFailingSince, "the streak starts at the first failure");
            Check.Null(fired[^1], "a plain failed check is no notification (the window shows it)");

            now = now0.AddDays(1);
            Pass("+1 d", manual: false);
            Check.Null(fired[^1]);

            // Exactly three days is not enough, while three days and one hour is.
            now = now0.AddDays(3);
            Pass("+3 d", manual: false);
            Check.Null(fired[^1], "it takes MORE than 3 days");
            Check.Equal(0, requested);

            now = now0.AddDays(3).AddHours(1);
            Pass("+3 d 1 h", manual: false);
            // The notice names the host and the length of the outage but not the HTTP status, and
            // stays within 250 characters.
            UpdateNotice failure = fired[^1]!;
            Check.NotNull(failure, "failing for 3 days and an hour");
            Check.Equal("checkfailed:stable", failure.Key);
            Check.Contains(failure.Text, "cdn.example", "names the host");
            Check.Contains(failure.Text, "for 3 days", "and the duration");
            Check.DoesNotContain(failure.Text, "404", "and nothing else the check learnt");
            Check.True(failure.Text.Length <= 250, "fits a tray balloon");
            Check.Equal(1, requested);

            // Shown once per session: further failed passes add nothing and change nothing.
            for (int i = 1; i <= 4; i++)
            {
                // The passes fall 7, 13, 19 and 25 hours after the three-day mark.
                now = now0.AddDays(3).AddHours(1 + 6 * i);
                Pass($"+{6 * i} h later", manual: false);
            }
            Check.Equal(1, requested, "shown once per session, not at every pass");
            // The updater keeps reporting the notice, and it is the gate that shows it only once.
            Check.True(fired.Count(n => n != null) > 1, "the later failed passes report the same problem; the gate shows it once");
            Check.Equal(Updater.FormatStamp(V("0.4.1"), now0.UtcDateTime), settings.FeedFloorFailingSince, "the streak is not restarted by a failure");

            // A manual check earns no notice and leaves the streak alone.
            now = now0.AddDays(5);
            // A manual check reports null and leaves the stamp as it was.
            Pass("manual", manual: true);
            Check.Null(fired[^1]);
            Check.Equal(Updater.FormatStamp(V("0.4.1"), now0.UtcDateTime), settings.FeedFloorFailingSince);

            // A check that passes ends the streak (and the file keeps nothing about it).
            byte[] good = Bytes(Manifest("0.4.1", "stable"));
            // A valid manifest for the installed 0.4.1, so the next check succeeds with nothing to
            // offer.
            net.Feed("stable", good, Sign(stableKey, good));
            now = now0.AddDays(6);
            // Run through OffUi without notify. It ends the streak.
            OffUi(() => up.CheckNow(manual: false));
            Check.False(up.CheckFailed, up.LastError);
            Check.Null(settings.FeedFloorFailingSince, "cleared");
            Check.Null(fired[^1]);
            // A null stamp is left out of the saved settings JSON entirely.
            Check.DoesNotContain(settings.ToJson(), "FeedFloorFailingSince", "left out of the file while null");

            // And a later streak starts again, and is reported again.
            net.Routes.Clear();
            // With the routes cleared, checks fail again and a new streak starts on day 7.
            now = now0.AddDays(7);
            Pass("new streak", manual: false);
            Check.Equal(Updater.FormatStamp(V("0.4.1"), now0.AddDays(7).UtcDateTime), settings.FeedFloorFailingSince);
            Check.Null(fired[^1], "a new streak starts from zero");
            // Day 10 plus 2 hours is 3 days 2 hours into the new streak, so a notice is reported.
            now = now0.AddDays(10).AddHours(2);
            Pass("new streak, over 3 days", manual: false);
            Check.Equal("checkfailed:stable", fired[^1]!.Key);
            // The gate has already shown "checkfailed:stable" this session, so requested stays at
            // 1.
            Check.Equal(1, requested, "once per session: the key is the same");
        }
    }

    [UnitTest]
    public static void The_updater_has_one_http_client_which_never_follows_a_redirect()
    {
        // Redirects are not followed, so a response can only come from the address that was asked.
        Check.False(Updater.FeedHandler.AllowAutoRedirect);
        // The client times out after 30 seconds, and pooled connections live for 15 minutes.
        Check.Equal(TimeSpan.FromSeconds(30), Updater.FeedClientTimeout, "the client has a timeout (connect + headers)");
        Check.Equal(TimeSpan.FromMinutes(15), Updater.FeedHandler.PooledConnectionLifetime);
    }
}
