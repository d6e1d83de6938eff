namespace Clink.Tests;

using Clink.Services;
using Clink.UI;

/// <summary>
/// Pins the Sydalor card decisions as a matrix over the inputs the card has (the sign-in state,
/// the cloud offer, the dev instance and whether a token is stored), working on the card model
/// instead of running the window.
/// </summary>
internal static class SydalorCardModelTests
{
    private const string Def = "Clink-PC";
    /// <summary>
    /// U+2068 FIRST STRONG ISOLATE and U+2069 POP DIRECTIONAL ISOLATE from the Unicode
    /// bidirectional algorithm. Every user-supplied name the card prints is expected between this
    /// pair.
    /// </summary>
    private const string IsoStart = "\u2068";
    private const string IsoEnd = "\u2069";

    /// <summary>
    /// The baseline state: every flag false and every optional field null or zero. The other states
    /// in this file differ from it in a few positional arguments, so keep the argument order in
    /// step with the SignInState constructor.
    /// </summary>
    private static readonly SignInState Out = new(
        SignInStatus.SignedOut, 0, null, null, false, false, false, null, false, false, null, null, null, false, 0, false);

    /// <summary>A pasted token on its own (no sign-in session): just "a token is stored".</summary>
    private static readonly SignInState Pasted = new(
        SignInStatus.SignedOut, 0, null, null, false, true, false, null, false, false, null, null, null, false, 0, false);

    /// <summary>
    /// Defaults to cloud sharing on and a normal instance, so a test that passes only the state
    /// checks the enabled path. Def is always passed as the default name.
    /// </summary>
    private static SydalorCardModel M(
        SignInState s, bool cloud = true, bool dev = false, bool devToken = false, string? saved = null)
        => SydalorCardModel.From(s, cloud, dev, devToken, Def, saved);

    /// <summary>A signed-in state (done or making sure of the token), with the given account facts.</summary>
    private static SignInState Linked(
        bool plus = false, bool verified = true, string? user = "Robin",
        SignInStatus status = SignInStatus.SignedIn)
        => new(status, 0, null, null, false, true, true, user, plus, verified, null, null, null, false, 0, false);

    // ---- the fixed panels, card 03 first ------------------------------------------------ //

    [UnitTest]
    public static void Signed_out_offers_sign_in_the_name_box_and_the_token_link_with_the_token_section_collapsed()
    {
        var m = M(Out);

        Check.Equal(SydalorPanel.SignedOut, m.Panel);
        Check.True(m.SignInVisible);
        Check.True(m.SignInEnabled);
        Check.Null(m.SignInDisabledReason);
        Check.Equal("Sign in with Sydalor", SydalorCardModel.SignInLabel);
        Check.Equal("Opens sydalor.pics in your browser. Approve there and you're done.", m.SignInHintText);
        Check.True(m.SignInHintVisible);
        Check.True(m.NameBoxVisible);
        Check.True(m.NameBoxEnabled);
        Check.Equal(Def, m.NameBoxText, "the default name");
        Check.True(m.UseTokenLinkVisible);
        Check.Equal("Use an API token instead", SydalorCardModel.UseTokenLink);
        // No token stored and sign-in available: the section stays collapsed until asked.
        Check.False(m.TokenSectionVisible);
        Check.False(m.AutoExpandToken);
        Check.False(m.TokenBoxPrefill);
        Check.False(m.CodeVisible);
        Check.False(m.CancelVisible);
        Check.False(m.SignedInVisible);
        Check.False(m.CleanupVisible);
        Check.Null(m.FailureText);
        Check.Null(m.StatusText);
        // The Sydalor+ box: enabled and ticked by hand.
        Check.True(m.PlusCheckEnabled);
        Check.False(m.PlusCheckValueFromAccount);
        Check.Null(m.PlusNote);
    }

    [UnitTest]
    public static void The_name_box_uses_the_saved_token_name_else_the_default()
    {
        Check.Equal("Gaming rig", M(Out, saved: "Gaming rig").NameBoxText);
        // A whitespace-only saved name counts as no saved name, so the box falls back to the
        // default instead of showing blanks.
        Check.Equal(Def, M(Out, saved: "  ").NameBoxText);
        Check.Equal(Def, M(Out).NameBoxText);
        // A dev instance's default carries the suffix, so two checkouts never share a name.
        Check.Equal("Clink-PC-dev", SydalorCardModel.From(Out, true, true, true, "Clink-PC-dev", null).NameBoxText);
    }

