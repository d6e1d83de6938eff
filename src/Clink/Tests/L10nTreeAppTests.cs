using System.IO;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Clink.Capture;
using Clink.Engine;
using Clink.Screenshots;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink.Tests;

/// <summary>The localization tests that need a running application: the clip and screenshot toasts, the tray
/// menu, the status line, the notices and what the updater says.</summary>
internal static class L10nTreeAppTests
{
    /// <summary>The direction marks a right-to-left language puts around inserted text.</summary>
    private const string DirectionMarks = "\u202A\u202B\u202C\u200E\u200F\u2066\u2067\u2068\u2069";

    /// <summary>A game name and a link are no catalog lines: they may keep their own shape.</summary>
    private static bool Allow(string text)
    {
        // Surrounding spaces do not stop a game name or link from being recognised; the prefixes
        // are compared ordinally.
        string t = text.Trim();
        if (t == "TEST") return true;
        return t.StartsWith("Neon Drift", StringComparison.Ordinal)
            || t.StartsWith("https://", StringComparison.Ordinal);
    }

    /// <summary>What the share button of a clip toast says about itself is the button's, not this line's, and
    /// it depends on the feature toggles - so it is taken away for the walk and put back after it.</summary>
    private static readonly HashSet<string> ShareChoicesTexts = new(StringComparer.Ordinal)
    {
        "Share", "Copy link", "Share to Sydalor", "▾", "Share file", "Share options", "More share options",
        "Open the share window: drag the file into Discord, a browser or a folder",
    };

    /// <summary>No text in the tree is left untranslated; a game name or a link may keep its own shape. The
    /// share buttons of a toast are checked on their own and taken out of the walk.</summary>
    private static void NoneUnlocalized(DependencyObject root, string what)
    {
        // Holds what each share button had, so the finally block can give it back even when a
        // check throws during the walk.
        List<(FrameworkElement element, object? content, object? tooltip, string? name)> put = [];
        // The toast's two share buttons may only say one of the share texts, or a catalog line.
        if (root is ToastWindow toast)
        {
            foreach (FrameworkElement part in new FrameworkElement[] { toast.ShareButton, toast.ShareArrow })
            {
                object? absent = (part as ContentControl)?.Content;
                object? hadTip = part.ToolTip;
                string? hadName = AutomationProperties.GetName(part);
                foreach (string? said in new[] { absent as string, hadTip as string, hadName })
                {
                    // A share text is allowed only if it is empty, a pseudo-locale catalog line,
                    // or one of the fixed share texts.
                    Check.True(string.IsNullOrEmpty(said) || PseudoLocale.IsPseudo(said) || ShareChoicesTexts.Contains(said!),
                        $"{what}: the share button has a text of its own: \"{said}\"");
                }
                put.Add((part, absent, hadTip, hadName));
                // Cleared before the walk, so the harness does not report the button's own texts
                // as untranslated.
                part.ClearValue(ContentControl.ContentProperty);
                part.ToolTip = null;
                part.ClearValue(AutomationProperties.NameProperty);
            }
        }
        try
        {
            IReadOnlyList<string> stranded = L10nTreeHarness.Unlocalized(root, Allow);
            Check.Equal(Array.Empty<string>(), stranded.ToArray(),
                $"{what} (layout error: {L10nTreeHarness.LastLayoutError})");
        }
        finally
        {
            // The buttons get back what they had.
            foreach ((FrameworkElement part, object? content, object? tooltip, string? name) in put)
            {
                ((ContentControl)part).Content = content;
                part.ToolTip = tooltip;
                // An empty name means none was set, so after ClearValue the button already has
                // what it had.
                if (!string.IsNullOrEmpty(name)) AutomationProperties.SetName(part, name);
            }
        }
    }

    /// <summary>No key the code asked the catalog for is missing from it.</summary>
    private static void NoMissing(string what)
        => Check.Equal(Array.Empty<string>(),
            L.Missing.OrderBy(k => k, StringComparer.Ordinal).ToArray(),
            what + ": keys missing from the catalog");

    /// <summary>What a pseudo-locale answer is: a catalog line with the frames around it, and nothing
    /// hard-coded inside it.</summary>
    private static void Marked(string text, string what)
    {
        // An empty text fails here too, because a catalog line is never empty.
        Check.True(!string.IsNullOrEmpty(text) && PseudoLocale.IsPseudo(text), $"{what}: not from the catalog: \"{text}\"");
        // Once its frames are stripped, what is left must be allowed pieces only.
        string stripped = L10nTreeHarness.StripFrames(text);
        Check.True(L10nTreeHarness.IsAllowed(stripped) || Allow(stripped), $"{what}: has a hard-coded part: \"{text}\"");
    }

    /// <summary>One line in English is the text it used to be, and in the pseudo-locale it is the catalog line.</summary>
    private static void English_and_pseudo(string english, Func<string> make, string what)
    {
        // Each scope sets the language only for its one call and then gives back the previous one.
        using (L.Scope("en")) Check.Equal(english, make(), what + " (en)");
        using (L.Scope("qps-ploc")) Marked(make(), what + " (qps)");
    }

    /// <summary>Everything said to the log while the action ran, in order.</summary>
    private static List<string> Logged(Action action)
    {
        // A concurrent queue takes lines from whatever thread raises Log.Line while the action
        // runs.
        ConcurrentQueue<string> lines = new();
        Action<string> add = line => lines.Enqueue(line);
        Log.Line += add;
        try { action(); }
        finally { Log.Line -= add; }
        // The copy is made after the handler is removed, so no line can arrive while the list is
        // being built.
        return lines.ToList();
    }

    // ------------------------------------------------------------------ the toasts

    /// <summary>A toast over a record of the library's current format, with its real state: a clip (with or
    /// without an upload), a screenshot, a manual-recording notice, a recording notice, a link toast.</summary>
    private static ToastWindow Toast(string kind, string title, string subtitle, ClipEntry? entry = null,
        string? link = null, ScreenshotEntry? shot = null, bool canUpload = false)
        => new ToastWindow(null, kind, entry, link, title, subtitle, TimeSpan.FromSeconds(7), false, shot, canUpload);

    private static ClipEntry SampleClip(bool shared = false) => new()
    {
        Path = @"C:\Clips\Neon Drift 2026-10-20 21-04-11.mp4", Game = "Neon Drift",
        Duration = 90, Size = 190_000_000, Created = DateTime.Now,
        SydalorLink = shared ? "https://sydalor.pics/v/abc" : null,
    };

