using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Clink.Services;

/// <summary>
/// Pure logic behind the update channel. Static, no WPF, no timers: downloading is behind a
/// delegate, so tests run against canned bytes instead of the network.
/// </summary>
internal static class UpdateFeed
{
    /// <summary>The only manifest layout this build understands; anything else is refused.</summary>
    internal const int Schema = 1;

    /// <summary>Download caps, so a hostile or broken feed cannot stream forever.</summary>
    internal const int MaxManifestBytes = 256 * 1024;
    internal const int MaxSignatureBytes = 4 * 1024;

    /// <summary>How long each fetch gets unless the caller passes its own limit.</summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The project page.</summary>
    internal const string FallbackNotesPage = "https://project.example/";
    static readonly Regex s_sha = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex s_isoStart = new Regex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly byte[] s_bom = { 0xEF, 0xBB, 0xBF };
    static readonly Regex s_escapedUnreserved = new Regex(
        @"%(?:3[0-9]|[46][1-9A-Fa-f]|[57][0-9Aa]|2[Dd]|2[Ee]|5[Ff]|7[Ee])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The channel name the feed uses.</summary>
    internal static string ChannelName(bool dev)
        => dev ? "dev" : "stable";

    internal delegate Task<HttpResponseMessage> Get(string url, CancellationToken ct);

    /// <summary>Fetches <paramref name="url"/> within the time limit, reads at most
    /// <paramref name="limit"/> bytes and returns them. <paramref name="missingIsRejection"/>
    /// is set for the signature, whose absence (HTTP 404 or 410) means the feed is broken
    /// rather than down.</summary>
    internal static async Task<byte[]> FetchCappedAsync(
        Get get, string url, int limit, bool missingIsRejection, CancellationToken ct,
        TimeSpan? requestTimeout = null)
    {
        TimeSpan limitTime = requestTimeout ?? RequestTimeout;
        // Linking to the caller's token keeps the two cancellations apart: the catch filters below
        // tell a caller cancel from this timeout by checking ct alone.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(limitTime);
        string name = NameOf(url);
        try
        {
            using HttpResponseMessage resp = await get(url, timeout.Token).ConfigureAwait(false);
            // Any non-success status counts as the feed being down, except 404 or 410 on the
            // signature, which means the feed was published without one.
            if (!resp.IsSuccessStatusCode)
            {
                int status = (int)resp.StatusCode;
                if (missingIsRejection && (status == 404 || status == 410))
                    throw new FeedRejectedException($"{name} is missing (HTTP {status})");
                throw new FeedUnreachableException($"HTTP {status} for {name}", null, $"HTTP {status}");
            }

            // The announced length is checked first so that an oversized body is refused before
            // any of it is read; the streamed count below still enforces the cap when no length is
            // sent.
            long? announced = resp.Content.Headers.ContentLength;
            if (announced is long size && size > limit)
                throw new FeedRejectedException($"{name} is too large ({size} bytes, at most {limit})");

            Stream body = await resp.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            byte[] buf = new byte[limit + 1];
            int total = 0;
            await using (body.ConfigureAwait(false))
            {
                // The buffer is one byte larger than the cap, so reaching limit + 1 bytes proves
                // the body is oversized without reading any further. A missing or understated
                // Content-Length is caught here rather than by the header check.
                while (total < buf.Length)
                {
                    int r = await body.ReadAsync(buf.AsMemory(total), timeout.Token).ConfigureAwait(false);
                    if (r == 0)
                        break;
                    total += r;
                }
            }
            // Only reachable when the body filled the extra byte; a body of exactly limit bytes is
            // accepted.
            if (total > limit)
                throw new FeedRejectedException($"{name} is too large (more than {limit} bytes)");
            // Copies out only the bytes read, so the caller never sees the spare capacity of the
            // oversized buffer.
            return buf.AsSpan(0, total).ToArray();
        }
        // The caller cancelled: propagate. A timeout of our own arrives with the caller's token
        // alive, and is reported as unreachable below.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException e)
        {
            string seconds = limitTime.TotalSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            throw new FeedUnreachableException(
                $"no answer for {name} within {seconds} s", e, $"no answer within {seconds} s");
        }
        catch (Exception e) when (e is not FeedRejectedException and not FeedUnreachableException)
        {
            // Line breaks are flattened so the message fits on one line in the notice.
            throw new FeedUnreachableException(name + ": " + e.Message.ReplaceLineEndings(" ").Trim(), e, null);
        }
    }

    internal static async Task<FeedManifest> FetchVerifiedAsync(
        Get get, string manifestUrl, string signatureUrl, string channel,
        IReadOnlyList<byte[]> keys, CancellationToken ct,
        TimeSpan? requestTimeout = null, string assetsBase = null)
    {
        // The manifest and signature are fetched one after the other, and either failure stops the
        // check before any verification.
        byte[] manifest = await FetchCappedAsync(
            get, manifestUrl, MaxManifestBytes, false, ct, requestTimeout).ConfigureAwait(false);
        byte[] sigBytes = await FetchCappedAsync(
            get, signatureUrl, MaxSignatureBytes, true, ct, requestTimeout).ConfigureAwait(false);
        // The signature covers the raw manifest bytes as downloaded, byte order mark included, so
        // verification runs before any parsing or BOM stripping.
        if (!VerifyAny(manifest, Encoding.UTF8.GetString(sigBytes), keys, out string reason))
            throw new FeedRejectedException(reason ?? "bad signature");
        if (ParseManifest(manifest, channel, out reason) is not FeedManifest result)
            throw new FeedRejectedException(reason ?? "invalid manifest");
        // Containment is checked only when a base is given; without one, assets need only be https
        // (see ParseAsset).
        if (assetsBase is not null && AssetsOutside(result, assetsBase) is string outside)
            throw new FeedRejectedException(outside);
        return result;
    }

    /// <summary>The first asset whose download URL leaves the feed's own folder, or null. A
    /// signed manifest could otherwise redirect the executable anywhere. The assets are a
    /// <b>flat</b> release folder, so the rule is exact containment (<see cref="IsUnder"/>):
    /// scheme, host, port and folder all.</summary>
    internal static string AssetsOutside(FeedManifest m, string assetsBase)
    {
        foreach ((string which, FeedAsset asset) in new (string, FeedAsset)[]
            { ("exe", m.Exe), ("installer", m.Installer), ("exeFramework", m.ExeFramework) })
        {
            if (asset is not null && !IsUnder(asset.Url, assetsBase))
                return $"the {which} asset URL is not under {assetsBase}";
        }
        return null;
    }

    /// <summary>Whether <paramref name="url"/> is https, on the feed's own host and port, and under
    /// its <b>flat</b> release folder: scheme, host, port and folder all match, and the remainder
    /// is exactly one file name, never empty, "." or "..", never nested. A backslash in the
    /// remainder is refused: Windows accepts it as an alias for a slash. Relative URLs, query
    /// strings and fragments are refused too.</summary>
    internal static bool IsUnder(string url, string assetsBase)
    {
        // "%41"-style escapes of plain unreserved characters would let the same file be named
        // two ways; they are refused.
        if (s_escapedUnreserved.IsMatch(url))
            return false;
        // The escape check above runs on the raw string because Uri may unescape such sequences
        // while parsing, hiding the second spelling.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)
            || !Uri.TryCreate(assetsBase, UriKind.Absolute, out Uri b))
            return false;
        // The raw '?' and '#' checks back up Query and Fragment, which can be empty for a bare "?"
        // or "#" at the end.
        if (u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length > 0
            || u.Query.Length > 0 || u.Fragment.Length > 0 || url.Contains('?') || url.Contains('#'))
            return false;
        // Hosts are compared as lowercase IDN forms so that a Unicode host and its punycode
        // spelling match the same way.
        if (!string.Equals(u.Scheme, b.Scheme, StringComparison.Ordinal)
            || u.Port != b.Port || !string.Equals(u.IdnHost.ToLowerInvariant(),
                b.IdnHost.ToLowerInvariant(), StringComparison.Ordinal))
            return false;
        // A base without a trailing slash gets one, so "/rel" does not also admit "/release/x".
        string folder = b.AbsolutePath;
        if (!folder.EndsWith('/'))
            folder += "/";
        // A URL equal to the folder itself has no file name and is refused.
        if (!u.AbsolutePath.StartsWith(folder, StringComparison.Ordinal)
            || u.AbsolutePath.Length == folder.Length)
            return false;
        // No variants folder: the remainder is exactly one level below the releases folder.
        string remainder = Uri.UnescapeDataString(u.AbsolutePath.Substring(folder.Length));
        // Splitting on '/' after unescaping catches an escaped slash or an empty, "." or ".."
        // segment that would nest or climb.
        return !remainder.Contains('\\')
            && !remainder.Split('/').Any(s => s is "" or "." or "..");
    }

