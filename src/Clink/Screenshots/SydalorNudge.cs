using Clink.Services;

namespace Clink.Screenshots;

/// <summary>
/// Decides when to spend the user’s attention asking about <see cref="Sydalor"/>.
/// The rules are what keep the ask rare and the declining honest, so they live
/// apart from the window that presents them, where they can be tested.
/// </summary>
internal static class SydalorNudge
{
    /// <summary>How long a declined prompt stays away before it may ask again.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromHours(24);

    /// <summary>Captures taken before the ask.</summary>
    public const int AfterScreenshots = 2;

    /// <summary>Asks in total, across all sessions.</summary>
    public const int MaxProactive = 2;

    /// <summary>Whether a captured screenshot is worth a proactive ask.</summary>
    public static bool ShouldPrompt(bool consent, bool dontAsk, bool cloudOn, int screenshots,
        int promptCount, DateTime? lastPromptUtc, DateTime nowUtc)
    {
        // Consent given, "don't ask" chosen, or cloud sharing off each rule out an ask whatever
        // the counts.
        if (consent || dontAsk || !cloudOn) return false;
        if (screenshots < AfterScreenshots || promptCount >= MaxProactive) return false;
        // Example: last ask at 10:00 UTC is blocked until 10:00 the next day.
        if (lastPromptUtc is { } last && nowUtc - last.ToUniversalTime() < MinGap) return false;
        return true;
    }

    /// <summary>
    /// Evaluates the rules for the stored settings. A prompt time in the
    /// future is reset to now and saved, and no ask is due then.
    /// </summary>
    public static bool IsDue(Settings s, DateTime nowUtc)
    {
        // Checked before ShouldPrompt, which would otherwise see a negative gap below MinGap and
        // keep blocking.
        if (s.SydalorConsentPromptedUtc is { } last && last.ToUniversalTime() > nowUtc)
        {
            /// <summary>
            /// A clock that runs backwards (DST, a timezone move, a sync) would
            /// hold the ask for exactly the shifted amount, so a future stamp
            /// is treated as now.
            /// </summary>
            s.SydalorConsentPromptedUtc = nowUtc;
            Persist(s);
            return false;
        }

        return ShouldPrompt(s.SydalorConsent, s.SydalorConsentDontAsk, s.CloudSharingEnabled,
            s.SydalorConsentScreenshots, s.SydalorConsentPromptCount, s.SydalorConsentPromptedUtc, nowUtc);
    }

    /// <summary>Records a captured screenshot, until enough have been counted for the ask.</summary>
    public static void CountScreenshot(Settings s)
    {
        // Counting stops at AfterScreenshots, so the stored count never grows past the threshold
        // and needs no more saves.
        if (s.SydalorConsent || s.SydalorConsentDontAsk || s.SydalorConsentScreenshots >= AfterScreenshots) return;
        s.SydalorConsentScreenshots++;
        Persist(s);
    }

    /// <summary>Records that the ask ran, so the next one waits its turn. Counted up to the cap, so a tampered value can’t grant more asks than the logic allows.</summary>
    public static void MarkPrompted(Settings s, DateTime nowUtc)
    {
        // A negative stored count is treated as 0; example: a stored -5 becomes 1, and 2 stays 2.
        s.SydalorConsentPromptCount = Math.Min(MaxProactive, Math.Max(0, s.SydalorConsentPromptCount) + 1);
        s.SydalorConsentPromptedUtc = nowUtc;
        Persist(s);
    }

    /// <summary>Saves the settings; a failure is logged, not thrown.</summary>
    private static void Persist(Settings s)
    {
        try { s.Save(); }
        catch (Exception ex) { Log.Warn($"sydalor consent: settings not saved: {ex.Message}"); }
    }
}