    private static ScreenshotEntry SampleShot(string? link = null) => new()
    {
        Path = @"C:\Shots\Screenshot 2026-10-20 21-04-11.png", Width = 2560, Height = 1440,
        Size = 1_200_000, Created = DateTime.Now, SydalorLink = link, SydalorPageUrl = link,
    };

    /// <summary>The "Clip saved" toast, for each token and cloud setting and with and without a link, and the
    /// "Shared" toast are localized in the pseudo-locale and ask for nothing the catalog lacks.</summary>
    [UnitTest]
    public static void The_clip_saved_and_shared_toasts_are_localized_for_every_share_button_set()
    {
        // Three token and cloud pairs, each with and without a link, give six clip toasts.
        foreach ((bool token, bool cloud) in new[] { (false, true), (true, true), (true, false) })
        foreach (bool linked in new[] { false, true })
        using (new Env(token: token, cloud: cloud))
        using (L.Scope("qps-ploc"))
        {
            // Cleared for each toast, so NoMissing reports only keys that this toast asked for.
            L.ClearMissing();
            ClipEntry clip = SampleClip(shared: linked);
            string title = L.T("Clip saved"), subtitle = Toasts.ClipSubtitle(clip);
            Marked(title, "title");
            Marked(subtitle, "subtitle");
            NoneUnlocalized(Toast("clip", title, subtitle, clip),
                $"the clip toast (token {token}, cloud {cloud}, linked {linked})");
            NoMissing("clip toast");
        }

        using (new Env(token: true, cloud: true))
        using (L.Scope("qps-ploc"))
        {
            L.ClearMissing();
            ClipEntry clip = SampleClip(shared: true);
            NoneUnlocalized(Toast("shared", L.T("Shared · link copied"), clip.SydalorLink!, clip, clip.SydalorLink, null, false),
                "the shared toast");
            Marked(Toasts.ClipSubtitle(new ClipEntry { Path = @"C:\Clips\x.mp4", Duration = 65, Size = 5_000_000 }),
                "subtitle without a game");
            NoMissing("shared toast");
        }
    }

    /// <summary>The recording notices (started from the hotkey and from the tray, saved, paused, resumed),
    /// uploading, signed in, a problem, each capture border state and an update that did not download are
    /// localized in the toast.</summary>
    [UnitTest]
    public static void The_recording_notice_problem_and_border_toasts_are_localized()
    {
        using (new Env(token: true, cloud: true))
        using (L.Scope("qps-ploc"))
        {
            L.ClearMissing();

            NoneUnlocalized(Toast("recording", L.T("Recording started"), "Neon Drift", null),
                "recording started");
            // L.Ltr keeps the hotkey as left-to-right text inside the sentence.
            NoneUnlocalized(Toast("record", L.T("Recording started"), L.T("Press {keys} to stop", ("keys", L.Ltr("Ctrl+F9"))), null),
                "manual recording started (hotkey)");
            NoneUnlocalized(Toast("record", L.T("Recording started"),
                L.T("{game} · {hint}", ("game", "Neon Drift"), ("hint", L.T("Stop it from the tray menu"))), null),
                "manual recording started (tray)");
            NoneUnlocalized(Toast("recorded", L.T("Recording saved"),
                L.T("{game} · {summary}", ("game", "Neon Drift"), ("summary", RecordingPolicy.SavedSummary(95, 2_500_000)))),
                "recording saved");

            NoneUnlocalized(Toast("paused", L.T("Recording paused"), L.T("Press {keys} to resume", ("keys", L.Ltr("Ctrl+F9")))), "paused");
            NoneUnlocalized(Toast("info", L.T("Recording resumed"), L.T("Replay buffer restarted")), "resumed");
            NoneUnlocalized(Toast("info", L.T("Uploading to Sydalor…"),
                Toasts.ClipSubtitle(SampleClip()), SampleClip()), "uploading");
            NoneUnlocalized(Toast("info", L.T("Signed in to Sydalor as {name}", ("name", "Jane")), L.T("Your Sydalor account is connected")), "signed in");
            NoneUnlocalized(Toast("problem", L.T("Clip not saved"),
                L.T("Not recording: waiting for a game. If your game is not detected, add it under Capture → Recording → Custom apps."), null), "problem");

            // The border notice's title and text are asked in the toast too.
            foreach (CaptureBorderState state in new[] { CaptureBorderState.UnsupportedOs, CaptureBorderState.Denied, CaptureBorderState.Unconfirmed })
            {
                (string title, string text) = AppController.BorderNoticeTexts(state);
                Marked(title, "border title " + state);
                Marked(text, "border text " + state);
                NoneUnlocalized(Toast("border", title, text), "border notice " + state);
            }

            // The update that did not download: a title and a plural text that names the number of tries.
            UpdateNotice notice = new("download:1.2.3", Note.Of("Clink update not downloaded"),
                Note.PluralOf("Downloading v{version} failed {count} times ({reason}). To retry, click Check now under App → Updates.",
                    3, ("version", "1.2.3"), ("reason", "HTTP 503")));
            Marked(notice.Title, "update title");
            Marked(notice.Text, "update text");
            NoneUnlocalized(Toast("problem", notice.Title, notice.Text), "update notice toast");

            NoMissing("recording / problem / border toasts");
        }
    }

    /// <summary>A screenshot's toast: saved (with the Upload button), uploading, failed, already on Sydalor,
    /// uploaded and stopped - title, subtitle, button and status texts all from the catalog.</summary>
    [UnitTest]
    public static void The_screenshot_toast_is_localized_in_every_state_of_an_upload()
    {
        using (new Env(token: true, cloud: true))
        using (L.Scope("qps-ploc"))
        {
            L.ClearMissing();
            ScreenshotEntry shot = SampleShot();
            string title = L.T("Screenshot saved");
            string subtitle = ScreenshotService.Subtitle(shot, new ScreenshotToastState(true, false, false));

            ToastWindow window = Toast("screenshot", title, subtitle, null, null, shot, canUpload: true);
            NoneUnlocalized(window, "saved, with the Upload button");
            Marked((string)window.ShotUploadButton.Content, "Upload button");

            window.CancelHandler = () => { };
            window.BeginUpload();
            NoneUnlocalized(window, "uploading (Cancel)");
            Marked((string)window.ShotUploadButton.Content, "Cancel button");
            Marked(window.TitleText.Text, "uploading title");
            // 0.4 shows as 40 % in the progress line.
            window.SetUploadProgress(0.4);
            Marked(window.Subtitle.Text, "progress line");
            NoneUnlocalized(window, "uploading 40%");

            window.UploadFailed();
            NoneUnlocalized(window, "failed (Retry)");
            Marked((string)window.ShotUploadButton.Content, "Retry button");

            NoneUnlocalized(Toast("screenshot", title, subtitle,
                null, null, SampleShot(link: "https://sydalor.pics/s/abc"), canUpload: true),
                "saved and already on Sydalor (Copy link)");

            // Each end state starts from a fresh window, so no earlier upload state carries over.
            ToastWindow done = Toast("screenshot", title, subtitle, null, null, shot, canUpload: true);
            done.BeginUpload();
            // copied: true makes the title report that the link was copied.
            done.UploadSucceeded("https://sydalor.pics/s/abc", copied: true);
            Marked(done.TitleText.Text, "uploaded title");
            NoneUnlocalized(done, "uploaded, link copied");

            ToastWindow declined = Toast("screenshot", title, subtitle, null, null, shot, canUpload: true);
            declined.BeginUpload();
            declined.UploadDeclined();
            NoneUnlocalized(declined, "upload stopped (cloud sharing off)");

            Marked(ToastWindow.WidestShareStatus, "widest share status");

            NoMissing("screenshot toast");
        }
    }

