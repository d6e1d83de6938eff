using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Clink.Services;
using Clink.UI;

namespace Clink.Tests;

/// <summary>The sharing consent, the automatic upload and cloud sharing: asks once, Enable arms the upload, Don't ask again
/// stops unasked prompts, the confirmation of the off→on switch, and the per-install keys that are never exported/imported.</summary>
internal static class ConsentTests
{
    /// <summary>A gate whose pop-up answers with the given choice, that records what was asked for.</summary>
    private static ConsentGate Gate(Settings s, ConsentChoice answer = ConsentChoice.Enable, bool autoUpload = false,
        System.Collections.Generic.List<ConsentContext>? asked = null, System.Collections.Generic.List<string>? notices = null) =>
        new(s)
        {
            Prompt = (ctx) =>
            {
                // asked is optional. A test that leaves it null still gets an answer, but nothing
                // is recorded.
                asked?.Add(ctx);
                return Task.FromResult(new ConsentAnswer(answer, autoUpload));
            },
            Notice = (ctx, title, text) => notices?.Add($"{title}: {text}"),
        };

    private static T Wait<T>(Task<T> task)
    {
        // Pumps the dispatcher, not just blocking on the task, so continuations that need the UI
        // thread can run. The limit is 10000 in the helper's units; a task that never completes
        // fails the test instead of hanging.
        ScreenshotUploadTests.Pump(() => task.IsCompleted, "the task", 10000);
        // Reading Result here is safe from deadlock because the pump above has already seen the
        // task complete.
        return task.Result;
    }

    [UnitTest]
    public static void A_share_without_consent_asks_and_goes_on_only_for_Enable()
    {
        foreach (var ctx in new[]
        {
            ConsentContext.ClipShare, ConsentContext.ShareLast, ConsentContext.TrimShare,
            ConsentContext.ScreenshotUploadManual, ConsentContext.ScreenshotUploadSetting, ConsentContext.TokenSaved,
        })
        {
            var s = Settings.FromJson("{}");
            s.SydalorToken = "eup_x";
            var asked = new System.Collections.Generic.List<ConsentContext>();

            Check.False(Wait(Gate(s, ConsentChoice.NotNow, asked: asked).EnsureAsync(ctx)), ctx + ": Not now");
            Check.Equal(new[] { ctx }, asked.ToArray());
            Check.False(s.SydalorConsent, "nothing changed");
            Check.False(s.SydalorConsentDontAsk);

            Check.True(Wait(Gate(s, ConsentChoice.Enable, asked: asked).EnsureAsync(ctx)), ctx + ": Enable");
            Check.True(s.SydalorConsent);
            // Enable records only the sharing consent. The automatic upload needs its own choice,
            // and these contexts never offer it.
            Check.False(s.ScreenshotUpload, "the automatic upload is its own choice");

            // That attempt went on; the next one does not ask again.
            asked.Clear();
            // The gate answers Not now this time. It must not be consulted at all, because the
            // consent is already stored.
            Check.True(Wait(Gate(s, ConsentChoice.NotNow, asked: asked).EnsureAsync(ctx)), "agreed already: no second question");
            Check.Equal(0, asked.Count);
        }
    }

    [UnitTest]
    public static void The_automatic_upload_box_counts_only_where_it_is_offered()
    {
        foreach (var (ctx, offers) in new[]
        {
            (ConsentContext.Proactive, true), (ConsentContext.ScreenshotUploadManual, true),
            (ConsentContext.ClipShare, false), (ConsentContext.ScreenshotUploadSetting, false), (ConsentContext.TokenSaved, false),
        })
        {
            Check.Equal(offers, ConsentGate.OffersAutoUpload(ctx), ctx.ToString());

            var s = Settings.FromJson("{}");
            Check.True(Wait(Gate(s, autoUpload: true).EnsureAsync(ctx)));
            // The box counts only in contexts that offer it. Anywhere else, ticking it leaves
            // ScreenshotUpload off.
            Check.Equal(offers, s.ScreenshotUpload, ctx + ": ticked in the pop-up");

            var t = Settings.FromJson("{}");
            Check.True(Wait(Gate(t, autoUpload: false).EnsureAsync(ctx)));
            Check.False(t.ScreenshotUpload, ctx + ": not ticked");
        }
    }

    [UnitTest]
    public static void Dont_ask_again_stops_unasked_prompts_but_an_explicit_try_still_asks()
    {
        var s = Settings.FromJson("{}");
        var asked = new System.Collections.Generic.List<ConsentContext>();

        Check.False(Wait(Gate(s, ConsentChoice.DontAskAgain, asked: asked).EnsureAsync(ConsentContext.Proactive)));
        Check.True(s.SydalorConsentDontAsk);
        Check.False(s.SydalorConsent);

        Check.False(Wait(Gate(s, ConsentChoice.NotNow, asked: asked).EnsureAsync(ConsentContext.Proactive)));
        // Don't ask again suppresses only the unasked, Proactive prompt. A share the user asked
        // for explicitly still shows the pop-up.
        Check.Equal(1, asked.Count, "the proactive ask is not shown again");
        Check.False(Wait(Gate(s, ConsentChoice.NotNow, asked: asked).EnsureAsync(ConsentContext.ClipShare)));
        Check.Equal(2, asked.Count, "an explicit share shows it");

        // And 'Enable' still works afterwards.
        Check.True(Wait(Gate(s, ConsentChoice.Enable, asked: asked).EnsureAsync(ConsentContext.ScreenshotUploadManual)));
        Check.True(s.SydalorConsent, "and Enable still works after Don't ask again");
    }

    [UnitTest]
    public static void With_cloud_sharing_off_the_gate_refuses_with_the_notice_and_never_shows_the_pop_up()
    {
        var s = Settings.FromJson("{}");
        s.CloudSharingEnabled = false;
        var asked = new System.Collections.Generic.List<ConsentContext>();
        var notices = new System.Collections.Generic.List<string>();

        foreach (var ctx in Enum.GetValues<ConsentContext>())
            Check.False(Wait(Gate(s, ConsentChoice.Enable, asked: asked, notices: notices).EnsureAsync(ctx)), ctx.ToString());

        Check.Equal(0, asked.Count, "no pop-up");
        Check.False(s.SydalorConsent);
        // The cloud-off notice is shown once per attempt, for every context, with no pop-up.
        Check.Equal(Enum.GetValues<ConsentContext>().Length, notices.Count);
        Check.Equal("Cloud sharing is off: Cloud sharing is off — enable it under App → Cloud sharing", notices[0]);

        // With the consent given, the kill switch still refuses.
        s.SydalorConsent = true;
        Check.False(Wait(Gate(s, ConsentChoice.Enable, asked: asked).EnsureAsync(ConsentContext.ShareLast)),
            "the kill switch outranks the consent");
        // The automatic upload needs three things together: the setting, the consent and cloud
        // sharing on. Each check below removes one of them.
        Check.False(new ConsentGate(s).AutoUploadAllowed);
        s.ScreenshotUpload = true;
        Check.False(new ConsentGate(s).AutoUploadAllowed);
        s.CloudSharingEnabled = true;
        Check.True(new ConsentGate(s).AutoUploadAllowed, "setting + consent + cloud on");
        s.SydalorConsent = false;
        Check.False(new ConsentGate(s).AutoUploadAllowed);
    }