    /// <summary>
    /// Checks every trusted key against <paramref name="signatureText"/>: Base64 of 64 bytes,
    /// whitespace and a byte order mark allowed (a trailing newline is what a downloaded
    /// <c>.sig</c> carries). Keys that do not parse as SPKI count as a non-match, never an error.
    /// </summary>
    internal static bool VerifyAny(byte[] manifest, string signatureText, IReadOnlyList<byte[]> keys, out string problem)
    {
        problem = null;
        var clean = new StringBuilder();
        // A null signature text is treated as empty rather than throwing.
        foreach (char c in signatureText ?? "")
            if (c != '\uFEFF' && !char.IsWhiteSpace(c))
                clean.Append(c);
        if (clean.Length == 0)
        {
            problem = "the signature is empty";
            return false;
        }

        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(clean.ToString());
        }
        catch (FormatException)
        {
            problem = "the signature is not Base64";
            return false;
        }
        // 64 bytes is the length of an IEEE P1363 P-256 ECDSA signature (32-byte r and s), the
        // format VerifyData expects by default.
        if (raw.Length != 64)
        {
            problem = "the signature has the wrong length";
            return false;
        }
        // No keys gives its own reason rather than the generic "does not match" message below.
        if (keys.Count == 0)
        {
            problem = "no trusted key for this channel";
            return false;
        }