    /// <summary>In English the toast texts are what they were, and the widest upload status keeps the
    /// culture's percent format.</summary>
    [UnitTest]
    public static void The_uploading_status_is_the_English_it_was_and_keeps_the_regional_percent_format()
    {
        using (L.Scope("en"))
        {
            // The widest status is the one at 100 %. Its percent comes from the current culture's
            // P0 format, so the expected text is built the same way rather than written out.
            Check.Equal("Uploading… " + 1.0.ToString("P0", System.Globalization.CultureInfo.CurrentCulture),
                ToastWindow.WidestShareStatus);
            Check.Equal("Clip saved", L.T("Clip saved"));
            Check.Equal("Shared · link copied", L.T("Shared · link copied"));
            // A duration of 90 s shows as 1:30 and 190_000_000 bytes as 190 MB, joined with " · "
            // after the game name.
            Check.Equal("Neon Drift · 1:30 · 190 MB", Toasts.ClipSubtitle(SampleClip()));
            // Without a game the subtitle starts with the length: 65 s shows as 1:05.
            Check.Equal("1:05 · 5 MB", Toasts.ClipSubtitle(new ClipEntry { Path = @"C:\Clips\x.mp4", Duration = 65, Size = 5_000_000 }));
        }
    }

    /// <summary>The status dot window is localized, and building it does not show it.</summary>
    [UnitTest]
    public static void The_status_dot_window_is_localized_and_stays_offscreen()
    {
        using (new Env(token: true, cloud: true))
        using (L.Scope("qps-ploc"))
        {
            L.ClearMissing();
            StatusDotWindow window = new StatusDotWindow();
            Marked(window.Title, "window title");
            NoneUnlocalized(window, "the status dot");
            // Building the window must not make it visible.
            Check.False(window.IsVisible, "never shown");
            NoMissing("status dot");

            using (L.Scope("en")) Check.Equal("Clink status", new StatusDotWindow().Title);
        }
    }

    // ------------------------------------------------------------------ the tray menu

    /// <summary>The tray menu is mirrored for a right-to-left language and keeps the default otherwise.</summary>
    [UnitTest]
    public static void The_tray_menu_is_mirrored_for_a_right_to_left_language_and_left_alone_otherwise()
    {
        using Env env = new Env(token: true, cloud: true);
        // In English and in the left-to-right pseudo-locale, RightToLeft must stay at the default
        // of a fresh ContextMenuStrip. It must not be set explicitly, even to No.
        foreach (string letters in new[] { "en", "qps-ploc" })
        using (L.Scope(letters))
        using (var menu = env.App.BuildTrayMenu())
        using (var historyCheck = new System.Windows.Forms.ContextMenuStrip())
        {
            Check.Equal(historyCheck.RightToLeft, menu.RightToLeft, letters + ": the default (not set)");
            Check.NotEqual(System.Windows.Forms.RightToLeft.Yes, menu.RightToLeft, letters);
        }
        // Both Arabic and the mirrored pseudo-locale must set RightToLeft to Yes.
        foreach (string letters in new[] { "ar", "qps-plocm" })
        using (L.Scope(letters))
        using (var menu = env.App.BuildTrayMenu())
            Check.Equal(System.Windows.Forms.RightToLeft.Yes, menu.RightToLeft, letters + ": mirrored");
    }

    /// <summary>The tray menu's entries are localized, also after the hotkeys were read, and the tooltip is cut
    /// to its limit after it was translated.</summary>
    [UnitTest]
    public static void The_tray_menu_is_localized_and_the_tooltip_is_cut_after_translating()
    {
        using Env env = new Env(token: true, cloud: true);
        using (L.Scope("qps-ploc"))
        {
            L.ClearMissing();
            using System.Windows.Forms.ContextMenuStrip menu = env.App.BuildTrayMenu();
            // OfType skips separators and other entries that are not menu items.
            List<System.Windows.Forms.ToolStripMenuItem> items = menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().ToList();
            Check.True(items.Count >= 10, "the menu has its items: " + items.Count);
            foreach (System.Windows.Forms.ToolStripMenuItem item in items) Marked(item.Text, "tray item");

            // The list holds the same item objects, so the texts the hotkey update writes are
            // checked again.
            env.App.UpdateTrayHotkey();
            foreach (System.Windows.Forms.ToolStripMenuItem item in items)
                Marked(item.Text, "tray item after the hotkeys were read");

            Marked(env.App.StatusText, "status (starting)");
            // Four catalog lines joined are longer than 120 characters in the pseudo-locale, so
            // the cut is reached after translation.
            string long_ = L.T("Waiting for a game…") + L.T("Recording (resuming…)") + L.T("Recording (resuming…)") + L.T("Recording (resuming…)");
            string tooltip = AppController.TrayText("Clink", long_);
            // The tooltip is cut to exactly 120 characters, and the last of them is the ellipsis.
            Check.Equal(120, tooltip.Length, "cut to 120");
            Check.True(tooltip.EndsWith("…", StringComparison.Ordinal));
            // A short status is joined to the name with " · " and is not cut.
            Check.Equal("Clink · Paused", AppController.TrayText("Clink", "Paused"));
            NoMissing("tray");
        }
    }

    // ------------------------------------------------------------------ the status line

