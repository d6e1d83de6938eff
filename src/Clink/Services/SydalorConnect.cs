using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Clink.Services;

/// <summary>
/// The start of a connect: a code to approve and a key to redeem it with.
/// The key is left out of <see cref="ToString"/>.
/// </summary>
internal sealed record ConnectStart(string Code, string PollKey, Uri ApproveUrl, TimeSpan ExpiresIn, TimeSpan Interval)
{
    /// <summary>
    /// The record's ToString prints its members through this method, and PollKey is left out, so
    /// logging a ConnectStart never shows the key.
    /// </summary>
    private bool PrintMembers(StringBuilder sb)
    {
        sb.Append("Code = ").Append(Code)
            .Append(", ApproveUrl = ").Append(ApproveUrl)
            .Append(", ExpiresIn = ").Append(ExpiresIn)
            .Append(", Interval = ").Append(Interval);
        return true;
    }
}

/// <summary>
/// The product of an approved connect — the bearer token and the username of
/// the account the user approved.
/// </summary>
internal sealed class ConnectResult
{
    public string Token { get; }
    public string Username { get; }
    public ConnectResult(string token, string username) { Token = token; Username = username; }

    /// <summary>redacted: this token is the user's Sydalor credential.</summary>
    public override string ToString() => "ConnectResult { Token = <redacted>, Username = " + Username + " }";
}

/// <summary>
/// The Sydalor sign-in ("connect") client: start a code, wait for the user to approve it on the
/// website, read the account and revoke the app's own token. Only sydalor.pics is asked, over
/// HTTPS through <see cref="SydalorClient.Http"/>, which follows no redirect. Tokens and poll keys
/// never reach a log line or a message.
/// </summary>
internal static class SydalorConnect
{
    private const string Site = "https://sydalor.pics";
    private const int MaxNameLength = 40;
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaxBackOff = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(15);

    private static readonly Regex s_code = new("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", RegexOptions.CultureInvariant);
    private static readonly Regex s_token = new("^eup_[A-Za-z0-9_-]{20,200}$", RegexOptions.CultureInvariant);