    [UnitTest]
    public static void Sign_in_is_disabled_with_a_reason_when_cloud_sharing_is_off_or_a_dev_instance_lacks_dev_token()
    {
        // The app-level kill switch: the same reason Settings and the context menu show.
        var off = M(Out, cloud: false);
        Check.False(off.SignInEnabled);
        Check.False(off.NameBoxEnabled);
        Check.Equal(ConsentGate.CloudOffText, off.SignInDisabledReason);

        // A --dev-instance without --dev-token would only ever reach the real Sydalor: disabled.
        var dev = M(Out, dev: true);
        Check.False(dev.SignInEnabled);
        Check.False(dev.NameBoxEnabled);
        Check.Equal("Not available in a test instance without --dev-token", dev.SignInDisabledReason);

        var devOk = M(Out, dev: true, devToken: true);
        Check.True(devOk.SignInEnabled);
        Check.Null(devOk.SignInDisabledReason);

        // The kill switch comes first, so a dev instance without its token AND with cloud off
        // gives the common reason.
        Check.Equal(ConsentGate.CloudOffText, M(Out, cloud: false, dev: true).SignInDisabledReason, "the kill switch comes first");
        // A pasted token does not lift the dev-instance refusal.
        Check.False(M(Pasted, dev: true).SignInEnabled, "also with a pasted token");
        Check.True(M(Out).SignInEnabled, "a normal instance ignores --dev-token");
    }

    [UnitTest]
    public static void Starting_without_a_code_keeps_the_start_panel_with_a_disabled_sign_in_and_a_cancel()
    {
        // Card 02b: the click got through and the request is in flight.
        var m = M(new SignInState(
            SignInStatus.Starting, 0, null, null, false, false, false, null, false, false, null, null, null, false, 0, false));

        Check.Equal(SydalorPanel.SignedOut, m.Panel);
        Check.True(m.Contacting);
        Check.False(m.CodeVisible);
        Check.False(m.OpenAgainVisible);
        Check.True(m.CancelVisible);
        Check.True(m.CancelEnabled);
        Check.Equal("Contacting Sydalor…", m.StatusText);
        Check.Equal("Contacting Sydalor…", m.SignInHintText);
        Check.True(m.SignInVisible);
        Check.False(m.SignInEnabled);
        Check.Null(m.SignInDisabledReason);
        Check.True(m.NameBoxVisible);
        Check.False(m.NameBoxEnabled);
        // The token section and its link look as they do while signed out.
        var before = M(Out);
        Check.Equal(before.TokenSectionVisible, m.TokenSectionVisible);
        Check.Equal(before.UseTokenLinkVisible, m.UseTokenLinkVisible);
        Check.Equal(before.AutoExpandToken, m.AutoExpandToken);

        // A pasted token keeps its panel in the same gap.
        var pasted = M(new SignInState(
            SignInStatus.Starting, 0, null, null, false, true, false, null, false, false, null, null, null, false, 0, false));
        Check.Equal(SydalorPanel.PastedToken, pasted.Panel);
        Check.True(pasted.TokenSectionVisible);
        Check.False(pasted.UseTokenLinkVisible);
        Check.False(pasted.SignInEnabled);
        Check.True(pasted.CancelVisible);

        // Signed out is not "contacting", nor is Waiting with a real code.
        Check.False(before.Contacting);
        // Only a Waiting state with a non-null code is checked here. "X" is enough because any
        // code makes the status not "contacting".
        Check.False(M(new SignInState(SignInStatus.Waiting, 0, "X", null, false, false, false, null, false, false, null, null, null, false, 0, false)).Contacting);
    }

