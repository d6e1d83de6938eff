using Clink.Services.Localization;

namespace Clink.Services;

// The consent prompt's answer: what the user chose, and whether automatic uploads were ticked.
internal readonly record struct ConsentAnswer(ConsentChoice Choice, bool AutoUpload = false);

// The one place that decides whether Clink may send anything to Sydalor.
//
// The switches Ensure reads (SydalorConsent, ScreenshotUpload, SydalorConsentDontAsk) are
// read from Settings at the moment of each call, so an upload queued under the old choice
// never runs under the new one.
internal sealed class ConsentGate
{
    /// <summary>
    /// Settings is read live on every check and never copied, so the gate always reflects the
    /// current switches.
    /// </summary>
    private readonly Settings _settings;

    public static string CloudOffTitle => CloudOffTitleNote.Shown;
    public static Note CloudOffTitleNote => Note.Of("Cloud sharing is off");
    public static string CloudOffText => CloudOffNote.Shown;
    public static Note CloudOffNote => Note.Of("Cloud sharing is off — enable it under App → Cloud sharing");

    // The Sydalor card's answer when upload consent hasn't been given yet; saving the
    // settings and opening the token form happen here, not in the card.
    public Func<ConsentContext, Task<ConsentAnswer>> Prompt { get; set; }
        = _ => Task.FromResult(new ConsentAnswer(ConsentChoice.NotNow, false));

    // Shown when cloud sharing is off and a feature tried to use it.
    public Action<ConsentContext, Note, Note> Notice { get; set; } = (_, title, text) =>
        Log.Info($"consent: {title.English}: {text.English}");

    // Opens the API token setup.
    public Action OpenTokenSetup { get; set; } = () => { };

    public ConsentGate(Settings settings) => _settings = settings;

    // The one switch. While it is off every consent path refuses, even if stale consent
    // flags are left in settings.json.
    public bool CloudOn => _settings.CloudSharingEnabled;

    // True only when automatic uploads are on, consent was given and cloud sharing is enabled.
    public bool AutoUploadAllowed => _settings.ScreenshotUpload && _settings.SydalorConsent && _settings.CloudSharingEnabled;

    // Contexts in which the consent prompt offers automatic uploads.
    public static bool OffersAutoUpload(ConsentContext context)
        => context is ConsentContext.FirstUpload or ConsentContext.Retry or ConsentContext.Proactive;

    // Which way the card's checkbox starts on a first visit: on, unless the user already
    // consented with automatic uploads off.
    public static bool WelcomeInitialAutoUpload(Settings s) => !s.SydalorConsent || s.ScreenshotUpload;

    // Applies the card's welcome answer: the switches Ensure reads only when the user chose
    // to start sharing. Always marks the card as shown.
    public static void ApplyWelcome(Settings s, bool startSharing, bool autoUpload)
    {
        if (startSharing) { s.SydalorConsent = true; s.ScreenshotUpload = autoUpload; }
        s.SydalorWelcomeShown = true;
    }

    // Clip and trim uploads.
    private static bool IsClip(ConsentContext context) => context <= ConsentContext.Trim;

    // True once the user has consented to Sydalor sharing. When consent hasn't been given yet
    // it opens the consent prompt itself, unless this is the automatic queue and the user
    // answered "Don't ask" once; upload paths treat a false here as "not now".
    // No pop-up while a consent question is already open: the question one uploader opens
    // serves every other one that asks at the same time, with its answer.
    private System.Threading.Tasks.TaskCompletionSource<bool>? _asking;

    /// <summary>
    /// The order of checks matters: the cloud switch beats any stored consent, and "Don't ask"
    /// silences only the Proactive context. Every other context can still open the prompt.
    /// </summary>
    public async Task<bool> EnsureAsync(ConsentContext context)
    {
        if (!_settings.CloudSharingEnabled)
        {
            Log.Info($"consent: refused ({context}): cloud sharing is off");
            Notice(context, CloudOffTitleNote, CloudOffNote);
            return false;
        }
        if (_settings.SydalorConsent) return true;
        if (context == ConsentContext.Proactive && _settings.SydalorConsentDontAsk) return false;

        // This check-then-set has no lock, so it assumes callers run on one thread, such as the UI
        // thread.
        var pending = _asking;
        if (pending != null) return await pending.Task;

        // Continuations run asynchronously, so waiting callers don't resume inside the finally
        // block below while _asking is being cleared.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _asking = tcs;
        var ok = false;
        // If the prompt throws, the answer counts as "not now", and every waiting caller still
        // gets false instead of hanging.
        try { ok = await AskAsync(context); }
        catch (Exception e) { Log.Warn("consent: the pop-up failed: " + e.Message); }
        finally { _asking = null; tcs.TrySetResult(ok); }
        return ok;
    }

    // Raised whenever the answer to "may Clink send anything to Sydalor?" changes, so every
    // surface that shows it can refresh.
    public event Action? ConsentChanged;
    public void NotifyChanged()
    {
        // A failing listener is only logged, so the consent change it reports still stands.
        try { ConsentChanged?.Invoke(); }
        catch (Exception e) { Log.Warn("consent: a listener failed: " + e.Message); }
    }

    // Asks the prompt and applies its answer.
    private async Task<bool> AskAsync(ConsentContext context)
    {
        var answer = await Prompt(context);
        switch (answer.Choice)
        {
            case ConsentChoice.Enable:
                _settings.SydalorConsent = true;
                // The card's box only counts where automatic uploads were offered.
                _settings.ScreenshotUpload = OffersAutoUpload(context) && answer.AutoUpload;
                Save();
                Log.Info($"consent: Sydalor sharing enabled ({context}"
                       + $"{(answer.AutoUpload && OffersAutoUpload(context) ? ", automatic screenshot uploads on" : "")})");
                NotifyChanged();
                // No token yet and this isn't a clip upload: the token setup is the next step.
                if (string.IsNullOrWhiteSpace(_settings.SydalorToken) && !IsClip(context))
                    OpenTokenSetup();
                return true;
            case ConsentChoice.DontAskAgain:
                // Manual actions (Share, Upload) always ask; only the automatic queue goes silent.
                _settings.SydalorConsentDontAsk = true;
                Save();
                // "Not now" changes no settings, so the next request asks again.
                Log.Info($"consent: declined ({context}), not asking unasked again");
                NotifyChanged();
                return false;
            default:
                Log.Info($"consent: not now ({context})");
                return false;
        }
    }

    private void Save()
    {
        try { _settings.Save(); }
        catch (Exception e) { Log.Warn("consent: settings not saved: " + e.Message); }
    }
}
