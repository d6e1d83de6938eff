using System.Runtime.InteropServices;

namespace Clink.Services;

/// <summary>
/// Reads Windows' <c>SHQueryUserNotificationState</c> so the `Fullscreen` audio ducking
/// tier only fires when an exclusive fullscreen app presents the active game window —
/// not when some other fullscreen window (a fullscreen Chat, a frame-rate limiter mode)
/// sits unrelated behind it. Usage notifications remain the deliberate fallback for
/// fullscreen modes this API does not classify.
/// </summary>
internal static class UserNotificationState
{
    /// <summary>
    /// These three values are the only ones IsFullScreenLike accepts; every other state the shell
    /// reports, including ones added later, counts as not fullscreen.
    /// </summary>
    const int Busy = 2;                // another app holds the foreground, typically exclusive fullscreen
    const int RunningD3DFullScreen = 3; // an app is presenting a fullscreen Direct3D surface
    const int PresentationMode = 4;     // presenting to a fullscreen non-Direct3D surface
    // Quiet hours has no reliable game-specific presentation signal; usage notifications know
    // whether that app intentionally requested Windows to suppress notifications.
    // Accepted ownership tradeoff: a maximized window that happens to satisfy this shell heuristic
    // still outweighs an app's explicit usage-notifications opt-in. Opt-out is the immediate
    // per-game control; refining the shell's category mapping is future/platform work.
    // NotPresent is intentionally absent: it includes locked and non-fullscreen desktop use.

    [DllImport("shell32.dll")]
    static extern int SHQueryUserNotificationState(out int state);

    /// <summary>True only for the shell states that remain meaningful for the active-game policy.</summary>
    internal static bool IsFullScreenLike(int state) => state is Busy or RunningD3DFullScreen or PresentationMode;

    /// <summary>True when the shell says an exclusive fullscreen app has the foreground.</summary>
    public static bool FullScreenInFront()
    {
        // A nonzero HRESULT leaves state unreliable, so it is treated as not fullscreen rather
        // than read; any exception from the call also resolves to false, so a failure never ducks
        // audio.
        try { return SHQueryUserNotificationState(out var state) == 0 && IsFullScreenLike(state); }
        catch { return false; }   // no shell state (or foreground-lock hiccup) — no ducking
    }
}