    [UnitTest]
    public static void The_pop_up_is_shown_once_per_attempt_and_a_failing_one_is_a_no()
    {
        // Two shares at once: one pop-up, both answered with the same choice.
        var s = Settings.FromJson("{}");
        // The prompt hands back a task that has not completed, so both EnsureAsync calls are in
        // flight before any answer exists. This is what forces the gate to share a single pop-up
        // between them.
        var pending = new TaskCompletionSource<ConsentAnswer>();
        var shown = 0;
        var gate = new ConsentGate(s) { Prompt = (_) => { shown++; return pending.Task; } };
        var first = gate.EnsureAsync(ConsentContext.ClipShare);
        var second = gate.EnsureAsync(ConsentContext.ShareLast);
        // Neither call may complete before the answer is set. If one did, the gate would have
        // decided on its own without the prompt.
        Check.False(first.IsCompleted || second.IsCompleted);
        pending.SetResult(new ConsentAnswer(ConsentChoice.Enable, false));
        Check.True(Wait(first) && Wait(second));
        Check.Equal(1, shown, "the second caller waited for the same answer");

        // A pop-up with no window (the test host) is a no, and the gate is usable again afterwards.
        var t = Settings.FromJson("{}");
        // The prompt throws synchronously, the way a dialog does when there is no window. The gate
        // has to turn that into a refusal rather than pass the exception on.
        var noWindow = new ConsentGate(t) { Prompt = (_) => throw new InvalidOperationException("no window") };
        Check.False(Wait(noWindow.EnsureAsync(ConsentContext.ClipShare)));
        Check.False(t.SydalorConsent);
        // A second call must not fault after the prompt threw. This checks that the failed attempt
        // did not leave the gate holding a broken shared task.
        Check.False(noWindow.EnsureAsync(ConsentContext.ClipShare).IsFaulted, "and the gate is usable again");
    }

    [UnitTest]
    public static void Enable_without_a_token_opens_the_token_setup_for_screenshots_and_keeps_the_consent()
    {
        // No token (nothing pasted and none paid in): Enable still records the consent, and the token setup opens — for every context
        // that shares or uploads a screenshot. A clip share has its own (no-token) path: the share window.
        foreach (var (ctx, shouldSetUp) in new[]
        {
            (ConsentContext.ScreenshotUploadManual, true), (ConsentContext.Proactive, true), (ConsentContext.ScreenshotUploadSetting, true),
            (ConsentContext.ClipShare, false), (ConsentContext.ShareLast, false), (ConsentContext.TrimShare, false),
        })
        {
            var s = Settings.FromJson("{}");
            var setups = 0;
            var gate = Gate(s, ConsentChoice.Enable);
            gate.OpenTokenSetup = () => setups++;

            Check.True(Wait(gate.EnsureAsync(ctx)));
            // Without a token, Enable opens the token setup only for screenshot contexts. Clip
            // shares have their own path without a token.
            Check.Equal(shouldSetUp ? 1 : 0, setups, ctx + " (a clip has its own no-token path: the share window)");
            Check.True(s.SydalorConsent, "kept");
        }

        // A token already there: nothing to set up, the consent is plain as before.
        var withToken = Settings.FromJson("{}");
        withToken.SydalorToken = "eup_x";
        var again = 0;
        var gate2 = Gate(withToken, ConsentChoice.Enable);
        gate2.OpenTokenSetup = () => again++;
        Check.True(Wait(gate2.EnsureAsync(ConsentContext.Proactive)));
        Check.Equal(0, again, "a token is there: nothing to set up");
    }

    [UnitTest]
    public static void The_consent_choices_are_saved()
    {
        using var temp = new TempDir();
        // Settings.Load reads from this directory. Without the override the saves made by the gate
        // would land in the real profile.
        Settings.DirOverride = temp.Path;
        // The Settings instance is thrown away after this line. The check below can only pass if
        // the gate saved the choice to disk itself.
        Wait(Gate(Settings.FromJson("{}"), ConsentChoice.Enable, autoUpload: true).EnsureAsync(ConsentContext.Proactive)); // prompt → saved
        var loaded = Settings.Load();
        Check.True(loaded.SydalorConsent && loaded.ScreenshotUpload);

        Wait(Gate(Settings.FromJson("{}"), ConsentChoice.DontAskAgain).EnsureAsync(ConsentContext.Proactive));
        Check.True(Settings.Load().SydalorConsentDontAsk);
    }

    [UnitTest]
    public static void The_per_install_consent_keys_are_never_imported()
    {
        // Theirs differs from ours on every consent/nudge/ack/kill-switch key AND a volatile one: keep-ours drops them all from theirs.
        const string ours = """
            {
              "SydalorConsent": true, "SydalorConsentDontAsk": true, "SydalorConsentPromptCount": 2, "SydalorConsentPromptedUtc": "2026-10-01T00:00:00Z", "SydalorConsentScreenshots": 2,
              "SydalorNudgeShown": 3, "SydalorNudgeDismissed": true, "SydalorNudgeLastShownUtc": "2026-10-01T00:00:00Z", "SydalorAutoUploadNoticeShown": true,
              "ScreenshotEditorExcludeFromCapture": false, "CloudSharingEnabled": false, "Fps": 120
            }
            """;
        foreach (var consent in new[] { "SydalorConsent", "SydalorConsentDontAsk", "SydalorConsentPromptCount",
            "SydalorConsentPromptedUtc", "SydalorConsentScreenshots", "SydalorNudgeShown", "SydalorNudgeDismissed",
            "SydalorNudgeLastShownUtc", "ScreenshotEditorExcludeFromCapture", "CloudSharingEnabled" })
            Check.True(SettingsImport.IsOwnKey(consent), consent);
        Check.False(SettingsImport.IsOwnKey("ClipsEnabled"), "the feature switch is importable");
        Check.False(SettingsImport.IsOwnKey("ScreenshotUpload"));

        // The third and fourth arguments are the same false and null in every call in these tests.
        // Only the ours and theirs JSON vary.
        using var kept = JsonDocument.Parse(SettingsImport.KeepOurOwn(ours, "{}", false, null));
        var keys = kept.RootElement.EnumerateObject().Select(p => p.Name).ToList();
        // CloudSharingEnabled stays only because ours holds false. An off can only tighten
        // sharing, so it is carried across, while every other per-install key is removed.
        Check.Equal(new[] { "CloudSharingEnabled", "Fps" }, keys.ToArray(),
            "everything of this installation was dropped from their copy, except an incoming kill switch OFF (it can only tighten)");

        // The values keep this installation's: theirs ON and OFF do not come across.
        const string theirs = """{ "SydalorConsent": true, "CloudSharingEnabled": false }""";
        using var kept2 = JsonDocument.Parse(SettingsImport.KeepOurOwn(ours, theirs, false, null));
        Check.True(kept2.RootElement.GetProperty("SydalorConsent").GetBoolean());
        Check.False(kept2.RootElement.GetProperty("CloudSharingEnabled").GetBoolean());
        // A per-install key that theirs lacks stays absent from the result. Ours' value is not
        // filled back in.
        Check.False(kept2.RootElement.TryGetProperty("SydalorConsentDontAsk", out _));

        // The diff panel sees them as what they are: not for export (all-default incoming: neither off the consent nor the kill switch).
        var baseline = Settings.FromJson("{}");
        var other = Settings.FromJson("{}");
        other.SydalorConsent = true;                                 // their consent is nothing to offer
        // The consent is a per-install key, so a difference in it alone produces no entry in the
        // diff panel.
        Check.Equal(0, SettingsImport.Differences(baseline.ToJson(), other.ToJson()).Count);
        other.ClipsEnabled = false;                                 // the feature switch shows under 'features'
        Check.Equal(new[] { "features" }, SettingsImport.Differences(baseline.ToJson(), other.ToJson()).ToArray());
    }

