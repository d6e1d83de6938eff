using Clink.Services.Localization;
using Clink.UI;

namespace Clink.Services;

/// <summary>
/// The Sydalor rows of the version popup: a line saying who is signed in (or that a pasted token
/// is used, or that cloud sharing is off), the automatic upload toggle where there is a token to
/// upload with, and the sign-in link where there is none.
/// </summary>
internal sealed record SydalorPopupModel(SydalorPanel Kind, string? Line, bool ToggleVisible, bool ToggleEnabled,
    bool ToggleChecked, bool LinkVisible)
{
    public static string ToggleLabel => L.T("Auto-upload screenshots");
    public static string SignInLink => L.T("Sign in with Sydalor");
    public static string PastedTokenLine => L.T("Sydalor: API token");

    /// <param name="cloudOn">whether cloud sharing is on</param>
    /// <param name="uploadOn">whether the automatic screenshot upload is ticked</param>
    public static SydalorPopupModel From(SignInState state, bool cloudOn, bool uploadOn)
    {
        if (!cloudOn)
            return new(SydalorPanel.SignedOut, L.T("Sydalor: cloud sharing is off"), false, false, false, false);
        // A sign-in under way leaves the toggle as it is until it settles.
        bool settled = state.Status is not (SignInStatus.Starting or SignInStatus.Waiting);
        if (!state.HasToken)
            return new(SydalorPanel.SignedOut, null, false, false, false, true);
        if (!state.LinkedViaConnect)
            return new(SydalorPanel.PastedToken, PastedTokenLine, true, settled, uploadOn, false);
        string name = (state.Username ?? "").Trim();
        string line = name.Length == 0
            ? L.T("Sydalor: signed in")
            : L.T("Sydalor: {name}", ("name", SydalorCardModel.Iso(name)));
        return new(SydalorPanel.SignedIn, line, true, settled, uploadOn, false);
    }
}