        // A bad key must fail the match, not crash the check: ImportSubjectPublicKeyInfo throws
        // on a garbage blob, so treat that as not matching.
        foreach (byte[] spki in keys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
                // Returns on the first matching key, so several keys can be trusted at once, for
                // example during a key rotation.
                if (ecdsa.VerifyData(manifest, raw, HashAlgorithmName.SHA256))
                    return true;
            }
            catch (CryptographicException) { }
        }
        problem = "the signature does not match any trusted key";
        return false;
    }

    /// <summary>Parses and type-checks the manifest. The signature is checked before this runs;
    /// a valid signature proves nothing about shape, sizes or the channel, and those are
    /// checked here instead.</summary>
    internal static FeedManifest ParseManifest(byte[] json, string channel, out string problem)
    {
        problem = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(WithoutBom(json));
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                problem = "manifest is not a JSON object";
                return null;
            }
            // A schema given as 1.0 or a string is refused; only the JSON integer 1 passes.
            if (!root.TryGetProperty("schema", out JsonElement schema)
                || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out int n) || n != Schema)
            {
                problem = "unsupported manifest schema";
                return null;
            }
            string chan = StringOf(root, "channel");
            // An absent channel reads as "", which never equals a real channel name.
            if (chan != channel)
            {
                problem = $"manifest is for channel '{Clip(chan)}', expected '{channel}'";
                return null;
            }
            string versionText = StringOf(root, "version");
            if (ReleaseVersion.ParseCanonical(versionText) is not ReleaseVersion v)
            {
                problem = "bad version '" + Clip(versionText) + "' (expected X.Y.Z or X.Y.Z-dev.N)";
                return null;
            }
            // Stable refuses any pre-release, and dev requires the X.Y.Z-dev.N form, so the two
            // channels never accept each other's builds.
            if (channel == "stable" && v.IsPrerelease)
            {
                problem = $"version {versionText} is a pre-release but the channel is stable";
                return null;
            }
            if (channel == "dev" && !v.IsDevBuild)
            {
                problem = $"version {versionText} is not a dev build (X.Y.Z-dev.N) but the channel is dev";
                return null;
            }
            // The tag must be the version with a leading "v".
            string tag = StringOf(root, "tag");
            // A missing tag reads as "", so "v" + version never matches it.
            if (tag != "v" + versionText)
            {
                problem = $"tag '{Clip(tag)}' does not match version {versionText}";
                return null;
            }
            // ISO 8601, read as UTC.
            string published = StringOf(root, "published");
            // The regex requires a full date and time up front, because TryParse alone would also
            // accept loose forms such as a bare date or a localized spelling. Without an offset
            // the time is read as UTC.
            if (!s_isoStart.IsMatch(published)
                || !DateTimeOffset.TryParse(published, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AdjustToUniversal
                       | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset publishedAt))
            {
                problem = "published is missing or not an ISO 8601 time";
                return null;
            }
            // notesUrl is kept unchecked here; NotesPage decides whether it may be linked.
            string notesUrl = StringOf(root, "notesUrl");

            if (!root.TryGetProperty("assets", out JsonElement assets) || assets.ValueKind != JsonValueKind.Object)
            {
                problem = "manifest has no assets";
                return null;
            }
            if (!assets.TryGetProperty("exe", out JsonElement exeEl) || exeEl.ValueKind != JsonValueKind.Object)
            {
                problem = "manifest has no exe asset";
                return null;
            }
            FeedAsset exe = ParseAsset(exeEl, "exe", out problem);
            if (exe is null) return null;
            FeedAsset installer = null;
            // Optional assets that are absent or not objects are skipped, but one that is present
            // and malformed fails the whole manifest.
            if (assets.TryGetProperty("installer", out JsonElement inst) && inst.ValueKind == JsonValueKind.Object)
            {
                installer = ParseAsset(inst, "installer", out problem);
                if (installer is null) return null;
            }
            FeedAsset exeFramework = null;
            if (assets.TryGetProperty("exeFramework", out JsonElement fw) && fw.ValueKind == JsonValueKind.Object)
            {
                exeFramework = ParseAsset(fw, "exeFramework", out problem);
                if (exeFramework is null) return null;
            }

            return new FeedManifest(chan, v, tag, publishedAt, notesUrl,
                root.TryGetProperty("minRuntime", out _) ? StringOf(root, "minRuntime") : null, exe, installer, exeFramework);
        }
        catch (JsonException)
        {
            problem = "manifest is not valid JSON";
            return null;
        }
    }

    /// <summary>
    /// Whether <paramref name="m"/> may be offered at all: at or above the stored floor. The
    /// floor is compared here, after the signature, so a forged file can never ratchet it up.
    /// </summary>
    internal static string FloorReason(FeedManifest m, ReleaseVersion? floor)
        => floor is ReleaseVersion f && m.Version < f
            ? $"v{m.Version} is older than v{f}, verified before"
            : null;

    /// <summary>Whether <paramref name="url"/> is a well-formed absolute https URL with a host, the only
    /// form the executable is ever fetched over.</summary>
    internal static bool IsHttps(string url)
        => Uri.IsWellFormedUriString(url, UriKind.Absolute) && Uri.TryCreate(url, UriKind.Absolute, out Uri u)
            && u.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(u.Host) && u.UserInfo.Length == 0;

    /// <summary>Which manifest asset this pass installs, and how it is laid out: the
    /// framework asset only for a framework-dependent install whose floor the runtimes on
    /// the machine meet; everything else is the self-contained asset.</summary>
    internal static (FeedAsset asset, Packaging flavour) PickAsset(
        FeedManifest m, Packaging packaging, IEnumerable<Version> installedRuntimes = null)
    {
        // A self-contained build, or a manifest without a framework asset, always gets the
        // self-contained executable.
        if (packaging != Packaging.Framework || m.ExeFramework is null)
            return (m.Exe, Packaging.SelfContained);
        // A manifest that names no minimum still needs the runtime this build was made for.
        string floor = m.MinRuntime ?? "10.0";
        // If the installed runtimes do not meet MinRuntime, the self-contained asset is the
        // fallback, so the pick never depends on a runtime the machine lacks.
        if (!DotNetRuntimes.MeetsMinimum(floor, installedRuntimes ?? DotNetRuntimes.InstalledDesktop()))
            return (m.Exe, Packaging.SelfContained);
        return (m.ExeFramework, Packaging.Framework);
    }

    internal static FeedAsset ParseAsset(JsonElement e, string name, out string why)
    {
        why = null;
        string url = StringOf(e, "url");
        string sha = StringOf(e, "sha256");
        if (!IsHttps(url)) { why = name + " asset URL is missing or not https"; return null; }
        // Uppercase hex fails here, because the digest is compared as published.
        if (!s_sha.IsMatch(sha)) { why = name + " asset sha256 is not 64 lowercase hex digits"; return null; }
        // Size must be a positive integer; zero, negative or fractional values are refused.
        if (!e.TryGetProperty("size", out JsonElement size) || size.ValueKind != JsonValueKind.Number
            || !size.TryGetInt64(out long bytes) || bytes <= 0)
        {
            why = name + " asset size is missing or invalid";
            return null;
        }
        return new FeedAsset(url, bytes, sha);
    }

    /// <summary>The string property <paramref name="name"/>, or "" when it is missing or not a string.</summary>
    internal static string StringOf(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    internal static ReadOnlyMemory<byte> WithoutBom(byte[] bytes)
        => bytes.AsSpan().StartsWith(s_bom) ? bytes.AsMemory(s_bom.Length) : bytes.AsMemory();

    /// <summary>
    /// Where the notes link points: the feed's <c>notesUrl</c> when it resolves under the
    /// feed's own folder on https, otherwise null. Called with a null <paramref name="feedBase"/>
    /// it rejects every input.
    /// </summary>
    internal static string NotesPage(string notesUrl, string feedBase)
    {
        // An absurdly long or blank-padded notesUrl is refused before any URI parsing.
        if (string.IsNullOrWhiteSpace(notesUrl) || feedBase is null
            || notesUrl.Length > 2048
            || notesUrl.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
            return null;
        // The containment check goes first, so the URL is only re-parsed once it is under the feed
        // folder; AbsoluteUri then returns it in normalized form.
        if (!IsUnder(notesUrl, feedBase))
            return null;
        if (!Uri.TryCreate(notesUrl, UriKind.Absolute, out Uri u))
            return null;
        return u.AbsoluteUri;
    }

    /// <summary>The manifest as the shape the rest of the application consumes: Flavour is
    /// what <paramref name="packaging"/> asks of this pass (see <see cref="PickAsset"/>).</summary>
    internal static UpdateInfo ToUpdateInfo(
        FeedManifest m, Packaging packaging = Packaging.SelfContained, IEnumerable<Version> installedRuntimes = null)
    {
        (FeedAsset asset, Packaging flavour) = PickAsset(m, packaging, installedRuntimes);
        return new UpdateInfo(m.Version, m.Tag, asset.Url, asset.Size, asset.Sha256,
            m.NotesUrl, flavour);
    }

    private static string NameOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u))
            return "the feed";
        return u.Segments.LastOrDefault() is { Length: > 0 } s && s != "/"
            ? Uri.UnescapeDataString(s) : u.Host;
    }

    /// <summary>
    /// Feed-supplied strings are cut to 40 characters plus an ellipsis, so a hostile value cannot
    /// flood the message.
    /// </summary>
    private static string Clip(string s)
        => s.Length <= 40 ? s : s[..40] + "…";
}