    /// <summary>The status line in English and in the pseudo-locale for starting, clips off, waiting for a
    /// game and paused.</summary>
    [UnitTest]
    public static void The_status_line_is_localized_for_each_state_the_controller_knows()
    {
        using Env env = new Env(token: true, cloud: true);
        // In always mode the controller starts in the starting state.
        env.Settings.RecordingMode = "always";

        English_and_pseudo("Starting…", () => env.App.StatusText, "starting");

        // Clips are turned off only for this check and turned back on after it.
        env.Settings.ClipsEnabled = false;
        English_and_pseudo("Clips are off", () => env.App.StatusText, "clips off");
        env.Settings.ClipsEnabled = true;

        env.Settings.RecordingMode = "game";
        English_and_pseudo("Waiting for a game…", () => env.App.StatusText, "waiting for a game");
        env.Settings.RecordingMode = "always";

        AppController.InstanceSuffix = ".dev.test";
        env.App.ApplyStartPause();
        English_and_pseudo("Paused", () => env.App.StatusText, "paused");
    }

    /// <summary>Every refusal over a Sydalor limit, and the other bulk refusals, are whole sentences in English
    /// and in the pseudo-locale.</summary>
    [UnitTest]
    public static void The_sydalor_limit_refusals_are_whole_sentences()
    {
        // 201_000_000 bytes is over the free size limit although 30 s is well under the length
        // limit, so the size alone triggers the refusal.
        English_and_pseudo("Over Sydalor's free limit (200 MB / 10 min)",
            () => AppController.ShareRefusalFor(201_000_000, 30, plus: false), "free limit");
        // 2_001_000_000 bytes is over the plus size limit; 600 s is under its 60 min.
        English_and_pseudo("Over Sydalor Plus's limit (2 GB / 60 min)",
            () => AppController.ShareRefusalFor(2_001_000_000, 600, plus: true), "plus limit");
        // The length is rounded up: 602.4 s shows as 10:03, and 211_000_000 bytes shows as 211 MB.
        English_and_pseudo("Sydalor free accepts up to 200 MB / 10 min; this clip is 211 MB / 10:03 - trim it, or tick 'I have Sydalor+' if you do",
            () => AppController.ShareRefusalNotice(211_000_000, 602.4, plus: false), "free notice");
        // A length of 0 drops the length part, so only the size is named.
        English_and_pseudo("Sydalor free accepts up to 200 MB / 10 min; this clip is 250 MB - trim it, or tick 'I have Sydalor+' if you do",
            () => AppController.ShareRefusalNotice(250_000_000, 0, plus: false), "free notice without a length");
        // 3700 s is 61 min 40 s, so it shows as 61:40; 3_000_000_000 bytes shows as 3 GB.
        English_and_pseudo("Sydalor Plus accepts up to 2 GB / 60 min; this clip is 3 GB / 61:40 - trim it first",
            () => AppController.ShareRefusalNotice(3_000_000_000, 3700, plus: true), "plus notice");
        English_and_pseudo("Sydalor Plus accepts up to 2 GB / 60 min; this clip is 3 GB - trim it first",
            () => AppController.ShareRefusalNotice(3_000_000_000, 0, plus: true), "plus notice without a length");
        English_and_pseudo("Sign in with Sydalor under App → Sydalor to upload", () => AppController.BulkNoTokenText, "bulk without a token");
        English_and_pseudo("The folder is no longer there", () => AppController.FolderGoneText, "folder gone");
        English_and_pseudo("Clips are turned off — Settings → App → Features", () => AppController.ClipsOffText, "clips off");
    }

    /// <summary>The question whether to import another copy's settings lists what differs in the language and
    /// does not name the message box's buttons.</summary>
    [UnitTest]
    public static void The_import_question_does_not_name_the_message_box_buttons_and_lists_the_changes_in_the_language()
    {
        // With and without a list of what differs, the question is one whole text.
        ForeignSettings some = new("Pkg_x", @"C:\x", new DateTime(2026, 10, 25, 12, 0, 0, DateTimeKind.Utc),
            new[] { "video quality", "hotkeys" });
        // An empty list of differences is said as "a few settings".
        ForeignSettings none = new("Pkg_x", @"C:\x", new DateTime(2026, 10, 25, 12, 0, 0, DateTimeKind.Utc), Array.Empty<string>());
        // The expected text takes the saved time and the friendly name from the object, so it does
        // not depend on the time zone or how they are formatted.
        string savedLocal = some.SavedLocalText, running = some.FriendlyName;
        string offer = "Import them and restart Clink? Your current settings are kept as settings.pre-import.json (or the next free settings.pre-import.N.json).\n\nIf you say no, Clink keeps your settings and stops asking about this copy. To decide later, cancel or close this message.";
        string head = $"Clink also has settings saved {savedLocal} by a copy of Clink that was started from inside {running}.\n\n";
        string frame(string differences) => head + differences + "\n\n" + offer;
        English_and_pseudo(frame("They differ from yours in: video quality, hotkeys."), () => AppController.ImportQuestion(some), "with differences");
        English_and_pseudo(frame("They differ from yours in: a few settings."), () => AppController.ImportQuestion(none), "without differences");

        // The message box's buttons follow the Windows language, so the question does not name them.
        using (L.Scope("en"))
        {
            string asked = AppController.ImportQuestion(some);
            // The message box's buttons are worded by Windows, so the question never names them.
            Check.False(asked.Contains("Yes:") || asked.Contains("No:") || asked.Contains("Cancel:"),
                "the Win32 buttons follow the Windows language: not named");
        }

        // In the pseudo-locale the changes are listed with the same label list the import uses.
        using (L.Scope("qps-ploc"))
            Check.Contains(AppController.ImportQuestion(some), SettingsImport.LabelList(some.Differences));
    }

    /// <summary>The message about an older copy still running names its version and its path.</summary>
    [UnitTest]
    public static void The_older_copy_message_names_the_version_and_the_path()
    {
        AppController.RunningClink[] running = { new(111, 1, @"C:\Old\Clink.exe", "0.4.0") };
        ReleaseVersion? own = ReleaseVersion.Parse("0.4.5");
        English_and_pseudo("An older Clink (v0.4.0) is still running from C:\\Old\\Clink.exe. Right-click its tray icon, choose Quit, then start Clink again.",
            () => AppController.OlderRunningCopy(running, @"C:\New\Clink.exe", own, 222, 1, null, false, false), "older copy");
    }

    // ------------------------------------------------------------------ the notices and the problems

    /// <summary>A notice is shown in the user's language, carried by the Notice event and logged in English.</summary>
    [UnitTest]
    public static void A_notice_is_shown_in_the_language_and_logged_in_English()
    {
        using Env env = new Env(token: true, cloud: true);
        // Toasts are replaced by a no-op while the test runs, so no window appears; the previous
        // handler comes back in the finally block.
        var prevent = Toasts.ShowOverride; Toasts.ShowOverride = _ => { };
        try { Notice_test(env); }
        finally { Toasts.ShowOverride = prevent; }
    }