    [UnitTest]
    public static void An_incoming_cloud_sharing_off_is_kept_but_an_incoming_on_never_is()
    {
        // Adopting the off can only tighten. For every incoming state the outgoing settings keep ours.
        const string ours = """{ "CloudSharingEnabled": false, "Fps": 120 }""";
        // null, an empty object and an explicit on are each covered. All three have to leave ours'
        // off in place.
        foreach (var their in new[] { null, "{}", """{ "CloudSharingEnabled": true }""" })
        {
            using var kept = JsonDocument.Parse(SettingsImport.KeepOurOwn(ours, their, false, null));
            Check.False(kept.RootElement.GetProperty("CloudSharingEnabled").GetBoolean(), "incoming off is kept (ours: " + (their ?? "none") + ")");
        }

        // The other way round: an incoming on is dropped.
        const string oursOn = """{ "CloudSharingEnabled": true, "Fps": 120 }""";
        using (var kept = JsonDocument.Parse(SettingsImport.KeepOurOwn(oursOn, """{ "CloudSharingEnabled": false }""", false, null)))
            Check.False(kept.RootElement.GetProperty("CloudSharingEnabled").GetBoolean(), "ours stays off");
        using (var kept = JsonDocument.Parse(SettingsImport.KeepOurOwn(oursOn, """{}""", false, null)))
            Check.False(kept.RootElement.TryGetProperty("CloudSharingEnabled", out _), "an incoming on is dropped");

        // The diff panel: their off over our on is to take; our off over their on is nothing to share outwards.
        var on = Settings.FromJson("{}");
        var off = Settings.FromJson("{}"); off.CloudSharingEnabled = false;
        // Argument order here is baseline (ours) then incoming. Their off over our on is listed
        // under "cloud sharing"; the reverse order below yields nothing.
        Check.Equal(new[] { "cloud sharing" }, SettingsImport.Differences(on.ToJson(), off.ToJson()).ToArray());
        Check.Equal(0, SettingsImport.Differences(off.ToJson(), on.ToJson()).Count, "their on over our off is nothing to offer");
    }

    [UnitTest]
    public static void The_automatic_upload_never_comes_on_without_the_checkbox_or_the_consent()
    {
        // A share that opened the pop-up (not the screenshot upload itself): the box does not count.
        foreach (var ctx in new[] { ConsentContext.ClipShare, ConsentContext.ShareLast, ConsentContext.TrimShare, ConsentContext.TokenSaved, ConsentContext.ScreenshotUploadSetting })
        {
            var s = Settings.FromJson("{}");
            s.ScreenshotUpload = true;
            Check.True(Wait(Gate(s, ConsentChoice.Enable, autoUpload: true).EnsureAsync(ctx)));
            Check.False(s.ScreenshotUpload, ctx + ": the consent does not arm the automatic upload");
            Check.False(new ConsentGate(s).AutoUploadAllowed);
        }

        // The box left unticked.
        var off = Settings.FromJson("{}");
        off.ScreenshotUpload = true;
        Check.True(Wait(Gate(off, ConsentChoice.Enable, autoUpload: false).EnsureAsync(ConsentContext.ScreenshotUploadManual)));
        Check.False(off.ScreenshotUpload, "the box was not ticked");

        // An Enable from a clip share through the app does not arm it either.
        using var temp = new TempDir();
        var settings = Settings.FromJson("{}");
        settings.SydalorToken = "eup_token";
        settings.ScreenshotUpload = true;
        using var app = new AppController(settings, new Updater(settings));
        // A static override shared by every test. Each test that sets it clears it again in
        // finally so later tests do not inherit the mock.
        SydalorClient.HttpOverride = new HttpClient(new Offline());
        try
        {
            app.ConsentPromptOverride = (_) => Task.FromResult(new ConsentAnswer(ConsentChoice.Enable, false));
            // The Enable answer from the override has the box unticked. The ScreenshotUpload that
            // was set beforehand must still come out false, because a clip share never arms the
            // automatic upload.
            Wait(app.ShareAsync(Clip(temp), null, false, ConsentContext.ClipShare, false));
            Check.True(settings.SydalorConsent);
            Check.False(settings.ScreenshotUpload, "Enable from a clip share: no automatic screenshot upload");
        }
        finally { SydalorClient.HttpOverride = null; }

        // A crafted settings.json cannot switch it on either: Normalize drops it without the consent.
        var fromFile = Settings.FromJson("""{ "ScreenshotUpload": true }""");
        // Normalize runs while the JSON loads. Without SydalorConsent a stored true becomes false,
        // so a hand-edited file cannot turn the upload on.
        Check.False(fromFile.ScreenshotUpload, "no consent: normalized off");
        Check.True(Settings.FromJson("""{ "ScreenshotUpload": true, "SydalorConsent": true }""").ScreenshotUpload);
        fromFile.ScreenshotUpload = true;
        // Normalize is called again here to show the same rule applies to a value set after
        // loading.
        fromFile.Normalize();
        Check.False(fromFile.ScreenshotUpload);
    }