/// <param name="Version">The installable build.</param>
/// <param name="Tag">The tag the asset lives under: the version with a leading "v".</param>
/// <param name="ExeUrl">Direct download of the platform executable; the only asset fetched.</param>
/// <param name="ExeSize">Bytes, shown before the user commits to the download.</param>
/// <param name="Sha256">Lowercase hex digest of the executable, as the feed publishes it.</param>
/// <param name="NotesUrl">Release page, opened if the user asks where the download came from.</param>
/// <param name="Flavour">Which asset this is: what
/// <see cref="UpdateFeed.PickAsset"/> selected for this build's packaging and machine.</param>
internal sealed record UpdateInfo(ReleaseVersion Version, string Tag, string ExeUrl,
    long ExeSize, string Sha256, string NotesUrl, Packaging Flavour = Packaging.SelfContained);

/// <summary>
/// A notice about an update: a key that identifies it, and its title and text.
/// </summary>
internal sealed record UpdateNotice(string Key, Note TitleNote, Note TextNote)
{
    /// <summary>The title as shown.</summary>
    public string Title => TitleNote.Shown;

    /// <summary>The text as shown.</summary>
    public string Text => TextNote.Shown;
}

/// <summary>
/// Lets each notice through once: a notice whose key was already shown is held back.
/// </summary>
internal sealed class UpdateNoticeGate
{
    private readonly HashSet<string> _shown = new HashSet<string>(StringComparer.Ordinal);
    private readonly object _lock = new object();

    public bool ShouldShow(UpdateNotice notice)
    {
        if (notice is null)
            return false;
        lock (_lock)
        {
            // Add returns false for a key already seen, so the check and the record happen in one
            // step under the lock, and each key is let through once even across threads.
            return _shown.Add(notice.Key);
        }
    }

    /// <summary>Asks for <paramref name="show"/> once for each notice not shown before.</summary>
    public void NoticeReady(UpdateNotice? notice, Action show)
    {
        if (notice is not null && ShouldShow(notice)) show();
    }
}