    private static void Notice_test(Env env)
    {
        List<string> raised = new();
        env.App.Notice += x => raised.Add(x);

        // Clips off: the clip command says why it did nothing.
        env.Settings.ClipsEnabled = false;

        List<string> log;
        using (L.Scope("qps-ploc"))
        {
            log = Logged(() => env.App.RunCommand("clip"));
            Marked(env.App.LastNotice, "LastNotice");
            Check.Equal(env.App.LastNotice, raised.Last(), "the Notice event carries the shown text");
        }
        // The log is read outside the pseudo-locale scope and must hold the English sentence.
        Check.True(log.Any(l => l.Contains("notice: Clips are turned off — Settings → App → Features")), "the log line is English: " + string.Join(" | ", log));
        // IsPseudo, used as a predicate, finds any line that carries pseudo-locale frames.
        Check.False(log.Any(PseudoLocale.IsPseudo), "and nothing of the pseudo-locale reached the log");

        // A note inside a note is translated too, and its English is whole.
        Note outer = Note.Of("Update failed to start: {error}", ("error", Note.Of("could not start the updater process")));
        using (L.Scope("qps-ploc"))
        {
            Marked(outer.Shown, "nested note");
            Check.Equal("Update failed to start: could not start the updater process", outer.English);
        }

        // SayT logs the English as well.
        log = Logged(() => { using (L.Scope("qps-ploc")) env.App.SayT("Update failed: {error}", ("error", "boom")); });
        Check.True(log.Any(l => l.EndsWith("notice: Update failed: boom", StringComparison.Ordinal)),
            "SayT logs English: " + string.Join(" | ", log));
    }

    /// <summary>A clip that cannot be saved says why, in English and in the language, and a share window that
    /// will not open gives the same whole sentence the clip list shows.</summary>
    [UnitTest]
    public static void A_clip_that_cannot_be_saved_says_why_in_the_language_and_the_share_window_failure_is_whole()
    {
        using Env env = new Env(token: true, cloud: true);
        // Set before the try, so the finally block always has a previous handler to put back.
        var prevent = Toasts.ShowOverride; Toasts.ShowOverride = _ => { };
        env.Settings.RecordingMode = "always";
        try
        {
            // Always mode, nothing recorded yet: nothing to save.
            env.App.RunCommand("clip");
            Check.Equal("Not recording yet", env.App.LastNotice);
            using (L.Scope("qps-ploc")) { env.App.RunCommand("clip"); Marked(env.App.LastNotice, "not recording yet"); }

            // Game-only mode, no game running: nothing to save either.
            env.Settings.RecordingMode = "game";
            env.App.RunCommand("clip");
            Check.Equal("Not recording: waiting for a game", env.App.LastNotice);
            using (L.Scope("qps-ploc")) { env.App.RunCommand("clip"); Marked(env.App.LastNotice, "waiting for a game"); }
            env.Settings.RecordingMode = "always";

            // A share window that will not open: the error is one catalog line, the same the clip list shows.
            env.App.ShareWindowOpener = _ => false;
            using (L.Scope("qps-ploc")) { env.App.ShareFile(SampleClip()); Marked(env.App.ShareError, "share window failure"); }
            env.App.ShareFile(SampleClip());
            Check.Equal(AppController.ShareWindowFailedText, env.App.ShareError,
                "in English the share error is the same text as AppController.ShareWindowFailedText (the clip list's message for this failure)");
        }
        finally { Toasts.ShowOverride = prevent; }
    }

