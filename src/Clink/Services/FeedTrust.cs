using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Clink.Services;

/// <summary>
/// The release signing keys and the update feed locations, read from the embedded feed.json: data compiled into this build,
/// not user settings (a changeable key read from a file next to the exe would be its own attack surface). The stable and dev channels
/// have separate trust roots (two lists of keys), and they can have separate feed URLs (feedUrl and devFeedUrl): each channel
/// verifies and fetches under its own identity.
///
/// Three states:
///   OFF          = the file parses and nothing is used (feedUrl empty or absent, no devFeedUrl, no keys listed). A build
///                  with no keys is a normal build, updates simply off.
///   ON           = the file parses, the feed URLs used are valid, and both channels have at least one valid key.
///                  Adding the feed is a feedUrl (+ a devFeedUrl when dev has its own feed) + keys edit, no code change.
///   MISCONFIGURED= the file is unreadable, a used URL is invalid (https, host, ends with '/', no query or fragment), a listed key
///                  does not parse, or a channel lists no keys while the feed is used. Every problem is collected.
///
/// devFeedUrl absent or null = both channels use feedUrl (one feed, two roots).
/// </summary>
internal sealed class FeedTrust
{
    public const string ResourceName = "feed.json";
    public const int Schema = 1;

    internal const string EcPublicKeyOid = "1.2.840.10045.2.1"; // id-ecPublicKey, the SPKI algorithm OID
    internal const string P256Oid = "1.2.840.10045.3.1.7";      // prime256v1

    // The raw feed.json counts, kept going down both paths so Describe reports them on either state.
    private readonly int _stableListed, _devListed, _stableValid, _devValid;
    private readonly bool _urlListed, _urlValid;
    private readonly bool _devUrlListed, _devUrlValid;

    public FeedState State { get; }
    public bool On => State == FeedState.On;
    public bool Misconfigured => State == FeedState.Misconfigured;

    /// <summary>The stable feed base URL (an https URL ending with '/'); null unless ON.</summary>
    public string? FeedUrl { get; }

    /// <summary>The dev feed base URL (an https URL ending with '/'); null unless ON.</summary>
    public string? DevFeedUrl { get; }

    /// <summary>The stable channel's accepted P-256 public keys (DER SubjectPublicKeyInfo); empty unless ON.</summary>
    public IReadOnlyList<byte[]> StableKeys { get; }

    /// <summary>The dev channel's accepted P-256 public keys (DER SubjectPublicKeyInfo); empty unless ON.</summary>
    public IReadOnlyList<byte[]> DevKeys { get; }

    /// <summary>The problems found, one string per problem (empty unless MISCONFIGURED).</summary>
    public IReadOnlyList<string> Problems { get; }

    private FeedTrust(FeedState state, string? feedUrl, string? devFeedUrl, List<byte[]> stable, List<byte[]> dev, List<string> problems,
        int stableListed, int devListed, bool urlListed, bool urlValid, bool devUrlListed = false, bool devUrlValid = false)
    {
        State = state;
        var on = state == FeedState.On;
        FeedUrl = on ? feedUrl : null;
        // When dev has no feed of its own it falls back to feedUrl, so BaseFor("dev") is non-null
        // whenever the state is ON.
        DevFeedUrl = on ? (devFeedUrl ?? feedUrl) : null; // dev without its own feed follows the same (single) feed
        _devUrlListed = devUrlListed;
        _devUrlValid = devUrlValid;
        StableKeys = on ? stable : new List<byte[]>();
        DevKeys = on ? dev : new List<byte[]>();
        Problems = problems;
        _stableListed = stableListed;
        _devListed = devListed;
        // Valid counts come from the parsed lists, which are built in every state, so Describe can
        // report them even when the public key lists are emptied.
        _stableValid = stable.Count;
        _devValid = dev.Count;
        _urlListed = urlListed;
        _urlValid = urlValid;
    }

    /// <summary>OFF: no update feed, updates off, no downloaded update installed, no update check.</summary>
    public static FeedTrust None => new FeedTrust(FeedState.Off, null, null, new List<byte[]>(), new List<byte[]>(),
        new List<string>(), 0, 0, false, false, false, false);

    /// <summary>The accepted keys of one channel ("stable" or "dev"); anything else reads as stable.</summary>
    public IReadOnlyList<byte[]> KeysFor(string channel) => channel == "dev" ? DevKeys : StableKeys;