    [UnitTest]
    public static void The_consent_window_defaults_to_Not_now_and_ignores_input_when_it_has_just_opened()
    {
        var w = new SydalorConsentWindow(SydalorConsentWindow.Mode.Consent, false, false);
        // Enter triggers the default button. Making Not now the default means a stray Enter while
        // typing in a game can never count as consent.
        Check.False(w.EnableButton.IsDefault, "Enter must never give consent");
        Check.True(w.NotNowButton.IsDefault);
        Check.True(w.NotNowButton.IsCancel, "Esc is Not now");
        Check.False(w.EnableButton.IsCancel);
        Check.False(w.DontAskButton.IsDefault);
        Check.False(new SydalorConsentWindow(SydalorConsentWindow.Mode.ConfirmCloudSharing, false, false).EnableButton.IsDefault);
        // The answer starts as Not now, so closing the window by any other means gives a refusal.
        Check.Equal(ConsentChoice.NotNow, w.Answer.Choice, "closed another way: Not now");

        // The anti-stray-input delay, as a pure rule.
        Check.Equal(400, (int)SydalorConsentWindow.InputDelay.TotalMilliseconds);
        // The rule is now >= opened + 400 ms. Opened at 1000: input at 1399 is refused and input
        // at 1400 is accepted, so the boundary itself counts as accepted.
        Check.False(SydalorConsentWindow.AcceptsInput(1000, 1000), "the first instant");
        Check.False(SydalorConsentWindow.AcceptsInput(1000, 1399));
        Check.True(SydalorConsentWindow.AcceptsInput(1000, 1400));
        // long.MaxValue as the open time means "not loaded yet". Any now is then earlier than open
        // plus 400 ms, so input is refused until a real load time is set.
        Check.False(SydalorConsentWindow.AcceptsInput(long.MaxValue, 5000), "not loaded yet");

        // The Don't-ask-again hint names that a token still asks each time.
        Check.Contains(w.DontAskButton.ToolTip as string, "with a token saved, still asks each time until you say yes");
    }

    [UnitTest]
    public static void The_gate_raises_ConsentChanged_and_the_screenshot_checks_mirror_the_settings()
    {
        // Enable and Don't ask again raise ConsentChanged; Not now does not. The Prompt override supplies the dialog's answer.
        var settings = Settings.FromJson("{}");
        var raised = 0;
        var enable = Gate(settings, ConsentChoice.Enable, autoUpload: true);
        enable.ConsentChanged += () => raised++;
        Check.False(MainWindow.ScreenshotChecksFor(Settings.FromJson("{}")).Item1, "defaults: upload off");
        Check.True(Wait(enable.EnsureAsync(ConsentContext.ScreenshotUploadManual)));
        Check.Equal(1, raised, "Enable");
        Check.True(settings.ScreenshotUpload, "the pop-up turned the automatic upload on");
        Check.True(MainWindow.ScreenshotChecksFor(settings).Item1, "the tab's box mirrors the setting after ConsentChanged");

        var dontAsk = Settings.FromJson("{}");
        var raised2 = 0;
        var gate2 = Gate(dontAsk, ConsentChoice.DontAskAgain);
        gate2.ConsentChanged += () => raised2++;
        Check.False(Wait(gate2.EnsureAsync(ConsentContext.Proactive)));
        Check.Equal(1, raised2, "Don't ask again");

        var notNow = Settings.FromJson("{}");
        var gate3 = Gate(notNow, ConsentChoice.NotNow);
        var raised3 = 0;
        gate3.ConsentChanged += () => raised3++;
        Wait(gate3.EnsureAsync(ConsentContext.ClipShare));
        Check.Equal(0, raised3, "Not now changes nothing");

        var armed = Settings.FromJson("{}");
        armed.ScreenshotUpload = true;
        armed.SydalorConsent = false;
        Check.False(MainWindow.ScreenshotChecksFor(armed).Item1);
    }

    [UnitTest]
    public static void A_declined_share_is_neutral_in_the_clip_list_and_only_a_failure_is_a_problem()
    {
        Check.Equal(("Link copied to clipboard", false), ClipsPane.ShareStatusFor(true, ShareOutcome.Uploaded, null, null, true));
        Check.Equal((null, false), ClipsPane.ShareStatusFor(false, ShareOutcome.FileShareOpened, null, null, true));
        Check.Equal(("Not shared", false), ClipsPane.ShareStatusFor(false, ShareOutcome.Declined, null, null, true));
        Check.Equal(("Not shared: cloud sharing is off", false), ClipsPane.ShareStatusFor(false, ShareOutcome.Declined, null, AppController.CloudOffText, false));
        Check.Equal(("Upload failed: no route", true), ClipsPane.ShareStatusFor(false, ShareOutcome.Failed, null, "no route", true));
        Check.Equal(("Upload failed", true), ClipsPane.ShareStatusFor(false, ShareOutcome.Failed, null, null, true));
        Check.Equal(("Over limit", true), ClipsPane.ShareStatusFor(false, ShareOutcome.Refused, "Over limit", null, true));
        Check.Equal((AppController.ShareWindowFailedText, true), ClipsPane.ShareStatusFor(false, ShareOutcome.WindowFailed, null, null, true));
    }

    [UnitTest]
    public static void Turning_cloud_sharing_off_cancels_a_running_clip_upload()
    {
        using var temp = new TempDir();
        Settings.DirOverride = temp.Path;
        var settings = Settings.FromJson("{}");
        settings.SydalorToken = "eup_token";
        settings.SydalorConsent = true;
        using var app = new AppController(settings, new Updater(settings));
        var started = new TaskCompletionSource();
        SydalorClient.HttpOverride = new HttpClient(new Hanging(started));
        try
        {
            var entry = Clip(temp);
            var upload = app.ShareAsync(entry, null, false, ConsentContext.ClipShare, false);
            // The switch is turned off only after the mock has signalled that the request is in
            // flight. Switching earlier would test a refusal, not a cancellation.
            Pump(() => started.Task.IsCompleted, "the upload to be under way");
            Check.False(upload.IsCompleted);

            // SetCloudSharing returns the state afterwards, so false means it is now off. Turning
            // off never asks for confirmation.
            Check.False(app.SetCloudSharing(false));
            Pump(() => upload.IsCompleted, "the upload to be cancelled");
            Check.False(upload.Result);
            // A cancellation caused by the switch is reported as Declined with the cloud-off text,
            // not as Failed.
            Check.Equal(ShareOutcome.Declined, app.LastShareOutcome);
            Check.Equal(AppController.CloudOffText, app.ShareError);
            Check.True(string.IsNullOrEmpty(entry.SydalorLink), "nothing was linked");
        }
        finally { SydalorClient.HttpOverride = null; }
    }

    private static void Pump(Func<bool> done, string what) => ScreenshotUploadTests.Pump(done, what, 10000);