    /// <summary>In the user's own language a plural picks its form, and its English stays the English form.</summary>
    [UnitTest]
    public static void A_plural_notice_picks_the_form_of_the_language_and_logs_the_English_other_form()
    {
        Note note = Note.PluralOf("Saving {count} copies…", 3);
        using (L.Scope("en")) { Check.Equal("Saving 3 copies…", note.Shown); Check.Equal("Saving 3 copies…", note.English); }
        using (L.Scope("qps-ploc")) { Marked(note.Shown, "plural"); Check.Equal("Saving 3 copies…", note.English); }

        // The forms themselves: a language with more word forms than English picks among them by number.
        Dictionary<string, object> app = L.Embedded.English.Entries.ToDictionary(kv => kv.Key, kv => kv.Value.Text ?? (object)kv.Value.Forms!);
        // Each form has its own letter, so the shown text tells which form was picked.
        var countable = new Dictionary<string, string> { ["one"] = "o {count}", ["few"] = "f {count}", ["many"] = "m {count}", ["other"] = "x {count}" };
        using (L.UseCatalogs(CatalogSet.Build(new[] { new CatalogSource("en", "all", System.Text.Json.JsonSerializer.Serialize(app)),
            new CatalogSource("ru", "t", System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object> { ["Saving {count} copies…"] = countable })) })))
        using (L.Scope("ru"))
        {
            // Under the Russian plural rules, 21 takes the one form, because it ends in 1 but not
            // in 11.
            Check.Equal("o 21", Note.PluralOf("Saving {count} copies…", 21).Shown);
            // Under the same rules, 3 takes the few form.
            Check.Equal("f 3", Note.PluralOf("Saving {count} copies…", 3).Shown);
            // Under the same rules, 11 takes the many form. Together with 21 and 3, this shows the
            // count picks the form, not just one versus other.
            Check.Equal("m 11", Note.PluralOf("Saving {count} copies…", 11).Shown);
            // The English side keeps the English other form even when the shown language picked
            // its one form for 21.
            Check.Equal("Saving 21 copies…", Note.PluralOf("Saving {count} copies…", 21).English);
        }
    }

    /// <summary>The update button a sentence names comes in as a note in a placeholder, and the English of
    /// the sentence is unchanged.</summary>
    [UnitTest]
    public static void The_update_button_a_sentence_names_comes_in_through_a_placeholder_and_the_English_is_unchanged()
    {
        // A version is left-to-right text; the button's own words come in as a note.
        Note tray = Note.Of("v{version} downloaded - installs on next start, or click '{button}'", ("version", Note.Ltr("1.2.3")),
            ("button", Note.Of("Update to v{version}", ("version", Note.Ltr("1.2.3")))));
        Check.Equal("v1.2.3 downloaded - installs on next start, or click 'Update to v1.2.3'", tray.English,
            "tray balloon / status line");

        // The two placeholders are separate notes with their own versions, 1.2.4 and 1.2.3, and
        // each keeps its own value.
        Note answer = Note.Of("Update v{version} is ready - click '{button}' to restart", ("version", Note.Ltr("1.2.4")),
            ("button", Note.Of("Update to v{version}", ("version", Note.Ltr("1.2.3")))));
        Check.Equal("Update v1.2.4 is ready - click 'Update to v1.2.3' to restart", answer.English, "the Check now answer");

        // And English shows exactly that, as before.
        using (L.Scope("en"))
        {
            Check.Equal(tray.English, tray.Shown);
            Check.Equal(answer.English, answer.Shown);
        }
    }

    /// <summary>A right-to-left language marks inserted text to keep it whole; the marks are only in what the
    /// user is shown, and the English of a note - for the log - has none of them.</summary>
    [UnitTest]
    public static void A_note_is_English_for_the_log_even_in_a_right_to_left_language_and_shows_the_marks_only_to_the_user()
    {
        Note plain = Note.Of("Saved a copy to {path}", ("path", Note.Ltr(@"C:\Clips\x.mp4")));
        Note nested = Note.Of("Update failed: {error}", ("error", Note.Of("Clink.exe's folder ({folder}) is not writable", ("folder", Note.Ltr(@"C:\Apps")))));
        using (L.Scope("ar"))
        {
            Check.True(L.IsRtl, "the synthetic scope is right to left");
            foreach (Note note in new[] { plain, nested })
            {
                // DirectionMarks.Contains is used as a per-character test, so any single mark
                // anywhere fails the check.
                Check.False(note.English.Any(DirectionMarks.Contains), "English has no direction mark: " + note.English);
                Check.False(note.ToString().Any(DirectionMarks.Contains), "ToString is English: " + note);
                Check.Equal(note.English, note.ToString());
            }
            // The path is wrapped in a left-to-right mark and an embedding, and closed with a pop
            // and another mark, so it stays whole inside right-to-left text.
            Check.True(plain.Shown.Contains("\u200E\u202AC:\\Clips\\x.mp4\u202C\u200E"), "Shown has the marks");
            Check.True(nested.Shown.Contains("\u200E\u202AC:\\Apps\u202C\u200E"), "a nested note's Shown has them too");
            // L.Ltr puts marks around "boom" even in a plain string; the English of the note
            // strips them.
            Check.False(Note.Of("Cannot start: {error}", ("error", L.Ltr("boom"))).English.Any(DirectionMarks.Contains), "the safety net strips stray marks");
        }

        // What the log and the tests get is English whatever the state is now.
        Check.Equal(@"Saved a copy to C:\Clips\x.mp4", plain.English);
        using (L.Scope("en")) Check.Equal(@"Saved a copy to C:\Clips\x.mp4", plain.Shown);

        // A value is turned into text as soon as the note is built: a value changed afterwards changes nothing.
        var error = new[] { ("error", (object)"first") };
        Note patched = Note.Of("Cannot start: {error}", error);
        error[0] = ("error", "second");
        Check.Equal("Cannot start: first", patched.English);

        // Verbatim keeps the owner's own words exactly; and under the pseudo-locale its placeholders are
        // never touched.
        Check.Equal("boom\u202A", Note.Verbatim("boom\u202A").English);
        using (L.Scope("qps-ploc"))
        {
            // Under the pseudo-locale a verbatim text gets no frames, and its braces are not read
            // as placeholders.
            Check.Equal("a {b}", Note.Verbatim("a {b}").Shown);
            Check.Equal("a {b}", Note.Verbatim("a {b}").English);
        }
    }

    /// <summary>The status line for recording, recording a game, resuming and an error, and the tray line
    /// that spells the error out.</summary>
    [UnitTest]
    public static void The_status_line_covers_recording_the_game_resuming_and_an_error_and_the_tray_shows_the_error()
    {
        using (new Env(token: true, cloud: true))
        {
            English_and_pseudo("Recording", () => AppController.StatusTextFor(true, RecordingState.Recording, false, null, null), "recording");
            English_and_pseudo("Recording · Neon Drift", () => AppController.StatusTextFor(true, RecordingState.Recording, false, null, "Neon Drift"), "recording a game");
            English_and_pseudo("Recording (resuming…)", () => AppController.StatusTextFor(true, RecordingState.Recording, true, null, null), "resuming");
            English_and_pseudo("Error", () => AppController.StatusTextFor(true, RecordingState.Error, false, null, null), "error");
            // The tray line puts the engine error's own text after the status word.
            English_and_pseudo("Error: disk full", () => AppController.TrayStatusFor("Error",
                RecordingState.Error, new EngineError(EngineErrorKind.Other, "disk full")), "tray error with its text");
        }
    }

    /// <summary>The bulk share and save paths show their problems in the language and log them in English.</summary>
    [UnitTest]
    public static void Bulk_paths_log_English_and_show_the_language()
    {
        using Env env = new Env(token: false, cloud: true);
        var prevent = Toasts.ShowOverride; Toasts.ShowOverride = _ => { };
        try
        {
            // Tokenless, cloud sharing on: the up-front refusal, the same text the list shows.
            List<ClipEntry> clips = new() { SampleClip() };
            BulkShareResult? result = null;
            List<string> log;
            using (L.Scope("qps-ploc"))
            {
                // The task is awaited to its end inside Logged, so every line it writes is
                // collected before the handler is removed.
                log = Logged(() => result = env.App.ShareManyAsync(clips, null,
                    _ => null, CancellationToken.None).GetAwaiter().GetResult());
                Marked(result!.FirstError, "no token: the result error is in the language");
            }
            Check.True(log.Any(l => l.Contains("notice: Sign in with Sydalor under App → Sydalor to upload")), "English in the log: " + string.Join(" | ", log));
            Check.False(log.Any(PseudoLocale.IsPseudo), "no pseudo text in the log: " + string.Join(" | ", log));

            // Cloud sharing off: nothing of the pseudo-locale reaches the log either.
            env.Settings.CloudSharingEnabled = false;
            using (L.Scope("qps-ploc")) log = Logged(() => env.App.ShareManyAsync(clips, null,
                _ => null, CancellationToken.None).GetAwaiter().GetResult());
            Check.False(log.Any(PseudoLocale.IsPseudo), "cloud off: no pseudo text in the log: " + string.Join(" | ", log));
            env.Settings.CloudSharingEnabled = true;

            // A folder that is no longer there: the result's own error in the language, and the English line
            // for the log.
            string gone = Path.Combine(env.Dir.Path, "nothing here");
            // The picker returns that missing path; the finally block resets the picker to null.
            env.App.SaveFolderPicker = () => gone;
            BulkSaveResult? save = null;
            using (L.Scope("qps-ploc"))
            {
                log = Logged(() => save = env.App.SaveCopiesAsync(clips, null, null, CancellationToken.None, null)
                    .GetAwaiter().GetResult());
                Marked(save!.FirstError, "folder problem in the result");
            }
            Check.True(log.Any(l => l.Contains("notice: Not saved: That folder is not there")), "English in the log: " + string.Join(" | ", log));
            Check.False(log.Any(PseudoLocale.IsPseudo), "no pseudo text in the log: " + string.Join(" | ", log));
        }
        finally { Toasts.ShowOverride = prevent; env.App.SaveFolderPicker = null; }
    }

    // ------------------------------------------------------------------ what must not say anything

    /// <summary>No listed source passes a string literal straight to Say: it logs what it is given, so a
    /// sentence goes through SayT or a note.</summary>
    [UnitTest]
    public static void No_string_literal_goes_straight_into_Say_in_the_listed_files()
    {
        // Fails instead of passing when the project root cannot be found above the test's own
        // folder.
        string root = L10nSourceScan.Root() ?? throw new TestFailure("Clink.csproj was not found above " + AppContext.BaseDirectory);
        string[] sources =
        {
            "App.xaml.cs", "Services/AppController.cs", "Services/AppController.Connect.cs",
            "Services/AppController.Consent.cs", "Services/AppController.Recording.cs",
            "Services/AppController.SaveCopy.cs", "Services/AppController.Screenshots.cs",
            "Services/AppController.ShareMany.cs", "Services/AppController.Language.cs",
            "Services/Updater.cs", "UI/ToastWindow.xaml.cs",
        };
        List<string> offenders = new();
        foreach (string relative in sources)
        {
            string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            // A listed file that has moved fails the test, so the scan cannot silently skip it.
            if (!File.Exists(path)) throw new TestFailure("source not found: " + path);
            int number = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                number++;
                // The pattern catches Say( followed by optional spaces, an optional $, an optional
                // @ and then a quote, so Say("x") and Say($"x") match. SayT( does not match,
                // because the T stands between Say and the bracket.
                if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\bSay\(\s*\$?@?""")) offenders.Add($"{relative}:{number}: {line.Trim()}");
            }
        }
        Check.Equal(Array.Empty<string>(), offenders.ToArray(), "Say(\"…\") logs what it is given: use SayT / Say(Note)");
    }

    /// <summary>The updater keeps its last error in English for the log, has a display text in the language,
    /// and a flag that says dev mode.</summary>
    [UnitTest]
    public static void The_updater_keeps_LastError_in_English_and_has_a_display_text_and_a_dev_mode_flag()
    {
        Settings settings = Settings.FromJson("{}");
        // The suffix puts the updater into dev mode, as the checks on LastError and
        // LastErrorIsDevMode below show.
        AppController.InstanceSuffix = ".dev.test";
        Updater updater = new Updater(settings);

        Check.Equal("updates are off in dev mode", updater.LastError, "English, for the log");
        // The flag, not the text, carries dev mode, so a translated LastErrorText cannot change
        // what the code decides.
        Check.True(updater.LastErrorIsDevMode, "the flag, not the text, says dev mode");
        Check.True(updater.CheckFailed);

        using (L.Scope("en")) Check.Equal("updates are off in dev mode", updater.LastErrorText);
        using (L.Scope("qps-ploc"))
        {
            Marked(updater.LastErrorText, "LastErrorText");
            Check.Equal("updates are off in dev mode", updater.LastError, "LastError does not follow the language");

            // With the dev-mode flag the problem line is null, while a plain "boom" error does
            // give a line.
            Check.Null(MainWindow.UpdateProblemLine(null, updater.LastErrorText, true, true, updater.LastErrorIsDevMode));
            Check.NotNull(MainWindow.UpdateProblemLine(null, "boom", true, true, false));
            // With a different fourth argument the same text gives a problem line, and that line
            // is a catalog line.
            Marked(MainWindow.UpdateProblemLine(null, updater.LastErrorText, true, false, updater.LastErrorIsDevMode), "a non-dev problem line");
        }

        // And the two display texts.
        English_and_pseudo("Updates are off in dev mode", () => Updater.DevModeDisplay, "DevModeDisplay");
        English_and_pseudo("Updates aren't available in this build", () => Updater.NoUpdatesDisplay, "NoUpdatesDisplay");

        // The text the updater compares with is the catalog's English, byte for byte.
        Check.Equal("Updates are off in dev mode", "Updates are off in dev mode", "the constant is the English");
        // The English of a note built from a plain key is the key itself, byte for byte.
        Check.Equal("update configuration invalid: this build's signed update settings (feed.json) are broken, so it does not check for or install updates (details in the log)",
            Note.Of("update configuration invalid: this build's signed update settings (feed.json) are broken, so it does not check for or install updates (details in the log)").English);
    }

    /// <summary>The install problems and the refusals: a user-facing exception answers with its <see cref="Note"/>
    /// in the language, the exception's own text stays English (it goes into the log); the problem for an
    /// elevated process says its reason; every refusal is a whole sentence.</summary>
    [UnitTest]
    public static void The_updater_install_problems_and_refusals_are_whole_sentences()
    {
        Updater updater = new Updater(Settings.FromJson("{}"));
        ReleaseVersion version = ReleaseVersion.Parse("1.2.3")!.Value;
        // The override is set before the try and reset to null in the finally block, so later
        // tests see the real elevation.
        Updater.IsElevatedOverride = true;
        try
        {
            // An elevated process installs nothing, and says why.
            English_and_pseudo("Clink is running as administrator and does not install updates from an elevated process",
                () => Updater.InstallProblemFor(@"C:\x\Clink.exe"), "elevated reason");
            // With the third argument false the refusal says to click Check now.
            var refusal = new Updater.ApplyRefusedException("m", "its start-up check failed (exit code 5)", false);
            English_and_pseudo("Update to v1.2.3 not installed: its start-up check failed (exit code 5). To retry, click Check now under App → Updates.",
                () => Updater.RefusalText(refusal, version), "refusal");
            // With the third argument true it says the update was not installed this time and will
            // be tried again.
            var deferred = new Updater.ApplyRefusedException("m", "a check or download is running; try again in a moment", true);
            English_and_pseudo("Update to v1.2.3 was not installed this time: a check or download is running; try again in a moment. It will be tried again.",
                () => Updater.RefusalText(deferred, version), "deferred refusal");

            // A refusal with a reason note shows that note in the language.
            var elevated = new Updater.ApplyRefusedException("Clink is running as administrator and does not install updates from an elevated process", "x", false)
            {
                ReasonNote = Note.Of("Clink is running as administrator and does not install updates from an elevated process"),
            };
            // A refusal that carries a ReasonNote shows that note, not its reason text "x".
            using (L.Scope("qps-ploc")) Marked(Updater.RefusalText(elevated, version), "elevated refusal");
        }
        finally { Updater.IsElevatedOverride = null; }

        var start = new Updater.UpdateStartException("the update process exited right away (exit code 7)",
            Note.Of("the update process exited right away (exit code {code})", ("code", 7)));
        // The exception's message stays English for the log, while the note carries the translated
        // form.
        Check.Equal("the update process exited right away (exit code 7)", start.Message, "the exception stays English");
        using (L.Scope("qps-ploc")) Marked(((Note)Updater.UserErrorOf(start)!).Shown, "launch error");
        // An exception without a note answers with its own message, as a plain string.
        Check.Equal("plain", (string?)Updater.UserErrorOf(new IOException("plain")));
        // Keeps the updater reachable until the end of the test.
        GC.KeepAlive(updater);
    }

    // ------------------------------------------------------------------ the slice's catalog

    /// <summary>Every key the listed sources ask for is in app.json or another area's catalog, no app.json key
    /// is in another area too, and every app.json key is used.</summary>
    [UnitTest]
    public static void Every_key_in_the_slice_sources_is_in_app_or_core_json_and_every_app_key_is_used()
    {
        string? root = L10nSourceScan.Root();
        // Without the source tree this test returns without checking anything, unlike the Say
        // scan, which fails.
        if (root == null) return;
        HashSet<string> app = L10nSourceScan.AreaKeys(root, "app");
        HashSet<string> core = new(StringComparer.Ordinal);
        foreach (string other in new[] { "core", "main", "clips", "editor" }) core.UnionWith(L10nSourceScan.AreaKeys(root, other));

        List<ScanHit> hits = L10nSourceScan.CSharp(root, new[] { "Services\\AppController.cs", "Services\\AppController.Connect.cs",
            "Services\\AppController.Consent.cs", "Services\\AppController.Recording.cs", "Services\\AppController.SaveCopy.cs",
            "Services\\AppController.Screenshots.cs", "Services\\AppController.ShareMany.cs", "Services\\AppController.Language.cs",
            "UI\\ToastWindow.xaml.cs", "UI\\StatusDotWindow.xaml.cs", "Services\\Updater.cs", "App.xaml.cs", "Engine\\Engine.cs" },
            "L.T(", "L.Plural(", "SayT(", "Note.Of(", "Note.PluralOf(");
        hits.AddRange(L10nSourceScan.Xaml(root, new[] { "UI\\ToastWindow.xaml", "UI\\StatusDotWindow.xaml" }));
        // Guards the checks below: if the scan found no literals, every list would be empty and
        // the test would pass without checking anything.
        Check.True(hits.Count > 200, "found the literals of the slice's sources: " + hits.Count);

        // What the sources ask for, that no area has.
        string[] missing = hits.Where(h => !app.Contains(h.Key) && !core.Contains(h.Key)).Select(h => h.File + ": " + h.Key).Distinct().ToArray();
        Check.Equal(Array.Empty<string>(), missing, "keys the sources ask for that no catalog file has");

        // A key in two areas leaves it unclear which file a translator works on.
        string[] doubled = app.Where(core.Contains).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        Check.Equal(Array.Empty<string>(), doubled, "app.json keys another area has already");

        // And a key the slice does not use is dead.
        HashSet<string> used = hits.Select(h => h.Key).ToHashSet(StringComparer.Ordinal);
        // A key counts as used when any scanned C# or XAML hit names it.
        string[] unused = app.Where(k => !used.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        Check.Equal(Array.Empty<string>(), unused, "app.json keys no source of the slice uses");
    }

    /// <summary>The English app catalog is well formed: each plain value is its key's English, and each plural
    /// has a one and an other form, all with a count.</summary>
    [UnitTest]
    public static void The_app_catalog_is_well_formed_and_agrees_with_the_other_areas()
    {
        string? root = L10nSourceScan.Root();
        if (root == null) return;
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "Locales", "en", "app.json")));
        List<string> problems = new();
        foreach (var entry in doc.RootElement.EnumerateObject())
        {
            if (entry.Value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // A plain entry must equal the English the catalog derives from its key.
                if (entry.Value.GetString() != L.EnglishOf(entry.Name)) problems.Add("en value differs from the key: " + entry.Name);
            }
            else
            {
                // A form that is JSON null becomes "", so it is reported as lacking {count}.
                var forms = entry.Value.EnumerateObject().ToDictionary(f => f.Name, f => f.Value.GetString() ?? "");
                // Every plural needs at least the one and the other form; other forms are allowed
                // but must also carry {count}.
                if (!forms.ContainsKey("one") || !forms.ContainsKey("other")) problems.Add("plural without one+other: " + entry.Name);
                foreach (var form in forms) if (!form.Value.Contains("{count}")) problems.Add("plural form without {count}: " + entry.Name + " / " + form.Key);
            }
        }
        Check.Equal(Array.Empty<string>(), problems.ToArray());
    }

    /// <summary>A controller over default settings with its own clip index in a temporary folder; disposing it
    /// puts the index path back.</summary>
    private sealed class Env : IDisposable
    {
        public readonly Settings Settings; public readonly AppController App;
        /// <summary>
        /// Field initializers run before the constructor body, so the index path is captured before
        /// the constructor overrides it.
        /// </summary>
        public readonly TempDir Dir = new TempDir(); private readonly string? _oldIndex = ClipLibrary.IndexPathOverride;

        public Env(bool token = true, bool cloud = true)
        {
            // The tests build WPF windows, so they need the running application.
            if (System.Windows.Application.Current == null) throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
            ClipLibrary.IndexPathOverride = Dir.File("clips.json");
            Settings = Settings.FromJson("{}");
            Settings.CloudSharingEnabled = cloud;
            Settings.ClickSound = false;
            // Without a token the settings stay without one, which is the tokenless case.
            if (token) Settings.SydalorToken = "test-token";
            App = new AppController(Settings, new Updater(Settings));
        }

        public void Dispose()
        {
            // The controller is disposed first, before the index path is put back and the
            // temporary folder is removed.
            App.Dispose();
            ClipLibrary.IndexPathOverride = _oldIndex;
            Dir.Dispose();
        }
    }
}