    /// <summary>The feed base URL of one channel ("stable" or "dev"): devFeedUrl on the dev channel (when set), feedUrl otherwise.</summary>
    public string? BaseFor(string channel) => channel == "dev" ? DevFeedUrl : FeedUrl;

    /// <summary>
    /// Validate the same fields from code (a caller holding the values): the URLs, then the keys.
    /// Same rules as the shipped file: an empty feedUrl with listed keys is a problem.
    /// </summary>
    public static FeedTrust Create(string? feedUrl, IEnumerable<string?> stableKeys, IEnumerable<string?> devKeys,
        List<string>? problems = null, string? devFeedUrl = null)
    {
        // Parse passes in its own list, so type errors it found are kept and make the result
        // MISCONFIGURED.
        problems ??= new List<string>();
        string? stable = null;
        var stableEmpty = string.IsNullOrWhiteSpace(feedUrl);
        if (!stableEmpty)
        {
            stable = ValidFeedUrl(feedUrl, out var why);
            if (stable == null) problems.Add($"feedUrl is invalid ({why})");
        }
        string? dev = null;
        // Unlike feedUrl, a whitespace-only devFeedUrl counts as set and then fails validation as
        // empty.
        var devUsed = !string.IsNullOrEmpty(devFeedUrl);
        if (devUsed)
        {
            dev = ValidFeedUrl(devFeedUrl, out var why);
            if (dev == null) problems.Add($"devFeedUrl is invalid ({why})");
            if (stableEmpty) problems.Add("devFeedUrl is set but feedUrl is empty");
        }
        // Identical URLs are fine (one feed, two roots); two different feeds where one lies inside the other are not.
        if (stable != null && dev != null && !string.Equals(stable, dev, StringComparison.Ordinal) &&
            (dev.StartsWith(stable, StringComparison.Ordinal) || stable.StartsWith(dev, StringComparison.Ordinal)))
            problems.Add("feedUrl and devFeedUrl are nested (one is inside the other)");

        var stableList = ParseKeys(stableKeys, "stableKeys", problems, out var stableListed);
        var devList = ParseKeys(devKeys, "devKeys", problems, out var devListed);
        // Any listed key, even one that failed to parse, makes the feed used, so a build with only
        // broken keys is MISCONFIGURED rather than OFF.
        var used = !stableEmpty || devUsed || stableListed > 0 || devListed > 0;
        if (used)
        {
            if (stableEmpty && (stableListed > 0 || devListed > 0))
                problems.Add("feedUrl is empty but keys are listed");
            if (stableListed == 0) problems.Add("stableKeys is empty (the feed needs keys for both channels)");
            if (devListed == 0) problems.Add("devKeys is empty (the feed needs keys for both channels)");
            // Sharing a key would let a dev-signed release verify on the stable channel, so the
            // two roots must not overlap.
            if (stableList.Any(s => devList.Any(d => s.AsSpan().SequenceEqual(d))))
                problems.Add("the same key is listed in stableKeys and devKeys");
        }
        // Any problem wins; otherwise an empty feedUrl means OFF. With no problems, an empty
        // feedUrl implies no keys and no devFeedUrl, because each of those adds a problem.
        return new FeedTrust(problems.Count > 0
                ? FeedState.Misconfigured
                : (stableEmpty ? FeedState.Off : FeedState.On),
            stable, devUsed ? dev : null, stableList, devList, problems,
            stableListed, devListed, !stableEmpty, stable != null, devUsed, dev != null);
    }

