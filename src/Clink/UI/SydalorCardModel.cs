/*
 * Turns one sign-in state, plus the cloud sharing switch and the test-instance flags, into flat
 * visibility, enabled and text values that the card only renders. From first picks one
 * SydalorPanel from the status and whether the account is connected, then derives every field from
 * that panel and a few flags such as contacting and connected. FailureLine and SignOutText map
 * result enums to one localized line each, and Iso wraps user-supplied names so they keep their
 * own direction.
 */
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

// The Sydalor card as strings and booleans, with no WPF types in sight. The card renders
// this; it never decides anything of its own. 'From' decides what the user sees on the
// Sydalor card for a given sign-in state, cloud sharing switch and instance.
internal sealed class SydalorCardModel
{
    internal const string CleanupUrl = "https://sydalor.pics/sharex";

    // Names that reach the screen as data (a Sydalor username, a token name) get wrapped in
    // Unicode isolate characters (FSI/PDI), so they keep their own direction in an RTL UI.
    private const string IsolateStart = "\u2068";
    private const string IsolateEnd = "\u2069";
    /// <summary>
    /// Each label is a getter that calls L.T at the moment it is read, not a cached string.
    /// </summary>
    internal static string SignInLabel => L.T("Sign in with Sydalor");
    internal static string SignInHint => L.T("Opens sydalor.pics in your browser. Approve there and you're done.");
    internal static string NameLabel => L.T("Name on Sydalor");
    internal static string UseTokenLink => L.T("Use an API token instead");
    internal static string CodeCheckHint => L.T("Check that this code matches the one on the Sydalor page.");
    internal static string OpenAgainLabel => L.T("Open the page again");
    internal static string CancelLabel => L.T("Cancel");
    internal static string SignOutLabel => L.T("Sign out");
    internal static string StartingStatus => L.T("Contacting Sydalor…");
    internal static string WaitingStatus => L.T("Waiting for you to approve in your browser…");
    internal static string RetryingStatus => L.T("Can't reach Sydalor right now. Still trying…");
    internal static string FinishingStatus => L.T("Finishing sign-in…");
    internal static string UnverifiedNote => L.T("Couldn't check your account just now.");
    internal static string PlusFromAccountNote => L.T("From your Sydalor account");
    /// <summary>
    /// Also used as the failure line for SignInFailure.DevInstanceNeedsToken, so the disabled
    /// reason and the error read the same.
    /// </summary>
    internal static string DevNeedsTokenReason => L.T("Not available in a test instance without --dev-token");
    internal static string CleanupOpenLabel => L.T("Open sydalor.pics");
    internal static string CleanupDismissLabel => L.T("Dismiss");
    internal static string NoTokenShareHint => L.T("Without a token, Share opens a window you can drag the clip from (into Discord, a browser or a folder).");
    internal static string SignOutBusyStatus => L.T("Signing out…");
    /// <summary>
    /// The name first goes through L.Isolate, and the result sits between FSI and PDI.
    /// </summary>
    internal static string Iso(string s) => IsolateStart + L.Isolate(s) + IsolateEnd;

    /// <summary>
    /// The single panel chosen in From; most of the other fields are worked out from it.
    /// </summary>
    public SydalorPanel Panel { get; init; }
    public bool SignInVisible { get; init; }
    public bool SignInEnabled { get; init; }
    public string? SignInDisabledReason { get; init; }
    public bool SignInHintVisible { get; init; }
    public string SignInHintText { get; init; } = "";
    public bool NameBoxVisible { get; init; }
    public bool NameBoxEnabled { get; init; }
    public string NameBoxText { get; init; } = "";
    public bool UseTokenLinkVisible { get; init; }
    public bool TokenSectionVisible { get; init; }

    // The token row opens by itself only when the server said sign-in isn't supported.
    public bool AutoExpandToken { get; init; }
    /// <summary>
    /// Set only on the PastedToken panel, together with TokenSectionVisible.
    /// </summary>
    public bool TokenBoxPrefill { get; init; }

    /// <summary>
    /// CodeVisible, CodeText, CodeHintVisible and OpenAgainVisible are all set from the same
    /// openAgainVisible value.
    /// </summary>
    public bool CodeVisible { get; init; }
    public string? CodeText { get; init; }
    public bool CodeHintVisible { get; init; }
    public bool OpenAgainVisible { get; init; }
    public bool CancelVisible { get; init; }
    public bool CancelEnabled { get; init; }
    public string? StatusText { get; init; }    // null = nothing shown

    // Only Waiting and Finishing show the Cancel box, plus the contacting state.
    public bool Contacting { get; init; }