    [UnitTest]
    public static void Waiting_with_a_code_shows_the_code_the_hint_open_again_and_cancel_with_a_live_status()
    {
        var m = M(new SignInState(SignInStatus.Waiting, 0, "AB2C-DE9F", null, false, false, false, null, false, false, null, null, null, false, 0, false));

        Check.Equal(SydalorPanel.Waiting, m.Panel);
        Check.True(m.CodeVisible);
        Check.Equal("AB2C-DE9F", m.CodeText);
        Check.True(m.CodeHintVisible);
        Check.Equal("Check that this code matches the one on the Sydalor page.", SydalorCardModel.CodeCheckHint);
        Check.True(m.OpenAgainVisible);
        Check.Equal("Open the page again", SydalorCardModel.OpenAgainLabel);
        Check.True(m.CancelVisible);
        Check.True(m.CancelEnabled);
        Check.Equal("Cancel", SydalorCardModel.CancelLabel);
        Check.Equal("Waiting for you to approve in your browser…", m.StatusText);

        // A retry: the status line says it is chasing the connection; the code stays up.
        var retrying = M(new SignInState(
            SignInStatus.Waiting, 0, "AB2C-DE9F", null, true, false, false, null, false, false, null, null, null, false, 0, false));
        Check.Equal("Can't reach Sydalor right now. Still trying…", retrying.StatusText);
        Check.True(retrying.CodeVisible, "the code stays up while retrying");

        // A pasted token gives way to the code while a sign-in waits.
        var pasted = M(new SignInState(SignInStatus.Waiting, 0, "X", null, false, true, false, null, false, false, null, null, null, false, 0, false));
        Check.Equal(SydalorPanel.Waiting, pasted.Panel);
        Check.False(pasted.TokenSectionVisible);
    }

    [UnitTest]
    public static void Finishing_is_a_starting_state_with_a_connect_token_and_disables_cancel_and_sign_in()
    {
        // Starting plus the connect flags from Linked: the Finishing panel is chosen by these
        // flags together, not by the status alone.
        var m = M(Linked(status: SignInStatus.Starting));

        Check.Equal(SydalorPanel.Finishing, m.Panel);
        Check.Equal("Finishing sign-in…", m.StatusText);
        Check.False(m.Contacting);
        Check.True(m.CancelVisible);
        Check.False(m.CancelEnabled);
        // Connected so far, so signing in again is disabled.
        Check.True(m.SignInVisible);
        Check.False(m.SignInEnabled);
        Check.False(m.SignOutVisible);
        Check.False(m.CodeVisible);
        Check.False(m.TokenBoxPrefill);
    }

    // ---- signed in via connect ---------------------------------------------------------- //

    [UnitTest]
    public static void Signed_in_via_connect_shows_the_account_plus_and_sign_out_and_hides_the_token_box()
    {
        var m = M(Linked(plus: false));

        Check.Equal(SydalorPanel.SignedIn, m.Panel);
        Check.Equal("Signed in as " + IsoStart + "Robin" + IsoEnd, m.SignedInText);
        Check.True(m.SignOutVisible);
        Check.True(m.SignOutEnabled);
        Check.Equal("Sign out", SydalorCardModel.SignOutLabel);
        Check.False(m.UnverifiedNoteVisible);
        // Connect means there is nothing for the user to paste: no box, no link.
        Check.False(m.TokenSectionVisible);
        Check.False(m.TokenBoxPrefill);
        Check.False(m.UseTokenLinkVisible);
        Check.False(m.SignInVisible);
        Check.False(m.NameBoxVisible);

        var plus = M(Linked(plus: true));
        Check.Equal("Signed in as " + IsoStart + "Robin" + IsoEnd + " · Sydalor+", plus.SignedInText);

        // Not checked yet is not a failure: no "couldn't check" note.
        Check.False(M(Linked(verified: false)).UnverifiedNoteVisible, "not checked yet (nothing verifies at start) is not a failure");
        // Both conditions are needed for the note: the account is not verified and the check
        // actually failed. The next line covers the verified case, where a stale failure flag must
        // stay silent.
        Check.True(M(Linked(verified: false) with { AccountCheckFailed = true }).UnverifiedNoteVisible);
        Check.False(M(Linked(verified: true) with { AccountCheckFailed = true }).UnverifiedNoteVisible, "a verified account shows no note");
        Check.Equal("Couldn't check your account just now.", SydalorCardModel.UnverifiedNote);

        // No name known: plain "Signed in".
        Check.Equal("Signed in", M(Linked(user: "")).SignedInText, "no name known");
        Check.Equal("Signed in", M(Linked(user: null)).SignedInText);
    }

    [UnitTest]
    public static void The_sydalor_plus_box_is_read_only_and_follows_the_account_while_linked()
    {
        // Linked with Sydalor+ held: on, disabled, with the note saying where it comes from.
        var plus = M(Linked(plus: true));
        Check.False(plus.PlusCheckEnabled);
        Check.True(plus.PlusCheckValueFromAccount);
        Check.True(plus.PlusCheckValue);
        Check.Equal("From your Sydalor account", plus.PlusNote);

        // Linked without it: off, still disabled.
        var free = M(Linked(plus: false));
        Check.False(free.PlusCheckEnabled);
        Check.False(free.PlusCheckValue);

        // With a pasted token the box stays the user's to tick.
        var pasted = M(Pasted);
        Check.True(pasted.PlusCheckEnabled);
        Check.False(pasted.PlusCheckValueFromAccount);
        Check.Null(pasted.PlusNote);
    }