    /// <summary>The pause between polls; tests record it instead of sleeping.</summary>
    internal static Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    /// <summary>Clink's version as the User-Agent names it: three numbers.</summary>
    internal static string AppVersion() =>
        (typeof(SydalorConnect).Assembly.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    public static async Task<ConnectStart> StartAsync(string device, string? name, CancellationToken ct)
    {
        var (code, body, _) = await SendAsync(HttpMethod.Post, "/api/connect/start", null,
            new { app = "clink", device, name }, ct).ConfigureAwait(false);
        if (code is 200 or 201)
        {
            var root = ParseObject(body);
            string? connectCode = Text(root, "code"), pollKey = Text(root, "pollKey");
            // The code must be two groups of four from A-Z and 2-9 without I, O, 0 and 1, since it
            // goes into the approve address unescaped.
            if (connectCode is null || !s_code.IsMatch(connectCode) || string.IsNullOrEmpty(pollKey))
                throw Fail(ConnectFailure.Unexpected, "start", code);
            // A missing expiresIn means 15 minutes and a missing interval means 2 s. Expiry is
            // clamped to 0..900 s and the interval to 2..10 s, so a negative expiry makes
            // WaitAsync fail as expired at once.
            double expires = Number(root, "expiresIn") ?? MaxWait.TotalSeconds;
            double interval = Number(root, "interval") ?? MinInterval.TotalSeconds;
            // The approve address is built here from the checked code, never taken from the answer.
            return new ConnectStart(connectCode, pollKey, new Uri(Site + "/connect?code=" + connectCode),
                TimeSpan.FromSeconds(Math.Clamp(expires, 0, MaxWait.TotalSeconds)),
                TimeSpan.FromSeconds(Math.Clamp(interval, MinInterval.TotalSeconds, MaxInterval.TotalSeconds)));
        }
        // An older Sydalor does not know this app.
        if (code == 400 && SydalorClient.TryError(body) is { } error
            && error.Contains("unknown app", StringComparison.OrdinalIgnoreCase))
            throw Fail(ConnectFailure.Unsupported, "start", code);
        throw Fail(Classify(code, body), "start", code);
    }

    /// <summary>
    /// Polls until the user approves, denies or the code expires. Server trouble and network
    /// errors back off, doubling up to 15 s, and Retry-After raises the pause up to 60 s.
    /// </summary>
    public static async Task<ConnectResult> WaitAsync(ConnectStart start, CancellationToken ct, Action<bool>? retrying = null)
    {
        var limit = start.ExpiresIn < MaxWait ? start.ExpiresIn : MaxWait;
        // Clamped again here because a ConnectStart can be built without StartAsync's checks.
        var interval = start.Interval < MinInterval ? MinInterval : start.Interval > MaxInterval ? MaxInterval : start.Interval;
        var pause = interval;
        var waited = TimeSpan.Zero;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool backingOff = false;
        while (true)
        {
            // Taking the larger of the summed pauses and the real clock lets the limit hold both
            // when Delay is replaced and returns at once, and when slow requests stretch real time
            // past the pauses.
            var spent = waited > clock.Elapsed ? waited : clock.Elapsed;
            var left = limit - spent;
            if (left <= TimeSpan.Zero) throw Fail(ConnectFailure.Expired, "wait", 0);
            // The last sleep is shortened so it ends at the limit, not past it.
            var step = pause < left ? pause : left;
            if (ct.IsCancellationRequested) throw Cancelled();
            try { await Delay(step, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw Cancelled(); }
            waited += step;
            // Checked again after sleeping so that no poll goes out once the code has run out.
            if (waited >= limit || clock.Elapsed >= limit) throw Fail(ConnectFailure.Expired, "wait", 0);

            int code;
            string body;
            TimeSpan? retryAfter;
            // A network failure turns into code 0 so the loop backs off instead of throwing; a
            // cancel still propagates.
            try
            {
                (code, body, retryAfter) = await SendAsync(HttpMethod.Post, "/api/connect/poll", null,
                    new { pollKey = start.PollKey }, ct).ConfigureAwait(false);
            }
            catch (ConnectException e) when (e.Failure == ConnectFailure.Network)
            {
                (code, body, retryAfter) = (0, "", null);
            }

            if (code == 200)
            {
                var root = ParseObject(body);
                string? token = Text(root, "token");
                // The token is returned only when it matches the expected shape; a missing
                // username becomes an empty string.
                if (token is null || !s_token.IsMatch(token)) throw Fail(ConnectFailure.Unexpected, "approval", code);
                return new ConnectResult(token, Text(root, "username") ?? "");
            }
            if (code == 202)
            {
                // A pending answer ends any back-off: polling returns to the normal interval and
                // the caller hears once that retrying stopped.
                pause = interval;
                if (backingOff) { backingOff = false; retrying?.Invoke(false); }
                continue;
            }
            if (code == 410) throw Fail(ConnectFailure.Expired, "wait", code);
            // A 401, or a 403 in Sydalor's own words, is the user saying no; any other 403 is a
            // page in front of the site, to be waited out like server trouble.
            if (code == 401 || (code == 403 && SydalorClient.TryError(body) is not null))
                throw Fail(ConnectFailure.Denied, "wait", code);
            if (code is 0 or 403 or 429 or >= 500)
            {
                // Back-off doubles up to 15 s, e.g. from a 2 s interval: 4, 8, 15, 15. A
                // Retry-After only counts when it is longer than that, capped at 60 s: 30 gives
                // 30, 90 gives 60.
                var doubled = pause + pause;
                pause = doubled < MaxBackOff ? doubled : MaxBackOff;
                if (retryAfter is { } asked && asked > pause)
                    pause = asked < MaxRetryAfter ? asked : MaxRetryAfter;
                if (!backingOff) { backingOff = true; retrying?.Invoke(true); }
                Log.Info($"sydalor connect: waiting out {(code == 0 ? "a network error" : "HTTP " + code)}");
                continue;
            }
            throw Fail(ConnectFailure.Unexpected, "wait", code);
        }
    }

    /// <summary>The account behind a token; missing parts read as the cautious values.</summary>
    public static async Task<SydalorAccount> GetAccountAsync(string token, CancellationToken ct)
    {
        var (code, body, _) = await SendAsync(HttpMethod.Get, "/api/me", token, null, ct).ConfigureAwait(false);
        if (code != 200) throw Fail(Classify(code, body), "account", code);
        var root = ParseObject(body);
        string? username = Text(root, "username");
        if (string.IsNullOrWhiteSpace(username)) throw Fail(ConnectFailure.Unexpected, "account", code);
        // Plus only when premium.active is literally true; a missing or malformed part reads as
        // false.
        bool plus = root.TryGetProperty("premium", out var premium) && premium.ValueKind == JsonValueKind.Object
            && premium.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True;
        long maxBytes = 0;
        int maxSeconds = 0;
        if (root.TryGetProperty("limits", out var limits) && limits.ValueKind == JsonValueKind.Object)
        {
            maxBytes = (long)(Number(limits, "maxVideoBytes") ?? 0);
            // Capped at int.MaxValue before the cast so a huge limit cannot overflow the int.
            maxSeconds = (int)Math.Min(int.MaxValue, Number(limits, "maxVideoSeconds") ?? 0);
        }
        bool rules = root.TryGetProperty("rulesAccepted", out var accepted) && accepted.ValueKind == JsonValueKind.True;
        return new SydalorAccount(username, plus, maxBytes, maxSeconds, rules);
    }

    /// <summary>
    /// Revokes this app's own token: true when the server no longer honours it, null when the
    /// server cannot revoke (an older Sydalor), false when it failed. Only cancelling throws.
    /// </summary>
    public static async Task<bool?> RevokeSelfAsync(string token, CancellationToken ct)
    {
        int code;
        string body;
        // Any failure except cancelling ends as false instead of an exception.
        try { (code, body, _) = await SendAsync(HttpMethod.Delete, "/api/connect/token", token, null, ct).ConfigureAwait(false); }
        catch (ConnectException e) when (e.Failure != ConnectFailure.Cancelled) { return false; }
        // 401 means the server already refuses the token, which is what revoking wants. 404 means
        // the endpoint does not exist.
        if (code is 200 or 204 or 401) return true;
        if (code == 404) return null;
        // Signed out or banned: the token is gone already.
        if (code == 403 && TryObject(body) is { } root
            && (Flag(root, "signedOut") || Flag(root, "banned"))) return true;
        Log.Info($"sydalor connect: revoke failed (HTTP {code})");
        return false;
    }

    /// <summary>The name a connection is given when the user gives none.</summary>
    public static string DefaultTokenName(string? machine = null, bool dev = false)
    {
        // An empty cleaned name becomes "PC". For example "  MY\tBOX " gives "Clink-MY BOX", or
        // "Clink-MY BOX-dev" with dev, where WithSuffix cuts the name to 36 before appending.
        string pc = Clean(machine ?? Environment.MachineName);
        string name = Cut("Clink-" + (pc.Length == 0 ? "PC" : pc), MaxNameLength);
        return dev ? WithSuffix(name, "-dev") : name;
    }

    /// <summary>A connection name as the website shows it: no control or format characters,
    /// white space collapsed, at most 40 characters; the default when nothing is left.</summary>
    public static string SanitizeTokenName(string? name)
    {
        string clean = Clean(name ?? "");
        return clean.Length == 0 ? DefaultTokenName() : Cut(clean, MaxNameLength);
    }

    /// <summary>The name ending in suffix (any case), cut so the whole stays within 40 characters.</summary>
    public static string WithSuffix(string name, string suffix) =>
        name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? name : Cut(name, MaxNameLength - suffix.Length) + suffix;

    private static string Clean(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // The white space test comes first, so a tab, which is also a control character,
            // becomes a space instead of being dropped. Runs collapse to one space, and leading
            // spaces never enter because sb is still empty.
            if (char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); }
            else if (char.GetUnicodeCategory(c) is not (UnicodeCategory.Control or UnicodeCategory.Format)) sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    // Cuts to at most max characters without splitting a surrogate pair.
    private static string Cut(string text, int max)
    {
        if (text.Length <= max) return text;
        // If the last kept char would be a high surrogate, one fewer is kept, e.g. max 40 with a
        // high surrogate at index 39 yields 39 chars.
        int end = char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
        return text[..end];
    }

    /// <summary>
    /// A 403 with a Sydalor error body is a refusal; a bare 403 comes from something in front of
    /// the site and counts as network trouble. Redirects and 404 fall through to Unexpected.
    /// </summary>
    private static ConnectFailure Classify(int code, string body) => code switch
    {
        401 => ConnectFailure.Denied,
        403 => SydalorClient.TryError(body) is not null ? ConnectFailure.Denied : ConnectFailure.Network,
        429 => ConnectFailure.RateLimited,
        >= 500 => ConnectFailure.Network,
        _ => ConnectFailure.Unexpected,
    };

    private static ConnectException Cancelled() => new(ConnectFailure.Cancelled, "Signing in was stopped");

    private static ConnectException Fail(ConnectFailure failure, string step, int code)
    {
        // Only the step, the failure and the status code are logged, never a body, token or key.
        Log.Info($"sydalor connect: {step}: {failure}{(code > 0 ? $" (HTTP {code})" : "")}");
        // Plain English for the log and the session; the card shows the catalog line of the failure.
        return new ConnectException(failure, (failure, step) switch
        {
            (ConnectFailure.Network, _) when code >= 500 => "Sydalor is having trouble, try again later",
            (ConnectFailure.Network, _) when code == 403 => "Sydalor could not be reached properly, try again later",
            (ConnectFailure.Network, _) => "Can't reach Sydalor - check your connection",
            (ConnectFailure.RateLimited, "start") => "Too many tries, wait a few minutes",
            (ConnectFailure.RateLimited, _) => "Too many tries, wait a bit",
            (ConnectFailure.Unsupported, _) => "This version of Sydalor cannot connect Clink yet",
            (ConnectFailure.Denied, "account") => "Sydalor does not accept this token",
            (ConnectFailure.Denied, _) => "The connection was cancelled in the browser",
            (ConnectFailure.Expired, _) when code == 410 => "That connection expired - press Sign in again",
            (ConnectFailure.Expired, _) => "The code ran out - press Sign in again",
            (_, "approval") => "Sydalor sent an unexpected answer (token)",
            (_, "account") when code == 200 => "Sydalor sent an unexpected answer (no username)",
            _ when code is >= 300 and < 400 => $"Sydalor sent an unexpected redirect (HTTP {code})",
            _ when code is > 0 and not (200 or 201) => $"Sydalor sent an unexpected answer (HTTP {code})",
            _ => "Sydalor sent an unexpected answer",
        });
    }

    // One request to sydalor.pics: its status, its body (bounded) and any Retry-After.
    private static async Task<(int Code, string Body, TimeSpan? RetryAfter)> SendAsync(
        HttpMethod method, string path, string? token, object? json, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) throw Cancelled();
        using var request = new HttpRequestMessage(method, Site + path);
        request.Headers.TryAddWithoutValidation("X-Requested-With", "fetch");
        request.Headers.TryAddWithoutValidation("User-Agent", "Clink/" + AppVersion());
        // Only the account and revoke calls send a bearer token; start and poll go without one.
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(json), Encoding.UTF8, "application/json");
        try
        {
            using var response = await SydalorClient.Http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            string body = await SydalorClient.ReadBodyAsync(response.Content, ct).ConfigureAwait(false);
            // A Retry-After date that has already passed gives a negative span, which never beats
            // the pause in WaitAsync and so has no effect.
            TimeSpan? after = response.Headers.RetryAfter switch
            {
                { Delta: { } delta } => delta,
                { Date: { } date } => date - DateTimeOffset.UtcNow,
                _ => null,
            };
            return ((int)response.StatusCode, body, after);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancel through ct lands here; any other OperationCanceledException, such as
            // an HttpClient timeout, is caught below as a network failure.
            throw Cancelled();
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TimeoutException or OperationCanceledException)
        {
            // The type only: a message may carry what was sent.
            Log.Info($"sydalor connect: {path}: {e.GetType().Name}");
            throw new ConnectException(ConnectFailure.Network, "Can't reach Sydalor - check your connection");
        }
    }

    /// <summary>
    /// Invalid JSON and non-object roots both fail as Unexpected.
    /// </summary>
    private static JsonElement ParseObject(string body) =>
        TryObject(body) ?? throw Fail(ConnectFailure.Unexpected, "answer", 0);

    private static JsonElement? TryObject(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Clone, because the document is disposed when this method returns and the element has
            // to outlive it.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A value of the wrong JSON kind reads the same as a missing one.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static double? Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetDouble() : null;

    private static bool Flag(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.True;
}