    public bool SignedInVisible { get; init; }
    public string? SignedInText { get; init; }
    /// <summary>
    /// Needs both Verified == false and AccountCheckFailed, so an unverified account with no failed
    /// check shows no note.
    /// </summary>
    public bool UnverifiedNoteVisible { get; init; }
    public bool SignOutVisible { get; init; }
    public bool SignOutEnabled { get; init; }
    /// <summary>
    /// Defaults to true, but From always sets it to !connected.
    /// </summary>
    public bool PlusCheckEnabled { get; init; } = true;
    public bool PlusCheckValueFromAccount { get; init; }
    public bool PlusCheckValue { get; init; }
    public string? PlusNote { get; init; }
    public bool NoTokenHintVisible { get; init; }
    public string? FailureText { get; init; }   // null = the message box collapses
    /// <summary>
    /// Derived, not stored: the message box shows exactly when there is failure text.
    /// </summary>
    public bool MessageVisible => FailureText != null;
    public bool MessageIsWarning { get; init; }

    // The banner asking the user to remove Clink's connection on the website by hand.
    public bool CleanupVisible { get; init; }
    public string? CleanupText { get; init; }

    /// <summary>
    /// Every argument after state has a default, so From(state) alone models cloud sharing on in a
    /// normal instance with blank token names.
    /// </summary>
    public static SydalorCardModel From(SignInState state, bool cloudSharingOn = true, bool isDev = false, bool devKeepsToken = false,
                                       string defaultTokenName = "", string savedTokenName = "")
    {
        // Connected needs both a website link and a token; a token alone counts as a pasted token.
        var connected = state.LinkedViaConnect && state.HasToken;
        // Starting while already connected is the finishing step, not contacting.
        var contacting = state.Status == SignInStatus.Starting && !connected;

        // Order matters. For example, Starting with LinkedViaConnect and HasToken gives Finishing;
        // Starting without a link but with a token gives PastedToken; Waiting gives Waiting; a
        // Failed state that is still connected gives SignedIn; Failed with no token gives
        // SignedOut.
        var panel = state.Status == SignInStatus.Starting && connected ? SydalorPanel.Finishing
                  : contacting ? (state.HasToken ? SydalorPanel.PastedToken : SydalorPanel.SignedOut)
                  : state.Status == SignInStatus.Waiting ? SydalorPanel.Waiting
                  : connected ? SydalorPanel.SignedIn
                  : state.HasToken ? SydalorPanel.PastedToken
                  : SydalorPanel.SignedOut;

        // Why the website sign-in can't be used right now; null = it can.
        var websiteReason = !cloudSharingOn ? ConsentGate.CloudOffText
                          : (isDev && !devKeepsToken) ? DevNeedsTokenReason
                          : null;
        // The cloud switch is checked first, so with cloud sharing off a test instance still shows
        // the cloud-off text rather than the token reason.
        var websiteBlocked = websiteReason != null;

        // Both the signed-out and pasted-token panels keep the sign-in button and the name box.
        var signedOutMode = panel is (SydalorPanel.SignedOut or SydalorPanel.PastedToken);
        var customName = savedTokenName;
        // A saved name that is null, empty or whitespace falls back to the default token name.
        if (string.IsNullOrWhiteSpace(customName)) customName = defaultTokenName;

        // Failure text exists only in the Failed status; in every other status the message box
        // stays collapsed.
        string? failureText = state.Status == SignInStatus.Failed
            ? FailureLine(state.Failure, state.Message) : null;

        // Feeds AutoExpandToken, which only takes effect on the SignedOut panel.
        var unsupported = state.Status == SignInStatus.Failed && state.Failure == SignInFailure.Unsupported;

        // Waiting switches to the retrying wording while state.Retrying is set; on the signed-out
        // panels only contacting shows a status.
        string? statusText = panel switch
        {
            SydalorPanel.Waiting => state.Retrying ? RetryingStatus : WaitingStatus,
            SydalorPanel.Finishing => FinishingStatus,
            _ => contacting ? StartingStatus : (string?)null,
        };

        // The panel is Waiting only when the status is Waiting, and an empty code hides the code,
        // its hint and the open-again link together.
        var openAgainVisible = panel == SydalorPanel.Waiting && state.Status == SignInStatus.Waiting
                               && !string.IsNullOrEmpty(state.Code);
        // A blank cleanup name means no banner; RemoteCleanupGuess picks the wording that says the
        // connection is only probably named that way.
        var cleanupText = string.IsNullOrWhiteSpace(state.RemoteCleanupName) ? null
            : state.RemoteCleanupGuess
                ? L.T("Clink couldn't remove its connection from Sydalor. Remove the connection probably named “{name}” on sydalor.pics under ShareX & API.", ("name", Iso(state.RemoteCleanupName)))
                : L.T("Clink couldn't remove its connection from Sydalor. Remove “{name}” on sydalor.pics under ShareX & API.", ("name", Iso(state.RemoteCleanupName)));

        // Stays null on every panel except SignedIn.
        string? signedInText = null;
        if (panel == SydalorPanel.SignedIn)
        {
            // The username is wrapped with Iso before it goes into the localized template.
            var who = !string.IsNullOrWhiteSpace(state.Username) ? Iso(state.Username) : "";
            // Four wordings: with or without the username, each with or without the Sydalor+
            // suffix.
            signedInText = !string.IsNullOrWhiteSpace(state.Username)
                ? (state.Plus ? L.T("Signed in as {name} · Sydalor+", ("name", who)) : L.T("Signed in as {name}", ("name", who)))
                : (state.Plus ? L.T("Signed in · Sydalor+") : L.T("Signed in"));
        }

        // During Finishing the sign-in button stays visible but disabled, because signedOutMode is
        // false; Cancel is shown there too but disabled, while Waiting and contacting let it be
        // pressed. When connected, the Plus checkbox is locked and shows the account's own Plus
        // value with the account note.
        return new SydalorCardModel
        {
            Panel = panel,

            SignInVisible = signedOutMode || panel == SydalorPanel.Finishing,
            SignInEnabled = signedOutMode && websiteBlocked == false && !contacting,
            SignInDisabledReason = signedOutMode && !contacting ? websiteReason : null,
            SignInHintVisible = signedOutMode,
            SignInHintText = contacting ? StartingStatus : SignInHint,
            NameBoxVisible = signedOutMode,
            NameBoxEnabled = signedOutMode && websiteBlocked == false && !contacting,
            NameBoxText = customName,

            UseTokenLinkVisible = panel == SydalorPanel.SignedOut,
            TokenSectionVisible = panel == SydalorPanel.PastedToken,
            AutoExpandToken = panel == SydalorPanel.SignedOut && unsupported,
            TokenBoxPrefill = panel == SydalorPanel.PastedToken,

            CodeVisible = openAgainVisible,
            CodeText = openAgainVisible ? state.Code : null,
            CodeHintVisible = openAgainVisible,
            OpenAgainVisible = openAgainVisible,

            CancelVisible = panel is SydalorPanel.Waiting or SydalorPanel.Finishing || contacting,
            CancelEnabled = panel == SydalorPanel.Waiting || contacting,
            Contacting = contacting,
            StatusText = statusText,

            SignedInVisible = panel == SydalorPanel.SignedIn,
            SignedInText = signedInText,
            UnverifiedNoteVisible = panel == SydalorPanel.SignedIn && state.Verified == false && state.AccountCheckFailed,
            SignOutVisible = panel == SydalorPanel.SignedIn,
            SignOutEnabled = panel == SydalorPanel.SignedIn,

            PlusCheckEnabled = !connected,
            PlusCheckValueFromAccount = connected,
            PlusCheckValue = connected && state.Plus,
            PlusNote = connected ? PlusFromAccountNote : null,

            NoTokenHintVisible = !state.HasToken,

            FailureText = failureText,
            MessageIsWarning = failureText != null,
            CleanupVisible = cleanupText != null, CleanupText = cleanupText,
        };
    }