    [UnitTest]
    public static void A_pasted_token_shows_the_token_section_and_still_offers_sign_in()
    {
        var m = M(Pasted);

        Check.Equal(SydalorPanel.PastedToken, m.Panel);
        Check.True(m.TokenSectionVisible);
        Check.True(m.TokenBoxPrefill);
        Check.False(m.UseTokenLinkVisible); // the section is already open, no link to it
        // Signing in with Sydalor overwrites a pasted token, so the offer stays.
        Check.True(m.SignInVisible);
        Check.True(m.SignInEnabled);
        Check.True(m.NameBoxVisible);
        Check.False(m.SignOutVisible);

        // Cloud sharing off still disables the offer here too.
        Check.False(M(Pasted, cloud: false).SignInEnabled);
    }

    // ---- failures, each in the user's own words (card 03a / 07c) ------------------------ //

    [UnitTest]
    public static void Every_failure_has_its_one_line_and_unsupported_opens_the_token_section()
    {
        var expected = new (SignInFailure Failure, string Text)[]
        {
            (SignInFailure.Unsupported, "Sign in with Sydalor isn't available yet. Use an API token instead."),
            (SignInFailure.RateLimited, "Too many sign-in attempts. Try again in a few minutes."),
            (SignInFailure.Expired, "The code expired. Try again."),
            (SignInFailure.Denied, "The sign-in was cancelled on Sydalor."),
            (SignInFailure.Network, "Couldn't reach Sydalor. Check your connection and try again."),
            (SignInFailure.Unexpected, "Something went wrong. Try again."),
            (SignInFailure.AlreadySignedIn, "You're already signed in. Sign out first to switch accounts."),
            (SignInFailure.CloudSharingOff, ConsentGate.CloudOffText),
            (SignInFailure.DevInstanceNeedsToken, "Not available in a test instance without --dev-token"),
            (SignInFailure.CouldNotSave, "Couldn't save the sign-in on this PC."),
        };

        foreach (var (failure, text) in expected)
        {
            var m = M(new SignInState(
                SignInStatus.Failed, 0, null, null, false, false, false, null, false, false, failure, "internal detail", null, false, 0, false));
            // The failure name is the assertion message, so a mismatch reports which row of the
            // table broke.
            Check.Equal(SydalorPanel.SignedOut, m.Panel, failure.ToString());
            Check.Equal(text, m.FailureText, failure.ToString());
            // Only an unsupported sign-in opens the token section.
            Check.Equal(failure == SignInFailure.Unsupported, m.AutoExpandToken, failure.ToString());
            // A failure is a warning-coloured message.
            Check.True(m.MessageVisible, failure.ToString());
            Check.True(m.MessageIsWarning, "a failure is a warning: " + failure);
            Check.True(m.SignInVisible, "the user can try again: " + failure);
        }
        // This count check makes a newly added SignInFailure value fail here until it gets a line
        // in the table above. Without it, a new failure could fall through to a default text
        // unnoticed.
        Check.Equal(System.Enum.GetValues<SignInFailure>().Length, expected.Length, "every failure is covered");

        // No named failure still reads as a line.
        Check.Equal("Something went wrong. Try again.", SydalorCardModel.FailureLine(null, null));
        // No failure, no line.
        Check.Null(M(Out).FailureText);
        Check.Null(M(Linked()).FailureText, "a SignedIn state has no failure line");
    }

    [UnitTest]
    public static void A_failed_state_that_still_has_a_connect_token_keeps_the_signed_in_line()
    {
        // "Already signed in" clears nothing: the line is the failure, the panel is the connect one.
        var m = M(Linked(plus: true) with { Status = SignInStatus.Failed, Failure = SignInFailure.AlreadySignedIn });
        Check.Equal(SydalorPanel.SignedIn, m.Panel);
        Check.Equal("Signed in as " + IsoStart + "Robin" + IsoEnd + " · Sydalor+", m.SignedInText);
        Check.Equal("You're already signed in. Sign out first to switch accounts.", m.FailureText);
        Check.True(m.SignOutEnabled);
        Check.False(m.AutoExpandToken);

        // A pasted token stays its panel with the failure on the offer row.
        var pasted = M(Pasted with { Status = SignInStatus.Failed, Failure = SignInFailure.Denied });
        Check.Equal(SydalorPanel.PastedToken, pasted.Panel);
        Check.Equal("The sign-in was cancelled on Sydalor.", pasted.FailureText);
        Check.True(pasted.MessageVisible);
        Check.True(pasted.MessageIsWarning);
    }