    [UnitTest]
    public static void Turning_Clips_off_during_a_manual_recording_stops_it_and_says_so()
    {
        using var temp = new TempDir();
        Settings.DirOverride = temp.Path;
        var settings = Settings.FromJson("{}");
        using var app = new AppController(settings, new Updater(settings));
        // Toasts are switched off before the main window is pressed, so none can take the
        // foreground in the meantime.
        settings.ToastRecording.Enabled = false;   // a toast in the background would steal the foreground from the main window the test then presses
        settings.ToastShared.Enabled = false;      // no toast on a ready share either
        app.WantRecordingForTests = true;
        var toasts = new System.Collections.Generic.List<string>();
        var previous = Toasts.ShowOverride;
        // Toasts are captured as "Kind: Title" instead of being shown. The previous override is
        // restored in finally.
        Toasts.ShowOverride = (w) => toasts.Add($"{w.Kind}: {w.TitleText.Text}");
        try
        {
            // True means the change was made. A manual recording in progress counts as clips being
            // on, so it is stopped and a notice is given.
            Check.True(app.SetClipsEnabled(false), "recording counts as 'clips on now'");
            Check.Contains(string.Join("|", toasts), "Recording stopped", "the notice toast was asked for");
            Check.False(app.WantRecordingForTests, "the recording wish ended");
            Check.False(app.IsManualRecording);
            Check.Equal("Recording stopped", app.LastNotice);
        }
        finally
        {
            Toasts.ShowOverride = previous;
            // Clear the registered hotkeys again.
            Hotkeys.Rebind(Array.Empty<HotkeyAction>());
        }
    }

    [UnitTest]
    public static void A_bare_403_is_a_token_rejection()
    {
        // A plain 403 without a policy body is read as a token rejection, and the message then names the cause.
        Check.True(SydalorClient.IsTokenRejection((int)System.Net.HttpStatusCode.Forbidden, null));
        // An empty body is treated the same as no body. Any body text, such as "File blocked",
        // reads as a policy refusal instead of a token rejection.
        Check.True(SydalorClient.IsTokenRejection((int)System.Net.HttpStatusCode.Forbidden, ""));
        Check.False(SydalorClient.IsTokenRejection((int)System.Net.HttpStatusCode.Forbidden, "File blocked"));
        Check.Contains(SydalorClient.ErrorMessage((int)System.Net.HttpStatusCode.Forbidden, "", "Clip"), "rejected the token");
    }

    private static ClipEntry Clip(TempDir dir)
    {
        var path = dir.File("clip.mp4");
        File.WriteAllBytes(path, new byte[64]);
        return new ClipEntry { Path = path, Size = 64, Duration = 2, Created = DateTime.Now };
    }

    [UnitTest]
    public static void ShareAsync_asks_first_and_uploads_only_after_Enable()
    {
        using var temp = new TempDir();
        var settings = Settings.FromJson("{}");
        settings.SydalorToken = "eup_token";
        using var app = new AppController(settings, new Updater(settings));
        var handler = new Offline();
        SydalorClient.HttpOverride = new HttpClient(handler);
        try
        {
            var asked = new System.Collections.Generic.List<ConsentContext>();
            var answer = ConsentChoice.NotNow;
            app.ConsentPromptOverride = (ctx) => { asked.Add(ctx); return Task.FromResult(new ConsentAnswer(answer, false)); };
            var entry = Clip(temp);

            // Not now: nothing is uploaded, and it is no failure.
            Check.False(Wait(app.ShareAsync(entry, null, false, ConsentContext.ClipShare, false)));
            Check.Equal(new[] { ConsentContext.ClipShare }, asked.ToArray());
            Check.Equal(ShareOutcome.Declined, app.LastShareOutcome);
            // Zero requests proves the consent check happens before any network traffic.
            Check.Equal(0, handler.Requests, "Not now: nothing was sent");
            Check.Null(app.ShareError, "and it is no failure");

            // Each attempt asks again, with its own context.
            Check.False(Wait(app.ShareAsync(entry, null, false, ConsentContext.TrimShare, false)));
            Check.Equal(ConsentContext.TrimShare, asked[^1], "each attempt asks with its own context");
            Check.Equal(2, asked.Count, "asked again, once per attempt");

            answer = ConsentChoice.Enable;
            // After Enable the upload is attempted. The offline mock makes it fail, so the result
            // is false even though consent was recorded.
            Check.False(Wait(app.ShareAsync(entry, null, false, ConsentContext.ShareLast, false)), "the offline mock fails the upload itself");
            Check.True(settings.SydalorConsent);
            Check.Equal(1, handler.Requests, "after Enable the upload was tried");
            Check.Equal(ShareOutcome.Failed, app.LastShareOutcome);
            Check.Contains(app.ShareError, "reach Sydalor");

            // From now on no more pop-ups.
            asked.Clear();
            Wait(app.ShareAsync(entry, null, false, ConsentContext.ClipShare, false));
            Check.Equal(0, asked.Count, "agreed already: no pop-up");
            // The request count goes from 1 to 2. The earlier consent is reused without asking,
            // and the upload is tried once more.
            Check.Equal(2, handler.Requests);
        }
        finally { SydalorClient.HttpOverride = null; }
    }

    [UnitTest]
    public static void ShareAsync_without_a_token_opens_the_drag_window_with_no_pop_up_and_never_uploads()
    {
        using var temp = new TempDir();
        var settings = Settings.FromJson("{}");
        using var app = new AppController(settings, new Updater(settings));
        var asked = 0;
        app.ConsentPromptOverride = (_) => { asked++; return Task.FromResult(new ConsentAnswer(ConsentChoice.NotNow, false)); };
        var handler = new Offline();
        SydalorClient.HttpOverride = new HttpClient(handler);
        var windows = 0;
        // Counts each time the window opens and returns true to say it opened. The tuple lets both
        // happen in a single lambda expression.
        app.ShareWindowOpener = (_) => (++windows, true).Item2;   // count, "opened"
        try
        {
            // No token: the local drag window opens, no consent question (there is nothing to agree to yet), and — every time.
            for (var i = 1; i <= 2; i++)
            {
                // Without a token, sharing returns false with FileShareOpened. Nothing was
                // uploaded, but the local drag window was shown.
                Check.False(Wait(app.ShareAsync(Clip(temp), null, false, ConsentContext.ClipShare, false)));
                Check.Equal(0, asked, "no token: nothing to agree to yet, no question (try " + i + ")");
                Check.Equal(ShareOutcome.FileShareOpened, app.LastShareOutcome);
                Check.Equal(i, windows, "the local drag window opens every time");
            }
            // 'Don't ask again' is about the cloud asking, not the local window.
            settings.SydalorConsentDontAsk = true;
            Check.False(Wait(app.ShareAsync(Clip(temp), null, false, ConsentContext.ShareLast, false)));
            Check.Equal(0, asked);
            Check.Equal(3, windows);
            Check.Equal(0, handler.Requests, "and nothing is uploaded");
            Check.False(settings.SydalorConsent);

            // Cloud sharing off: refused outright.
            settings.CloudSharingEnabled = false;
            Check.False(Wait(app.ShareAsync(Clip(temp), null, false, ConsentContext.ClipShare, false)));
            Check.Equal(ShareOutcome.Declined, app.LastShareOutcome);
            // The window count stays at 3. Cloud sharing off refuses before the no-token window
            // path is taken.
            Check.Equal(3, windows, "no window while cloud sharing is off");
        }
        finally { SydalorClient.HttpOverride = null; }
    }

