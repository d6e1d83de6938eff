using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Clink.Services;
using Clink.Tests;

namespace Clink.Tests;

// +++++ SYDALOR LINK (COPIUMCONNECTTESTS.CS) +++++
//
// The sign-in redesign: the Clink-side Connect client against a scripted sydalor.pics. No network is
// ever touched: every request is answered by a mock handler.
//
// What is proven here, beyond the client answering:
// * Only the fixed address is asked, over HTTPS, and redirects are never followed.
// * Interval and lifetime are taken from the server's answer, the interval clamped to 2-10 s and the
//   lifetime to at most 15 minutes; the wait ends at the sooner of the code's expiry and 15 minutes.
// * While waiting, server trouble and network errors back off, doubling up to 15 s; Retry-After is
//   honoured within bounds.
// * Only Sydalor's OWN answers are trusted as such. A 403 that is not the sydalor.pics error JSON (a
//   challenge page) or that has an empty body is a problem to back off and wait out, not a denial.
// * The approve address is always built locally from the validated code, whatever the start answer
//   contained. Codes are validated before a URL is built from them.
// * Tokens, poll keys and Bearer values never reach a log line or a printed result.
// * Token names: PC-derived default and the sanitizer (control and format characters dropped).
// * Revoke-self: 200, 204 and 401 done, 404 not supported, anything else failed.
// * The settings fields, the default (absent keys), the round trip and the import offer.
internal static class SydalorConnectTests {
    private const string Token = "eup_abcdefghijklmnopqrstuvwxyz0123456789ABCD";
    private const string PollKey = "pollkey-SECRET-0123456789abcdefghijklmnopqrstuvwxyz";
    private const string Code = "AB2C-DE9F";

    // A Cloudflare-ish challenge page: not the sydalor.pics JSON the client expects.
    private const string HtmlChallenge = "<html><body>Just a moment...</body></html>";

    /// <summary>
    /// Each of these keys must either carry a label or be ignored by the import offer.
    /// </summary>
    private static readonly string[] s_newKeys = { "SydalorAccountName", "SydalorLinkedViaConnect", "SydalorWelcomeShown", "SydalorTokenName" };