    [UnitTest]
    public static void A_pasted_token_with_unsupported_sign_in_shows_the_warning_and_a_signed_out_card_without_failure_has_none()
    {
        // Unsupported sign-in WITH a pasted token: the failure copy stays, in the warning style,
        // while the panel stays pasted_token.
        var m = M(Pasted with { Status = SignInStatus.Failed, Failure = SignInFailure.Unsupported });
        Check.Equal(SydalorPanel.PastedToken, m.Panel);
        Check.True(m.MessageVisible);
        Check.True(m.MessageIsWarning);
        Check.Equal("Sign in with Sydalor isn't available yet. Use an API token instead.", m.FailureText);
        Check.True(m.TokenSectionVisible);

        // Without a failure no card shows a message.
        foreach (var state in new[]
        {
            Out,
            Pasted,
            Linked(status: SignInStatus.SignedIn),
        })
        {
            var none = M(state);
            Check.False(none.MessageVisible);
            Check.False(none.MessageIsWarning);
        }

        // Sign-out still has its own note.
        Check.True(SydalorCardModel.SignOutText(SignOutResult.Revoked) != null);
    }

    // ---- the locked cleanup notice, with the exact name ---------------------------------- //

    [UnitTest]
    public static void The_cleanup_notice_names_the_connection_and_hedges_a_fallback_name()
    {
        // A real name: the exact phrasing.
        var m = M(Out with { RemoteCleanupName = "Gaming rig" });
        Check.True(m.CleanupVisible);
        Check.Equal(
            "Clink couldn't remove its connection from Sydalor. Remove “" + IsoStart + "Gaming rig" + IsoEnd +
            "” on sydalor.pics under ShareX & API.", m.CleanupText);

        // A guessed name: be honest about guessing.
        var guess = M(Out with { RemoteCleanupName = Def, RemoteCleanupGuess = true });
        Check.Equal(
            "Clink couldn't remove its connection from Sydalor. " +
            "Remove the connection probably named “" + IsoStart + Def + IsoEnd + "” on sydalor.pics under ShareX & API.",
            guess.CleanupText);

        // Nothing to say: no notice. A whitespace name counts as none.
        Check.False(M(Out).CleanupVisible);
        // The same blank-is-none rule as the saved name: a whitespace cleanup name shows no
        // notice.
        Check.False(M(Out with { RemoteCleanupName = "  " }).CleanupVisible);
        // The notice is shown while still signed in too.
        Check.True(M(Linked() with { RemoteCleanupName = "X" }).CleanupVisible, "also while signed in");

        // The action constants the card wires to the browser and the dismiss.
        Check.Equal("https://sydalor.pics/sharex", SydalorCardModel.CleanupUrl);
        Check.Equal("Open sydalor.pics", SydalorCardModel.CleanupOpenLabel);
        Check.Equal("Dismiss", SydalorCardModel.CleanupDismissLabel);
    }

    // ---- the sign-out note (card 08) ---------------------------------------------------- //

    [UnitTest]
    public static void Sign_out_results_have_their_texts()
    {
        // The locked wording per result.
        Check.Equal("Signed out. Clink's connection was removed from Sydalor.",
            SydalorCardModel.SignOutText(SignOutResult.Revoked));
        // NotSupportedDisconnectOnWebsite and FailedButSignedOutLocally share one text on purpose,
        // since in both cases the user must remove the connection on the website.
        Check.Equal("Signed out on this PC. Remove the Clink connection on sydalor.pics under ShareX & API.",
            SydalorCardModel.SignOutText(SignOutResult.NotSupportedDisconnectOnWebsite));
        Check.Equal("Signed out on this PC. Remove the Clink connection on sydalor.pics under ShareX & API.",
            SydalorCardModel.SignOutText(SignOutResult.FailedButSignedOutLocally));
        // Manual (a pasted token is what is signed out): says the token itself still works.
        Check.Equal("Signed out on this PC. Your API token still works on sydalor.pics until you delete it there.",
            SydalorCardModel.SignOutText(SignOutResult.Manual));
        // NotSignedIn is the one result with no note. Callers have to handle null, and showing an
        // empty line is not enough.
        Check.Null(SydalorCardModel.SignOutText(SignOutResult.NotSignedIn));
    }

