/*
 * Exercises the account-linking sign-in session, its connect client, the consent gate and the app
 * controller against a scripted HTTP server. Most tests build a Rig (one session plus a fake
 * server) or an AppRig (the whole controller plus dispatcher pumping). They drive Start, Cancel,
 * SaveManualToken, SignOutAsync or the account refresh, then check the settings, the published
 * states and the logged requests. Both rigs install their router through the process-wide
 * SydalorClient.HttpOverride and shorten SydalorConnect.Delay, restoring both on Dispose, so a rig
 * must be disposed before the next one is built. Races are staged with hooks: Hold parks the
 * session at its commit point, HoldMe parks /api/me until it is cancelled, and poll or UI
 * callbacks flip settings mid-flight.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Threading;

using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The account-linking sign-in (SydalorSignInSession): the whole Connect flow against a scripted sydalor.pics
/// over a fake HttpClient — start, the poll cadence, every answer's handling, backoff, expiry,
/// cancel (no stray poll, no stray revoke), second-Start supersession, cancellation of an in-flight poll,
/// the revoke-only-what-was-stored rule, eup_ manual tokens, the welcome/consent rules, the refresh,
/// nothing stored before the approval, and the approve-URL allowlist.
/// </summary>
internal static class SydalorSignInTests
{
    /// <summary>
    /// The token the scripted approval hands out; tests compare request bearers and stored settings
    /// against it to tell it apart from Manual, the token pasted by hand.
    /// </summary>
    private const string Token = "eup_abcdefghijklmnopqrstuvwxyz0123456789ABCD";
    private const string Manual = "eup_pasted_by_hand_0123456789abcdef";
    /// <summary>
    /// Sent back in every scripted start reply; a test near the end scans every published state,
    /// its printed form and each of its properties for this value and its SECRET part, so it must
    /// never surface there.
    /// </summary>
    private const string PollKey = "pollkey-SECRET-0123456789abcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// The code the first start request receives; any later start request receives Code2, which
    /// lets the supersession test tell two runs apart by their states.
    /// </summary>
    private const string Code1 = "AB2C-DE9F";
    private const string Code2 = "AB2C-DE9G";
    /// <summary>
    /// Milliseconds any single wait may take (idle, hold, account read, pumping) before the test
    /// fails instead of hanging.
    /// </summary>
    private const int Limit = 15000;

    // --- helpers ------------------------------------------------------------------------------

    /// <summary>A fake UI marshaller that runs the action inline: the welcome question and the "we
    /// couldn't save" note fire as far as the session is concerned, exceptions travelling through the
    /// awaited task exactly as from a real dispatcher.</summary>
    private static Task InlineUi(Action action)
    {
        // Catching here turns a throwing action into a faulted task, so the session meets the
        // failure when it awaits the post rather than on the calling thread.
        try { action(); return Task.CompletedTask; }
        catch (Exception e) { return Task.FromException(e); }
    }

    /// <summary>Stops the sign-in right before it commits (after the approval was read, so the revoke
    /// path is the one under test).</summary>
    private static Hold HoldAtCommit(Rig r)
    {
        // BeforeCommit is set before Start so this run picks up the hook; Approve is set only
        // after Waiting, and Reached blocks until the session calls the hook, so on return the
        // approval has been read and the run is parked until Release.
        var hold = new Hold();
        r.Session.BeforeCommit = hold.Wait;
        r.Session.Start("PC");
        r.WaitWaiting();
        r.Approve = true;
        hold.Reached();
        return hold;
    }

    /// <summary>
    /// Builds a canned reply whose content type says UTF-8 JSON whatever the body is; several tests
    /// rely on that to send HTML or plain text with a JSON header.
    /// </summary>
    private static HttpResponseMessage Json(System.Net.HttpStatusCode code, string body) =>
        new(code) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };

    /// <summary>
    /// The scripted approveUrl deliberately points at a foreign host; the session has to ignore it
    /// and build the approve URL from the code itself, as the first test checks. With $$ single
    /// braces stay literal JSON and {{ }} interpolates.
    /// </summary>
    private static string StartJson(string code) =>
        $$"""{"code":"{{code}}","pollKey":"{{PollKey}}","approveUrl":"https://evil.example/connect?code={{code}}","expiresIn":900,"interval":2}""";

    /// <summary>
    /// plus drives premium.active and name the username, which lets a test see whether the account
    /// read replaced the name that came with the approval.
    /// </summary>
    private static string MeJson(bool plus = true, string name = "Morgan") =>
        $$"""{"username":"{{name}}","premium":{"active":{{(plus ? "true" : "false")}}},"limits":{"maxVideoBytes":2000000000,"maxVideoSeconds":3600},"rulesAccepted":true}""";

    /// <summary>Start a sign-in and approve it, no browser opened.</summary>
    private static void SignInAndApprove(Rig r, string name = "Gaming rig")
    {
        // Approve is set only once Waiting is published, so the run has reached polling before any
        // poll can return the token; Idle then waits for the whole run, including the account read
        // and the completion events.
        r.Session.Start(name);
        r.WaitWaiting();
        r.Approve = true;
        r.Idle();
    }

    /// <summary>A rig whose settings already hold a token, linked through Connect or pasted by hand.</summary>
    private static Rig Linked(bool viaConnect, string token = Token) =>
        new(prepare: s =>
        {
            // The last argument records how the token was linked; the Connect variant also stores
            // an account name and the pasted one none. Consent and screenshot upload are switched
            // on so sign-out tests can check they survive.
            s.SetSydalorToken(token, viaConnect ? "Morgan" : null, viaConnect);
            s.SydalorTokenName = "Gaming rig";
            s.SydalorConsent = true;
            s.ScreenshotUpload = true;
        });

    private static Settings LinkedSettings()
    {
        // Default settings holding a Connect-linked token, used by AppRig loaders that need the
        // app to start signed in.
        var s = Settings.FromJson("{}");
        s.SetSydalorToken(Token, "Old", true);
        return s;
    }

    private static Settings LinkedWith(Action<Settings> tweak)
    {
        // Same as LinkedSettings, but the tweak runs after the token is set, so it can override
        // anything the token call changed.
        var s = Settings.FromJson("{}");
        s.SetSydalorToken(Token, "Old", true);
        tweak(s);
        return s;
    }

    private static JsonObject WithoutWelcomeKeys(Settings s)
    {
        // Serialising and dropping the three keys the welcome may write lets a test compare the
        // rest as strings: any other setting that changed would make the two JSON texts differ.
        var json = JsonNode.Parse(s.ToJson())!.AsObject();
        foreach (var key in new[] { "SydalorConsent", "ScreenshotUpload", "SydalorWelcomeShown" })
            json.Remove(key);
        return json;
    }

    // --- the sign-in ----------------------------------------------------------------------------

    [UnitTest]
    public static void Signing_in_waits_opens_the_page_once_then_stores_the_token_and_reads_the_account()
    {
        using var r = new Rig();
        // Starts with SydalorPlus off, so the True checked after the approval proves the account
        // read switched it on.
        r.S.SydalorPlus = false;
        r.Session.Start("Gaming rig");
        r.WaitWaiting();
        r.WaitOpened(1);
        var waiting = r.Session.Current;
        Check.Equal(Code1, waiting.Code);
        // The approve URL is compared with one built from the code, not with the approveUrl field
        // the fake server sent.
        Check.Equal("https://sydalor.pics/connect?code=AB2C-DE9F", waiting.ApproveUrl.AbsoluteUri, "built locally, not the server's approveUrl");
        Check.False(waiting.Retrying);
        Check.False(waiting.HasToken);
        // One opening now and still one after the approval below: the page is opened once per
        // Start, not on each poll.
        Check.Equal(1, r.OpenedCount, "the browser was opened once");
        Check.Equal("https://sydalor.pics/connect?code=AB2C-DE9F", r.Opened[0].AbsoluteUri);
        // While waiting nothing reaches SydalorToken, whereas the chosen name is already in
        // SydalorTokenName.
        Check.False(r.S.SydalorToken != null, "nothing stored before the approval");
        Check.Equal("Gaming rig", r.S.SydalorTokenName, "the name is kept for next time");

        r.Approve = true;
        r.Idle();
        var done = r.Session.Current;
        Check.Equal(SignInStatus.SignedIn, done.Status);
        Check.Equal("Morgan", done.Username);
        Check.True(done.Plus, "Sydalor+ from the account");
        Check.True(done.Verified);
        Check.True(done.HasToken);
        Check.True(done.LinkedViaConnect);
        Check.Null(done.RemoteCleanupName);
        Check.False(r.Session.IsRunning);
        Check.Equal(Token, r.S.SydalorToken);
        Check.Equal("Morgan", r.S.SydalorAccountName);
        Check.True(r.S.SydalorLinkedViaConnect);
        Check.True(r.S.SydalorPlus, "the I-have-Sydalor+ setting follows premium");
        // At least two saves over the run; the exact number is deliberately not pinned.
        Check.True(r.Saves >= 2, "settings were saved");
        Check.Equal(1, r.CompletedCount);
        Check.Equal(1, r.Welcomes, "first sign-in: the welcome is needed");

        // Parses the recorded start request body and reads its name field, proving the chosen name
        // was sent to the server.
        var sentName = JsonDocument.Parse(r.Last("POST", "/api/connect/start").Body).RootElement.GetProperty("name").GetString();
        Check.Equal("Gaming rig", sentName);
        // The account read must carry the newly approved token as its bearer.
        Check.Equal(Token, r.Last("GET", "/api/me").Bearer);
        Check.Equal(1, r.OpenedCount, "still once");
        Check.Equal(0, r.Deletes);
        // States is filled from the Changed event, which can fire on worker threads, so reading it
        // takes the same lock as the handler.
        lock (r.States)
        {
            // A distinct-version count equal to the total count means no two published states
            // share a Version; the current state must also carry the highest one.
            Check.Equal(r.States.Count, r.States.Select(s => s.Version).Distinct().Count(), "every state has its own version");
            Check.Equal(done.Version, r.States.Max(s => s.Version), "the current state is the newest");
        }
    }

    [UnitTest]
    public static void The_welcome_is_asked_for_only_when_it_was_not_shown()
    {
        using var r = new Rig();
        // With the welcome already marked shown, WelcomeNeeded must stay silent while Completed
        // still fires once.
        r.S.SydalorWelcomeShown = true;
        SignInAndApprove(r);
        Check.Equal(SignInStatus.SignedIn, r.Session.Current.Status);
        Check.Equal(1, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
    }

    [UnitTest]
    public static void Plus_off_in_the_account_clears_the_setting()
    {
        using var r = new Rig();
        // The setting starts on; an account reply with premium inactive must switch it off, and
        // the state must report Plus false.
        r.S.SydalorPlus = true;
        r.Me = () => Json(System.Net.HttpStatusCode.OK, MeJson(false, "Morgan"));
        SignInAndApprove(r);
        Check.False(r.S.SydalorPlus);
        Check.False(r.Session.Current.Plus);
    }

    [UnitTest]
    public static void An_empty_username_from_the_poll_is_filled_from_the_account()
    {
        using var r = new Rig();
        // The approval carries an empty username, so the name can only come from the account read,
        // which answers with a different one.
        r.ApprovedBody = """{"token":"eup_abcdefghijklmnopqrstuvwxyz0123456789ABCD","username":"","server":"https://sydalor.pics"}""";
        r.Me = () => Json(System.Net.HttpStatusCode.OK, MeJson(true, "FromMe"));
        SignInAndApprove(r);
        Check.Equal("FromMe", r.S.SydalorAccountName);
        Check.Equal("FromMe", r.Session.Current.Username);
        Check.True(r.Session.Current.Verified);
    }

    [UnitTest]
    public static void A_failing_account_read_keeps_the_token_unverified()
    {
        // Three failing account reads: a 500, a 401 and a 200 whose body is not JSON. Each must
        // leave the sign-in complete but unverified, with the failed-check note set.
        var answers = new Func<HttpResponseMessage>[]
        {
            () => Json(System.Net.HttpStatusCode.InternalServerError, "{}"),
            () => Json(System.Net.HttpStatusCode.Unauthorized, """{"error":"nope"}"""),
            () => Json(System.Net.HttpStatusCode.OK, "not json"),
        };
        foreach (var me in answers)
        {
            // A fresh rig per answer; the using in the loop body disposes it at the end of each
            // iteration, restoring the shared statics before the next.
            using var r = new Rig();
            r.Me = me;
            SignInAndApprove(r);
            Check.Equal(SignInStatus.SignedIn, r.Session.Current.Status);
            Check.False(r.Session.Current.Verified);
            Check.True(r.Session.Current.AccountCheckFailed, "a failed check is remembered for the note");
            Check.Equal(Token, r.S.SydalorToken, "an /api/me failure never removes the token");
            // Without a readable account the stored name is the one from the approval reply.
            Check.Equal("Morgan", r.S.SydalorAccountName, "the name from the approval");
            Check.True(r.S.SydalorLinkedViaConnect);
            Check.Equal(0, r.Deletes);
            Check.Equal(1, r.CompletedCount);
        }
    }

    [UnitTest]
    public static void An_unexpected_error_after_the_token_is_stored_rests_signed_in_unverified_not_failed()
    {
        var calls = 0;
        // The third UI post fails as if the UI were gone; with the welcome already shown, the test
        // checks that exactly three posts happened and that the run still rests SignedIn,
        // unverified, with no failure and no revoke.
        using var r = new Rig(action => Interlocked.Increment(ref calls) == 3
            ? Task.FromException(new InvalidOperationException("the UI went away"))
            : InlineUi(action));
        r.S.SydalorWelcomeShown = true;
        SignInAndApprove(r);
        Check.Equal(3, calls);
        var state = r.Session.Current;
        Check.Equal(SignInStatus.SignedIn, state.Status, state.ToString());
        Check.Null(state.Failure);
        Check.False(state.Verified);
        Check.True(state.LinkedViaConnect);
        Check.False(r.Session.IsRunning, "the run is over, not stuck committed");
        Check.Equal(Token, r.S.SydalorToken);
        Check.Equal(0, r.Deletes, "a stored token is never revoked by an error");
    }

    [UnitTest]
    public static void Polling_that_backs_off_shows_retrying_and_clears_it_again()
    {
        using var r = new Rig();
        var polls = 0;
        // Polls 1 and 2 answer 500 with an HTML body, which should set Retrying; poll 3 answers
        // 202, which should clear it; later polls answer 202 until Approve, then the approval
        // body.
        r.Poll = () =>
        {
            var n = Interlocked.Increment(ref polls);
            if (n <= 2) return Json(System.Net.HttpStatusCode.InternalServerError, "<html>");
            if (n == 3) return Json(System.Net.HttpStatusCode.Accepted, "{}");
            if (!r.Approve) return Json(System.Net.HttpStatusCode.Accepted, "{}");
            return Json(System.Net.HttpStatusCode.OK, r.ApprovedBody);
        };
        r.Session.Start("PC");
        // True only once some published state had Retrying set, at least three polls went out, and
        // the current Waiting state no longer has it: the flag was raised and then cleared.
        r.WaitFor(() =>
        {
            lock (r.States)
            {
                return r.States.Any(s => s.Retrying) && polls >= 3
                    && !r.Session.Current.Retrying && r.Session.Current.Status == SignInStatus.Waiting;
            }
        }, "retrying and then not");
        r.Approve = true;
        r.Idle();
        Check.Equal(SignInStatus.SignedIn, r.Session.Current.Status);
    }

    [UnitTest]
    public static void Start_is_refused_without_a_request_when_cloud_sharing_is_off()
    {
        using var r = new Rig();
        // With sharing off Start fails synchronously: Current is already Failed when Start
        // returns, and Total stays 0 even after the run is idle.
        r.S.CloudSharingEnabled = false;
        r.Session.Start("PC");
        Check.Equal(SignInStatus.Failed, r.Session.Current.Status);
        Check.Equal(SignInFailure.CloudSharingOff, r.Session.Current.Failure);
        Check.False(r.Session.IsRunning);
        r.Idle();
        Check.Equal(0, r.Total, "no request");
        Check.Equal(0, r.OpenedCount);
    }

    [UnitTest]
    public static void A_dev_instance_without_dev_token_refuses_and_with_it_names_the_token_dev()
    {
        using (var r = new Rig())
        {
            // A dev instance that does not keep its token refuses at Start, with a message naming
            // the --dev-token switch, and sends nothing.
            r.Session.IsDevInstance = () => true;
            r.Session.DevKeepsToken = () => false;
            r.Session.Start("My PC");
            Check.Equal(SignInFailure.DevInstanceNeedsToken, r.Session.Current.Failure);
            Check.Contains(r.Session.Current.Message, "--dev-token");
            r.Idle();
            Check.Equal(0, r.Total, "no request");
        }

        // Names for a dev instance that keeps its token: the suffix is added unless the name
        // already ends in it, in any letter case. A 60-character name is cut to 36 characters so
        // that with the four-character suffix it is 40, the maximum checked below. The empty name
        // has no fixed expectation; only the suffix and length rules are checked for it.
        var cases = new (string Name, string? Expected)[]
        {
            ("My PC", "My PC-dev"),
            ("PC-dev", "PC-dev"),
            ("PC-DEV", "PC-DEV"),
            (new string('x', 60), new string('x', 36) + "-dev"),
            ("", null),
        };
        foreach (var (name, expected) in cases)
        {
            using var r = new Rig();
            r.Session.IsDevInstance = () => true;
            r.Session.DevKeepsToken = () => true;
            r.Session.Start(name);
            r.WaitWaiting();
            var sent = JsonDocument.Parse(r.Last("POST", "/api/connect/start").Body).RootElement.GetProperty("name").GetString()!;
            Check.True(sent.EndsWith("-dev", StringComparison.OrdinalIgnoreCase), $"'{name}' -> '{sent}'");
            Check.True(sent.Length <= 40);
            if (expected != null) Check.Equal(expected, sent);
            // The name actually sent is also the one saved as the token name.
            Check.Equal(sent, r.S.SydalorTokenName);
        }

        using (var r = new Rig())
        {
            // A normal instance sends and saves the name unchanged.
            r.Session.Start("My PC");
            r.WaitWaiting();
            Check.Equal("My PC", r.S.SydalorTokenName);
        }
    }

    [UnitTest]
    public static void Start_while_signed_in_via_connect_is_refused_without_a_request_but_a_pasted_token_does_not_block()
    {
        using (var r = Linked(true))
        {
            // A Connect-linked token blocks a new Start synchronously with AlreadySignedIn and no
            // request; a pasted token does not, and the start request goes out.
            r.Session.Start("Another name");
            var state = r.Session.Current;
            Check.Equal(SignInStatus.Failed, state.Status);
            Check.Equal(SignInFailure.AlreadySignedIn, state.Failure);
            Check.Contains(state.Message, "sign out first");
            Check.False(r.Session.IsRunning);
            r.Idle();
            Check.Equal(0, r.Total, "no request");
            Check.Equal(0, r.OpenedCount);
            Check.Equal(Token, r.S.SydalorToken, "the token is untouched");
            Check.Equal("Gaming rig", r.S.SydalorTokenName, "a refused start does not rename the linked token");
        }
        using (var r = Linked(false))
        {
            r.Session.Start("PC");
            r.WaitWaiting();
            Check.Equal(1, r.Count("POST", "/api/connect/start"), "a pasted token is no sign-in: allowed");
        }
    }

    [UnitTest]
    public static void A_failed_state_still_carries_the_resting_account()
    {
        using (var r = Linked(true))
        {
            // Even a refused Start's Failed state reports the token at rest: present, linked via
            // Connect, with its stored username.
            r.Session.Start("PC");
            var state = r.Session.Current;
            Check.Equal(SignInStatus.Failed, state.Status);
            Check.True(state.HasToken);
            Check.True(state.LinkedViaConnect);
            Check.Equal("Morgan", state.Username);
        }
        using (var r = Linked(false))
        {
            // A 400 with an Unknown app error at start maps to Unsupported; the failed state still
            // reports the pasted token but no username and no Connect link.
            r.StartReply = _ => Json(System.Net.HttpStatusCode.BadRequest, """{"error":"Unknown app"}""");
            r.Session.Start("PC");
            r.Idle();
            var state = r.Session.Current;
            Check.Equal(SignInFailure.Unsupported, state.Failure);
            Check.True(state.HasToken, "the pasted token is still there");
            Check.False(state.LinkedViaConnect);
            Check.Null(state.Username);
        }
    }

    [UnitTest]
    public static void An_older_sydalor_is_reported_as_unsupported()
    {
        using var r = new Rig();
        // The same 400 on a fresh rig: no browser opens and nothing is stored.
        r.StartReply = _ => Json(System.Net.HttpStatusCode.BadRequest, """{"error":"Unknown app"}""");
        r.Session.Start("PC");
        r.Idle();
        Check.Equal(SignInStatus.Failed, r.Session.Current.Status);
        Check.Equal(SignInFailure.Unsupported, r.Session.Current.Failure);
        Check.False(r.Session.Current.HasToken);
        Check.Equal(0, r.OpenedCount, "no browser");
        Check.Null(r.S.SydalorToken);
    }

    [UnitTest]
    public static void Other_failures_end_in_failed_with_their_reason()
    {
        using var r = new Rig();
        // A 410 poll answer maps to Expired. The rig is then reused for a second Start, since the
        // failed run is idle, and a 403 with a cancelled error maps to Denied.
        r.Poll = () => Json(System.Net.HttpStatusCode.Gone, """{"error":"expired"}""");
        r.Session.Start("PC");
        r.Idle();
        Check.Equal(SignInFailure.Expired, r.Session.Current.Failure);

        r.Poll = () => Json(System.Net.HttpStatusCode.Forbidden, """{"error":"cancelled"}""");
        r.Session.Start("PC");
        r.Idle();
        Check.Equal(SignInFailure.Denied, r.Session.Current.Failure);
    }

    [UnitTest]
    public static void Cancel_while_waiting_returns_to_signed_out_and_stops_polling()
    {
        using var r = new Rig();
        r.Session.Start("PC");
        r.WaitWaiting();
        // Cancel takes effect synchronously: the state is SignedOut and the run stopped before the
        // next line, and OpenApprovePageAgain returns false because no code is left.
        r.Session.Cancel();
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.False(r.Session.IsRunning);
        Check.False(r.Session.OpenApprovePageAgain(), "nothing to reopen");
        r.Idle();
        // Polls is sampled only once the run is idle; setting Approve afterwards must not produce
        // another poll, proving polling stopped rather than paused.
        var polls = r.Polls;
        r.Approve = true;
        r.Idle();
        Check.Equal(polls, r.Polls, "no poll after the cancel was answered");
        Check.Equal(0, r.Deletes, "no token was ever received, so there is nothing to revoke");
        Check.Null(r.S.SydalorToken);
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.Equal(0, r.CompletedCount);
    }

    [UnitTest]
    public static void An_approval_read_just_before_a_cancel_is_revoked_exactly_once_and_not_stored()
    {
        using var r = new Rig();
        // The run is parked after reading the approval but before storing it. The cancel then
        // meets a token that exists only in memory: it must be revoked once, never stored and
        // never used for an account read.
        var hold = HoldAtCommit(r);
        r.Session.Cancel();
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        hold.Release();
        r.Idle();
        Check.Null(r.S.SydalorToken, "not stored");
        Check.Equal(1, r.Deletes, "revoked exactly once");
        // The revoke's bearer is exactly the approved token.
        Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer, "the token that was approved");
        Check.Equal(0, r.Count("GET", "/api/me"));
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.Null(r.Session.Current.RemoteCleanupName, "the revoke worked");
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
    }

    [UnitTest]
    public static void Cancel_with_an_earlier_pasted_token_keeps_it()
    {
        using var r = Linked(false);
        r.Session.Start("PC");
        r.WaitWaiting();
        // The cancel ends the run but leaves the earlier pasted token, and its not-via-Connect
        // flag, as they were.
        r.Session.Cancel();
        var state = r.Session.Current;
        Check.Equal(SignInStatus.SignedOut, state.Status, "a pasted token is not a sign-in");
        Check.True(state.HasToken);
        Check.Equal(Token, r.S.SydalorToken, "Cancel never removes a token");
        Check.False(r.S.SydalorLinkedViaConnect);
    }

    [UnitTest]
    public static void Turning_the_kill_switch_off_mid_wait_stops_it()
    {
        using var r = new Rig();
        r.Session.Start("PC");
        r.WaitWaiting();
        r.S.CloudSharingEnabled = false;
        // The setting is cleared and the stop is called; after that Total stays fixed even when
        // Approve is set, so no request of any kind goes out.
        r.Session.StopForCloudSharingOff();
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.False(r.Session.IsRunning);
        r.Idle();
        var total = r.Total;
        r.Approve = true;
        r.Idle();
        Check.Equal(total, r.Total, "nothing more is sent");
        Check.Null(r.S.SydalorToken);
    }

    [UnitTest]
    public static void An_approval_that_arrives_with_the_kill_switch_off_is_revoked_not_stored()
    {
        using var r = new Rig();
        r.Session.Start("PC");
        r.WaitWaiting();
        // The replacement poll script turns the kill switch off inside the approving reply, so the
        // approval is read while sharing is already off.
        r.Poll = () =>
        {
            r.S.CloudSharingEnabled = false;
            return Json(System.Net.HttpStatusCode.OK, r.ApprovedBody);
        };
        r.Idle();
        Check.Equal(1, r.Deletes, "the intended exception to the kill switch: one revoke of the unstored token");
        Check.Null(r.S.SydalorToken, "not stored");
        Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer, "the new token was revoked");
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
        Check.Equal(0, r.Count("GET", "/api/me"));
    }

    [UnitTest]
    public static void The_kill_switch_at_the_commit_point_revokes_the_approval_once()
    {
        using var r = new Rig();
        var hold = HoldAtCommit(r);
        // Sharing goes off while the run is parked at the commit point; after Release the held
        // approval is revoked once, nothing is stored, no account read is sent and no completion
        // fires.
        r.S.CloudSharingEnabled = false;
        r.Session.StopForCloudSharingOff();
        hold.Release();
        r.Idle();
        Check.Null(r.S.SydalorToken);
        Check.Equal(1, r.Deletes);
        Check.Equal(0, r.Count("GET", "/api/me"));
        Check.Equal(0, r.CompletedCount);
    }

    [UnitTest]
    public static void Sharing_off_after_the_commit_sends_no_account_read_and_after_the_read_fires_no_completion()
    {
        // hop chooses which UI post turns sharing off. Off after the second post, the account read
        // is never sent and the state stays unverified. Off after the third, one /api/me goes out,
        // yet Completed and WelcomeNeeded still do not fire. In both cases the token stays stored
        // and the state rests SignedIn.
        foreach (var hop in new[] { 2, 3 })
        {
            var calls = 0;
            // The callback needs the rig's settings before the using variable is assigned, so it
            // reaches them through this captured local.
            Rig? rig = null;
            using var r = rig = new Rig(action =>
            {
                var task = InlineUi(action);
                if (Interlocked.Increment(ref calls) == hop) rig!.S.CloudSharingEnabled = false;
                return task;
            });
            SignInAndApprove(r);
            Check.Equal(Token, r.S.SydalorToken, $"stored ({hop})");
            Check.Equal(hop == 2 ? 0 : 1, r.Count("GET", "/api/me"), $"the account is read only while sharing is on ({hop})");
            Check.Equal(0, r.CompletedCount, $"no completion with sharing off ({hop})");
            Check.Equal(0, r.Welcomes);
            var state = r.Session.Current;
            Check.Equal(SignInStatus.SignedIn, state.Status);
            Check.False(r.Session.IsRunning);
            if (hop == 2) Check.False(state.Verified);
        }
    }

    [UnitTest]
    public static void A_cancel_that_lands_while_the_approving_poll_answer_is_in_flight_drops_the_answer_unread()
    {
        using var r = new Rig();
        r.Session.Start("PC");
        r.WaitWaiting();
        var answered = 0;
        // The poll script cancels the session inside the request and then returns an approving
        // answer. That answer arrives after the cancel and must be dropped without being parsed,
        // so no token exists and nothing is revoked.
        r.Poll = () =>
        {
            Interlocked.Increment(ref answered);
            r.Session.Cancel();
            return Json(System.Net.HttpStatusCode.OK, r.ApprovedBody);
        };
        // Waits until the handler has run before Idle, so the in-flight poll has really been
        // answered when the checks begin.
        r.WaitFor(() => Volatile.Read(ref answered) >= 1, "the poll");
        r.Idle();
        Check.Equal(1, answered, "one approving answer, then no more polls");
        Check.Null(r.S.SydalorToken, "not stored");
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.Equal(0, r.Deletes, "the answer was never read, so no token to revoke");
        Check.Equal(0, r.Count("GET", "/api/me"));
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
    }

    [UnitTest]
    public static void Saving_a_token_by_hand_mid_wait_stops_it_and_keeps_the_hand_saved_token()
    {
        using var r = new Rig();
        r.Session.Start("PC");
        r.WaitWaiting();
        // SaveManualToken ends the wait synchronously; the later Approve finds no running poll, so
        // the hand-saved token stays, not marked as Connect-linked, and nothing is revoked.
        r.Session.SaveManualToken(Manual);
        var state = r.Session.Current;
        Check.Equal(SignInStatus.SignedOut, state.Status, "a pasted token is not a sign-in");
        Check.True(state.HasToken);
        Check.False(r.Session.IsRunning);
        r.Approve = true;
        r.Idle();
        Check.Equal(Manual, r.S.SydalorToken);
        Check.False(r.S.SydalorLinkedViaConnect);
        Check.Equal(0, r.Deletes, "nothing was approved and the old token was not a Connect one");
        Check.Equal(0, r.CompletedCount);
    }

    [UnitTest]
    public static void A_hand_saved_token_while_the_approval_is_held_wins_and_the_approval_is_revoked_once()
    {
        using var r = new Rig();
        var hold = HoldAtCommit(r);
        // The hand-saved token lands while the approval is parked. After Release the pasted token
        // must win and the parked Connect token must be revoked once, and never the pasted one.
        r.Session.SaveManualToken(Manual);
        hold.Release();
        r.Idle();
        Check.Equal(Manual, r.S.SydalorToken, "the pasted token is kept");
        Check.False(r.S.SydalorLinkedViaConnect);
        Check.Null(r.S.SydalorAccountName);
        Check.Equal(1, r.Deletes, "exactly one revoke");
        Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer, "of the Connect token, never the pasted one");
        Check.Equal(0, r.Count("GET", "/api/me"));
        var state = r.Session.Current;
        Check.Equal(SignInStatus.SignedOut, state.Status);
        Check.True(state.HasToken);
        Check.False(state.LinkedViaConnect);
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
    }

    [UnitTest]
    public static void A_hand_saved_token_while_the_account_is_read_replaces_and_revokes_the_connect_token()
    {
        using var r = new Rig();
        // HoldMe parks the account read, so once MeEntered is set the Connect token is already
        // committed; the hand-saved token must then cancel that read, replace the token and revoke
        // the Connect one once.
        r.HoldMe();
        r.Session.Start("PC");
        r.WaitWaiting();
        r.Approve = true;
        Check.True(r.MeEntered.Wait(Limit), "the account read started");
        Check.Equal(Token, r.S.SydalorToken, "committed");
        r.Session.SaveManualToken(Manual);
        r.Idle();
        Check.True(r.MeCancelled, "the account read was cancelled");
        Check.Equal(Manual, r.S.SydalorToken);
        Check.Null(r.S.SydalorAccountName);
        Check.False(r.S.SydalorLinkedViaConnect);
        Check.Equal(1, r.Deletes, "the replaced Connect token is this app's own: revoked once");
        Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer);
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status, "not stuck on Starting");
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
    }

    [UnitTest]
    public static void A_second_start_cancels_the_first()
    {
        using var r = new Rig();
        // The welcome is marked shown so only the completion count matters for the two runs.
        r.S.SydalorWelcomeShown = true;
        r.Session.Start("First");
        r.WaitWaiting();
        r.WaitOpened(1);
        Check.Equal(Code1, r.Session.Current.Code);
        // A second Start while the first is waiting supersedes it: the next start request receives
        // Code2, a second page opens, and the second name is saved.
        r.Session.Start("Second");
        r.WaitFor(() => r.Session.Current.Status == SignInStatus.Waiting && r.Session.Current.Code == Code2, "the second code");
        r.WaitOpened(2);
        Check.Equal(2, r.StartCalls);
        Check.Equal(2, r.OpenedCount);
        Check.Equal("https://sydalor.pics/connect?code=AB2C-DE9G", r.Opened[1].AbsoluteUri);
        Check.Equal("Second", r.S.SydalorTokenName);
        r.Approve = true;
        r.Idle();
        Check.Equal(SignInStatus.SignedIn, r.Session.Current.Status);
        Check.Equal(1, r.CompletedCount, "one sign-in, not two");
        Check.Equal(Token, r.S.SydalorToken);
        Check.Equal(2, r.OpenedCount, "the first never opened again");
        lock (r.States)
        {
            // From the first state carrying Code2 onward, no published state may carry Code1
            // again.
            var second = r.States.FindIndex(s => s.Code == Code2);
            Check.False(r.States.Skip(second).Any(s => s.Code == Code1), "the first never came back");
        }
    }

    [UnitTest]
    public static void Shutdown_stops_the_wait_without_touching_the_token()
    {
        using var r = Linked(false, Manual);
        r.Session.Start("PC");
        r.WaitWaiting();
        // Shutdown ends the wait and publishes SignedOut, but the pasted token stays and nothing
        // more is sent even when Approve is set afterwards.
        r.Session.Shutdown();
        Check.False(r.Session.IsRunning);
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status, "no stale code left on screen");
        r.Idle();
        var total = r.Total;
        r.Approve = true;
        r.Idle();
        Check.Equal(total, r.Total);
        Check.Equal(Manual, r.S.SydalorToken);
        Check.Equal(0, r.CompletedCount);
    }

    [UnitTest]
    public static void Shutdown_at_the_commit_point_stores_nothing_and_revokes_once()
    {
        using var r = new Rig();
        var hold = HoldAtCommit(r);
        // Shutdown while the run is parked at the commit point: after Release nothing is stored,
        // the approval is revoked once and no completion fires.
        r.Session.Shutdown();
        hold.Release();
        r.Idle();
        Check.Null(r.S.SydalorToken);
        Check.Equal(1, r.Deletes);
        Check.Equal(0, r.CompletedCount);
    }

    // --- tokens by hand, revokes and cleanup ---------------------------------------------------

    [UnitTest]
    public static void Replacing_or_clearing_a_connected_token_by_hand_revokes_it_once_and_a_pasted_one_never()
    {
        // Manual, null and the empty string each replace or clear a Connect token. The new state
        // is published even though no run is active (its Version grows), rests SignedOut, and
        // reports a token only for a non-empty value. The old token is revoked once, and an empty
        // string ends up stored as null.
        foreach (var token in new[] { Manual, null, "" })
        {
            using var r = Linked(true);
            Check.Equal(SignInStatus.SignedIn, r.Session.Current.Status);
            var before = r.Session.Current.Version;
            r.Session.SaveManualToken(token);
            var state = r.Session.Current;
            Check.True(state.Version > before, "the resting state is published even with no sign-in running");
            Check.Equal(SignInStatus.SignedOut, state.Status, "no stale SignedIn after the paste");
            Check.Equal(!string.IsNullOrEmpty(token), state.HasToken);
            r.Idle();
            Check.Equal(1, r.Deletes, $"the old Connect token, once ('{token}')");
            Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer);
            Check.Equal(string.IsNullOrEmpty(token) ? null : token, r.S.SydalorToken);
            Check.True(r.Saves >= 1);
        }

        // Replacing or clearing a pasted token sends no request at all.
        foreach (var token in new[] { Manual, null })
        {
            using var r = Linked(false);
            r.Session.SaveManualToken(token);
            r.Idle();
            Check.Equal(0, r.Total, $"a pasted token is not ours to revoke ('{token}')");
            Check.Equal(token, r.S.SydalorToken);
        }

        using (var r = Linked(true))
        {
            // Saving the very same Connect token again is no change: no revoke, and the token
            // stays linked.
            r.Session.SaveManualToken(Token);
            r.Idle();
            Check.Equal(0, r.Deletes);
            Check.Equal(Token, r.S.SydalorToken);
            Check.True(r.S.SydalorLinkedViaConnect);
        }
    }

    [UnitTest]
    public static void A_revoke_that_does_not_work_asks_for_cleanup_on_the_website()
    {
        // Revoke answers that count as not done: a 500, a 404, a 403 without the signedOut or
        // banned flags, and a thrown network error.
        var failing = new (string Name, Func<HttpResponseMessage> Reply)[]
        {
            ("500", () => Json(System.Net.HttpStatusCode.InternalServerError, "{}")),
            ("404 older Sydalor", () => Json(System.Net.HttpStatusCode.NotFound, """{"error":"Not found"}""")),
            ("403 token scope", () => Json(System.Net.HttpStatusCode.Forbidden, """{"error":"This app connection can't do that"}""")),
            ("offline", () => throw new HttpRequestException("no route")),
        };
        foreach (var (name, reply) in failing)
        {
            using var r = Linked(true);
            r.Delete = reply;
            r.Session.SaveManualToken(Manual);
            r.Idle();
            Check.Equal(1, r.Deletes, name);
            // A failed revoke sets RemoteCleanupName to the stored token name and raises
            // RemoteCleanupNeeded once with it; the new token is stored anyway, and
            // DismissRemoteCleanup clears the note.
            Check.Equal("Gaming rig", r.Session.Current.RemoteCleanupName, name);
            lock (r.Cleanups) Check.Equal(new[] { "Gaming rig" }, r.Cleanups.ToArray(), name);
            Check.Equal(Manual, r.S.SydalorToken, name);
            r.Session.DismissRemoteCleanup();
            Check.Null(r.Session.Current.RemoteCleanupName, name);
        }

        // Answers that count as revoked: a 204, a 401, and a 403 whose JSON sets signedOut or
        // banned to true; none of them asks for cleanup.
        var revoked = new (string Name, Func<HttpResponseMessage> Reply)[]
        {
            ("204", () => new HttpResponseMessage(System.Net.HttpStatusCode.NoContent)),
            ("401", () => Json(System.Net.HttpStatusCode.Unauthorized, "{}")),
            ("403 signedOut", () => Json(System.Net.HttpStatusCode.Forbidden, """{"error":"You left the server","signedOut":true}""")),
            ("403 banned", () => Json(System.Net.HttpStatusCode.Forbidden, """{"error":"Your account has been suspended","banned":true}""")),
        };
        foreach (var (name, reply) in revoked)
        {
            using var r = Linked(true);
            r.Delete = reply;
            r.Session.SaveManualToken(Manual);
            r.Idle();
            Check.Equal(1, r.Deletes, name);
            Check.Null(r.Session.Current.RemoteCleanupName, name + " counts as revoked");
            lock (r.Cleanups) Check.Equal(0, r.Cleanups.Count, name);
        }
    }

    [UnitTest]
    public static void An_unstored_approval_whose_revoke_fails_asks_for_cleanup_under_the_sign_in_name()
    {
        using var r = new Rig();
        // A 404 revoke after a cancel at the commit point asks for cleanup under the name passed
        // to Start, while the state rests SignedOut.
        r.Delete = () => Json(System.Net.HttpStatusCode.NotFound, "{}");
        var hold = HoldAtCommit(r);
        r.Session.Cancel();
        hold.Release();
        r.Idle();
        Check.Equal(1, r.Deletes);
        Check.Equal("PC", r.Session.Current.RemoteCleanupName);
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
    }

    [UnitTest]
    public static void Sydalor_revoke_answers_403_by_what_the_server_says()
    {
        static bool? Revoke(System.Net.HttpStatusCode code, string body)
        {
            // Swaps the client's static HttpClient for one answering with the given status and
            // body, and restores the old one in finally, so a failing check cannot leak this
            // handler into the next call.
            var old = SydalorClient.HttpOverride;
            SydalorClient.HttpOverride = new HttpClient(new FuncHandler(_ => Json(code, body)));
            try
            {
                // Task.Run followed by GetResult runs the async call on the thread pool, so the
                // blocking wait cannot deadlock on a synchronization context of the test thread.
                return Task.Run(() => SydalorConnect.RevokeSelfAsync(Token, CancellationToken.None)).GetAwaiter().GetResult();
            }
            finally
            {
                SydalorClient.HttpOverride = old;
            }
        }

        // Only a 403 whose body is a JSON object with signedOut or banned set to the JSON literal
        // true yields true. A string "true", false flags, a JSON array, HTML, an empty body, or
        // the same flag on a 500 all yield false.
        Check.Equal<bool?>(true, Revoke(System.Net.HttpStatusCode.Forbidden, """{"error":"You are no longer a member","signedOut":true}"""), "membership lost: access already revoked");
        Check.Equal<bool?>(true, Revoke(System.Net.HttpStatusCode.Forbidden, """{"error":"Your account has been suspended","banned":true}"""), "banned: access already revoked");
        Check.Equal<bool?>(false, Revoke(System.Net.HttpStatusCode.Forbidden, """{"error":"This app connection can't do that"}"""), "a token scope without the route");
        Check.Equal<bool?>(false, Revoke(System.Net.HttpStatusCode.Forbidden, """{"error":"x","signedOut":false,"banned":false}"""));
        Check.Equal<bool?>(false, Revoke(System.Net.HttpStatusCode.Forbidden, """{"error":"x","signedOut":"true"}"""), "only a JSON true counts");
        Check.Equal<bool?>(false, Revoke(System.Net.HttpStatusCode.Forbidden, """[{"signedOut":true}]"""));
        Check.Equal<bool?>(false, Revoke(System.Net.HttpStatusCode.Forbidden, "<html>signedOut: true</html>"), "a challenge page");
        Check.Equal<bool?>(false, Revoke(System.Net.HttpStatusCode.Forbidden, ""));
        Check.Equal<bool?>(false, Revoke(System.Net.HttpStatusCode.InternalServerError, """{"signedOut":true}"""), "only on a 403");
    }

    // --- the browser -----------------------------------------------------------------------------

    [UnitTest]
    public static void The_page_can_be_opened_again_and_only_the_connect_page_ever_reaches_the_opener()
    {
        using var r = new Rig();
        r.Session.Start("PC");
        r.WaitWaiting();
        r.WaitOpened(1);
        // Start opened the page once and each OpenApprovePageAgain opens it again, three openings
        // in all, every one the same locally built approve URL.
        Check.True(r.Session.OpenApprovePageAgain());
        Check.True(r.Session.OpenApprovePageAgain());
        Check.Equal(3, r.OpenedCount);
        lock (r.Opened)
        {
            Check.True(r.Opened.All(u => u.AbsoluteUri == "https://sydalor.pics/connect?code=AB2C-DE9F"), string.Join(" ", r.Opened.Select(u => u.AbsoluteUri)));
            Check.True(r.Opened.All(SydalorSignInSession.IsApproveUri));
        }
        // Accepted: https, a host matched without regard to case, and the path /connect with or
        // without a query. Refused below: plain http, other hosts, subdomains, look-alike hosts,
        // user info in or around the authority, a non-default port, other paths including
        // /connect/x, and non-web schemes. A null and a relative URI are refused too.
        Check.True(SydalorSignInSession.IsApproveUri(new Uri("https://sydalor.pics/connect?code=AB2C-DE9F")));
        Check.True(SydalorSignInSession.IsApproveUri(new Uri("https://SYDALOR.pics/connect")));
        var refused = new[]
        {
            "http://sydalor.pics/connect?code=AB2C-DE9F",
            "https://evil.example/connect?code=AB2C-DE9F",
            "https://v.sydalor.pics/connect",
            "https://sydalor.pics.evil.example/connect",
            "https://sydalor.pics@evil.example/connect",
            "https://user:pw@sydalor.pics/connect",
            "https://sydalor.pics:8443/connect",
            "https://sydalor.pics/",
            "https://sydalor.pics/connect/x",
            "https://sydalor.pics/other?x=/connect",
            "file:///C:/Windows/System32/calc.exe",
            "ms-msdt:/id",
            "javascript:alert(1)",
        };
        foreach (var url in refused)
            Check.False(SydalorSignInSession.IsApproveUri(new Uri(url)), url);
        Check.False(SydalorSignInSession.IsApproveUri(null));
        Check.False(SydalorSignInSession.IsApproveUri(new Uri("/connect", UriKind.Relative)));
    }

    [UnitTest]
    public static void The_browser_opens_on_the_ui_runner_and_not_after_a_cancel()
    {
        var queue = new List<(Action Action, TaskCompletionSource Done)>();

        // Records the UI action instead of running it and returns a task that completes only when
        // RunQueued runs it, so the session's opener waits as it would on a busy UI thread.
        Task Queue(Action action)
        {
            // Asynchronous continuations keep SetResult from running the session's continuation
            // inline inside RunQueued.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (queue) queue.Add((action, done));
            return done.Task;
        }

        void RunQueued()
        {
            (Action Action, TaskCompletionSource Done)[] items;
            // The items are taken and the queue cleared under the lock, then run outside it, so an
            // action that queues more work neither deadlocks nor changes the list being iterated.
            lock (queue)
            {
                items = queue.ToArray();
                queue.Clear();
            }
            foreach (var (action, done) in items)
            {
                action();
                done.SetResult();
            }
        }

        bool OneQueued()
        {
            lock (queue) return queue.Count == 1;
        }

        using var r = new Rig(Queue);
        r.Session.Start("PC");
        r.WaitWaiting();
        // The opener is queued but not yet run, so nothing has been opened from the worker thread.
        r.WaitFor(OneQueued, "the opener queued for the UI");
        Check.Equal(0, r.OpenedCount, "not opened from the worker");
        // The cancel lands before the queued opener runs; when it finally runs it must find the
        // run gone and open nothing, and no poll has been sent.
        r.Session.Cancel();
        RunQueued();
        r.Idle();
        Check.Equal(0, r.OpenedCount, "the browser is not opened for a cancelled sign-in");
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.Equal(0, r.Polls);

        // A new Start afterwards works normally, and running the queue opens exactly one page.
        r.Session.Start("PC");
        r.WaitWaiting();
        r.WaitFor(OneQueued, "the opener queued again");
        RunQueued();
        Check.Equal(1, r.OpenedCount);
    }

    [UnitTest]
    public static void A_failing_browser_does_not_stop_the_sign_in()
    {
        using var r = new Rig();
        // A second session on the rig's settings whose opener always throws: the run must still
        // reach Waiting, and OpenApprovePageAgain still returns true. The explicit Shutdown and
        // idle wait end this extra session, which the rig's Dispose does not know about.
        var session = new SydalorSignInSession(r.S, _ => throw new InvalidOperationException("no browser"), () => { }, null)
        {
            IsDevInstance = () => false,
            DevKeepsToken = () => false,
        };
        session.Start("PC");
        r.WaitFor(() => session.Current.Status == SignInStatus.Waiting, "waiting");
        Check.True(session.OpenApprovePageAgain());
        Check.Equal(SignInStatus.Waiting, session.Current.Status);
        session.Shutdown();
        Check.True(session.WhenIdleAsync().Wait(Limit));
    }

    // --- signing out -----------------------------------------------------------------------------

    [UnitTest]
    public static void Signing_out_of_a_connected_account_revokes_and_clears_but_keeps_consent()
    {
        using var r = Linked(true);
        // A second session built over the linked settings starts in SignedIn straight from what is
        // stored, with no run; its save callback counts into the rig's Saves.
        var session = new SydalorSignInSession(r.S, _ => { }, () => r.Saves++, null)
        {
            IsDevInstance = () => false,
            DevKeepsToken = () => false,
        };
        Check.Equal(SignInStatus.SignedIn, session.Current.Status, "a connected token is the resting SignedIn state");
        // Sign-out revokes with the stored token and clears the token, the name and the link flag,
        // but leaves SydalorConsent and ScreenshotUpload on.
        var result = session.SignOutAsync().GetAwaiter().GetResult();
        Check.Equal(SignOutResult.Revoked, result);
        Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer);
        Check.Null(r.S.SydalorToken);
        Check.Null(r.S.SydalorAccountName);
        Check.False(r.S.SydalorLinkedViaConnect);
        Check.True(r.S.SydalorConsent, "D8: consent stays");
        Check.True(r.S.ScreenshotUpload);
        Check.Equal(SignInStatus.SignedOut, session.Current.Status);
        Check.Null(session.Current.RemoteCleanupName);
        Check.True(r.Saves >= 1);
    }

    [UnitTest]
    public static void Signing_out_where_sydalor_cannot_revoke_still_clears_the_token_and_asks_for_cleanup()
    {
        using var r = Linked(true);
        // A 404 revoke returns NotSupportedDisconnectOnWebsite; the token is cleared anyway and a
        // cleanup note names the stored token.
        r.Delete = () => Json(System.Net.HttpStatusCode.NotFound, """{"error":"Not found"}""");
        Check.Equal(SignOutResult.NotSupportedDisconnectOnWebsite, r.Session.SignOutAsync().GetAwaiter().GetResult());
        Check.Null(r.S.SydalorToken);
        Check.True(r.S.SydalorConsent);
        Check.Equal("Gaming rig", r.Session.Current.RemoteCleanupName);
    }

    [UnitTest]
    public static void Signing_out_with_a_token_sydalor_already_dropped_counts_as_revoked()
    {
        // A 401, or a 403 with signedOut true, means the server no longer honours the token, so
        // sign-out reports Revoked and asks for no cleanup.
        var answers = new Func<HttpResponseMessage>[]
        {
            () => Json(System.Net.HttpStatusCode.Unauthorized, "{}"),
            () => Json(System.Net.HttpStatusCode.Forbidden, """{"error":"gone","signedOut":true}"""),
        };
        foreach (var reply in answers)
        {
            using var r = Linked(true);
            r.Delete = reply;
            Check.Equal(SignOutResult.Revoked, r.Session.SignOutAsync().GetAwaiter().GetResult());
            Check.Null(r.S.SydalorToken);
            Check.Null(r.Session.Current.RemoteCleanupName);
        }
    }

    [UnitTest]
    public static void Signing_out_offline_or_on_an_error_still_clears_the_token()
    {
        // A network error, a 500 or a 403 without the flags gives FailedButSignedOutLocally: the
        // token is cleared, consent kept, and cleanup requested under the stored token name.
        var answers = new Func<HttpResponseMessage>[]
        {
            () => throw new HttpRequestException("no route"),
            () => Json(System.Net.HttpStatusCode.InternalServerError, "{}"),
            () => Json(System.Net.HttpStatusCode.Forbidden, """{"error":"This app connection can't do that"}"""),
        };
        foreach (var reply in answers)
        {
            using var r = Linked(true);
            r.Delete = reply;
            Check.Equal(SignOutResult.FailedButSignedOutLocally, r.Session.SignOutAsync().GetAwaiter().GetResult());
            Check.Null(r.S.SydalorToken);
            Check.True(r.S.SydalorConsent);
            Check.Equal("Gaming rig", r.Session.Current.RemoteCleanupName);
        }
    }

    [UnitTest]
    public static void Signing_out_of_a_pasted_token_asks_sydalor_nothing()
    {
        using var r = Linked(false);
        // A pasted token is cleared without any request and reported as Manual.
        Check.Equal(SignOutResult.Manual, r.Session.SignOutAsync().GetAwaiter().GetResult());
        Check.Equal(0, r.Total, "no request");
        Check.Null(r.S.SydalorToken);
        Check.True(r.S.SydalorConsent);
    }

    [UnitTest]
    public static void Signing_out_with_no_token_does_nothing_and_stops_a_wait()
    {
        using var r = new Rig();
        // With no token, SignOutAsync reports NotSignedIn; called during a wait, it stops the run
        // and nothing more is sent even after Approve.
        Check.Equal(SignOutResult.NotSignedIn, r.Session.SignOutAsync().GetAwaiter().GetResult());
        r.Session.Start("PC");
        r.WaitWaiting();
        r.Session.SignOutAsync().GetAwaiter().GetResult();
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        r.Idle();
        var total = r.Total;
        r.Approve = true;
        r.Idle();
        Check.Equal(total, r.Total);
        Check.Null(r.S.SydalorToken);
    }

    [UnitTest]
    public static void Signing_out_while_the_account_is_read_leaves_no_signed_in_behind()
    {
        using var r = new Rig();
        r.HoldMe();
        r.Session.Start("PC");
        r.WaitWaiting();
        r.Approve = true;
        Check.True(r.MeEntered.Wait(Limit), "the account read started");
        // The sign-out lands while the account read is parked. The version read right after it
        // must stay the current one, and no state, in particular no SignedIn, may be published
        // after or during it.
        Check.Equal(SignOutResult.Revoked, r.Session.SignOutAsync().GetAwaiter().GetResult());
        var signedOut = r.Session.Current.Version;
        r.Idle();
        Check.True(r.MeCancelled, "the account read was cancelled");
        Check.Equal(SignInStatus.SignedOut, r.Session.Current.Status);
        Check.Equal(signedOut, r.Session.Current.Version, "nothing came after the sign-out");
        lock (r.States) Check.False(r.States.Any(s => s.Version > signedOut), "no state after the sign-out");
        lock (r.States) Check.False(r.States.Any(s => s.Status == SignInStatus.SignedIn), "never SignedIn");
        Check.Null(r.S.SydalorToken);
        Check.Equal(1, r.Deletes, "the sign-out revoked the new token once");
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
    }

    [UnitTest]
    public static void The_poll_key_is_in_no_state_and_no_printed_form()
    {
        using var r = new Rig();
        // A full sign-in, a sign-out and a refused start give the state list at least four states
        // of different kinds before they are scanned.
        SignInAndApprove(r, "PC");
        r.Session.SignOutAsync().GetAwaiter().GetResult();
        r.StartReply = _ => Json(System.Net.HttpStatusCode.BadRequest, """{"error":"Unknown app"}""");
        r.Session.Start("PC");
        r.Idle();
        List<SignInState> states;
        lock (r.States) states = r.States.ToList();
        Check.True(states.Count >= 4);
        foreach (var state in states)
        {
            var text = state.ToString();
            Check.False(text.Contains(PollKey) || text.Contains("SECRET"), text);
            Check.False(text.Contains(Token), "no token either");
            // Each public property's string form is scanned as well, not only ToString.
            foreach (var property in typeof(SignInState).GetProperties())
                Check.False((property.GetValue(state)?.ToString() ?? "").Contains("SECRET"), property.Name);
        }
        // Reflection over property names: nothing named after the poll key, and nothing named
        // after a token except HasToken.
        Check.False(typeof(SignInState).GetProperties().Any(p => p.Name.Contains("Poll", StringComparison.OrdinalIgnoreCase)), "no poll key member");
        Check.False(typeof(SignInState).GetProperties().Any(p => p.Name.Contains("Token", StringComparison.OrdinalIgnoreCase) && p.Name != "HasToken"), "no token member");
    }

    [UnitTest]
    public static void A_deadline_reached_between_the_checks_is_expired_not_a_hang_or_a_negative_wait()
    {
        using var r = new Rig();
        var pauses = new List<TimeSpan>();
        // Rejects a negative pause outright, records every other one, and sleeps 150 ms longer
        // than asked, so the deadline passes between a pause and the next check. The rig's Dispose
        // restores Delay afterwards.
        SydalorConnect.Delay = (t, ct) =>
        {
            if (t < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(t), "negative delay");
            pauses.Add(t);
            Thread.Sleep(t + TimeSpan.FromMilliseconds(150));
            return Task.CompletedTask;
        };
        // Expires in 200 ms with a 2 s interval: an unclamped pause would be 2 s, but the check
        // below allows at most 250 ms, about what was left. After the first overslept pause the
        // remaining time is negative, which must end in Expired without a poll and without a
        // negative delay.
        var start = new ConnectStart(Code1, PollKey, new Uri("https://sydalor.pics/connect?code=AB2C-DE9F"), TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(2));
        var expired = Check.Throws<ConnectException>(() =>
            Task.Run(() => SydalorConnect.WaitAsync(start, CancellationToken.None, null)).GetAwaiter().GetResult());
        Check.Equal(ConnectFailure.Expired, expired.Failure);
        Check.True(pauses.Count >= 1 && pauses.All(p => p > TimeSpan.Zero && p <= TimeSpan.FromMilliseconds(250)),
            "the pause was clamped to what was left: " + string.Join(",", pauses));
        Check.Equal(0, r.Polls, "no poll after the deadline");

        pauses.Clear();
        // An expiry of one tick is already over on entry, so WaitAsync must throw Expired without
        // pausing at all.
        var gone = start with { ExpiresIn = TimeSpan.FromTicks(1) };
        var alreadyExpired = Check.Throws<ConnectException>(() =>
            Task.Run(() => SydalorConnect.WaitAsync(gone, CancellationToken.None, null)).GetAwaiter().GetResult());
        Check.Equal(ConnectFailure.Expired, alreadyExpired.Failure);
        Check.Equal(0, pauses.Count);
    }

    // --- the welcome and consent -------------------------------------------------------------------

    [UnitTest]
    public static void The_welcome_box_starts_ticked_until_sharing_was_agreed_to()
    {
        // The box starts ticked for fresh settings and with SydalorConsentDontAsk, even though
        // ScreenshotUpload itself defaults to off; once consent was given, the box follows
        // ScreenshotUpload.
        var fresh = Settings.FromJson("{}");
        Check.False(fresh.ScreenshotUpload, "the setting itself stays off by default");
        Check.True(ConsentGate.WelcomeInitialAutoUpload(fresh), "D1: pre-ticked");

        var dontAsk = Settings.FromJson("{}");
        dontAsk.SydalorConsentDontAsk = true;
        Check.True(ConsentGate.WelcomeInitialAutoUpload(dontAsk));

        var agreed = Settings.FromJson("{}");
        agreed.SydalorConsent = true;
        agreed.ScreenshotUpload = false;
        Check.False(ConsentGate.WelcomeInitialAutoUpload(agreed), "consent given: the user's own choice");
        agreed.ScreenshotUpload = true;
        Check.True(ConsentGate.WelcomeInitialAutoUpload(agreed));
    }

    [UnitTest]
    public static void Start_sharing_gives_consent_and_sets_the_auto_upload_as_the_box_says()
    {
        foreach (var autoUpload in new[] { true, false })
        {
            var s = Settings.FromJson("{}");
            // ScreenshotUpload starts opposite to the box value, so the check after ApplyWelcome
            // proves it was written.
            s.ScreenshotUpload = !autoUpload;
            var before = WithoutWelcomeKeys(s).ToJsonString();
            // Start sharing grants consent, sets ScreenshotUpload to the box value and marks the
            // welcome shown, and changes nothing else in the serialised settings.
            ConsentGate.ApplyWelcome(s, true, autoUpload);
            Check.True(s.SydalorConsent);
            Check.Equal(autoUpload, s.ScreenshotUpload);
            Check.True(s.SydalorWelcomeShown);
            Check.Equal(before, WithoutWelcomeKeys(s).ToJsonString(), "nothing else changed: no clip or video setting");
        }
    }

    [UnitTest]
    public static void Not_now_changes_no_consent_and_still_counts_the_welcome_as_shown()
    {
        var s = Settings.FromJson("{}");
        var before = WithoutWelcomeKeys(s).ToJsonString();
        // Not now, even with the box ticked, grants nothing and leaves every other setting
        // unchanged, but marks the welcome shown.
        ConsentGate.ApplyWelcome(s, false, true);
        Check.False(s.SydalorConsent);
        Check.False(s.ScreenshotUpload);
        Check.True(s.SydalorWelcomeShown);
        Check.Equal(before, WithoutWelcomeKeys(s).ToJsonString());

        var agreed = Settings.FromJson("{}");
        agreed.SydalorConsent = true;
        agreed.ScreenshotUpload = true;
        // Not now with the box unticked, on settings that already had consent and upload on,
        // leaves both on.
        ConsentGate.ApplyWelcome(agreed, false, false);
        Check.True(agreed.SydalorConsent, "Not now never takes consent back");
        Check.True(agreed.ScreenshotUpload);
        Check.True(agreed.SydalorWelcomeShown);
    }

    [UnitTest]
    public static void The_controller_welcome_answer_counts_not_now_as_one_nudge_and_saves()
    {
        using var dir = new TempDir();
        // DirOverride points settings saving at a temp directory so the saved file can be read
        // back and checked.
        Settings.DirOverride = dir.Path;
        var s = Settings.FromJson("{}");
        using var app = new AppController(s, new Updater(s));
        Check.True(app.WelcomeInitialAutoUpload);
        // Not now through the controller counts one prompt and writes the file; Start sharing
        // through a second controller counts none.
        app.ApplyWelcome(false, true);
        Check.False(s.SydalorConsent);
        Check.True(s.SydalorWelcomeShown);
        Check.Equal(1, s.SydalorConsentPromptCount, "one proactive showing");
        Check.True(Settings.FromJson(File.ReadAllText(Path.Combine(dir.Path, "settings.json"))).SydalorWelcomeShown, "saved");

        var other = Settings.FromJson("{}");
        using var otherApp = new AppController(other, new Updater(other));
        otherApp.ApplyWelcome(true, true);
        Check.True(other.SydalorConsent);
        Check.True(other.ScreenshotUpload);
        Check.Equal(0, other.SydalorConsentPromptCount, "Start sharing is not a nudge");
    }

    [UnitTest]
    public static void The_consent_pop_up_offers_the_auto_upload_box_for_screenshot_contexts_only()
    {
        // The auto-upload box is offered for the manual screenshot upload and proactive contexts,
        // and not for clip sharing or a saved token.
        Check.True(ConsentGate.OffersAutoUpload(ConsentContext.ScreenshotUploadManual));
        Check.True(ConsentGate.OffersAutoUpload(ConsentContext.Proactive));
        Check.False(ConsentGate.OffersAutoUpload(ConsentContext.ClipShare));
        Check.False(ConsentGate.OffersAutoUpload(ConsentContext.TokenSaved));
        Check.False(Enum.GetNames<ConsentContext>().Contains("Linked"), "the unused Linked context is gone (the welcome applies consent itself)");
    }

    // --- the controller --------------------------------------------------------------------------

    [UnitTest]
    public static void The_controller_signs_in_on_the_ui_thread_and_raises_the_toast_and_welcome_once()
    {
        using var a = new AppRig();
        a.App.SignIn.Start("PC");
        // Pump runs dispatcher frames until the browser opened, because the opener is posted to
        // the UI thread.
        AppRig.Pump(() => a.OpenedCount == 1, "the browser");
        a.Approve = true;
        a.Settle();
        var state = a.App.SignIn.Current;
        Check.Equal(SignInStatus.SignedIn, state.Status);
        Check.True(state.Verified);
        Check.Equal(Token, a.S.SydalorToken);
        Check.Equal(1, a.Completed);
        Check.Equal(1, a.Toasts, "the sign-in toast");
        Check.Equal(1, a.Welcomes, "the welcome");
        // Shown is filled from SignInChanged; it must end on the current state, and its versions
        // must strictly increase.
        Check.Equal(state, a.Shown.Last(), "the UI ends on the current state");
        for (var i = 1; i < a.Shown.Count; i++)
            Check.True(a.Shown[i].Version > a.Shown[i - 1].Version, "never an older state after a newer one");
    }

    [UnitTest]
    public static void The_controller_shows_only_the_latest_state_and_opens_no_browser_after_a_cancel()
    {
        using var a = new AppRig();
        a.App.SignIn.Start("PC");
        // Spin waits without pumping, so UI posts, including the opener, stay queued while Cancel
        // lands; Settle then lets them run.
        AppRig.Spin(() => a.App.SignIn.Current.Status == SignInStatus.Waiting, "the Waiting state");
        a.App.SignIn.Cancel();
        a.Settle();
        Check.Equal(0, a.OpenedCount, "the opener ran on the UI thread after the cancel and found the sign-in gone");
        Check.Equal(0, a.Count("POST", "/api/connect/poll"));
        Check.True(a.Shown.Count >= 1);
        Check.Equal(SignInStatus.SignedOut, a.Shown.Last().Status, "the UI's last state is SignedOut, not a stuck code");
        // None of the queued Waiting notifications reaches the UI list: only the newest state is
        // delivered.
        Check.False(a.Shown.Any(s => s.Status == SignInStatus.Waiting), "the stale Waiting was coalesced away");
        Check.Equal(a.App.SignIn.Current, a.Shown.Last());
    }

    [UnitTest]
    public static void The_controller_kill_switch_during_the_account_read_stops_it_with_no_toast_or_welcome()
    {
        using var a = new AppRig();
        // HoldMe parks /api/me. Turning sharing off through the controller must cancel that read,
        // send nothing further, raise no toast or welcome and keep the stored token, leaving
        // SignedIn unverified.
        a.HoldMe = true;
        a.App.SignIn.Start("PC");
        AppRig.Pump(() => a.OpenedCount == 1, "the browser");
        a.Approve = true;
        AppRig.Pump(() => a.MeEntered.IsSet, "the account read");
        var total = a.Total;
        Check.False(a.App.SetCloudSharing(false));
        a.Settle();
        Check.True(a.MeCancelled, "the /api/me request was cancelled");
        Check.Equal(total, a.Total, "no further request");
        Check.Equal(0, a.Completed);
        Check.Equal(0, a.Toasts);
        Check.Equal(0, a.Welcomes);
        Check.Equal(Token, a.S.SydalorToken, "the token is kept");
        var state = a.App.SignIn.Current;
        Check.Equal(SignInStatus.SignedIn, state.Status);
        Check.True(state.LinkedViaConnect);
        Check.False(state.Verified, "unverified");
        Check.False(a.App.SignIn.IsRunning);
        Check.Equal(state, a.Shown.Last());
        // With sharing still off, a new Start is refused with CloudSharingOff.
        a.App.SignIn.Start("PC");
        Check.Equal(SignInFailure.CloudSharingOff, a.App.SignIn.Current.Failure);
    }

    [UnitTest]
    public static void The_controller_kill_switch_and_a_hand_saved_token_stop_a_waiting_sign_in()
    {
        using var a = new AppRig();
        a.App.SignIn.Start("PC");
        AppRig.Pump(() => a.OpenedCount == 1, "the browser");
        // Turning sharing off through the controller during the wait publishes SignedOut at once,
        // and a Start is refused while the switch stays off.
        Check.False(a.App.SetCloudSharing(false));
        Check.Equal(SignInStatus.SignedOut, a.App.SignIn.Current.Status);
        a.App.SignIn.Start("PC");
        Check.Equal(SignInFailure.CloudSharingOff, a.App.SignIn.Current.Failure, "refused while the switch is off");
        a.Settle();

        // Sharing is turned back on directly in the settings; a second run is stopped by a
        // hand-saved token through the controller, the late approval changes nothing, and the file
        // on disk holds the pasted token.
        a.S.CloudSharingEnabled = true;
        a.App.SignIn.Start("PC");
        AppRig.Pump(() => a.OpenedCount == 2, "the browser again");
        a.App.SaveManualSydalorToken(Manual);
        Check.Equal(SignInStatus.SignedOut, a.App.SignIn.Current.Status);
        Check.True(a.App.SignIn.Current.HasToken);
        a.Approve = true;
        a.Settle();
        Check.Equal(Manual, a.S.SydalorToken);
        Check.False(a.S.SydalorLinkedViaConnect);
        Check.Equal(0, a.Toasts);
        var saved = Settings.FromJson(File.ReadAllText(a.Dir.File("settings.json")));
        Check.Equal(Manual, saved.SydalorToken, "saved by the session");
    }

    [UnitTest]
    public static void An_import_restart_stops_the_sign_in_and_a_late_approval_is_revoked_not_stored()
    {
        using var root = new TempDir();
        // A foreign settings copy under a Packages tree in the temp root, where FindForeignCopies
        // finds it; its values differ from the app's own file so the import has something to bring
        // over.
        var foreign = root.File(Path.Combine("Packages", "Foo_abc", "LocalCache", "Roaming", "Clink"));
        Directory.CreateDirectory(foreign);
        var theirs = Settings.FromJson("{}");
        theirs.ClickSound = false;
        theirs.Codec = "hevc";
        File.WriteAllText(Path.Combine(foreign, "settings.json"), theirs.ToJson());
        var exits = 0;
        var started = 0;
        // The loader writes the app's own settings file and points the clip index and the packages
        // root at temp paths before Load; setup replaces the command line, the exit and the
        // process start so the restart stays inside the test.
        using var a = new AppRig(dir =>
        {
            var ours = Settings.FromJson("{}");
            ours.ClickSound = false;
            File.WriteAllText(dir.File("settings.json"), ours.ToJson());
            ClipLibrary.IndexPathOverride = dir.File("clips.json");
            SettingsImport.PackagesRoot = root.File("Packages");
            return Settings.Load();
        }, app =>
        {
            app.CommandLine = new[] { "--minimized", "--no-update" };
            app.ExitForRestart = () => exits++;
            app.StartProcess = _ => started++;
        });
        var hold = new Hold();
        a.App.SignIn.BeforeCommit = hold.Wait;
        a.App.SignIn.Start("PC");
        AppRig.Pump(() => a.OpenedCount == 1, "the browser");
        a.Approve = true;
        // Spin, not Pump, until the approving poll: the hold is reached on a worker thread.
        AppRig.Spin(() => a.Count("POST", "/api/connect/poll") >= 1, "the approving poll");
        hold.Reached();
        // The import restarts the app: one new process, one exit, and the sign-in stopped while
        // the approval is parked; releasing the hold afterwards must revoke that approval once and
        // store nothing.
        a.App.ImportForeignSettings(SettingsImport.FindForeignCopies(root.Path).Single());
        Check.Equal(1, started, "the new Clink was started");
        Check.Equal(1, exits);
        Check.False(a.App.SignIn.IsRunning, "the restart stopped the sign-in");
        hold.Release();
        a.Settle();
        Check.Null(a.S.SydalorToken, "not stored");
        Check.Equal(1, a.Count("DELETE", "/api/connect/token"), "revoked exactly once");
        Check.Equal(0, a.Count("GET", "/api/me"));
        Check.Equal(0, a.Completed);
        Check.Equal(0, a.Toasts);
    }

    [UnitTest]
    public static void A_queued_sign_in_event_acts_only_while_it_is_still_the_current_state()
    {
        var signedIn = new SignInState(SignInStatus.SignedIn, 7, null, null, false, true, true, "Morgan", false, false, null, null, null, false, 0, false);
        // Compares a queued state with the current one: identical and with the third argument true
        // it passes; false there, a later version, a SignedOut or a Starting status each fail.
        Check.True(AppController.IsCurrentSignIn(signedIn, signedIn, true));
        Check.False(AppController.IsCurrentSignIn(signedIn, signedIn, false), "the kill switch went off");
        Check.False(AppController.IsCurrentSignIn(signedIn, signedIn with { Version = 8 }, true), "something happened since (even another SignedIn)");
        var signedOut = new SignInState(SignInStatus.SignedOut, 8, null, null, false, false, false, null, false, false, null, null, null, false, 0, false);
        Check.False(AppController.IsCurrentSignIn(signedIn, signedOut, true), "signed out since");
        Check.False(AppController.IsCurrentSignIn(signedIn, signedIn with { Status = SignInStatus.Starting }, true));
    }

    [UnitTest]
    public static void A_queued_sign_in_event_survives_a_cleanup_bump_of_the_same_sign_in_run()
    {
        // The only constructor difference from the previous test is 3 in place of 0; with it a
        // later version of the same run still passes, with or without a cleanup name, while
        // another run id, a zero run id or a non-SignedIn status fails.
        var signedIn = new SignInState(SignInStatus.SignedIn, 7, null, null, false, true, true, "Morgan", false, false, null, null, null, false, 3, false);
        Check.True(AppController.IsCurrentSignIn(signedIn, signedIn with { Version = 9, RemoteCleanupName = "PC" }, true), "a cleanup flag is not a new sign-in");
        Check.True(AppController.IsCurrentSignIn(signedIn, signedIn with { Version = 10, RemoteCleanupName = null }, true), "nor is its dismissal");
        Check.False(AppController.IsCurrentSignIn(signedIn, signedIn with { Version = 9, RunId = 4 }, true), "another run's SignedIn");
        Check.False(AppController.IsCurrentSignIn(signedIn, signedIn with { Version = 9, RunId = 0 }, true), "a token saved by hand since");
        Check.False(AppController.IsCurrentSignIn(signedIn, signedIn with { Version = 9, Status = SignInStatus.SignedOut }, true));
    }

    [UnitTest]
    public static void An_unrelated_version_bump_between_signed_in_and_the_event_does_not_drop_completed_or_the_welcome()
    {
        using var r = Linked(true);
        // A failed sign-out first leaves a cleanup note pending, so there is something for the
        // handler below to dismiss.
        r.Delete = () => Json(System.Net.HttpStatusCode.NotFound, "{}");
        Check.Equal(SignOutResult.NotSupportedDisconnectOnWebsite, r.Session.SignOutAsync().GetAwaiter().GetResult());
        Check.True(r.Session.Current.RemoteCleanupName != null, "a cleanup note is pending");
        var bumped = false;
        // On the first SignedIn state the handler dismisses the note, bumping the version between
        // that state and the completion events; Completed and WelcomeNeeded must still fire once
        // each.
        r.Session.Changed += s =>
        {
            if (s.Status == SignInStatus.SignedIn && !bumped)
            {
                bumped = true;
                r.Session.DismissRemoteCleanup();
            }
        };
        SignInAndApprove(r);
        Check.True(bumped);
        Check.Equal(SignInStatus.SignedIn, r.Session.Current.Status);
        Check.True(r.Session.Current.RunId != 0);
        Check.Equal(1, r.CompletedCount);
        Check.Equal(1, r.Welcomes);
        r.Session.SaveManualToken(Manual);
        // A hand-saved token afterwards resets RunId to 0.
        Check.Equal(0L, r.Session.Current.RunId, "a token by hand ends the run's state");
    }

    [UnitTest]
    public static void Saving_the_stored_connect_token_again_keeps_it_linked_and_revokes_nothing()
    {
        using var r = Linked(true);
        // The same token with spaces around it counts as the stored one: no revoke, still linked,
        // the name kept and still SignedIn; a different token then unlinks and revokes once.
        r.Session.SaveManualToken("  eup_abcdefghijklmnopqrstuvwxyz0123456789ABCD ");
        r.Idle();
        Check.Equal(Token, r.S.SydalorToken);
        Check.True(r.S.SydalorLinkedViaConnect);
        Check.Equal("Morgan", r.S.SydalorAccountName);
        Check.Equal(0, r.Deletes);
        Check.Equal(SignInStatus.SignedIn, r.Session.Current.Status);
        r.Session.SaveManualToken(Manual);
        r.Idle();
        Check.False(r.S.SydalorLinkedViaConnect);
        Check.Equal(1, r.Deletes);
    }

    [UnitTest]
    public static void A_token_that_cannot_be_stored_is_revoked_and_the_sign_in_rests_signed_out_with_a_message()
    {
        using var r = new Rig();
        // Clearing SydalorTokenProtected right after the store makes the write not stick; the
        // session must roll back to no token, revoke the new one once, skip the account read and
        // end Failed with CouldNotSave.
        r.Session.AfterStore = () => r.S.SydalorTokenProtected = null;
        SignInAndApprove(r);
        var state = r.Session.Current;
        Check.Equal(SignInStatus.Failed, state.Status);
        Check.Equal(SignInFailure.CouldNotSave, state.Failure);
        Check.Equal("Couldn't save the sign-in on this PC.", state.Message);
        Check.False(state.HasToken);
        Check.Null(r.S.SydalorToken);
        Check.Null(r.S.SydalorAccountName);
        Check.False(r.S.SydalorLinkedViaConnect, "no partial flag");
        Check.Equal(1, r.Deletes, "revoked once");
        Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer);
        Check.Equal(0, r.Count("GET", "/api/me"));
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);
        Check.False(r.Session.IsRunning);
    }

    [UnitTest]
    public static void A_pasted_token_survives_a_failed_write_of_the_new_token()
    {
        using var r = new Rig();
        // A pasted token exists first; after the failed write it must be back, its protected form
        // equal to the earlier one, with no Connect name or link.
        r.S.SetSydalorToken(Manual, null, false);
        var protectedBefore = r.S.SydalorTokenProtected;
        r.Session.AfterStore = () => r.S.SydalorTokenProtected = null;
        SignInAndApprove(r);
        Check.Equal(SignInFailure.CouldNotSave, r.Session.Current.Failure);
        Check.Equal(Manual, r.S.SydalorToken, "the pasted token is still there");
        Check.Equal(protectedBefore, r.S.SydalorTokenProtected);
        Check.Null(r.S.SydalorAccountName);
        Check.False(r.S.SydalorLinkedViaConnect);
        Check.True(r.Session.Current.HasToken);
        Check.Equal(1, r.Deletes, "the new token was revoked once");
        Check.Equal(Token, r.Last("DELETE", "/api/connect/token").Bearer);
    }

    [UnitTest]
    public static void The_account_check_note_is_for_a_failed_check_only()
    {
        using (var r = new Rig())
        {
            r.S.SetSydalorToken(Token, "Morgan", true);
            // A session constructed over a stored Connect token is neither verified nor noted as
            // failed until checked, and saving the same token again changes neither.
            var session = new SydalorSignInSession(r.S, _ => { }, () => { }, null);
            Check.False(session.Current.Verified);
            Check.False(session.Current.AccountCheckFailed, "not checked yet is not a failure");
            session.SaveManualToken(Token);
            Check.False(session.Current.AccountCheckFailed);
            Check.False(session.Current.Verified);
        }
        using (var r = new Rig())
        {
            // After a failed account check, saving the same token keeps the Connect link; a
            // different token clears the note.
            r.Me = () => Json(System.Net.HttpStatusCode.InternalServerError, "{}");
            SignInAndApprove(r);
            Check.True(r.Session.Current.AccountCheckFailed);
            r.Session.SaveManualToken(Token);
            Check.True(r.S.SydalorLinkedViaConnect);
            r.Session.SaveManualToken(Manual);
            r.Idle();
            Check.False(r.Session.Current.AccountCheckFailed);
        }
        using (var r = new Rig())
        {
            SignInAndApprove(r);
            Check.True(r.Session.Current.Verified);
            Check.False(r.Session.Current.AccountCheckFailed);
        }
    }

    [UnitTest]
    public static void A_token_that_cannot_be_stored_and_cannot_be_revoked_asks_for_cleanup()
    {
        using var r = new Rig();
        // When the new token can neither be stored nor revoked, the failure stays CouldNotSave and
        // one cleanup request is raised under the stored token name.
        r.Delete = () => Json(System.Net.HttpStatusCode.InternalServerError, "{}");
        r.Session.AfterStore = () => r.S.SydalorTokenProtected = null;
        SignInAndApprove(r);
        Check.Equal(SignInFailure.CouldNotSave, r.Session.Current.Failure);
        Check.Equal("Gaming rig", r.Session.Current.RemoteCleanupName);
        Check.Equal(1, r.Cleanups.Count);
    }

    // --- the account refresh ---------------------------------------------------------------------

    [UnitTest]
    public static void The_startup_refresh_updates_name_plus_and_verified_and_keeps_the_token()
    {
        using var r = Linked(true);
        r.S.SydalorPlus = false;
        r.Me = () => Json(System.Net.HttpStatusCode.OK, MeJson(true, "Renamed"));
        // Not verified before the refresh; the refresh reads /api/me with the stored token and
        // applies the new name, SydalorPlus and Verified, saving settings, while the token and
        // link stay.
        Check.False(r.Session.Current.Verified);
        Check.True(r.Session.RefreshAccountAsync(CancellationToken.None).Wait(Limit));
        Check.Equal(1, r.Count("GET", "/api/me"));
        Check.Equal(Token, r.Last("GET", "/api/me").Bearer);
        Check.Equal("Renamed", r.S.SydalorAccountName);
        Check.True(r.S.SydalorPlus);
        Check.True(r.Session.Current.Verified);
        Check.False(r.Session.Current.AccountCheckFailed);
        Check.Equal("Renamed", r.Session.Current.Username);
        Check.Equal(Token, r.S.SydalorToken);
        Check.True(r.S.SydalorLinkedViaConnect);
        Check.True(r.Saves > 0, "saved");
    }

    [UnitTest]
    public static void A_failed_startup_refresh_only_sets_the_check_note_and_never_touches_the_token()
    {
        // Each status, and a 200 with a non-JSON body, is a failed check: the refresh returns
        // false and sets the note, but leaves the token, its protected form, the link, the name
        // and SydalorPlus alone, and revokes nothing.
        var codes = new[]
        {
            System.Net.HttpStatusCode.Unauthorized,
            System.Net.HttpStatusCode.Forbidden,
            System.Net.HttpStatusCode.InternalServerError,
            System.Net.HttpStatusCode.TooManyRequests,
            System.Net.HttpStatusCode.OK,
        };
        foreach (var code in codes)
        {
            using var r = Linked(true);
            r.S.SydalorPlus = true;
            r.Me = () => Json(code, code == System.Net.HttpStatusCode.OK ? "not json" : "{}");
            var protectedBefore = r.S.SydalorTokenProtected;
            Check.False(r.Session.RefreshAccountAsync(CancellationToken.None).Result, code.ToString());
            Check.True(r.Session.Current.AccountCheckFailed, $"{code}: the note");
            Check.False(r.Session.Current.Verified);
            Check.Equal(Token, r.S.SydalorToken, $"{code}: the token stays");
            Check.Equal(protectedBefore, r.S.SydalorTokenProtected);
            Check.True(r.S.SydalorLinkedViaConnect);
            Check.Equal("Morgan", r.S.SydalorAccountName);
            Check.True(r.S.SydalorPlus, "Sydalor+ unchanged on a failure");
            Check.Equal(0, r.Deletes, "nothing is revoked");
        }

        using var offline = Linked(true);
        // A thrown network error is treated the same way: false, the note set, the token kept.
        offline.Me = () => throw new HttpRequestException("offline");
        Check.False(offline.Session.RefreshAccountAsync(CancellationToken.None).Result);
        Check.True(offline.Session.Current.AccountCheckFailed);
        Check.Equal(Token, offline.S.SydalorToken);
    }

    [UnitTest]
    public static void The_startup_refresh_sends_nothing_without_a_connect_token_or_with_sharing_off_or_in_a_dev_instance()
    {
        // The refresh returns false with no request for a pasted token, for no token and with
        // sharing off; a dev instance reads only when DevKeepsToken says so.
        using (var r = Linked(false))
        {
            Check.False(r.Session.RefreshAccountAsync(CancellationToken.None).Result);
            Check.Equal(0, r.Total, "a pasted token is not refreshed");
        }
        using (var r = new Rig())
        {
            Check.False(r.Session.RefreshAccountAsync(CancellationToken.None).Result);
            Check.Equal(0, r.Total);
        }
        using (var r = Linked(true))
        {
            r.S.CloudSharingEnabled = false;
            Check.False(r.Session.RefreshAccountAsync(CancellationToken.None).Result);
            Check.Equal(0, r.Total, "no request when sharing is off");
        }
        using (var r = Linked(true))
        {
            r.Session.IsDevInstance = () => true;
            r.Session.DevKeepsToken = () => false;
            Check.False(r.Session.RefreshAccountAsync(CancellationToken.None).Result);
            Check.Equal(0, r.Total, "a dev instance without --dev-token");
            r.Session.DevKeepsToken = () => true;
            Check.True(r.Session.RefreshAccountAsync(CancellationToken.None).Result);
            Check.Equal(1, r.Total, "with --dev-token it reads");
        }
    }

    [UnitTest]
    public static void The_startup_refresh_is_cancelled_by_the_kill_switch_exit_and_sign_out_without_changing_anything()
    {
        // way 0 turns the kill switch off, 1 shuts down, 2 signs out, each while /api/me is
        // parked. In every case the refresh returns false, the request is cancelled, the late
        // answer (which would set SydalorPlus) is not applied, and no failed check is noted; the
        // token stays except after sign-out.
        foreach (var way in new[] { 0, 1, 2 })
        {
            using var r = Linked(true);
            r.S.SydalorPlus = false;
            r.HoldMe();
            var refresh = Task.Run(() => r.Session.RefreshAccountAsync(CancellationToken.None));
            r.WaitFor(() => r.MeEntered.IsSet, "the /api/me request");
            if (way == 0)
            {
                r.S.CloudSharingEnabled = false;
                r.Session.StopForCloudSharingOff();
            }
            else if (way == 1)
            {
                r.Session.Shutdown();
            }
            else
            {
                r.Session.SignOutAsync().Wait(Limit);
            }
            Check.True(refresh.Wait(Limit), "the refresh ended");
            Check.False(refresh.Result);
            Check.True(r.MeCancelled, "the request was cancelled");
            Check.False(r.S.SydalorPlus, "nothing from the late answer was applied");
            Check.False(r.Session.Current.AccountCheckFailed, "a cancel is not a failed check");
            if (way != 2) Check.Equal(Token, r.S.SydalorToken, "the token stays");
        }

        using var caller = Linked(true);
        caller.HoldMe();
        using var cts = new CancellationTokenSource();
        var cancelled = Task.Run(() => caller.Session.RefreshAccountAsync(cts.Token));
        caller.WaitFor(() => caller.MeEntered.IsSet, "the /api/me request");
        // Cancelling through the caller's own token behaves the same: false, and not a failed
        // check.
        cts.Cancel();
        Check.True(cancelled.Wait(Limit));
        Check.False(cancelled.Result);
        Check.False(caller.Session.Current.AccountCheckFailed);
    }

    [UnitTest]
    public static void A_startup_refresh_answer_for_a_token_replaced_meanwhile_is_dropped()
    {
        using var r = Linked(true);
        r.HoldMe();
        var refresh = Task.Run(() => r.Session.RefreshAccountAsync(CancellationToken.None));
        r.WaitFor(() => r.MeEntered.IsSet, "the /api/me request");
        // The token is replaced while the refresh's read is parked; the refresh then returns false
        // and none of its answer lands on the new, unlinked token.
        r.Session.SaveManualToken(Manual);
        Check.True(refresh.Wait(Limit));
        Check.False(refresh.Result);
        Check.Equal(Manual, r.S.SydalorToken);
        Check.False(r.S.SydalorLinkedViaConnect);
        Check.False(r.Session.Current.Verified);
    }

    [UnitTest]
    public static void The_controller_schedules_the_startup_refresh_only_for_a_connect_token_with_sharing_on()
    {
        // A 20 ms startup delay lets the scheduled refresh run quickly; scheduling again returns
        // the same task, so it runs once per launch.
        using (var a = new AppRig(_ => LinkedWith(s => s.SydalorPlus = false), app => app.StartupAccountRefreshDelay = TimeSpan.FromMilliseconds(20)))
        {
            a.App.ScheduleAccountRefresh();
            Check.NotNull(a.App.StartupAccountRefresh);
            var task = a.App.StartupAccountRefresh!;
            AppRig.Pump(() => task.IsCompleted, "the startup refresh");
            a.Settle();
            Check.Equal(1, a.Count("GET", "/api/me"));
            Check.Equal("Morgan", a.S.SydalorAccountName);
            Check.True(a.S.SydalorPlus);
            Check.True(a.App.SignIn.Current.Verified);
            a.App.ScheduleAccountRefresh();
            Check.True(ReferenceEquals(task, a.App.StartupAccountRefresh), "once per launch");
        }
        // Sharing off: no startup refresh is scheduled and nothing is sent.
        using (var a = new AppRig(_ => LinkedWith(s => s.CloudSharingEnabled = false)))
        {
            a.App.ScheduleAccountRefresh();
            Check.Null(a.App.StartupAccountRefresh);
            Check.Equal(0, a.Total);
        }
        // A pasted token: no startup refresh is scheduled.
        using (var a = new AppRig(_ =>
        {
            var s = Settings.FromJson("{}");
            s.SetSydalorToken(Manual, null, false);
            return s;
        }))
        {
            a.App.ScheduleAccountRefresh();
            Check.Null(a.App.StartupAccountRefresh);
        }
        // With a five-minute delay, disposing the controller must end the pending refresh before
        // it sends anything.
        using (var a = new AppRig(_ => LinkedWith(_ => { }), app => app.StartupAccountRefreshDelay = TimeSpan.FromMinutes(5)))
        {
            a.App.ScheduleAccountRefresh();
            var task = a.App.StartupAccountRefresh!;
            a.App.Dispose();
            AppRig.Pump(() => task.IsCompleted, "the refresh to end at exit");
            Check.Equal(0, a.Total);
        }
    }

    [UnitTest]
    public static void A_refresh_raises_no_completed_or_welcome_and_keeps_a_shown_failure()
    {
        using var r = Linked(true);
        // A refused Start leaves a Failed state; a refresh afterwards sets Verified but keeps that
        // status, failure and message, and raises no completion or welcome.
        r.Session.Start("PC");
        var failed = r.Session.Current;
        Check.Equal(SignInStatus.Failed, failed.Status);
        Check.True(failed.Failure.HasValue);
        r.Idle();
        Check.True(r.Session.RefreshAccountAsync(CancellationToken.None).Wait(Limit));
        var after = r.Session.Current;
        Check.Equal(SignInStatus.Failed, after.Status);
        Check.Equal(failed.Failure, after.Failure);
        Check.Equal(failed.Message, after.Message);
        Check.True(after.Verified);
        Check.Equal(0, r.CompletedCount);
        Check.Equal(0, r.Welcomes);

        using var other = Linked(true);
        // On a fresh linked rig the refresh leaves SignedIn and raises no events.
        Check.True(other.Session.RefreshAccountAsync(CancellationToken.None).Wait(Limit));
        Check.Equal(SignInStatus.SignedIn, other.Session.Current.Status);
        Check.Equal(0, other.CompletedCount, "a refresh is not a sign-in");
        Check.Equal(0, other.Welcomes);
    }

    [UnitTest]
    public static void A_refresh_that_runs_over_its_limit_is_a_failed_check_and_keeps_the_token()
    {
        using var r = Linked(true);
        // An 80 ms limit with the read parked: the refresh's own limit cancels the request, and
        // unlike an outside cancel this counts as a failed check, while token, link and
        // SydalorPlus stay.
        r.Session.RefreshLimitOverride = TimeSpan.FromMilliseconds(80);
        r.HoldMe();
        r.S.SydalorPlus = true;
        var protectedBefore = r.S.SydalorTokenProtected;
        var refresh = Task.Run(() => r.Session.RefreshAccountAsync(CancellationToken.None));
        Check.True(refresh.Wait(Limit), "the refresh ended by its own limit");
        Check.False(refresh.Result);
        Check.True(r.MeCancelled, "the request was cancelled");
        Check.True(r.Session.Current.AccountCheckFailed, "our own limit is a failed check");
        Check.Equal(Token, r.S.SydalorToken);
        Check.Equal(protectedBefore, r.S.SydalorTokenProtected);
        Check.True(r.S.SydalorLinkedViaConnect);
        Check.True(r.S.SydalorPlus);
        Check.Equal(0, r.Deletes, "nothing is revoked");
    }

    [UnitTest]
    public static void A_refresh_sends_nothing_while_a_sign_in_run_is_active()
    {
        using var r = Linked(false);
        r.Session.Start("PC");
        r.WaitWaiting();
        // A pasted token lets a run start; marking it linked afterwards makes it look refreshable,
        // yet the refresh returns false and sends no /api/me while the run is active.
        r.S.SydalorLinkedViaConnect = true;
        var reads = r.Count("GET", "/api/me");
        Check.False(r.Session.RefreshAccountAsync(CancellationToken.None).Result);
        Check.Equal(reads, r.Count("GET", "/api/me"), "no /api/me request during a run");
        r.Session.Cancel();
        r.Idle();
    }

    [UnitTest]
    public static void The_account_is_read_again_every_day_and_not_with_sharing_off_or_after_exit()
    {
        using var gate = new SemaphoreSlim(0);
        var calls = 0;
        using var a = new AppRig(_ => LinkedSettings(), app =>
        {
            app.StartupAccountRefreshDelay = TimeSpan.Zero;
            // The first delay call returns at once; every later one waits on the gate, so each
            // Release lets one more waiting delay finish and one more turn of the daily loop run.
            app.RefreshDelay = async (_, ct) =>
            {
                if (Interlocked.Increment(ref calls) > 1) await gate.WaitAsync(ct);
            };
        });
        a.App.ScheduleAccountRefresh();
        var startup = a.App.StartupAccountRefresh!;
        AppRig.Pump(() => startup.IsCompleted, "the startup refresh");
        // After the startup refresh one account read has been made and the daily counter is still
        // 0.
        Check.Equal(1, a.Count("GET", "/api/me"));
        Check.Equal(0, Volatile.Read(ref a.App.DailyRefreshes));

        gate.Release();
        AppRig.Pump(() => a.Count("GET", "/api/me") == 2, "the first daily refresh");
        gate.Release();
        AppRig.Pump(() => a.Count("GET", "/api/me") == 3, "the second daily refresh");

        a.S.CloudSharingEnabled = false;
        gate.Release();
        // The third turn runs with sharing off: DailyRefreshes reaches 3 but the read count stays
        // at 3.
        AppRig.Pump(() => Volatile.Read(ref a.App.DailyRefreshes) == 3, "the turn with sharing off");
        Check.Equal(3, a.Count("GET", "/api/me"), "nothing is sent with sharing off");

        var loop = a.App.DailyAccountRefresh;
        a.App.Dispose();
        // Disposing ends the loop; a gate release after exit sends nothing.
        AppRig.Pump(() => loop.IsCompleted, "the daily loop to end at exit");
        gate.Release();
        Check.Equal(3, a.Count("GET", "/api/me"));
    }

    [UnitTest]
    public static void The_daily_loop_exists_without_a_token_and_serves_a_later_sign_in()
    {
        using var gate = new SemaphoreSlim(0);
        using var a = new AppRig(_ => Settings.FromJson("{}"), app =>
        {
            app.StartupAccountRefreshDelay = TimeSpan.Zero;
            app.RefreshDelay = async (_, ct) => await gate.WaitAsync(ct);
        });
        // With no token there is no startup refresh, but the daily loop still exists, so a token
        // stored later is picked up by its next turn.
        a.App.ScheduleAccountRefresh();
        Check.Null(a.App.StartupAccountRefresh);
        var loop = a.App.DailyAccountRefresh;
        Check.NotNull(loop);

        gate.Release();
        AppRig.Pump(() => Volatile.Read(ref a.App.DailyRefreshes) == 1, "the turn without a token");
        Check.Equal(0, a.Total);

        // A token stored between turns is read on the following turn; then sharing off sends
        // nothing, and nothing after exit.
        a.S.SetSydalorToken(Token, "Old", true);
        gate.Release();
        AppRig.Pump(() => a.Count("GET", "/api/me") == 1, "the turn after the sign-in");
        Check.Equal(1, a.Count("GET", "/api/me"));

        a.S.CloudSharingEnabled = false;
        gate.Release();
        AppRig.Pump(() => Volatile.Read(ref a.App.DailyRefreshes) == 3, "the turn with sharing off");
        Check.Equal(1, a.Count("GET", "/api/me"), "nothing is sent with sharing off");

        a.App.Dispose();
        AppRig.Pump(() => loop.IsCompleted, "the daily loop to end at exit");
        gate.Release();
        Check.Equal(1, a.Count("GET", "/api/me"));
    }

    [UnitTest]
    public static void A_too_large_answer_triggers_one_refresh_per_ten_minutes()
    {
        var now = new DateTime(2026, 10, 30, 12, 0, 0, DateTimeKind.Utc);
        // UtcNowForRefresh reads the local now, so moving it forward simulates time passing
        // without waiting.
        using var a = new AppRig(_ => LinkedSettings(), app => app.UtcNowForRefresh = () => now);

        void TooLarge()
        {
            // Settle after each report so any refresh it posted has been scheduled before the
            // checks.
            a.App.OnUploadTooLarge();
            a.Settle();
        }

        TooLarge();
        var first = a.App.TooLargeRefresh;
        Check.NotNull(first);
        AppRig.Pump(() => first!.IsCompleted, "the refresh after a 413");
        Check.Equal(1, a.Count("GET", "/api/me"));
        Check.Equal("Morgan", a.S.SydalorAccountName);

        // Nine minutes later two more too-large reports reuse the first task and send nothing; two
        // minutes after that, eleven minutes from the first, a new refresh runs and reads the
        // account a second time.
        now = now.AddMinutes(9);
        TooLarge();
        TooLarge();
        Check.True(ReferenceEquals(first, a.App.TooLargeRefresh), "inside the window: no second refresh");
        Check.Equal(1, a.Count("GET", "/api/me"));

        now = now.AddMinutes(2);
        TooLarge();
        var second = a.App.TooLargeRefresh;
        Check.False(ReferenceEquals(first, second));
        AppRig.Pump(() => second!.IsCompleted, "the next refresh");
        Check.Equal(2, a.Count("GET", "/api/me"));
        Check.Equal(Token, a.S.SydalorToken);
    }

    // --- uploads -----------------------------------------------------------------------------------

    [UnitTest]
    public static void The_client_raises_the_too_large_event_for_a_413_only_and_the_upload_still_fails()
    {
        using var dir = new TempDir();
        var shot = Path.Combine(dir.Path, "shot.png");
        File.WriteAllBytes(shot, new byte[] { 1, 2, 3 });
        var raised = 0;
        // raised is cumulative across the cases: it becomes 1 on the 413 and must stay 1 for the
        // 429 and the 500, so only a 413 raises the event, while each of the three uploads still
        // faults.
        Action onTooLarge = () => Interlocked.Increment(ref raised);
        var old = SydalorClient.HttpOverride;
        SydalorClient.UploadTooLarge += onTooLarge;
        try
        {
            var cases = new (System.Net.HttpStatusCode Code, int Raised)[]
            {
                (System.Net.HttpStatusCode.RequestEntityTooLarge, 1),
                (System.Net.HttpStatusCode.TooManyRequests, 1),
                (System.Net.HttpStatusCode.InternalServerError, 1),
            };
            foreach (var (code, expected) in cases)
            {
                SydalorClient.HttpOverride = new HttpClient(new FuncHandler(_ => Json(code, "{}")));
                var upload = SydalorClient.UploadAsync(Token, shot, "t", null, CancellationToken.None, null);
                // Waits on the task's wait handle, which does not throw for a faulted task, so
                // IsFaulted can be checked next.
                Check.True(((IAsyncResult)upload).AsyncWaitHandle.WaitOne(Limit));
                Check.True(upload.IsFaulted, $"{code} fails the upload as before");
                Check.Equal(expected, raised, code.ToString());
            }
        }
        finally
        {
            SydalorClient.UploadTooLarge -= onTooLarge;
            SydalorClient.HttpOverride = old;
        }
    }

    [UnitTest]
    public static void An_upload_names_clink_in_the_client_field_and_the_user_agent()
    {
        using var dir = new TempDir();
        var shot = Path.Combine(dir.Path, "shot.png");
        File.WriteAllBytes(shot, new byte[] { 1, 2, 3 });
        string? body = null;
        string? agent = null;
        var handler = new FuncHandler(req =>
        {
            // The handler captures the multipart body and the User-Agent header, then answers with
            // a successful upload.
            body = req.Content!.ReadAsStringAsync().Result;
            agent = req.Headers.UserAgent.ToString();
            return Json(System.Net.HttpStatusCode.OK, """{"id":"a1","link":"https://sydalor.pics/a1","url":"https://sydalor.pics/a1.png"}""");
        });
        var old = SydalorClient.HttpOverride;
        SydalorClient.HttpOverride = new HttpClient(handler);
        try
        {
            SydalorClient.UploadAsync(Token, shot, "t", null, CancellationToken.None, null).Wait(Limit);
        }
        finally
        {
            SydalorClient.HttpOverride = old;
        }
        // The body must hold a client field whose value is the app's own name, and a title field;
        // the User-Agent must be that name, a slash and a three-part version equal to
        // AppVersion().
        Check.Contains(body, "name=client");
        Check.Contains(body, "\r\n\r\nclink\r\n");
        Check.Contains(body, "name=title");
        Check.True(Regex.IsMatch(agent, @"^Clink/\d+\.\d+\.\d+$"), "User-Agent: " + agent);
        Check.Equal("Clink/" + SydalorConnect.AppVersion(), agent);
    }

    // --- rigs ------------------------------------------------------------------------------------

    private sealed record Req(string Method, string Path, string? Bearer, string Body);

    /// <summary>A scripted sydalor.pics owned by one test: the start/poll/me/delete scripts, a Request
    /// log, and the settings instance the session works on.</summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// Each rig owns fresh default settings; the constructor grants consent before prepare
        /// runs, so prepare can still change it.
        /// </summary>
        public readonly Settings S = Settings.FromJson("{}");
        public readonly SydalorSignInSession Session;
        public readonly List<Uri> Opened = [];
        public readonly List<SignInState> States = [];
        public readonly List<Req> Requests = [];
        public readonly List<string> Cleanups = [];
        public readonly ManualResetEventSlim MeEntered = new();
        /// <summary>
        /// Saves, CompletedCount and Welcomes are bumped with Interlocked from session callbacks;
        /// StartCalls numbers the start requests for StartReply and picks Code1 or Code2.
        /// </summary>
        public int Saves, CompletedCount, Welcomes, StartCalls;
        /// <summary>The approve reply body (the poll answers 202 until Approve is true).</summary>
        public string ApprovedBody =
            """{"token":"eup_abcdefghijklmnopqrstuvwxyz0123456789ABCD","username":"Morgan","server":"https://sydalor.pics"}""";
        /// <summary>
        /// Volatile because the test thread sets these flags while HTTP handler threads read them.
        /// </summary>
        public volatile bool Approve, MeCancelled;
        /// <summary>Overrides: each returns the reply, or null for the global reply (poll: 202 / the
        /// approve body per Approve; me: 200 plus; delete: 204).</summary>
        public Func<HttpResponseMessage>? Poll, Me, Delete;
        /// <summary>A blocking /api/me (cancellation test), else returns the Me reply.</summary>
        public Func<CancellationToken, Task<HttpResponseMessage>>? MeAsync;
        /// <summary>A scripted /api/connect/start reply for call n (1-based); null falls through to the
        /// codes/201 reply.</summary>
        public Func<int, HttpResponseMessage>? StartReply;
        /// <summary>The real delay, replaced by a minimal one (cancellation still works) and restored on dispose.</summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _oldDelay = SydalorConnect.Delay;

        public Rig(Func<Action, Task>? onUi = null, Action<Settings>? prepare = null)
        {
            S.SydalorConsent = true;
            prepare?.Invoke(S);
            // The opener records URIs instead of starting a browser, and onUi, when given,
            // replaces the session's UI marshaller.
            Session = new SydalorSignInSession(S,
                uri => { lock (Opened) { Opened.Add(uri); } },
                () => Interlocked.Increment(ref Saves),
                onUi)
            {
                // Dev checks are pinned to a normal instance, so a test opts into dev behaviour
                // explicitly.
                IsDevInstance = () => false,
                DevKeepsToken = () => false,
            };
            // Every event is recorded under its own lock or with Interlocked, since the session
            // may raise it from worker threads.
            Session.Changed += s => { lock (States) { States.Add(s); } };
            Session.Completed += _ => Interlocked.Increment(ref CompletedCount);
            Session.WelcomeNeeded += _ => Interlocked.Increment(ref Welcomes);
            Session.RemoteCleanupNeeded += name => { lock (Cleanups) { Cleanups.Add(name); } };
            // HttpOverride and Delay are process-wide statics: requests through the client use
            // this router, and waits use the 10 ms pause, until Dispose restores them.
            SydalorClient.HttpOverride = new HttpClient(new Router(this));
            // A 10 ms pause keeps polling fast while still honouring the cancellation token.
            SydalorConnect.Delay = (_, token) => Task.Delay(10, token);
        }

        /// <summary>
        /// The counters and lookups lock Requests because the router appends to it from handler
        /// threads.
        /// </summary>
        public int Count(string method, string path) { lock (Requests) return Requests.Count(r => r.Method == method && r.Path == path); }
        public int Deletes => Count("DELETE", "/api/connect/token");
        public int Polls => Count("POST", "/api/connect/poll");
        public int Total { get { lock (Requests) return Requests.Count; } }
        /// <summary>
        /// LINQ's Last throws if no request matches, so a test using it also asserts that such a
        /// request was made.
        /// </summary>
        public Req Last(string method, string path) { lock (Requests) return Requests.Last(r => r.Method == method && r.Path == path); }
        public int OpenedCount { get { lock (Opened) return Opened.Count; } }

        public void WaitFor(Func<bool> done, string what)
        {
            // Checks the condition every 2 ms for up to 15 s and fails with the current state in
            // the message, so a timeout shows where the run stopped.
            var deadline = DateTime.UtcNow.AddMilliseconds(15000);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) Check.Fail($"timed out waiting for {what} (state {Session.Current})");
                Thread.Sleep(2);
            }
        }

        public void WaitWaiting() => WaitFor(() => Session.Current.Status == SignInStatus.Waiting, "the Waiting state");
        public void WaitOpened(int n) => WaitFor(() => OpenedCount >= n, $"{n} browser opening(s)");

        public void Idle()
        {
            // WhenIdleAsync is waited on with Limit; a run that never goes idle fails the test
            // with its current state instead of blocking.
            if (!Session.WhenIdleAsync().Wait(Limit)) Check.Fail($"timed out waiting for the sign-in to go idle (state {Session.Current})");
        }

        /// <summary>Replaces the /api/me handling with one that signals it and waits to be cancelled
        /// (still answering plus if it were allowed to finish).</summary>
        public void HoldMe()
        {
            // Set before Start or the refresh so the session's next /api/me call goes through this
            // parked handler.
            MeAsync = async ct =>
            {
                MeEntered.Set();
                // A delay of -1 never ends on its own; only cancelling the request's token ends
                // it, which records MeCancelled before rethrowing so the session sees a cancelled
                // request.
                try { await Task.Delay(-1, ct); }
                catch (OperationCanceledException) { MeCancelled = true; throw; }
                return SydalorSignInTests.Json(System.Net.HttpStatusCode.OK, MeJson(true, "Morgan"));
            };
        }

        public void Dispose()
        {
            // Shuts the session down and waits for idle before restoring the statics, so no late
            // request from this rig reaches the next test's router; a teardown failure is
            // swallowed so it cannot hide the test's own result.
            Session.Shutdown();
            try { Session.WhenIdleAsync().Wait(Limit); } catch { /* teardown only */ }
            SydalorClient.HttpOverride = null;
            SydalorConnect.Delay = _oldDelay;
        }

        /// <summary>Route a scripted sydalor.pics, recording the request (path, token, body).</summary>
        private async Task<HttpResponseMessage> RespondAsync(string path, CancellationToken ct)
        {
            switch (path)
            {
                // A reply from StartReply wins; otherwise 201 with Code1 for the first call and
                // Code2 for any later one.
                case "/api/connect/start":
                    var n = Interlocked.Increment(ref StartCalls);
                    return (StartReply?.Invoke(n) ?? Json(System.Net.HttpStatusCode.Created, StartJson(n == 1 ? Code1 : Code2)));
                // Without a Poll script, 202 until Approve is set, then 200 with ApprovedBody.
                case "/api/connect/poll":
                    return (Poll?.Invoke() ?? (Approve
                        ? Json(System.Net.HttpStatusCode.OK, ApprovedBody)
                        : Json(System.Net.HttpStatusCode.Accepted, "{}")));
                case "/api/me":
                    // MeAsync, when HoldMe set it, takes precedence and receives the request's
                    // cancellation token.
                    if (MeAsync is { } m) return await m(ct);
                    return Me?.Invoke() ?? Json(System.Net.HttpStatusCode.OK, MeJson());
                case "/api/connect/token":
                    // Without a Delete script the revoke answers 204.
                    return Delete?.Invoke() ?? new HttpResponseMessage(System.Net.HttpStatusCode.NoContent);
                default:
                    return Json(System.Net.HttpStatusCode.NotFound, "{}");
            }
        }

        private sealed class Router(Rig rig) : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                // The body is read before routing so the log holds what was sent; a request with
                // no content logs an empty body.
                var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
                var path = request.RequestUri!.AbsolutePath;
                // The left part up to the authority covers scheme, host and port, so a request
                // anywhere else fails the test.
                Check.Equal("https://sydalor.pics", request.RequestUri.GetLeftPart(UriPartial.Authority), "only sydalor.pics is contacted");
                // The logged bearer is the Authorization header's parameter, or null when the
                // request carries none.
                lock (rig.Requests) rig.Requests.Add(new Req(request.Method.Method, path, request.Headers.Authorization?.Parameter, body));
                return await rig.RespondAsync(path, ct);
            }
        }
    }

    /// <summary>A request hook that stops the sign-in at the commit point (after the approval was read).</summary>
    private sealed class Hold
    {
        private readonly ManualResetEventSlim _reached = new();
        /// <summary>
        /// Release completes this task without running the session's continuation on the test
        /// thread inside Release.
        /// </summary>
        private readonly TaskCompletionSource _go = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Used as the session's BeforeCommit hook: signals arrival and returns a task that holds
        /// the commit until Release.
        /// </summary>
        public Task Wait() { _reached.Set(); return _go.Task; }
        /// <summary>
        /// Blocks the test up to Limit until the hook has been called, and fails if the run never
        /// gets there.
        /// </summary>
        public void Reached() { if (!_reached.Wait(Limit)) Check.Fail("the sign-in never reached the hold"); }
        public void Release() => _go.TrySetResult();
    }

    /// <summary>The whole AppController with a fake sydalor.pics (pump through Dispatcher frames for the
    /// sign-in's UI posts).</summary>
    private sealed class AppRig : IDisposable
    {
        public readonly Settings S;
        public readonly AppController App;
        public readonly TempDir Dir = new();
        public readonly List<Uri> Opened = [];
        public readonly List<SignInState> Shown = [];
        public readonly List<Req> Requests = [];
        public readonly ManualResetEventSlim MeEntered = new();
        public int Toasts, Welcomes, Completed;
        public volatile bool Approve, MeCancelled;
        public bool HoldMe;
        private readonly Func<TimeSpan, CancellationToken, Task> _oldDelay = SydalorConnect.Delay;

        public AppRig(Func<TempDir, Settings>? load = null, Action<AppController>? setup = null)
        {
            // DirOverride is set before the loader runs so Settings.Load and later saves use the
            // temp directory.
            Settings.DirOverride = Dir.Path;
            S = load?.Invoke(Dir) ?? Settings.FromJson("{}");
            // Consent is granted after loading so whatever the loader returned still passes the
            // consent gate.
            S.SydalorConsent = true;
            App = new AppController(S, new Updater(S));
            // setup runs before the rig installs its opener, toast and event hooks, so a test can
            // change timings or the command line first.
            setup?.Invoke(App);
            // The opener records URIs and the signed-in hook counts toasts instead of showing
            // anything.
            App.SignInOpenerOverride = uri => { lock (Opened) { Opened.Add(uri); } };
            App.SignedInOverride = _ => Toasts++;
            App.SignInChanged += s => Shown.Add(s);
            App.SydalorWelcomeNeeded += () => Welcomes++;
            App.SignIn.Completed += _ => Interlocked.Increment(ref Completed);
            // AsyncHandler passes the request's token through, which the parked /api/me needs in
            // order to be cancelled.
            SydalorClient.HttpOverride = new HttpClient(new AsyncHandler(RespondAsync));
            SydalorConnect.Delay = (_, token) => Task.Delay(10, token);
        }

        public int Count(string method, string path) { lock (Requests) return Requests.Count(r => r.Method == method && r.Path == path); }
        public int Total { get { lock (Requests) return Requests.Count; } }
        public int OpenedCount { get { lock (Opened) return Opened.Count; } }

        private async Task<HttpResponseMessage> RespondAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var path = req.RequestUri!.AbsolutePath;
            // Unlike Rig, this log records no body, only method, path and bearer.
            lock (Requests) Requests.Add(new Req(req.Method.Method, path, req.Headers.Authorization?.Parameter, ""));
            switch (path)
            {
                case "/api/connect/start":
                    return Json(System.Net.HttpStatusCode.Created, StartJson(Code1));
                case "/api/connect/poll":
                    return Approve
                        ? Json(System.Net.HttpStatusCode.OK, """{"token":"eup_abcdefghijklmnopqrstuvwxyz0123456789ABCD","username":"Morgan"}""")
                        : Json(System.Net.HttpStatusCode.Accepted, "{}");
                case "/api/me":
                    // When HoldMe is set the read parks until cancelled and records MeCancelled,
                    // as Rig.HoldMe does.
                    if (HoldMe) { MeEntered.Set(); try { await Task.Delay(-1, ct); } catch (OperationCanceledException) { MeCancelled = true; throw; } }
                    return Json(System.Net.HttpStatusCode.OK, MeJson());
                case "/api/connect/token":
                    return new HttpResponseMessage(System.Net.HttpStatusCode.NoContent);
                default:
                    return Json(System.Net.HttpStatusCode.NotFound, "{}");
            }
        }

        public static void Spin(Func<bool> done, string what)
        {
            // Waits without pumping the dispatcher, for conditions reached on worker threads while
            // UI posts must stay queued.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > Limit) Check.Fail($"timed out waiting for {what}");
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Runs dispatcher frames while waiting, for conditions that need the sign-in's UI posts to
        /// run.
        /// </summary>
        public static void Pump(Func<bool> done, string what) => ScreenshotUploadTests.Pump(done, what, Limit);

        /// <summary>Let the sign-in finish and every UI post the completion raised run, frame by frame.</summary>
        public void Settle()
        {
            // First pumps until the session is idle, then posts a marker at Background priority
            // and pumps until it runs, so posts of higher priority queued earlier have run by
            // then.
            var idle = App.SignIn.WhenIdleAsync();
            Pump(() => idle.IsCompleted, $"the sign-in to go idle (state {App.SignIn.Current})");
            var drained = false;
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => drained = true), System.Windows.Threading.DispatcherPriority.Background);
            Pump(() => drained, "the UI queue to drain");
        }

        public void Dispose()
        {
            // Shutdown and Settle are wrapped so a teardown failure cannot hide the test's result;
            // the controller is disposed, the statics restored and the temp directory removed
            // after.
            try { App.SignIn.Shutdown(); Settle(); }
            catch { /* teardown only */ }
            App.Dispose();
            SydalorClient.HttpOverride = null;
            SydalorConnect.Delay = _oldDelay;
            Dir.Dispose();
        }
    }

    private sealed class FuncHandler(Func<HttpRequestMessage, HttpResponseMessage> f) : HttpMessageHandler
    {
        /// <summary>
        /// Answers synchronously and ignores cancellation, enough for requests that are never held.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(f(request));
    }

    private sealed class AsyncHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> f) : HttpMessageHandler
    {
        /// <summary>
        /// Hands the request and its cancellation token to the given function.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => f(request, ct);
    }
}