    [UnitTest]
    public static void Share_last_with_a_token_but_no_consent_over_a_game_does_not_prompt()
    {
        using var temp = new TempDir();
        var settings = Settings.FromJson("{}");
        settings.SydalorToken = "eup_token";
        using var app = new AppController(settings, new Updater(settings));
        var asked = 0;
        app.ConsentPromptOverride = (_) => { asked++; return Task.FromResult(new ConsentAnswer(ConsentChoice.Enable, false)); };
        var handler = new Offline();
        SydalorClient.HttpOverride = new HttpClient(handler);
        // The ready toast can fire on a tick: off so it cannot steal the foreground back from the fake game window the test presses enter on.
        var previous = Toasts.ShowOverride;
        // The ready toast could take the foreground from the fake game window, so toasts are
        // silenced. The previous override is restored in finally.
        Toasts.ShowOverride = (_) => { };
        try
        {
            // With a game or full-screen app in front, ShareLast does not put a dialog over it. It
            // fails with a notice telling the user to share from the app.
            app.GameOrFullScreenProbe = () => true;     // a fake game is "in front"

            Check.False(Wait(app.ShareAsync(Clip(temp), null, true, ConsentContext.ShareLast, false)));
            Check.Equal(0, asked, "no dialog over the game");
            Check.Equal("Sharing needs your OK once — open Clink and press Share", app.ShareError);
            Check.Equal(app.ShareError, app.LastNotice);
            // This is recorded as Failed, not Declined, so that ShareLast raises its notice.
            Check.Equal(ShareOutcome.Failed, app.LastShareOutcome, "Failed: ShareLast raises its notice");
            Check.False(settings.SydalorConsent);
            Check.Equal(0, handler.Requests);

            // Any other consent context still asks over a game and its answer stands.
            Check.False(Wait(app.ShareAsync(Clip(temp), null, false, ConsentContext.ClipShare, false)));
            Check.Equal(1, asked);

            // No game in front: the question shows again.
            app.GameOrFullScreenProbe = () => false;
            // Consent is reset because the ClipShare above answered Enable. Without this reset the
            // next ShareLast would not ask again.
            settings.SydalorConsent = false;
            Wait(app.ShareAsync(Clip(temp), null, true, ConsentContext.ShareLast, false));
            Check.Equal(2, asked, "no game in front: the pop-up shows");
        }
        finally { SydalorClient.HttpOverride = null; Toasts.ShowOverride = previous; }
    }

    [UnitTest]
    public static void Share_last_with_cloud_off_copies_a_link_the_clip_already_has_and_refuses_otherwise()
    {
        using var temp = new TempDir();
        Settings.DirOverride = temp.Path;
        var settings = Settings.FromJson("{}");
        settings.CloudSharingEnabled = false;
        settings.SydalorToken = "eup_token";
        using var app = new AppController(settings, new Updater(settings));
        var handler = new Offline();
        SydalorClient.HttpOverride = new HttpClient(handler);
        var clipboard = new System.Collections.Generic.List<string>();
        app.ClipboardOverride = clipboard.Add;
        settings.ToastShared.Enabled = false;   // quiet, so no toast is stirred up in the background by this test
        try
        {
            // An already shared clip: its link is only copied.
            Newest(app, temp, "linked.mp4").SydalorLink = "https://v.sydalor.pics/abc.mp4";
            // Sets a different notice first, so the check below can tell that ShareLast set its
            // own LastNotice.
            app.Say(Note.Verbatim("x"));
            app.ShareLast();
            Check.Equal(ShareOutcome.LinkCopied, app.LastShareOutcome, "an existing link is only copied");
            Check.Equal(new[] { "https://v.sydalor.pics/abc.mp4" }, clipboard.ToArray());
            Check.Equal(0, handler.Requests);

            // A clip without a link: refused with the notice, no window, no upload.
            Newest(app, temp, "unlinked.mp4");
            app.Say(Note.Verbatim("x"));
            app.ShareLast();
            Check.Equal(AppController.CloudOffText, app.LastNotice, "a clip without a link is refused");
            Check.Equal(0, handler.Requests);
        }
        finally { SydalorClient.HttpOverride = null; }
    }

    private static ClipEntry Newest(AppController app, TempDir dir, string name)
    {
        var path = dir.File(name);
        File.WriteAllBytes(path, new byte[64]);
        return app.Library.Add(path, 2, 64, null);
    }

    [UnitTest]
    public static void With_cloud_sharing_off_ShareAsync_ShareLast_and_the_pipe_refuse_with_the_notice()
    {
        using var temp = new TempDir();
        var settings = Settings.FromJson("{}");
        settings.SydalorToken = "eup_token";
        settings.SydalorConsent = true;
        settings.CloudSharingEnabled = false;
        using var app = new AppController(settings, new Updater(settings));
        var handler = new Offline();
        SydalorClient.HttpOverride = new HttpClient(handler);
        var asked = 0;
        app.ConsentPromptOverride = (_) => { asked++; return Task.FromResult(new ConsentAnswer(ConsentChoice.Enable, false)); };
        try
        {
            var entry = Clip(temp);
            Check.False(Wait(app.ShareAsync(entry, null, false, ConsentContext.ClipShare, false)));
            Check.Equal(AppController.CloudOffText, app.ShareError);
            Check.Equal(AppController.CloudOffText, app.LastNotice);
            Check.Equal(ShareOutcome.Declined, app.LastShareOutcome);
            Check.Equal("Cloud sharing is off — enable it under App → Cloud sharing", AppController.CloudOffText);

            // The pipe's share is refused with the notice too.
            app.Say(Note.Verbatim("something else"));
            app.RunCommand("share");
            Check.Equal(AppController.CloudOffText, app.LastNotice, "the pipe's share says so");

            // The tray and hotkey path: through ShareLast.
            app.Say(Note.Verbatim("something else"));
            app.ShareLast();
            Check.Equal(AppController.CloudOffText, app.LastNotice, "and so does the hotkey / tray");
            Check.Equal(0, handler.Requests);
            Check.Equal(0, asked, "the pop-up never shows");
            // The hotkey and tray action map to the same command as the pipe's "share-last", so
            // all three routes hit the same cloud-off check.
            Check.Equal(AppController.CommandFor("share-last"), AppController.HotkeyCommand.ShareLast);

            // Cloud sharing off: the hotkey stays bound (its press says why nothing was shared), the tray entry hides.
            var rows = AppController.BindableHotkeys(new Settings { Hotkeys = { new HotkeyAction { Action = "share-last", Keys = new HotkeyBinding { Vk = 0x75 } } } });
            Check.Equal(1, rows.Count, "the share-last hotkey stays bound with cloud sharing off: its press says why nothing was shared");
            Check.False(AppController.TrayVisibility(settings).Item2, "the tray's Share last clip is hidden");
        }
        finally { SydalorClient.HttpOverride = null; }
    }