    // A null or unknown failure falls back to the generic line.
    internal static string FailureLine(SignInFailure? failure, string? message = null)
        => failure switch
        {
            SignInFailure.Unsupported => L.T("Sign in with Sydalor isn't available yet. Use an API token instead."),
            SignInFailure.RateLimited => L.T("Too many sign-in attempts. Try again in a few minutes."),
            SignInFailure.Expired => L.T("The code expired. Try again."),
            SignInFailure.Denied => L.T("The sign-in was cancelled on Sydalor."),
            SignInFailure.Network => L.T("Couldn't reach Sydalor. Check your connection and try again."),
            SignInFailure.AlreadySignedIn => L.T("You're already signed in. Sign out first to switch accounts."),
            SignInFailure.CloudSharingOff => ConsentGate.CloudOffText,
            SignInFailure.DevInstanceNeedsToken => DevNeedsTokenReason,
            SignInFailure.CouldNotSave => L.T("Couldn't save the sign-in on this PC."),
            _ => L.T("Something went wrong. Try again."),
        };

    // Null where there is nothing to add.
    internal static string? SignOutText(SignOutResult result) => result switch
    {
        SignOutResult.Revoked => L.T("Signed out. Clink's connection was removed from Sydalor."),
        SignOutResult.NotSupportedDisconnectOnWebsite => L.T("Signed out on this PC. Remove the Clink connection on sydalor.pics under ShareX & API."),
        SignOutResult.Manual => L.T("Signed out on this PC. Your API token still works on sydalor.pics until you delete it there."),
        SignOutResult.FailedButSignedOutLocally => L.T("Signed out on this PC. Remove the Clink connection on sydalor.pics under ShareX & API."),
        _ => null,
    };
}