    private static HttpResponseMessage Reply(HttpStatusCode code, string body) =>
        new(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    // A Retry-After on either shape the header allows: delay-seconds (TimeSpan) or HTTP-date.
    private static HttpResponseMessage ReplyAfter(
        HttpStatusCode code, string body,
        TimeSpan? delta = null, DateTimeOffset? date = null)
    {
        var response = Reply(code, body);
        response.Headers.RetryAfter = delta is not null
            ? new RetryConditionHeaderValue(delta.Value)
            : new RetryConditionHeaderValue(date!.Value);
        return response;
    }

    private static string StartJson(
        string code = Code, string approve = "https://sydalor.pics/connect?code=AB2C-DE9F",
        string extra = "") =>
        $"{{\"code\":\"{code}\",\"pollKey\":\"{PollKey}\",\"approveUrl\":\"{approve}\",\"expiresIn\":600,\"interval\":2{extra}}}";

    private static string ApprovedJson(string token = Token) =>
        "{\"token\":\"" + token + "\",\"username\":\"SampleUser\",\"server\":\"https://sydalor.pics\","
        + "\"uploadUrl\":\"https://v.sydalor.pics/api/upload\",\"team\":null}";

    // Runs `work` against the mock. The wait delay is replaced by one that records the interval and
    // returns at once: nothing is slept, and cancellation is still observed.
    private static (T? Result, ConnectException? Error, Mock Mock, List<TimeSpan> Delays)
        Run<T>(Mock mock, Func<Task<T>> work, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        var delays = new List<TimeSpan>();
        // SydalorConnect.Delay and SydalorClient.HttpOverride are static and shared by every test.
        // Both are put back in the finally block so a later test never inherits this mock or this
        // delay.
        var previous = SydalorConnect.Delay;
        SydalorClient.HttpOverride = new HttpClient(mock);
        // The default delay records each requested pause and returns at once, so a fifteen-minute
        // wait costs nothing. It still throws when the token is cancelled, so cancellation between
        // attempts behaves as it would with a real delay. The lock is there because the work runs
        // on a pool thread.
        SydalorConnect.Delay = delay ?? ((t, ct) => { lock (delays) { delays.Add(t); } ct.ThrowIfCancellationRequested(); return Task.CompletedTask; });
        try
        {
            // Task.Run keeps the work off any caller synchronization context, and
            // GetAwaiter().GetResult() rethrows the ConnectException itself rather than an
            // AggregateException, so the catch below sees it directly.
            var result = Task.Run(work).GetAwaiter().GetResult();
            return (result, null, mock, delays);
        }
        catch (ConnectException error)
        {
            return (default, error, mock, delays);
        }
        finally
        {
            // Cleared even when the work throws something other than ConnectException. Otherwise
            // the next test would talk to a stale mock.
            SydalorClient.HttpOverride = null;
            SydalorConnect.Delay = previous;
        }
    }

    private static ConnectStart Started(double expiresIn = 600, double interval = 2) => new(
        Code, PollKey, new Uri("https://sydalor.pics/connect?code=AB2C-DE9F"),
        TimeSpan.FromSeconds(expiresIn), TimeSpan.FromSeconds(interval));

    // Replies indexed by request number (1-based).
    private static Mock Replies(params (HttpStatusCode, string)[] steps) =>
        new() { Respond = (_, n) => { var (code, body) = steps[Math.Min(n, steps.Length) - 1]; return Reply(code, body); } };

    // Start: the app, the PC name and the optional friendly name go to start; the answer is read in
    // full; the server's interval and expiry are used.
    [UnitTest]
    public static void Start_sends_the_app_device_and_name_and_reads_the_answer()
    {
        var (result, error, mock, _) = Run(
            Replies((HttpStatusCode.Created, StartJson())),
            () => SydalorConnect.StartAsync("MY-PC", "Gaming rig", CancellationToken.None));

        var start = result!;
        Check.Null(error);
        Check.Equal(Code, start.Code);
        Check.Equal(PollKey, start.PollKey);
        Check.Equal("https://sydalor.pics/connect?code=AB2C-DE9F", start.ApproveUrl.AbsoluteUri);
        Check.Equal(TimeSpan.FromSeconds(600), start.ExpiresIn);
        Check.Equal(TimeSpan.FromSeconds(2), start.Interval);

        var seen = mock.Requests.Single();
        Check.Equal("https://sydalor.pics/api/connect/start", seen.Uri.AbsoluteUri);
        Check.Equal(HttpMethod.Post, seen.Method);
        using var body = JsonDocument.Parse(seen.Body);
        Check.Equal("clink", body.RootElement.GetProperty("app").GetString());
        Check.Equal("MY-PC", body.RootElement.GetProperty("device").GetString());
        Check.Equal("Gaming rig", body.RootElement.GetProperty("name").GetString());
    }

    // Failures distinguished for the user: unknown app (an older Sydalor), rate limited, network,
    // and a start answer that is not understood.
    [UnitTest]
    public static void Start_failures_are_told_apart()
    {
        Check.Equal(ConnectFailure.Unsupported, Run(
            Replies((HttpStatusCode.BadRequest, "{\"error\":\"Unknown app\"}")),
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error!.Failure,
            "an older Sydalor");
        Check.Equal(ConnectFailure.RateLimited, Run(
            Replies((HttpStatusCode.TooManyRequests, "{\"error\":\"Too many tries\"}")),
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error!.Failure);
        Check.Equal(ConnectFailure.Network, Run(
            Replies((HttpStatusCode.BadGateway, "<html>")),
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error!.Failure);
        Check.Equal(ConnectFailure.Unexpected, Run(
            Replies((HttpStatusCode.BadRequest, "{\"error\":\"Something else\"}")),
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error!.Failure);
        Check.Equal(ConnectFailure.Unexpected, Run(
            Replies((HttpStatusCode.Created, "not json")),
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error!.Failure);
        Check.Equal(ConnectFailure.Network, Run(
            new Mock { Respond = (_, _) => throw new HttpRequestException("no route") },
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error!.Failure);
    }

    // Never follow a redirect, anywhere. The mock stands in for the handler's AllowAutoRedirect=false:
    // a 3xx answer reaches us as-is (its Location ignored), is never chased, and fails cleanly. The
    // shared client is also asserted to be configured so the real handler never follows one.
    [UnitTest]
    public static void A_redirect_is_never_followed()
    {
        var redirecting = new Mock
        {
            Respond = (_, _) => new HttpResponseMessage(HttpStatusCode.Found)
            {
                Headers = { Location = new Uri("https://evil.example/steal") },
            },
        };
        var (_, error, mock, _) = Run(redirecting,
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None));
        // A 302 reaches the client as-is and counts as an answer that is not understood.
        Check.Equal(ConnectFailure.Unexpected, error!.Failure);
        Check.Equal(1, mock.Requests.Count, "only sydalor.pics was asked");

        var (_, pollError, pollMock, _) = Run(new Mock { Respond = redirecting.Respond },
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Equal(ConnectFailure.Unexpected, pollError!.Failure);
        Check.Equal(1, pollMock.Requests.Count);

        var (_, accountError, accountMock, _) = Run(new Mock { Respond = redirecting.Respond },
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None));
        Check.Equal(ConnectFailure.Unexpected, accountError!.Failure);
        Check.Equal(1, accountMock.Requests.Count, "the account read does not follow a redirect");

        var (revoked, revokeError, revokeMock, _) = Run(new Mock { Respond = redirecting.Respond },
            () => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None));
        Check.Null(revokeError);
        // A redirect on revoke answers false without throwing, in line with the revoke table
        // below.
        Check.Equal(false, revoked);
        Check.Equal(1, revokeMock.Requests.Count, "the revoke does not follow a redirect");

        // The mock cannot prove how the real handler behaves, so the shared client's own setting
        // is checked as well.
        Check.False(SydalorClient.FollowsRedirects, "the real shared client never follows a redirect");
    }

    // The approve address is always rebuilt locally from the validated code: whatever address the
    // start answer contained is ignored.
    [UnitTest]
    public static void The_approve_address_is_always_built_locally()
    {
        const string rebuilt = "https://sydalor.pics/connect?code=AB2C-DE9F";
        // Other hosts, http, a look-alike host, another path, userinfo before an @, a subdomain,
        // another port, a script scheme, a relative path, empty, and dot segments: every one is
        // replaced with the address built here.
        foreach (var evil in new[]
        {
            "https://evil.example/connect?code=AB2C-DE9F", "http://sydalor.pics/connect?code=AB2C-DE9F",
            "https://sydalor.pics.evil.example/connect", "https://sydalor.pics/login?next=x",
            "https://sydalor.pics@evil.example/connect", "https://v.sydalor.pics/connect?code=AB2C-DE9F",
            "https://sydalor.pics:8443/connect", "javascript:alert(1)", "/connect?code=AB2C-DE9F", "",
            "https://sydalor.pics/connect/../x",
        })
        {
            var (result, error, _, _) = Run(
                Replies((HttpStatusCode.Created, StartJson(approve: evil))),
                () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None));
            Check.Null(error, evil);
            Check.Equal(rebuilt, result!.ApproveUrl.AbsoluteUri, $"'{evil}' is rebuilt");
        }
        // Even the right host and path with an extra parameter, a different code, or a redirect
        // parameter is replaced. The server's address is never used at all.
        foreach (var twisted in new[]
        {
            "https://sydalor.pics/connect?code=AB2C-DE9F&x=1",
            "https://sydalor.pics/connect?code=ZZZZ-ZZZZ",
            "https://sydalor.pics/connect?code=AB2C-DE9F&next=https://evil.example",
        })
        {
            var result = Run(Replies((HttpStatusCode.Created, StartJson(approve: twisted))),
                () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Result!;
            Check.Equal(rebuilt, result.ApproveUrl.AbsoluteUri,
                $"the server's address '{twisted}' is ignored: always built here from the validated code");
        }
    }

    // Codes: ASCII, four characters, a dash, four characters from A-HJ-NP-Z2-9. Anything else is
    // refused before a URL is built from it.
    [UnitTest]
    public static void A_malformed_code_is_refused()
    {
        // In order: empty; no dash; O is outside the alphabet; 1 is outside the alphabet; one
        // character short; one character long; an inner space. The last one becomes "\n" inside
        // the JSON, so the decoded code holds a newline.
        foreach (var code in new[] { "", "ABCD1234", "AAAA-BBBO", "AAAA-BBB1", "ABCD-EFG", "ABCD-EFGHI", "AB D-EFGH", "ABCD-EF\\nH" })
        {
            var error = Run(
                Replies((HttpStatusCode.Created, StartJson(code))),
                () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error;
            Check.Equal(ConnectFailure.Unexpected, error?.Failure, $"'{code}'");
        }
        // Has a code but no pollKey, which must fail too, since polling would be impossible.
        var noKey = "{\"code\":\"AB2C-DE9F\",\"approveUrl\":\"x\"}";
        var missing = Run(Replies((HttpStatusCode.Created, noKey)),
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None)).Error;
        Check.Equal(ConnectFailure.Unexpected, missing!.Failure, "no poll key");
    }

    // The server's interval and lifetime are used after checking: the interval clamped to 2-10 s,
    // the lifetime to at most 15 minutes.
    [UnitTest]
    public static void The_server_interval_and_lifetime_are_bounded()
    {
        // Zero and negative intervals rise to 2 s, and 60 falls to 10 s. Only 5 passes through
        // unchanged.
        foreach (var (asked, clamped) in new[] { (0.0, 2.0), (1.0, 2.0), (5.0, 5.0), (60.0, 10.0), (-3.0, 2.0) })
        {
            var (result, _, _, _) = Run(
                Replies((HttpStatusCode.Created, StartJson(extra: string.Empty).Replace("\"interval\":2", $"\"interval\":{asked.ToString(System.Globalization.CultureInfo.InvariantCulture)}"))),
                () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None));
            Check.Equal(TimeSpan.FromSeconds(clamped), result!.Interval, $"interval {asked}");
        }
        var (big, _, _, _) = Run(
            Replies((HttpStatusCode.Created, StartJson().Replace("\"expiresIn\":600", "\"expiresIn\":999999"))),
            () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None));
        // 999999 s is far beyond the cap, so only the upper bound is checked.
        Check.True(big!.ExpiresIn <= TimeSpan.FromMinutes(15), "never longer than 15 minutes");
    }

    // Waiting: 202 pending at the server's interval, then approval gives the token and the account
    // name; every poll sends the poll key.
    [UnitTest]
    public static void Waiting_polls_until_the_user_approves()
    {
        var (result, error, mock, delays) = Run(
            Replies(
                (HttpStatusCode.Accepted, "{\"status\":\"pending\"}"),
                (HttpStatusCode.Accepted, "{\"status\":\"pending\"}"),
                (HttpStatusCode.OK, ApprovedJson())),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));

        Check.Null(error);
        Check.Equal(Token, result!.Token);
        Check.Equal("SampleUser", result.Username);
        Check.Equal(3, mock.Requests.Count);
        Check.Equal(new[] { 2.0, 2.0, 2.0 }, delays.Select(d => d.TotalSeconds).ToArray(),
            "at the server's interval");
        using var poll = JsonDocument.Parse(mock.Requests[0].Body);
        Check.Equal(PollKey, poll.RootElement.GetProperty("pollKey").GetString());
        Check.Equal("https://sydalor.pics/api/connect/poll", mock.Requests[0].Uri.AbsoluteUri);
    }

    // expired and denied end the wait; a failure that is not understood does NOT retry as though
    // pending.
    [UnitTest]
    public static void Waiting_ends_on_expired_or_denied()
    {
        var expired = Run(Replies((HttpStatusCode.Gone, "{\"error\":\"expired\"}")),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Equal(ConnectFailure.Expired, expired.Error!.Failure);

        var denied = Run(Replies((HttpStatusCode.Forbidden, "{\"error\":\"cancelled\"}")),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Equal(ConnectFailure.Denied, denied.Error!.Failure);

        var (_, wrong, wrongMock, _) = Run(Replies((HttpStatusCode.NotFound, "{}")),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Equal(ConnectFailure.Unexpected, wrong!.Failure);
        Check.Equal(1, wrongMock.Requests.Count, "no retry on an answer that is not understood");
    }

    // Only Sydalor's OWN answers are trusted as such. A 403 whose body is not the sydalor.pics JSON
    // (a challenge page), or that has an empty body, is a passing problem: back off and wait it out.
    // Only a 403 carrying sydalor.pics' own {"error": ...} is a definite denial; a 401 always is.
    [UnitTest]
    public static void A_403_that_is_not_copiums_json_is_a_passing_problem_not_a_denial()
    {
        var (result, error, mock, delays) = Run(new Mock
        {
            Respond = (_, n) => n == 1
                ? new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent(HtmlChallenge, Encoding.UTF8, "text/html"),
                }
                : Reply(HttpStatusCode.OK, ApprovedJson()),
        }, () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(error);
        Check.Equal(Token, result!.Token);
        Check.Equal(2, mock.Requests.Count);
        // The challenge 403 is treated like server trouble: the 2 s pause before the first poll,
        // then a doubled 4 s before the second.
        Check.Equal(new[] { 2.0, 4.0 }, delays.Select(d => d.TotalSeconds).ToArray(),
            "backs off like a server error");

        var empty = Run(Replies(
            (HttpStatusCode.Forbidden, string.Empty), (HttpStatusCode.OK, ApprovedJson())),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None)).Error;
        Check.Null(empty, "a bare 403 is not a denial either");

        var page = Run(Replies((HttpStatusCode.Forbidden, HtmlChallenge)),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None)).Error;
        // Outside polling, a non-Sydalor 403 reports as Network, not Denied, so the link is not
        // treated as revoked.
        Check.Equal(ConnectFailure.Network, page!.Failure, "a challenge page on /api/me");

        var says = Run(Replies((HttpStatusCode.Forbidden,
            "{\"error\":\"Sign in on the website to do this\"}")),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None)).Error;
        Check.Equal(ConnectFailure.Denied, says!.Failure, "Sydalor's own JSON refusal");

        var unauthorized = Run(Replies((HttpStatusCode.Unauthorized, HtmlChallenge)),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None)).Error;
        // A 401 is a denial whatever its body, even a challenge page.
        Check.Equal(ConnectFailure.Denied, unauthorized!.Failure, "401 is always a denial");
    }

    // Retry-After is honoured, bounded on both sides; a date in the past falls back to the back-off,
    // and no pause runs past the deadline.
    [UnitTest]
    public static void Retry_After_on_a_429_is_honoured_within_bounds()
    {
        static Mock AfterOneWait(HttpResponseMessage first) => new()
        {
            Respond = (_, n) => n == 1 ? first : Reply(HttpStatusCode.OK, ApprovedJson()),
        };

        var (_, error, _, delays) = Run(
            AfterOneWait(ReplyAfter(HttpStatusCode.TooManyRequests, "{}", delta: TimeSpan.FromSeconds(30))),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(error);
        // The server's 30 s is above the 4 s back-off and below the 60 s ceiling, so it is used as
        // given.
        Check.Equal(new[] { 2.0, 30.0 }, delays.Select(d => d.TotalSeconds).ToArray(),
            "waits as long as the server asks");

        var (_, quick, _, quickDelays) = Run(
            AfterOneWait(ReplyAfter(HttpStatusCode.TooManyRequests, "{}", delta: TimeSpan.FromSeconds(1))),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(quick);
        // Retry-After is only a floor raiser: 1 s is below the 4 s back-off, so the back-off wins.
        Check.Equal(new[] { 2.0, 4.0 }, quickDelays.Select(d => d.TotalSeconds).ToArray(),
            "never less than the back-off");

        var (_, huge, _, hugeDelays) = Run(
            AfterOneWait(ReplyAfter(HttpStatusCode.TooManyRequests, "{}", delta: TimeSpan.FromHours(5))),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(huge);
        // Five hours is cut to 60 s. That ceiling is separate from, and higher than, the 15 s
        // back-off cap.
        Check.Equal(new[] { 2.0, 60.0 }, hugeDelays.Select(d => d.TotalSeconds).ToArray(),
            "never more than 60 s");

        var (_, onDate, _, dateDelays) = Run(
            AfterOneWait(ReplyAfter(HttpStatusCode.TooManyRequests, "{}",
                date: DateTimeOffset.UtcNow.AddSeconds(25))),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(onDate);
        // A range rather than an exact value, because time passes between building the date and
        // reading it, and an HTTP-date only has whole-second precision.
        Check.True(dateDelays.Count == 2 && dateDelays[1].TotalSeconds is > 20 and <= 26,
            "an HTTP-date works too");

        var (_, past, _, pastDelays) = Run(
            AfterOneWait(ReplyAfter(HttpStatusCode.TooManyRequests, "{}",
                date: DateTimeOffset.UtcNow.AddMinutes(-5))),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(past);
        // A date five minutes ago gives a negative wait, which falls back to the doubled back-off.
        Check.Equal(new[] { 2.0, 4.0 }, pastDelays.Select(d => d.TotalSeconds).ToArray(),
            "a date in the past is the plain back-off");

        var (_, expiry, _, expiryDelays) = Run(
            new Mock { Respond = (_, _) => ReplyAfter(HttpStatusCode.TooManyRequests, "{}", delta: TimeSpan.FromSeconds(60)) },
            () => SydalorConnect.WaitAsync(Started(expiresIn: 10), CancellationToken.None));
        Check.Equal(ConnectFailure.Expired, expiry!.Failure);
        // Every reply asks for 60 s, but the pause is clipped to what remains of the 10 s
        // lifetime, so the pauses together never pass it and the wait ends as Expired.
        Check.True(expiryDelays.Sum(d => d.TotalSeconds) <= 10, "the pauses never run past the deadline");
    }

    // While not yet approved, 429/503, server errors and network blips are waited out at the
    // backed-off interval, doubling, up to 15 s; once pending again, the server's interval returns.
    [UnitTest]
    public static void A_network_blip_or_server_trouble_backs_off_and_goes_on()
    {
        var (result, error, mock, delays) = Run(new Mock
        {
            Respond = (_, n) => n switch
            {
                1 => throw new HttpRequestException("blip"),
                2 => Reply(HttpStatusCode.InternalServerError, "oops"),
                3 => Reply(HttpStatusCode.TooManyRequests, "{}"),
                4 => Reply(HttpStatusCode.ServiceUnavailable, "{}"),
                _ => Reply(HttpStatusCode.OK, ApprovedJson()),
            },
        }, () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(error);
        Check.Equal(Token, result!.Token);
        Check.Equal(5, mock.Requests.Count);
        // One pause precedes each request. It starts at the server's 2 s, then doubles after each
        // failure: 4 after the blip, 8 after the 500, 16 cut to 15 after the 429, and 15 again
        // after the 503.
        Check.Equal(new[] { 2.0, 4.0, 8.0, 15.0, 15.0 }, delays.Select(d => d.TotalSeconds).ToArray(),
            "doubling, capped at 15 s");

        var (_, recovered, _, recoveredDelays) = Run(new Mock
        {
            Respond = (_, n) => n switch
            {
                1 => Reply(HttpStatusCode.BadGateway, string.Empty),
                2 => Reply(HttpStatusCode.Accepted, "{}"),
                3 => Reply(HttpStatusCode.Accepted, "{}"),
                _ => Reply(HttpStatusCode.OK, ApprovedJson()),
            },
        }, () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Null(recovered);
        // The 502 doubles the pause to 4 s. The first 202 puts it back to the server's 2 s, so
        // back-off does not linger once the server answers normally again.
        Check.Equal(new[] { 2.0, 4.0, 2.0, 2.0 }, recoveredDelays.Select(d => d.TotalSeconds).ToArray());
    }

    // Cancelling the wait ends it and stops the requests: between attempts, and at the call itself.
    [UnitTest]
    public static void Cancelling_stops_the_requests()
    {
        using var cts = new CancellationTokenSource();
        var (_, error, mock, _) = Run(
            Replies((HttpStatusCode.Accepted, "{}")),
            () => SydalorConnect.WaitAsync(Started(), cts.Token),
            delay: (t, ct) => { cts.Cancel(); ct.ThrowIfCancellationRequested(); return Task.CompletedTask; }); // cancelled while waiting
        Check.Equal(ConnectFailure.Cancelled, error!.Failure);
        Check.Equal(0, mock.Requests.Count, "cancelled while waiting: nothing was sent");

        using var already = new CancellationTokenSource();
        already.Cancel();
        var (_, error2, mock2, _) = Run(
            Replies((HttpStatusCode.Accepted, "{}")),
            () => SydalorConnect.WaitAsync(Started(), already.Token));
        Check.Equal(ConnectFailure.Cancelled, error2!.Failure);
        Check.Equal(0, mock2.Requests.Count);

        var (_, error3, mock3, _) = Run(
            Replies((HttpStatusCode.Created, StartJson())),
            () => SydalorConnect.StartAsync("PC", "n", already.Token));
        // A token that is already cancelled stops the start before anything is sent.
        Check.Equal(ConnectFailure.Cancelled, error3!.Failure);
        Check.Equal(0, mock3.Requests.Count);

        using var mid = new CancellationTokenSource();
        var (_, error4, mock4, _) = Run(new Mock
        {
            Respond = (_, _) => { mid.Cancel(); throw new OperationCanceledException(mid.Token); },
        }, () => SydalorConnect.WaitAsync(Started(), mid.Token));
        Check.Equal(ConnectFailure.Cancelled, error4!.Failure);
        Check.Equal(1, mock4.Requests.Count);
    }

    // The deadline is the sooner of the code's own expiry (told by the server, capped at 15 min)
    // and a wait of at most 15 minutes. Time spent pending counts against it.
    [UnitTest]
    public static void The_deadline_is_the_shorter_of_the_code_lifetime_and_fifteen_minutes()
    {
        var (_, shortError, shortMock, shortDelays) = Run(
            Replies((HttpStatusCode.Accepted, "{}")),
            () => SydalorConnect.WaitAsync(Started(expiresIn: 10), CancellationToken.None));
        Check.Equal(ConnectFailure.Expired, shortError!.Failure);
        // With expiresIn 10 and interval 2, five pauses of 2 s add up to the 10 s deadline. A
        // pause comes before each poll, so only four polls are sent; the fifth pause reaches the
        // deadline and no request follows it.
        Check.Equal(5, shortDelays.Count);
        Check.Equal(4, shortMock.Requests.Count, "no request once the time is up");

        var (_, capError, _, capDelays) = Run(
            Replies((HttpStatusCode.Accepted, "{}")),
            () => SydalorConnect.WaitAsync(Started(expiresIn: 7200, interval: 10), CancellationToken.None));
        Check.Equal(ConnectFailure.Expired, capError!.Failure);
        // expiresIn 7200 is capped to 900 s. At a 10 s interval that is 90 pauses totalling
        // exactly 900, so the cap, not the code's lifetime, ends the wait.
        Check.Equal(900, capDelays.Sum(d => d.TotalSeconds), "capped at 15 minutes");
    }

    // A token of 20 and of 200 characters after its prefix is accepted.
    [UnitTest]
    public static void A_token_at_the_length_limits_is_accepted()
    {
        var shortest = "eup_" + new string('a', 20);
        var longest = "eup_" + new string('b', 200);
        foreach (var candidate in new[] { shortest, longest })
        {
            var (result, error, _, _) = Run(
                Replies((HttpStatusCode.OK, ApprovedJson(candidate))),
                () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
            Check.Null(error);
            Check.Equal(candidate, result!.Token);
        }
    }

    // A token with the wrong prefix, with characters outside the allowed set, or too long or too
    // short is refused, as is an approval without any token.
    [UnitTest]
    public static void A_token_of_the_wrong_shape_is_refused()
    {
        foreach (var bad in new[]
        {
            "", "eup_short", "abc_abcdefghijklmnopqrstuvwxyz0123456789",
            "eup_abcdefghijklmnopqrstuvwxyz 0123456789", "eup_abcdefghijklmnopqrstuvwxyz!!!!!!",
            "eup_" + new string('a', 201),
        })
        {
            var (result, error, _, _) = Run(
                Replies((HttpStatusCode.OK, ApprovedJson(bad))),
                () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
            Check.Equal(ConnectFailure.Unexpected, error?.Failure, $"'{bad}'");
        }
        var (_, noToken, _, _) = Run(
            Replies((HttpStatusCode.OK, "{\"username\":\"x\"}")),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        Check.Equal(ConnectFailure.Unexpected, noToken!.Failure, "no token at all");
    }

    // /api/me: read with a GET. Missing parts are the cautious values; a missing user name is not
    // understood. A 401 is a definite denial.
    [UnitTest]
    public static void The_account_is_read_from_me()
    {
        var (account, error, mock, _) = Run(
            Replies((HttpStatusCode.OK, "{\"username\":\"SampleUser\",\"premium\":{\"active\":true,\"source\":\"stripe\"},\"limits\":{\"maxFileBytes\":1,\"maxVideoBytes\":2147483648,\"maxVideoSeconds\":3600},\"rulesAccepted\":true}")),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None));
        Check.Null(error);
        // The record compared here carries no file-size field, so maxFileBytes 1 plays no part in
        // the expected value.
        Check.Equal(new SydalorAccount("SampleUser", true, 2147483648, 3600, true), account);
        var seen = mock.Requests.Single();
        Check.Equal(HttpMethod.Get, seen.Method);
        Check.Equal("https://sydalor.pics/api/me", seen.Uri.AbsoluteUri);

        var free = Run(
            Replies((HttpStatusCode.OK, "{\"username\":\"Free\",\"premium\":{\"active\":false},\"limits\":{\"maxVideoBytes\":209715200,\"maxVideoSeconds\":600},\"rulesAccepted\":false}")),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None)).Result;
        Check.Equal(new SydalorAccount("Free", false, 209_715_200, 600, false), free);

        var bare = Run(
            Replies((HttpStatusCode.OK, "{\"username\":\"Bare\"}")),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None)).Result;
        // Missing premium, limits or rulesAccepted read as not Plus, 0 limits and rules not
        // accepted.
        Check.Equal(new SydalorAccount("Bare", false, 0, 0, false), bare,
            "missing parts are the cautious values (not Plus, rules not accepted)");

        var noName = Run(Replies((HttpStatusCode.OK, "{\"premium\":{\"active\":true}}")),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None)).Error;
        // The user name is the one part that is required.
        Check.Equal(ConnectFailure.Unexpected, noName!.Failure);

        var unauthorized = Run(Replies((HttpStatusCode.Unauthorized, "{}")),
            () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None)).Error;
        Check.Equal(ConnectFailure.Denied, unauthorized!.Failure);
    }

    // Revoke your own token: an authenticated DELETE; 204 is done, 404 not supported, anything else
    // (a network error too) failed.
    [UnitTest]
    public static void Revoking_says_done_unsupported_or_failed()
    {
        var (yes, _, mock, _) = Run(
            Replies((HttpStatusCode.NoContent, string.Empty)),
            () => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None));
        Check.Equal(true, yes);
        var seen = mock.Requests.Single();
        Check.Equal(HttpMethod.Delete, seen.Method);
        Check.Equal("https://sydalor.pics/api/connect/token", seen.Uri.AbsoluteUri);
        Check.Equal("Bearer " + Token, seen.Auth);

        Check.Null(Run(Replies((HttpStatusCode.NotFound, "{}")),
            () => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None)).Result, "a server without self-revoke");
        Check.Equal(false, Run(Replies((HttpStatusCode.InternalServerError, "{}")),
            () => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None)).Result);

        // OK, No Content and Unauthorized all mean revoked; 404 is unknown; everything else
        // (redirects, server errors, 403 wobbles) is a failure, and nothing throws.
        foreach (var (code, expected) in new (HttpStatusCode Code, bool? Answer)[]
        {
            (HttpStatusCode.OK, true), (HttpStatusCode.NoContent, true), (HttpStatusCode.Unauthorized, true),
            (HttpStatusCode.NotFound, null), (HttpStatusCode.InternalServerError, false),
            (HttpStatusCode.Found, false), (HttpStatusCode.Forbidden, false), (HttpStatusCode.BadGateway, false),
        })
        {
            var (answer, error, _, _) = Run(
                Replies((code, code == HttpStatusCode.Forbidden ? HtmlChallenge : "{}")),
                () => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None));
            Check.Null(error);
            Check.Equal(expected, answer, $"{code}");
        }

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        var cancelledRevoke = Run(
            Replies((HttpStatusCode.NoContent, string.Empty)),
            () => SydalorConnect.RevokeSelfAsync(Token, cancelled.Token));
        // For revoke, cancelling is the one outcome that throws. Every other outcome, including
        // network errors, is returned as an answer.
        Check.Equal(ConnectFailure.Cancelled, cancelledRevoke.Error!.Failure, "cancelling is thrown, not answered");
        var (offline, error2, _, _) = Run(new Mock { Respond = (_, _) => throw new HttpRequestException("offline") },
            () => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None));
        Check.Null(error2);
        // A network failure during revoke is answered as false, not thrown.
        Check.Equal(false, offline);
    }

    // Every request goes only to sydalor.pics over HTTPS, with the marker header and the Clink
    // User-Agent; start and poll carry no token, the account read does.
    [UnitTest]
    public static void Only_sydalor_pics_is_contacted_with_the_marker_headers_and_the_user_agent()
    {
        var (_, error, mock, _) = Run(new Mock
        {
            Respond = (r, _) => r.RequestUri!.AbsolutePath switch
            {
                "/api/connect/start" => Reply(HttpStatusCode.Created, StartJson()),
                "/api/connect/poll" => Reply(HttpStatusCode.OK, ApprovedJson()),
                "/api/me" => Reply(HttpStatusCode.OK, "{\"username\":\"SampleUser\"}"),
                _ => Reply(HttpStatusCode.NoContent, string.Empty),
            },
        }, async () =>
        {
            // The start answer feeds WaitAsync, so the poll goes through the real path.
            var start = (await SydalorConnect.StartAsync("PC", "n", CancellationToken.None))!;
            await SydalorConnect.WaitAsync(start, CancellationToken.None);
            await SydalorConnect.GetAccountAsync(Token, CancellationToken.None);
            await SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None);
            return 0;
        });
        Check.Null(error);
        Check.Equal(4, mock.Requests.Count);
        foreach (var seen in mock.Requests)
        {
            Check.Equal("https", seen.Uri.Scheme);
            Check.Equal("sydalor.pics", seen.Uri.Host);
            Check.Equal("fetch", seen.RequestedWith, seen.Uri.AbsolutePath);
            Check.True(seen.UserAgent.StartsWith("Clink/", StringComparison.Ordinal), $"{seen.Uri.AbsolutePath}: {seen.UserAgent}");
        }
        // The indexes follow the order of the calls: start, poll, me, revoke.
        Check.Null(mock.Requests[0].Auth, "start and poll carry no token");
        Check.Null(mock.Requests[1].Auth);
        Check.Equal("Bearer " + Token, mock.Requests[2].Auth);
    }