    // ---- App-tab cloud sharing: the gated transition and its log lines ----------------------------------------------------------------

    [UnitTest]
    public static void Cloud_sharing_turns_off_at_once_and_on_only_after_the_confirmation()
    {
        using var temp = new TempDir();
        Settings.DirOverride = temp.Path;
        var settings = Settings.FromJson("{}");                 // starts on
        using var app = new AppController(settings, new Updater(settings));

        var confirms = 0;
        var changes = 0;
        var confirm = false;
        app.ConfirmCloudSharingOn = () => { confirms++; return confirm; };
        app.CloudSharingChanged += () => changes++;
        var logged = new System.Collections.Generic.List<string>();
        // The subscription is removed in finally. A handler left attached would keep collecting
        // lines from other tests.
        Log.Line += logged.Add;
        try
        {
            // OFF: no question at all — effective at once, saved at once.
            Check.False(app.SetCloudSharing(false), "off needs no question");
            Check.Equal(0, confirms);
            Check.False(settings.CloudSharingEnabled);
            Check.False(Settings.Load().CloudSharingEnabled, "saved");
            Check.Equal(1, changes);

            // ON, cancelled: asked, and it stays off — nothing changed.
            Check.False(app.SetCloudSharing(true), "Cancel: it stays off");
            Check.Equal(1, confirms);
            Check.False(settings.CloudSharingEnabled);
            // A cancelled switch-on writes nothing. The file still holds the off saved above, and
            // no change event fires.
            Check.False(Settings.Load().CloudSharingEnabled, "and the file was not written");
            Check.Equal(1, changes);

            // ON, confirmed: asked again (the question asks every time), effective at once, saved at once.
            confirm = true;
            Check.True(app.SetCloudSharing(true));
            Check.Equal(2, confirms);
            Check.True(settings.CloudSharingEnabled);
            Check.True(Settings.Load().CloudSharingEnabled);
            Check.Equal(2, changes);

            // Already on: asking again changes nothing and asks nothing.
            Check.True(app.SetCloudSharing(true), "already on: nothing to ask");
            Check.Equal(2, confirms);

            // The audit trail: turned off, the switch-on cancelled, turned on.
            Check.True(logged.Any(l => l.Contains("cloud sharing: turned off"))
                       && logged.Any(l => l.Contains("cloud sharing: turning it on was cancelled"))
                       && logged.Any(l => l.Contains("cloud sharing: turned on")));
        }
        finally { Log.Line -= logged.Add; }
    }

    [UnitTest]
    public static void The_pop_up_and_the_confirmation_show_the_same_warning_and_the_right_buttons()
    {
        // Both dialogs show the same warning.
        Check.Equal("Anything you upload is immediately publicly accessible to anyone who has the link. Links are not private and cannot be recalled by Clink.", SydalorConsentWindow.WarningTextValue);

        var consent = new SydalorConsentWindow(SydalorConsentWindow.Mode.Consent, true, true);
        Check.Equal(SydalorConsentWindow.WarningTextValue, consent.WarningText.Text);
        Check.Equal("Share with Sydalor?", consent.TitleText.Text);
        Check.Equal("Enable Sydalor sharing", (string)consent.EnableButton.Content!);
        Check.Equal("Not now", (string)consent.NotNowButton.Content!);
        Check.Equal("Don't ask again", (string)consent.DontAskButton.Content!);
        Check.Equal(System.Windows.Visibility.Visible, consent.AutoUploadCheck.Visibility);
        Check.Equal("Also upload every screenshot I take automatically", (string)consent.AutoUploadCheck.Content!);
        Check.False(consent.AutoUploadCheck.IsChecked.GetValueOrDefault(), "unchecked by default");
        Check.True(consent.Topmost);
        // Once a screenshot action asks: the pop-up stays out of captures itself.
        Check.True(CaptureExclusion.IsExcluded(consent), "kept out of captures when a screenshot action asks");

        // A context with nothing to count hides the box.
        var plain = new SydalorConsentWindow(SydalorConsentWindow.Mode.Consent, false, false);
        Check.Equal(System.Windows.Visibility.Collapsed, plain.AutoUploadCheck.Visibility);
        Check.False(plain.Topmost);
        Check.False(CaptureExclusion.IsExcluded(plain));

        // The confirmation window: same warning, Cancel instead of Not now, and a button named for what it confirms.
        var confirm = new SydalorConsentWindow(SydalorConsentWindow.Mode.ConfirmCloudSharing, true, false);
        Check.Equal(SydalorConsentWindow.WarningTextValue, confirm.WarningText.Text, "the same warning");
        Check.Equal("Yes, allow cloud sharing", (string)confirm.EnableButton.Content!);
        Check.Equal("Cancel", (string)confirm.NotNowButton.Content!);
        Check.Equal(System.Windows.Visibility.Collapsed, confirm.DontAskButton.Visibility);
        Check.Equal(System.Windows.Visibility.Collapsed, confirm.AutoUploadCheck.Visibility);
    }

    [UnitTest]
    public static void The_features_default_on_and_both_off_keeps_screenshots()
    {
        var settings = Settings.FromJson("{}");
        Check.True(settings.ClipsEnabled);
        Check.True(settings.ScreenshotsEnabled);

        var both = Settings.FromJson("""{ "ClipsEnabled": false, "ScreenshotsEnabled": false }""");
        Check.False(both.ClipsEnabled);
        // Normalizing after load forces screenshots back on when both features are off, so at
        // least one feature always stays enabled.
        Check.True(both.ScreenshotsEnabled, "the last feature stays on");

        var halfOff = Settings.FromJson("""{ "ClipsEnabled": true, "ScreenshotsEnabled": false }""");
        Check.True(halfOff.ClipsEnabled);
        Check.False(halfOff.ScreenshotsEnabled);
        Check.True(SettingsImport.HasLabelOrIsVolatile("ClipsEnabled"));
    }

    /// <summary>Settings with one hotkey per action row.</summary>
    private static Settings WithAllRows(System.Action<Settings>? tweak = null)
    {
        var settings = Settings.FromJson("{}");
        settings.Hotkeys.Clear();
        // Starts at 0x70 and adds one per row, so each of the six actions gets its own key and
        // none is dropped as a duplicate.
        var vk = 0x70;
        foreach (var action in new[] { "clip", "pause", "share-last", "record", "screenshot", "screenshot-edit-last" })
            settings.Hotkeys.Add(new HotkeyAction { Action = action, Keys = new HotkeyBinding { Vk = vk++ } });
        tweak?.Invoke(settings);
        return settings;
    }