    /// <summary>
    /// Parse a feed.json document. Unknown fields are ignored (the file is versioned by 'schema'); a wrong schema, a non-JSON
    /// byte, or a used URL/key that does not validate is MISCONFIGURED, never OFF.
    /// </summary>
    public static FeedTrust Parse(byte[] json)
    {
        var problems = new List<string>();
        try
        {
            // A leading byte order mark is removed first, so an editor-saved UTF-8 file does not
            // fail as invalid JSON.
            using var doc = JsonDocument.Parse(UpdateFeed.WithoutBom(json));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Broken("feed.json is not a JSON object");
            // A missing, non-numeric, fractional or other version counts as broken and stops all
            // further checks, so no URL or key problems are listed.
            if (!root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.Number ||
                !schema.TryGetInt32(out var version) || version != Schema)
                return Broken("feed.json has an unsupported schema");

            string? feedUrl = null;
            if (root.TryGetProperty("feedUrl", out var fu))
            {
                // An explicit null means the same as an absent field; any other non-string type is
                // a problem.
                if (fu.ValueKind == JsonValueKind.String) feedUrl = fu.GetString();
                else if (fu.ValueKind != JsonValueKind.Null) problems.Add("feedUrl is not a string");
            }
            string? devFeedUrl = null;
            if (root.TryGetProperty("devFeedUrl", out var dfu))
            {
                if (dfu.ValueKind == JsonValueKind.String) devFeedUrl = dfu.GetString();
                else if (dfu.ValueKind != JsonValueKind.Null) problems.Add("devFeedUrl is not a string");
            }

            var stable = Keys(root, "stableKeys", problems);
            var dev = Keys(root, "devKeys", problems);
            return Create(feedUrl, stable, dev, problems, devFeedUrl);
        }
        catch (JsonException) { return Broken("feed.json is not valid JSON"); }
    }

    /// <summary>Read the feed.json the assembly ships (ResourceName); any failure is a MISCONFIGURED note, never a crash.</summary>
    public static FeedTrust LoadEmbedded()
    {
        try
        {
            // The resource name must match the manifest name exactly; a missing resource returns
            // null rather than throwing.
            using var stream = typeof(FeedTrust).Assembly.GetManifestResourceStream(ResourceName);
            if (stream == null) return Broken("the feed.json resource is missing");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return Parse(buffer.ToArray());
        }
        catch (Exception ex) { return Broken($"feed.json could not be read ({ex.GetType().Name})"); }
    }

    private static FeedTrust Broken(string problem) => new FeedTrust(FeedState.Misconfigured, null, null,
        new List<byte[]>(), new List<byte[]>(), new List<string> { problem }, 0, 0, false, false);

    /// <summary>One log line: the state and what is accepted, e.g. to show in About/diagnostics. No key or hash is secret.</summary>
    public string Describe()
    {
        // The URL shows only when ON; on MISCONFIGURED a valid URL reads "valid", because FeedUrl
        // is null outside ON.
        var urls = !_urlValid ? (_urlListed ? "invalid" : "empty") : (FeedUrl ?? "valid");
        var devUrls = _devUrlListed ? (_devUrlValid ? "; devFeedUrl " + (DevFeedUrl ?? "valid") : "; devFeedUrl invalid") : "";
        var counts = $"feedUrl {urls}{devUrls}; stableKeys {_stableValid} valid of {_stableListed}; devKeys {_devValid} valid of {_devListed}";
        return State switch
        {
            FeedState.Off => $"no signed update feed in this build ({ResourceName} is empty): updates are off",
            FeedState.On => $"signed update feed ({ResourceName}): {counts}; on for both channels",
            _ => $"update configuration invalid ({ResourceName}): {string.Join("; ", Problems)}; {counts}. " +
                 "No update checks at all and no downloaded update is installed",
        };
    }