    // The token, the poll key and the Bearer value never reach a log line, whatever was answered or
    // thrown around them. Failure detail may be logged; it never contains a token.
    [UnitTest]
    public static void The_token_and_poll_key_are_never_logged()
    {
        var lines = new List<string>();
        Action<string> onLine = line => { lock (lines) { lines.Add(line); } };
        // Log.Line is a static event. The handler is removed in the finally block so lines from
        // other tests are never collected here. The lock is needed because lines may arrive from
        // pool threads.
        Log.Line += onLine;
        try
        {
            Run(new Mock
            {
                Respond = (_, n) => n == 1
                    ? Reply(HttpStatusCode.OK, ApprovedJson("eup_short")) // technically approved, unusable
                    : Reply(HttpStatusCode.OK, "{}"),
            }, () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));

            Run(Replies((HttpStatusCode.Created, StartJson())),
                () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None));
            Run(Replies((HttpStatusCode.OK, ApprovedJson())),
                () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
            // The error body echoes the token back, so logging the server's message verbatim would
            // leak it.
            Run(Replies((HttpStatusCode.Unauthorized, "{\"error\":\"bad " + Token + "\"}")),
                () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None));
            Run(Replies((HttpStatusCode.InternalServerError, "{}")),
                () => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None));
            // The exception message itself carries the token and the poll key, so logging
            // exception text as-is would leak both.
            Run(new Mock { Respond = (_, _) => throw new HttpRequestException(Token + PollKey) },
                () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None));
        }
        finally
        {
            Log.Line -= onLine;
        }

        // Guards against the check below passing vacuously because nothing was logged at all.
        Check.True(lines.Count > 0, "something was logged");
        foreach (var line in lines)
        {
            // Checking "eup_" and "Bearer" as well as the full values also catches a partial or
            // truncated leak, or an Authorization header that was logged.
            Check.False(line.Contains(Token) || line.Contains("eup_") || line.Contains(PollKey)
                || line.Contains("Bearer"), "a log line held a secret");
        }
    }

    // Token names: cleaned (control and format characters dropped, whitespace collapsed), capped at
    // 40, and the PC-derived default is Clink-<name> (or Clink-<name>-dev with --dev).
    [UnitTest]
    public static void Token_names_are_cleaned_and_default_to_the_pc_name()
    {
        Check.Equal("Clink-MY-PC", SydalorConnect.DefaultTokenName("MY-PC", dev: false));
        Check.Equal("Clink-MY-PC-dev", SydalorConnect.DefaultTokenName("MY-PC", dev: true));
        Check.Equal("Clink-PC", SydalorConnect.DefaultTokenName("", dev: false), "no machine name");
        Check.Equal("Clink-PC-dev", SydalorConnect.DefaultTokenName("  \a ", dev: true));
        // 80 characters plus "Clink-" and "-dev" is cut to exactly 40, and the cut falls in the PC
        // name, not the suffix.
        var tooLong = SydalorConnect.DefaultTokenName(new string('X', 80), dev: true);
        Check.Equal(40, tooLong.Length);
        Check.True(tooLong.EndsWith("-dev", StringComparison.Ordinal), "the -dev marker survives a long PC name");
        var forThis = SydalorConnect.DefaultTokenName();
        Check.True(forThis.StartsWith("Clink-", StringComparison.Ordinal) && forThis.Length <= 40,
            "the default for this PC is a Clink- name within the limit");

        Check.Equal("Gaming rig", SydalorConnect.SanitizeTokenName("  Gaming rig  "));
        Check.Equal("a b c", SydalorConnect.SanitizeTokenName("a \t\r\n  b\u00A0 c"), "whitespace collapses");
        Check.Equal("ab", SydalorConnect.SanitizeTokenName("a\0\u0007b"), "control characters are dropped");
        Check.Equal("ab", SydalorConnect.SanitizeTokenName("a\u200Bb\u202E"), "format characters (zero width, bidi) are dropped");
        Check.Equal("Büro-PC é中", SydalorConnect.SanitizeTokenName("Büro-PC é中"), "ordinary Unicode stays");
        Check.Equal(SydalorConnect.DefaultTokenName(), SydalorConnect.SanitizeTokenName(null));
        Check.Equal(SydalorConnect.DefaultTokenName(), SydalorConnect.SanitizeTokenName(""));
        // Only spaces, a tab, a zero-width space and a control character: after cleaning nothing
        // is left, so the PC-derived default is used.
        Check.Equal(SydalorConnect.DefaultTokenName(), SydalorConnect.SanitizeTokenName(" \t \u200B\u0001 "), "nothing left: the default");
        Check.Equal(new string('n', 40), SydalorConnect.SanitizeTokenName(new string('n', 100)), "cut at 40");
        // A surrogate pair is never split at the cut: an emoji that does not fit whole is dropped,
        // and what is kept is always whole.
        var emoji = char.ConvertFromUtf32(0x1F600);
        // 39 characters plus the emoji's two UTF-16 units would make 41, over the 40 limit. The
        // emoji is dropped whole, leaving 39.
        var cutEmoji = SydalorConnect.SanitizeTokenName(new string('n', 39) + emoji);
        Check.Equal(new string('n', 39), cutEmoji);
        // 38 characters plus the emoji is exactly 40, so the emoji is kept and "zz" is cut off.
        Check.Equal(40, SydalorConnect.SanitizeTokenName(new string('n', 38) + emoji + "zz").Length);
    }

    // The new settings fields: empty by default (absent keys read as empty), and they survive a
    // save/load round trip. Each is named or ignored by the import offer.
    [UnitTest]
    public static void The_new_settings_start_empty_and_survive_a_round_trip()
    {
        var defaults = Settings.FromJson("{}");
        Check.Null(defaults.SydalorAccountName);
        Check.False(defaults.SydalorLinkedViaConnect);
        Check.False(defaults.SydalorWelcomeShown);
        Check.Null(defaults.SydalorTokenName);
        Check.False(defaults.ScreenshotUpload, "the automatic upload stays off by default");

        var chosen = Settings.FromJson("{}");
        chosen.SydalorToken = Token;
        chosen.SydalorAccountName = "SampleUser";
        chosen.SydalorLinkedViaConnect = true;
        chosen.SydalorWelcomeShown = true;
        chosen.SydalorTokenName = "Gaming rig";
        var loaded = Settings.FromJson(chosen.ToJson());
        Check.Equal(Token, loaded.SydalorToken);
        Check.Equal("SampleUser", loaded.SydalorAccountName);
        Check.True(loaded.SydalorLinkedViaConnect);
        Check.True(loaded.SydalorWelcomeShown);
        Check.Equal("Gaming rig", loaded.SydalorTokenName);

        foreach (var key in s_newKeys)
        {
            Check.True(SettingsImport.HasLabelOrIsVolatile(key), $"{key} is named or ignored by the import offer");
        }
    }

    // Normalizing on load: the account name and the link exist only with a token.
    [UnitTest]
    public static void Normalizing_clears_the_account_name_and_link_when_there_is_no_token()
    {
        var stray = Settings.FromJson("{ \"SydalorAccountName\": \"SampleUser\", \"SydalorLinkedViaConnect\": true, \"SydalorWelcomeShown\": true, \"SydalorTokenName\": \"Gaming rig\" }");
        Check.Null(stray.SydalorAccountName);
        Check.False(stray.SydalorLinkedViaConnect);
        Check.True(stray.SydalorWelcomeShown, "per installation: not tied to the token");
        Check.Equal("Gaming rig", stray.SydalorTokenName);

        var withToken = Settings.FromJson("{}");
        withToken.SydalorToken = Token;
        withToken.SydalorAccountName = "SampleUser";
        withToken.SydalorLinkedViaConnect = true;
        var loaded = Settings.FromJson(withToken.ToJson());
        Check.Equal("SampleUser", loaded.SydalorAccountName);
        Check.True(loaded.SydalorLinkedViaConnect);

        // A protected blob that cannot be decrypted here still counts as a token for normalizing,
        // so the name and the link stay.
        var undecryptable = Settings.FromJson("{ \"SydalorTokenProtected\": \"AAAA-not-ours\", \"SydalorAccountName\": \"SampleUser\", \"SydalorLinkedViaConnect\": true }");
        Check.Equal("SampleUser", undecryptable.SydalorAccountName);
        Check.True(undecryptable.SydalorLinkedViaConnect);
        // A whitespace-only account name loads as null.
        Check.Null(Settings.FromJson("{ \"SydalorAccountName\": \"   \" }").SydalorAccountName, "blank is none");
    }

    // An offered import: the account name and the link travel with the token; the welcome marker
    // and the token name are always our own.
    [UnitTest]
    public static void An_import_takes_the_account_name_with_the_token_and_keeps_ours_when_the_token_is_kept()
    {
        const string theirs = "{ \"SydalorTokenProtected\": \"THEIRS\", \"SydalorAccountName\": \"Them\", \"SydalorLinkedViaConnect\": true, \"SydalorWelcomeShown\": true, \"SydalorTokenName\": \"Their PC\", \"Fps\": 120 }";
        const string ours = "{ \"SydalorTokenProtected\": \"OURS\", \"SydalorAccountName\": \"Me\", \"SydalorLinkedViaConnect\": false, \"SydalorWelcomeShown\": false, \"SydalorTokenName\": \"My PC\" }";

        using var adopted = JsonDocument.Parse(SettingsImport.KeepOurOwn(theirs, ours, keepOurToken: false));
        Check.Equal("THEIRS", adopted.RootElement.GetProperty("SydalorTokenProtected").GetString());
        Check.Equal("Them", adopted.RootElement.GetProperty("SydalorAccountName").GetString());
        Check.True(adopted.RootElement.GetProperty("SydalorLinkedViaConnect").GetBoolean());
        Check.False(adopted.RootElement.GetProperty("SydalorWelcomeShown").GetBoolean(), "ours");
        Check.Equal("My PC", adopted.RootElement.GetProperty("SydalorTokenName").GetString(), "ours");
        Check.Equal(120, adopted.RootElement.GetProperty("Fps").GetInt32());

        using var kept = JsonDocument.Parse(SettingsImport.KeepOurOwn(theirs, ours, keepOurToken: true));
        Check.Equal("OURS", kept.RootElement.GetProperty("SydalorTokenProtected").GetString());
        Check.Equal("Me", kept.RootElement.GetProperty("SydalorAccountName").GetString());
        Check.False(kept.RootElement.GetProperty("SydalorLinkedViaConnect").GetBoolean());

        using var nothingOfOurs = JsonDocument.Parse(SettingsImport.KeepOurOwn(theirs, "{}", keepOurToken: true));
        Check.False(nothingOfOurs.RootElement.TryGetProperty("SydalorTokenProtected", out _));
        Check.False(nothingOfOurs.RootElement.TryGetProperty("SydalorAccountName", out _));
        Check.False(nothingOfOurs.RootElement.TryGetProperty("SydalorLinkedViaConnect", out _));

        // With no settings of ours at all, our own keys are simply absent from the result, not
        // copied from theirs.
        using var tokenless = JsonDocument.Parse(SettingsImport.KeepOurOwn(theirs, null, keepOurToken: false));
        Check.False(tokenless.RootElement.TryGetProperty("SydalorWelcomeShown", out _));
        Check.False(tokenless.RootElement.TryGetProperty("SydalorTokenName", out _));

        Check.True(SettingsImport.IsOwnKey("SydalorWelcomeShown"));
        Check.True(SettingsImport.IsOwnKey("SydalorTokenName"));
        Check.False(SettingsImport.IsOwnKey("SydalorAccountName"), "follows the token");
        Check.False(SettingsImport.IsOwnKey("SydalorLinkedViaConnect"), "follows the token");
    }

    // Sydalor+ rides with the token: when our token is kept, our Sydalor+ flag (or its absence) is kept
    // with it; when theirs is adopted, theirs comes along.
    [UnitTest]
    public static void An_import_that_keeps_our_token_keeps_our_sydalor_plus_with_it()
    {
        const string theirs = "{ \"SydalorTokenProtected\": \"THEIRS\", \"SydalorPlus\": true, \"Fps\": 120 }";
        const string ours = "{ \"SydalorTokenProtected\": \"OURS\", \"SydalorPlus\": false }";

        using var kept = JsonDocument.Parse(SettingsImport.KeepOurOwn(theirs, ours, keepOurToken: true));
        Check.Equal("OURS", kept.RootElement.GetProperty("SydalorTokenProtected").GetString());
        Check.False(kept.RootElement.GetProperty("SydalorPlus").GetBoolean(),
            "their Sydalor+ does not ride in on our token");
        Check.Equal(120, kept.RootElement.GetProperty("Fps").GetInt32());

        using var keptOwn = JsonDocument.Parse(SettingsImport.KeepOurOwn(
            "{ \"SydalorPlus\": false }", "{ \"SydalorTokenProtected\": \"OURS\", \"SydalorPlus\": true }", keepOurToken: true));
        Check.True(keptOwn.RootElement.GetProperty("SydalorPlus").GetBoolean(), "ours stays");

        using var adopted = JsonDocument.Parse(
            SettingsImport.KeepOurOwn(theirs, ours, keepOurToken: false));
        Check.True(adopted.RootElement.GetProperty("SydalorPlus").GetBoolean());

        using var tokenless = JsonDocument.Parse(
            SettingsImport.KeepOurOwn(theirs, "{ \"SydalorTokenProtected\": \"OURS\" }", keepOurToken: true));
        // We kept our token and ours has no SydalorPlus key, so their flag is not brought in
        // either.
        Check.False(tokenless.RootElement.TryGetProperty("SydalorPlus", out _));
    }

    // A difference only in the welcome marker or the token name, or only in the account name and
    // link under the same token, is no difference to offer; a different token is listed.
    [UnitTest]
    public static void A_difference_only_in_the_new_keys_is_no_difference_to_offer()
    {
        var mine = Settings.FromJson("{}");
        var theirs = Settings.FromJson("{}");
        theirs.SydalorWelcomeShown = true;
        theirs.SydalorTokenName = "Other";
        Check.Equal(0, SettingsImport.Differences(mine.ToJson(), theirs.ToJson()).Count);

        mine.SydalorToken = Token;
        theirs.SydalorToken = Token;
        mine.SydalorAccountName = "Me";
        theirs.SydalorAccountName = "Them";
        theirs.SydalorLinkedViaConnect = true;
        Check.Equal(0, SettingsImport.Differences(mine.ToJson(), theirs.ToJson()).Count,
            "same token: the display cache alone offers nothing");

        // Differs from Token only by one appended character, yet still counts as a different
        // token.
        theirs.SydalorToken = "eup_abcdefghijklmnopqrstuvwxyz0123456789ABCDX";
        Check.Equal(
            new[] { "Sydalor token" },
            SettingsImport.Differences(mine.ToJson(), theirs.ToJson()).ToArray());
    }

    // An incoming token that is unusable here leaves ours in place, and with it our Sydalor+ flag:
    // their flag alone is never a difference to list or offer.
    [UnitTest]
    public static void An_unusable_incoming_token_keeps_our_sydalor_plus_so_it_is_no_difference_to_offer()
    {
        var mine = Settings.FromJson("{}");
        mine.SydalorToken = Token;
        mine.SydalorLinkedViaConnect = true;
        mine.SydalorPlus = true;
        var incoming = Settings.FromJson("{}");
        // Three raw bytes in Base64: a blob that cannot be used on this machine.
        incoming.SydalorTokenProtected = Convert.ToBase64String([1, 2, 3]); // the machine-bound blob, not an eup_ token
        incoming.SydalorPlus = false;
        Check.True(SettingsImport.IsTokenUnusable(incoming));
        // Our token and ours (linked, Sydalor+) are kept: the only difference is theirs' flag, which is
        // never listed nor offered.
        Check.Equal(0, SettingsImport.Differences(mine.ToJson(), incoming.ToJson()).Count,
            "our token stays, so does its Sydalor+ flag");
        // Another difference still offers, and the list names only it, never Sydalor+.
        incoming.Codec = mine.Codec == "hevc" ? "h264" : "hevc";
        var offered = SettingsImport.Differences(mine.ToJson(), incoming.ToJson());
        Check.False(offered.Contains("Sydalor+"));
        Check.True(offered.Count > 0);
    }

    // Nothing the client can print may be a token or the poll key; everything printable is the
    // PUBLIC half only.
    [UnitTest]
    public static void The_printed_forms_never_hold_the_poll_key_or_the_token()
    {
        var start = Started();
        var startText = start.ToString();
        Check.False(startText.Contains(PollKey) || startText.Contains("SECRET"), "ConnectStart.ToString");
        Check.Contains(startText, Code);
        var (result, _, _, _) = Run(Replies((HttpStatusCode.OK, ApprovedJson())),
            () => SydalorConnect.WaitAsync(Started(), CancellationToken.None));
        var resultText = result!.ToString();
        Check.False(resultText.Contains(Token) || resultText.Contains("eup_"), "ConnectResult.ToString");
        Check.Contains(resultText, "SampleUser");
        Check.False($"{start} {result}".Contains(PollKey), "interpolation too");
    }

    // The name travels with the token everywhere one is stored or cleared, and is only ever there
    // with one: the SetSydalorToken store/clear rule, and --dev-token carrying the same pair.
    [UnitTest]
    public static void The_account_name_and_link_follow_the_token_everywhere()
    {
        var settings = Settings.FromJson("{}");
        settings.SetSydalorToken(Token, "SampleUser", true);
        Check.Equal(Token, settings.SydalorToken);
        Check.Equal("SampleUser", settings.SydalorAccountName);
        Check.True(settings.SydalorLinkedViaConnect);

        // A token pasted by hand has no account name and is not marked as linked.
        settings.SetSydalorToken("eup_pasted_by_hand_0123456789", null, false); // no name, not linked
        Check.Equal("eup_pasted_by_hand_0123456789", settings.SydalorToken);
        Check.Null(settings.SydalorAccountName);
        Check.False(settings.SydalorLinkedViaConnect);

        settings.SetSydalorToken(Token, "  SampleUser  ", true);
        Check.Equal("SampleUser", settings.SydalorAccountName, "trimmed");

        settings.SetSydalorToken(null, null, false);
        Check.Null(settings.SydalorTokenProtected);
        Check.Null(settings.SydalorAccountName);
        Check.False(settings.SydalorLinkedViaConnect);

        settings.SetSydalorToken(Token, "SampleUser", true);
        // An empty string clears everything, exactly as null does.
        settings.SetSydalorToken("", null, false); // empty clears the lot
        Check.Null(settings.SydalorToken);
        Check.Null(settings.SydalorAccountName);
        Check.False(settings.SydalorLinkedViaConnect);

        using var temp = new TempDir();
        var dev = DevOptions.Parse(["--dev", temp.Path]);
        var a = Settings.FromJson("{}");
        a.SetSydalorToken(Token, "SampleUser", true);
        // Isolate returns the messages it produced. One of them must say the token was left out.
        Check.Contains(string.Join("; ", dev.Isolate(a, fresh: false)), "no Sydalor token");
        Check.Null(a.SydalorTokenProtected);
        Check.Null(a.SydalorAccountName);
        Check.False(a.SydalorLinkedViaConnect);
        var b = Settings.FromJson("{}");
        b.SetSydalorToken(Token, "SampleUser", true);
        // With --dev-token, the token and its name stay together.
        _ = DevOptions.Parse(["--dev", temp.Path, "--dev-token"]).Isolate(b, fresh: false);
        Check.Equal("SampleUser", b.SydalorAccountName, "--dev-token keeps the token and its name");
    }

    // One request as the mock saw it.
    private sealed record Seen(HttpMethod Method, Uri Uri, string? Auth, string? RequestedWith, string UserAgent, string Body);

    // Records every request and answers it through Respond, given the request number (1-based).
    private sealed class Mock : HttpMessageHandler {
        public Func<HttpRequestMessage, int, HttpResponseMessage> Respond = (_, _) => Reply(HttpStatusCode.OK, "{}");
        public readonly List<Seen> Requests = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before taking the lock, because an await cannot sit inside a lock.
            var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct);
            int number;
            lock (Requests)
            {
                Requests.Add(new Seen(
                    request.Method, request.RequestUri!, request.Headers.Authorization?.ToString(),
                    request.Headers.TryGetValues("X-Requested-With", out var values) ? string.Join(",", values) : null,
                    request.Headers.UserAgent.ToString(), body));
                // The number is taken inside the lock so that concurrent requests get distinct,
                // 1-based numbers in arrival order.
                number = Requests.Count;
            }
            // Respond runs outside the lock. An exception it throws reaches the client as a failed
            // send, which is how network errors are scripted.
            return Respond(request, number);
        }
    }
}
