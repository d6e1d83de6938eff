/*
 * Holds the localized text and the single answer for the welcome shown after a sign-in. The first
 * of Start sharing, Not now or a close is recorded, and the choice reaches the apply callback at
 * most once.
 */
using Clink.UI;
using Clink.Services.Localization;

namespace Clink.Services;

// First run after a sign-in, once.
internal sealed class SydalorWelcomeModel
{
    /// <summary>
    /// Longer usernames are cut to this many characters in SignedInLine.
    /// </summary>
    internal const int MaxNameChars = 40;

    internal static string Title => L.T("You're connected to Sydalor");
    internal static string AutoUploadLabel => L.T("Automatically upload every screenshot I take");
    internal static string AutoUploadDetail => L.T(
        "Each screenshot is uploaded to your Sydalor account and gets a link you can share. Anyone with the link can see it.");
    internal static string ClipsLine => L.T("Clips are only uploaded when you share them.");
    internal static string ChangeLaterLine => L.T(
        "You can change this any time in Clink's settings or from the version number at the bottom of the window.");
    internal static string StartLabel => L.T("Start sharing");
    internal static string NotNowLabel => L.T("Not now");
    internal static string CloseLabel => L.T("Close");

    /// <summary>
    /// For example, a 45-character name keeps its first 40 characters, has trailing spaces trimmed
    /// and gets an ellipsis, while a null or blank name gives the plain Signed in text.
    /// </summary>
    internal static string SignedInLine(string username)
    {
        var name = (username ?? "").Trim();
        if (name.Length == 0) return L.T("Signed in");
        if (name.Length > MaxNameChars) name = name[..MaxNameChars].TrimEnd() + "…";
        return L.T("Signed in as {name}", ("name", SydalorCardModel.Iso(name)));
    }

    readonly Action<bool, bool> _apply;
    /// <summary>
    /// Changed from 0 to 1 by Interlocked.Exchange, so only the first answer on any thread wins.
    /// </summary>
    int _answered;

    internal SydalorWelcomeModel(bool initialAutoUpload, Action<bool, bool> apply)
    {
        InitialAutoUpload = initialAutoUpload;
        _apply = apply;
    }

    internal bool InitialAutoUpload { get; }
    internal bool Answered => Volatile.Read(ref _answered) != 0;

    internal bool StartSharing(bool autoUpload) => Answer(true, autoUpload);
    internal bool NotNow() => Answer(false, false);

    // the X or Esc counts as Not now; a closing the app does is not an answer, so nothing
    // is applied
    internal bool Ended(bool appShuttingDown)
    {
        // Closing with X or Esc goes through NotNow and applies a refusal.
        if (!appShuttingDown) return NotNow();
        // A shutdown marks the model answered without calling _apply, and returns true only if
        // nothing was answered before.
        return Interlocked.Exchange(ref _answered, 1) == 0;
    }

    bool Answer(bool startSharing, bool autoUpload)
    {
        if (Interlocked.Exchange(ref _answered, 1) != 0) return false;
        // Auto-upload is passed through only with Start sharing; Not now sends false for both.
        _apply(startSharing, startSharing && autoUpload);
        return true;
    }
}