    [UnitTest]
    public static void Clips_off_unbinds_the_clip_rows_and_hides_the_clip_tray_items()
    {
        var all = AppController.BindableHotkeys(WithAllRows()).Select(h => h.Action).ToArray();
        Check.Equal(new[] { "clip", "pause", "share-last", "record", "screenshot", "screenshot-edit-last" }, all);

        // Clips off → the clip rows go from the bindings and stay in the list.
        var clipsOff = WithAllRows(s => s.ClipsEnabled = false);
        Check.Equal(new[] { "screenshot", "screenshot-edit-last" }, AppController.BindableHotkeys(clipsOff).Select(h => h.Action).ToArray(), "only the screenshot rows are bound");
        // Clips off removes rows only from the active bindings. The rows stay in settings, so
        // turning clips back on restores them.
        Check.Equal(6, clipsOff.Hotkeys.Count, "the rows stay in the list and in settings.json");

        // Screenshots off → their rows go too.
        var screenshotsOff = WithAllRows(s => s.ScreenshotsEnabled = false);
        Check.Equal(new[] { "clip", "pause", "share-last", "record" }, AppController.BindableHotkeys(screenshotsOff).Select(h => h.Action).ToArray());

        // Tray: the clip items only with Clips on, the screenshot item only with Screenshots on.
        Check.Equal((true, true, true), AppController.TrayVisibility(WithAllRows()));
        Check.Equal((false, false, true), AppController.TrayVisibility(WithAllRows(s => s.ClipsEnabled = false)));
        Check.Equal((true, true, false), AppController.TrayVisibility(WithAllRows(s => s.ScreenshotsEnabled = false)));
        // The tuple holds three visibility flags, one per tray item. Cloud off clears only the
        // second one, Share last clip.
        Check.Equal((true, false, true), AppController.TrayVisibility(WithAllRows(s => s.CloudSharingEnabled = false)), "cloud off hides only Share last clip");
    }

    [UnitTest]
    public static void Clips_off_never_starts_the_engine_and_the_clip_commands_say_so()
    {
        using var temp = new TempDir();
        Settings.DirOverride = temp.Path;
        var settings = Settings.FromJson("{}");
        settings.ClipsEnabled = false;
        using var app = new AppController(settings, new Updater(settings));

        // The generation counter goes up only when a start is requested. An unchanged value proves
        // StartEngine did nothing while clips were off.
        var before = app.EngineStartGeneration;
        app.StartEngine();
        Check.False(app.Engine.IsRunning);
        Check.Equal(before, app.EngineStartGeneration, "no start was asked for");
        Check.Equal("Clips are off", app.StatusText);

        // Every clip command answers with the notice.
        foreach (var command in new[] { "clip", "trim", "share", "record", "pause", "resume" })
        {
            Check.True(AppController.IsClipsCommand(command), command);
            // Resets the notice before each command. A repeat of the same notice may be
            // suppressed, so each command must be seen setting its own.
            app.Say(Note.Verbatim("x"));   // ClipNow toggles off a repeated notice; each command's own must land
            app.RunCommand(command);
            Check.Equal(AppController.ClipsOffText, app.LastNotice, "--" + command);
        }

        Check.False(app.IsPaused, "pause did not pause anything");
        Check.False(AppController.IsClipsCommand("screenshot"));
        Check.False(AppController.IsClipsCommand("show"));

        // The live paths answer directly as well.
        app.Say(Note.Verbatim("x")); app.ClipNow();
        Check.Equal(AppController.ClipsOffText, app.LastNotice);
        app.Say(Note.Verbatim("x")); app.ToggleRecording();
        Check.Equal(AppController.ClipsOffText, app.LastNotice);
        app.Say(Note.Verbatim("x")); app.TogglePause();
        Check.Equal(AppController.ClipsOffText, app.LastNotice);
        Check.Equal("Clips are turned off — Settings → App → Features", AppController.ClipsOffText);
    }

    [UnitTest]
    public static void The_features_switch_live_and_the_last_one_cannot_be_turned_off()
    {
        using var temp = new TempDir();
        Settings.DirOverride = temp.Path;
        var settings = Settings.FromJson("{}");
        using var app = new AppController(settings, new Updater(settings));
        var changes = 0;
        app.FeaturesChanged += () => changes++;
        try
        {
            // Off: the state is saved.
            Check.True(app.SetClipsEnabled(false));
            Check.False(settings.ClipsEnabled);
            Check.False(Settings.Load().ClipsEnabled, "saved");
            Check.Equal(1, changes);
            Check.Equal("Clips are off", app.StatusText);

            // The last feature cannot be switched off: no change.
            Check.False(app.SetScreenshotsEnabled(false), "the last feature stays on");
            Check.True(settings.ScreenshotsEnabled);
            Check.Equal(1, changes);

            // Switching on is always possible; paused, the engine does not start.
            Check.True(app.SetScreenshotsEnabled(true), "already on");
            // The suffix gives this instance its own name so it does not collide with one that is
            // running. ApplyStartPause then leaves the engine paused.
            AppController.InstanceSuffix = ".dev.test";
            app.ApplyStartPause();
            var before = app.EngineStartGeneration;
            // Turning clips on while paused saves the setting and fires the event but does not
            // start the engine; the generation stays the same.
            Check.True(app.SetClipsEnabled(true));
            Check.True(settings.ClipsEnabled);
            Check.Equal(before, app.EngineStartGeneration, "paused: nothing started");
            Check.Equal(2, changes);

            // With Screenshots off, Clips is the last feature and cannot be turned off.
            settings.ScreenshotsEnabled = false;
            // Screenshots are turned off directly on the settings so no check runs. That makes
            // clips the last feature left, and the setter refuses to turn it off.
            Check.False(app.SetClipsEnabled(false), "and now Clips is the last one");
            Check.True(settings.ClipsEnabled);
            Check.Equal(2, changes);
        }
        finally { Hotkeys.Rebind(Array.Empty<HotkeyAction>()); }
    }

    /// <summary>An upload that never answers until it is cancelled.</summary>
    private sealed class Hanging : HttpMessageHandler
    {
        private readonly TaskCompletionSource _started;

        public Hanging(TaskCompletionSource started) => _started = started;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            _started.TrySetResult();
            // Waits only on the cancellation token. The request can end in just one way: by being
            // cancelled, which surfaces as a TaskCanceledException. That cancellation is the thing
            // the cloud-off test observes.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            // Control never reaches this line, because the infinite delay ends only by throwing.
            // The line is here so the method has a result path the compiler accepts.
            throw new InvalidOperationException("unreachable");
        }
    }

    /// <summary>A network with no route: counts the requests and fails each one.</summary>
    private sealed class Offline : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Interlocked keeps the count exact even if uploads run on pool threads. The tests
            // read Requests to prove that nothing was sent before consent was given.
            Interlocked.Increment(ref Requests);
            // Throws instead of returning an error status, so the client takes its "cannot reach"
            // path. The shares then end as Failed with "reach Sydalor" in the message.
            throw new HttpRequestException("no route");
        }
    }
}