    // ---- isolation, and the wiring rules ------------------------------------------------ //

    [UnitTest]
    public static void Names_are_isolated_so_a_right_to_left_name_cannot_reorder_the_words_around_it()
    {
        // Isolate marks around the name (names are user data), so a right-to-left name cannot
        // reorder the sentence around it.
        const string name = "אבג";
        var text = M(Linked(user: name)).SignedInText;
        Check.True(text.Contains(IsoStart + name + IsoEnd));
        // A single '<' or '{' anywhere would mean the model built markup or a format string around
        // the name instead of plain text.
        Check.False(text.Contains('<') || text.Contains('{'), "plain text, no markup is built");

        // A name that looks like markup stays text.
        const string tricky = "<b>x</b>";
        var safe = M(Linked(user: tricky)).SignedInText;
        // Worked numbers: "Signed in as " is 13 characters, plus one isolate mark, so the name
        // starts at index 14. The eight-character tricky name gives a 23-character text, and
        // Substring(14, 23 - 1 - 14) takes exactly 8 characters. If the model ever escapes or
        // wraps the name, the length changes and the equality below fails.
        var start = ("Signed in as " + IsoStart).Length;
        // Trimming IsoEnd off the end as well means any extra character added around the name
        // shows up as a mismatch, not just a missing substring.
        var inner = safe.Substring(start, safe.Length - IsoEnd.Length - start);
        Check.Equal(tricky, inner, "markup stays as typed");
    }

    [UnitTest]
    public static void The_start_hint_is_the_normal_one_when_sign_in_is_enabled_and_the_reason_only_when_it_is_not()
    {
        var m = M(Out);
        Check.True(m.SignInEnabled);
        Check.Null(m.SignInDisabledReason);
        Check.True(m.SignInHintVisible);
        Check.Equal("Opens sydalor.pics in your browser. Approve there and you're done.", m.SignInHintText);

        // Disabled: the reason is given.
        var dev = M(Out, dev: true);
        Check.False(dev.SignInEnabled);
        // Compared against the public constant, not a literal, so this test and the
        // disabled-reason test above both follow the one source string.
        Check.Equal(SydalorCardModel.DevNeedsTokenReason, dev.SignInDisabledReason);
    }

    [UnitTest]
    public static void The_no_token_share_advice_shows_only_while_no_token_is_stored()
    {
        Check.True(M(Out).NoTokenHintVisible); // nothing stored while signed out: the share advice
        Check.False(M(Pasted).NoTokenHintVisible);
        Check.False(M(Linked()).NoTokenHintVisible);
        // While a connect sign-in is present, the cleanup notice replaces the share advice. The
        // next line shows that when signed out, the notice and the advice appear together.
        Check.False(M(Linked() with { RemoteCleanupName = "X" }).NoTokenHintVisible, "a failed-revoke sign-in keeps its own cleanup advice only");
        Check.True(M(Out with { RemoteCleanupName = "X" }).NoTokenHintVisible);
    }

    [UnitTest]
    public static void The_size_target_leaves_Sydalor_Plus_to_the_account_while_signed_in_with_Connect()
    {
        // Only a Connect sign-in with its token leaves Sydalor+ to the account.
        Check.True(SydalorPlusTick.AccountOwnsPlus(true, true));
        Check.False(SydalorPlusTick.AccountOwnsPlus(true, false), "no token: nothing owns it");
        Check.False(SydalorPlusTick.AccountOwnsPlus(false, true), "a pasted token: the user ticks it");

        // A pick from the list ticks the box only when the account does not own it.
        var box = new SydalorPlusTick();
        // Selected returns whether the box gets ticked. With the account owning Sydalor+, picking
        // the Sydalor+ target must leave the tick alone.
        Check.False(box.Selected("copiumplus", true, SydalorPlusTick.AccountOwnsPlus(true, true)), "a pick from the list does not tick it");
        // Leaving the field after that pick must not tick it late either. The same box instance
        // carries its state from the line above.
        Check.False(box.FocusLeft("copiumplus", true));
        // The same pick with a pasted token does tick the box, which shows that the refusal above
        // came from account ownership and not from the target name.
        Check.True(box.Selected("copiumplus", true, SydalorPlusTick.AccountOwnsPlus(false, true)));
    }
}