    /// <summary>
    /// An https base URL ending with '/': exactly the 'https://host/feed/' shape, nothing else.
    /// Rejects query, fragment, user info, and the absence of a trailing '/'.
    /// </summary>
    /// <param name="why">Receives why the URL was rejected, for a log line; null when valid.</param>
    /// <returns>The verified base URL (its normalized absolute form), or null when the URL can not be used.</returns>
    internal static string? ValidFeedUrl(string? text, out string? why)
    {
        why = null;
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) { why = "empty"; return null; }
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) { why = "not an absolute URL"; return null; }
        if (uri.Scheme != Uri.UriSchemeHttps) { why = "not https"; return null; }
        if (string.IsNullOrEmpty(uri.Host)) { why = "no host"; return null; }
        // The raw text is checked as well as the parsed Uri, so an empty "?" or "#" that leaves
        // Query and Fragment empty still counts as present.
        if (trimmed.Contains('?') || trimmed.Contains('#') || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        { why = "has a query or fragment"; return null; }
        if (uri.UserInfo.Length > 0) { why = "has user info"; return null; }
        if (!trimmed.EndsWith('/') || !uri.AbsolutePath.EndsWith('/')) { why = "must end with '/'"; return null; }
        // AbsoluteUri is the normalized form (for example a lower-cased host), so the nesting
        // check in Create compares normalized strings.
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// A Base64 X.509 SubjectPublicKeyInfo (SEQUENCE { SEQUENCE { OID id-ecPublicKey, OID prime256v1 }, BIT STRING }): checks that
    /// it carries an uncompressed 65-byte P-256 point and that the .NET importer loads it, then returns the DER bytes.
    /// </summary>
    /// <param name="why">Receives why the key was rejected, for a log line; null when parsed.</param>
    /// <returns>The DER SubjectPublicKeyInfo; null when the key can not be used.</returns>
    internal static byte[]? ParseP256Key(string? base64, out string? why)
    {
        why = null;
        if (string.IsNullOrWhiteSpace(base64)) { why = "empty or not a string"; return null; }
        byte[] der;
        try { der = Convert.FromBase64String(base64.Trim()); }
        catch (FormatException) { why = "not Base64"; return null; }
        try
        {
            // The reader uses strict DER, so a BER-only encoding (indefinite lengths, non-minimal
            // lengths) fails here and is reported as not a valid SubjectPublicKeyInfo.
            var top = new AsnReader(der, AsnEncodingRules.DER);
            var spki = top.ReadSequence();
            top.ThrowIfNotEmpty();
            var algorithm = spki.ReadSequence();
            if (algorithm.ReadObjectIdentifier() != EcPublicKeyOid) { why = "not an EC public key"; return null; }
            // The curve must be a named OID; explicit curve parameters or a NULL in that slot are
            // refused before any curve comparison.
            if (!algorithm.HasData || algorithm.PeekTag() != Asn1Tag.ObjectIdentifier)
            { why = "an EC key without a named curve"; return null; } // explicit parameters, no NULL
            var curve = algorithm.ReadObjectIdentifier();
            algorithm.ThrowIfNotEmpty();
            if (curve != P256Oid) { why = $"curve {curve} is not P-256"; return null; }
            var point = spki.ReadBitString(out var unused);
            spki.ThrowIfNotEmpty();
            // 65 bytes is the 0x04 prefix plus two 32-byte coordinates; a compressed point (33
            // bytes, prefix 0x02 or 0x03) is refused even though it names the same key.
            if (unused != 0 || point.Length != 65 || point[0] != 0x04) { why = "not an uncompressed P-256 point"; return null; }

            // The ASN.1 checks above only prove the shape; the importer also rejects a point that
            // is not on the curve.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(der, out var consumed);
            // The reader already required nothing after the outer SEQUENCE, so this stays as a
            // second guard that the importer read exactly the same bytes that are returned.
            if (consumed != der.Length) { why = "trailing bytes"; return null; }
            return der;
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException)
        { why = "not a valid SubjectPublicKeyInfo"; return null; }
    }

    internal static List<byte[]> ParseKeys(IEnumerable<string?> list, string name, List<string> problems, out int listed)
    {
        var parsed = new List<byte[]>();
        listed = 0;
        // A null sequence counts as an empty list: no keys listed, no problem.
        foreach (var entry in list ?? Array.Empty<string?>())
        {
            var key = ParseP256Key(entry, out var why);
            if (key != null) parsed.Add(key);
            else problems.Add($"{name}[{listed}] is invalid ({why})");
            listed++;
        }
        return parsed;
    }

    internal static List<string?> Keys(JsonElement root, string name, List<string> problems)
    {
        var list = new List<string?>();
        // An absent or null key list means zero listed; Create then decides whether that is a
        // problem.
        if (!root.TryGetProperty(name, out var values) || values.ValueKind == JsonValueKind.Null) return list;
        if (values.ValueKind != JsonValueKind.Array) { problems.Add($"{name} is not a list"); return list; }
        foreach (var element in values.EnumerateArray())
            list.Add(element.ValueKind == JsonValueKind.String ? element.GetString() : null);
        return list;
    }
}

/// <summary>
/// The update feed could not be reached: the network, or TLS. The message is a short category the caller passes on
/// ("The feed could not be reached", etc.). UserDetail is the optional one-line instruction for a person
/// (what to do about a misconfigured feed).
/// </summary>
internal sealed class FeedUnreachableException : Exception
{
    public string? UserDetail { get; }
    public FeedUnreachableException(string message, Exception? inner = null, string? userDetail = null)
        : base(message, inner) => UserDetail = userDetail;
}

/// <summary>The feed answered but the answer failed a security check; message is one line with the reason, no URL or path.</summary>
internal sealed class FeedRejectedException : Exception
{
    public FeedRejectedException(string message) : base(message) { }
}
