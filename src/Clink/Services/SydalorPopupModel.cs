using Clink.Services.Localization;
using Clink.UI;

namespace Clink.Services;

/// <summary>
/// The Sydalor line of the version popup: who is signed in (or that a pasted token is used),
/// with the automatic upload and copy-link switches it shows beside it.
/// </summary>
internal sealed record SydalorPopupModel(SydalorPanel Kind, string Line, bool AutoUpload, bool CopyToClipboard)
{
    public static string ToggleLabel => L.T("Auto-upload screenshots");
    public static string SignInLink => L.T("Sign in with Sydalor");
    public static string PastedTokenLine => L.T("Sydalor: API token");

    public static SydalorPopupModel From(SignInState state, bool autoUpload, bool copyToClipboard)
    {
        string name = (state.Username ?? "").Trim();
        var (kind, line) = state switch
        {
            { HasToken: true, LinkedViaConnect: true } => (SydalorPanel.SignedIn, name.Length == 0
                ? L.T("Sydalor: signed in")
                : L.T("Sydalor: {name}", ("name", SydalorCardModel.Iso(name)))),
            { HasToken: true } => (SydalorPanel.PastedToken, PastedTokenLine),
            _ => (SydalorPanel.SignedOut, L.T("Sydalor: not signed in")),
        };
        return new(kind, line, autoUpload, copyToClipboard);
    }
}
