using System.Collections.Concurrent;
using System.Net;
using Clink.Engine;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;
using Clink.UI.Screenshots;

namespace Clink.Tests;

/// <summary>
/// The text the log keeps is the original English, while the text the window shows
/// follows the language. Each test checks a group of notes both ways, and some read the
/// program's sources to check that no branch depends on the wording.
/// </summary>
internal static class L10nNoteTests {
    /// <summary>
    /// The pseudo-locale marks every catalog string, so a shown text that reads as pseudo proves it
    /// came from the catalog and not from the English key.
    /// </summary>
    private static string Shown(Note note) {
        using var qps = L.Scope("qps-ploc");
        return note.Shown;
    }

    /// <summary>
    /// English is read inside the pseudo-locale on purpose: the log text must stay English whatever
    /// language is active.
    /// </summary>
    private static string English(Note note) {
        using var qps = L.Scope("qps-ploc");
        return note.English;
    }

    /// <summary>
    /// The note reads the given English in "en", logs English in every language and is
    /// shown from the catalog in the pseudo-locale.
    /// </summary>
    private static void Both(Note note, string english, string what) {
        using (L.Scope("en")) {
            Check.Equal(english, note.Shown, $"{what} (en)");
        }
        Check.Equal(english, English(note), $"{what}: the log text is English whatever the language is");
        // Checks that no pseudo text is in the log text, so the English has to be built
        // independently of the active language, not just equal by chance.
        Check.False(PseudoLocale.IsPseudo(English(note)), $"{what}: no pseudo text in the log text");
        Check.True(PseudoLocale.IsPseudo(Shown(note)), $"{what}: shown from the catalog: {Shown(note)}");
    }

    // === The bulk summaries: the notice the user reads and the log line are one note ==

    [UnitTest]
    public static void The_bulk_summaries_are_notes_whose_log_text_is_english_and_whose_screen_text_is_translated() {
        // L.Missing collects keys looked up with no catalog entry; it is cleared first so the
        // check at the end sees only this test's lookups.
        L.ClearMissing();
        var locked = Note.Of("The folder is no longer there");

        Both(BulkActions.SaveSummaryNote(2, 5, locked, 2, 2),
            "Saved 2 of 5 copies. The folder is no longer there. 2 could not be reached. 2 were busy.",
            "SaveSummaryNote");
        Both(BulkActions.SaveSummaryNote(0, 3, null, 0, 0), "Nothing was saved.", "SaveSummaryNote (nothing)");

        // Worked numbers: 2 uploaded of 5 requested with 1 excluded gives "2 of 4"; the 2 failures
        // carry the nested note as their reason, and the closing note fills the "Stopped" part.
        Both(BulkActions.UploadSummaryNote(2, 1, 5, 2, 0, 2, Note.Of("Sydalor rejected the token"),
                false, false, Note.Of("Clink is closing"), 0,
                false, false),
            "Uploaded 2 of 4 clips. 3 links are on the clipboard. 2 are too large to share. " +
            "2 failed: Sydalor rejected the token. Stopped: Clink is closing.",
            "UploadSummaryNote");

        // The plain-text summary reads the same as the note, and takes a reason as text.
        using (L.Scope("en")) {
            Check.Equal(BulkActions.SaveSummaryNote(1, 1, null, 0, 0).Shown,
                BulkActions.SaveSummary(1, 1, null, 0, 0), null);
            Check.Equal("Saved 1 of 2 copies. disk on fire.",
                BulkActions.SaveSummary(1, 2, "disk on fire", 0, 0), null);
        }

        // Every note above has been rendered by now, so any key the catalogs lack shows up here as
        // a non-empty array.
        var unexplained = L.Missing.ToArray();
        Check.Equal(Array.Empty<string>(), unexplained, "every text is in a catalog");
    }

    // === The recording: the status line, the recording titles and the failure note ====

    [UnitTest]
    public static void The_recording_texts_are_notes_and_a_size_is_written_with_the_units_of_the_language_it_is_shown_in() {
        L.ClearMissing();

        Both(RecordingPolicy.StatusLineNote(75, "Neon Drift"), "Recording 01:15 · Neon Drift", "StatusLineNote");
        // Worked numbers: 754 s is 12:34, and 1,234,000,000 bytes with decimal units is 1.2 GB.
        Both(RecordingPolicy.SavedSummaryNote(754, 1234000000), "12:34 · 1.2 GB", "SavedSummaryNote");
        Both(RecordingPolicy.RecoveredTitleNote(3), "Recovered 3 recordings", "RecoveredTitleNote");

        var recording = new RecordingResult("C:\\Clips\\r.mp4", 12, 1000, null, Array.Empty<string>(),
            RecordingEndReason.WriteFailed, "disk on fire", 0);
        var problem = RecordingPolicy.ProblemNote(recording).Value;
        var (title, text) = problem;
        Both(title, "Recording stopped", "problem title");
        Both(text, "Writing the file failed: disk on fire The recording was recovered and saved.",
            "problem text");
        Check.Null(RecordingPolicy.ProblemNote(recording with { Reason = RecordingEndReason.UserStopped }),
            "a recording that ended well has no problem");

        // The size follows the language: the form is translated and the number with its
        // units comes from the language the string is shown in.
        var size = Note.Of("{elapsed} · {size}", ("elapsed", "0:01"), ("size", Note.Size(5_000_000)));
        var shown = Shown(size);
        // Only the digit is checked, because the unit text and the number format come from the
        // pseudo-locale and differ from the English "5 MB".
        Check.True(PseudoLocale.IsPseudo(shown) && shown.Contains("5", StringComparison.Ordinal), $"the size follows the language: {shown}");
        Check.Equal("0:01 · 5 MB", English(size), null);

        var unexplained = L.Missing.ToArray();
        Check.Equal(Array.Empty<string>(), unexplained, "every text is in a catalog");
    }

    // === The save copy target problem, the import notices and the consent note ========

    [UnitTest]
    public static void The_save_copy_target_problem_the_import_notices_and_the_consent_notice_are_notes() {
        L.ClearMissing();
        var source = "C:\\a\\x.mp4";

        Both(SaveCopy.TargetProblemNote(source, source, null), "That is the clip's own file", "TargetProblemNote (own file)");
        Both(SaveCopy.TargetProblemNote("C:\\Clips\\x.mp4", "D:\\y.mp4", @"C:\Clips"),
            "Choose a folder outside Clink's clips folder", "TargetProblemNote (inside the clips folder)");
        Check.Null(SaveCopy.TargetProblemNote("E:\\out\\x.mp4", "D:\\y.mp4", @"C:\Clips"), null);

        Both(AppDataRedirect.NoticeNoteFor("Notes"),
            "Clink was started from inside Notes: Windows keeps a private copy of its settings for that app, so changes made now are not seen by Clink started from Explorer or the Start menu",
            "AppDataRedirect notice");
        Both(ArchiveService.FullPathHintNote, "Use a full path such as D:\\Clips or \\\\nas\\clips",
            "full path hint");

        // The consent notice is told through its delegate, so the test checks the note the
        // window is told with.
        var cloudOff = Settings.FromJson("{}");
        cloudOff.CloudSharingEnabled = false;
        var told = new List<(Note Title, Note Text)>();
        var gate = new ConsentGate(cloudOff) { Notice = (_, title, text) => { told.Add((title, text)); return; } };
        Check.False(gate.EnsureAsync(ConsentContext.ClipShare).GetAwaiter().GetResult(), "cloud sharing is off: no");
        Check.Equal(1, told.Count, null);
        Both(told[0].Title, "Cloud sharing is off", "consent notice title");
        Both(told[0].Text, "Cloud sharing is off — enable it under App → Cloud sharing", "consent notice text");

        var unexplained = L.Missing.ToArray();
        Check.Equal(Array.Empty<string>(), unexplained, "every text is in a catalog");
    }

    // === The pending clip merge, and a notice said from the window ====================

    [UnitTest]
    public static void A_pending_clip_merge_notice_and_an_import_result_are_worded_again_in_english_for_the_log() {
        using var dir = new TempDir();
        // A clips.json that is not valid JSON makes the merge fail, which is the path that leaves
        // a pending notice.
        File.WriteAllText(dir.File("clips.json"), "{ this is not json");
        L.ClearMissing();

        try {
            // The pending notice is static state; it is cleared before and after so a notice left
            // by another test cannot be taken here or leak out.
            SettingsImport.ForgetPendingClipMerge();
            var mergeClip = typeof(SettingsImport).GetMethod("MergeClipIndex",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            using (L.Scope("qps-ploc")) {
                // The merge runs under the pseudo-locale so that an English log text proves the
                // reason was worded again, not kept from the active language.
                mergeClip.Invoke(null, new object[] { dir.Path });
            }

            // The notice the user reads is a note whose English is logged and whose
            // translation is shown.
            var note = SettingsImport.TakeClipsNoticeNote() ?? throw new TestFailure("the failed merge left a notice");
            Check.True(PseudoLocale.IsPseudo(Shown(note)), $"the notice the user reads: {Shown(note)}");
            var english = English(note);
            Check.True(english.StartsWith("Settings imported; the clip list could not be merged:" +
                " the other copy's clip list cannot be read (", StringComparison.Ordinal), $"English in the log: {english}");
            Check.False(PseudoLocale.IsPseudo(english), $"no pseudo text in the log text: {english}");
            // Taking the notice clears it, so a second take returns null and the user is told
            // once.
            Check.Null(SettingsImport.TakeClipsNoticeNote(), "said once");
        } finally {
            SettingsImport.ForgetPendingClipMerge();
            // Clears the plain-text notice too, since a failure above may leave it set.
            SettingsImport.TakeClipsNotice();
        }

        var unexplained = L.Missing.ToArray();
        Check.Equal(Array.Empty<string>(), unexplained, "every text is in a catalog");
    }

    [UnitTest]
    public static void A_notice_said_from_the_window_and_the_library_logs_english_and_shows_the_language() {
        // Say and the notice event need the WPF dispatcher, so this test only runs inside the
        // running application.
        if (System.Windows.Application.Current == null) throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        using var dir = new TempDir();
        var oldOverride = ClipLibrary.IndexPathOverride;
        // Points the library index at the temp folder so the controller never touches the real
        // clip list; the old value is restored in the finally.
        ClipLibrary.IndexPathOverride = dir.File("clips.json");

        var settings = Settings.FromJson("{}");
        var app = new AppController(settings, new Updater(settings));
        try {
            var notices = new List<string>();
            app.Notice += notices.Add;
            // Log.Line may be raised off the UI thread, so the lines go into a concurrent queue.
            var lines = new ConcurrentQueue<string>();

            Log.Line += lines.Enqueue;
            try {
                using (L.Scope("qps-ploc")) {
                    app.SayT("Clips folder changed");
                    app.SayT("{file} is gone (deleted or moved outside Clink)",
                        ("file", Note.Ltr("a.mp4")));
                    app.SayT("Could not open folder: {error}", ("error", "Access is denied."));
                    app.Say(ArchiveService.FullPathHintNote);
                    app.Say(BulkActions.SaveSummaryNote(1, 2, Note.Of("The folder is no longer there"), 0, 0));
                }
            } finally {
                // The handler is removed before the checks so later log lines from other code
                // cannot join this list.
                Log.Line -= lines.Enqueue;
            }

            var written = lines.ToArray();
            Check.Equal(5, notices.Count, null);
            foreach (var shown in notices) Check.True(PseudoLocale.IsPseudo(shown), $"shown from the catalog: {shown}");

            // The five lines, in the log in English: each logged line ends with its notice.
            foreach (var expected in new[] { "notice: Clips folder changed",
                "notice: a.mp4 is gone (deleted or moved outside Clink)",
                "notice: Could not open folder: Access is denied.",
                "notice: Use a full path such as D:\\Clips or \\\\nas\\clips",
                "notice: Saved 1 of 2 copies. The folder is no longer there." }) {
                // Only the ending is compared, since each logged line starts with a prefix that is
                // not fixed here.
                Check.True(written.Any(line => line.EndsWith(expected, StringComparison.Ordinal)), $"the log has: {expected} in " + string.Join(" | ", written.Where(line => line.Contains("notice:"))));
            }

            // And nothing of the pseudo-locale reached the log.
            Check.False(written.Any(line => line.Contains("notice:") && PseudoLocale.IsPseudo(line)),
                "and nothing of the pseudo-locale reached the log");
        } finally {
            app.Dispose();
            ClipLibrary.IndexPathOverride = oldOverride;
        }
    }

    // === Window-side code never hands a translated string to Say ======================

    [UnitTest]
    public static void The_window_and_the_library_never_hand_a_translated_string_to_Say() {
        var root = L10nSourceScan.Root() ?? throw new TestFailure($"Clink.csproj was not found above {AppContext.BaseDirectory}");
        // Flags a Say call whose first argument is a translated call or a string literal; such a
        // text would reach the log in the user's language.
        var banned = new[] { new System.Text.RegularExpressions.Regex(@"\bSay\(\s*(?:L\.(?:T|Plural)\(|\$?@?"")") };
        var found = new List<string>();
        foreach (var file in new[] { "MainWindow.xaml.cs", @"UI\ClipsPane.xaml.cs", @"UI\ClipsPane.Selection.cs" }) {
            var lines = File.ReadAllLines(Path.Combine(root, file));
            for (var number = 0; number < lines.Length; number++) {
                var line = lines[number];
                if (banned.Any(pattern => pattern.IsMatch(line))) found.Add($"{file}:{number + 1}: {line.Trim()}");
                // L.Ltr yields a finished string; inside SayT the argument has to stay a note
                // (Note.Ltr) so the log can reword it in English.
                if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\bSayT\(.*L\.Ltr\("))
                    found.Add($"{file}:{number + 1} (L.Ltr in a note): {line.Trim()}");
            }
        }
        Check.Equal(Array.Empty<string>(), found.ToArray(), "use SayT / Say(Note) with Note.Ltr");

        // What did go through Say, as a note, goes on so.
        var selection = File.ReadAllText(Path.Combine(root, @"UI\ClipsPane.Selection.cs"));
        Check.Contains(selection, "App.Say(ClipDeleter.ShotBulkSummaryNote(", "the screenshot delete summary is a note");
        Check.False(selection.Contains("App.Say(problem.Length", StringComparison.Ordinal), "the clip delete summary is a note");
    }

    // === The update: a download failure is a note whose log text is English ==========

    [UnitTest]
    public static void A_download_failure_reason_is_a_note_english_in_the_log_and_translated_on_screen() {
        L.ClearMissing();

        // Each exception carries the message "EVIL": none of the expected texts contain it, so the
        // note must be chosen by type and never copy the exception message.
        Both(Updater.DownloadErrorNote(
                new HttpRequestException("EVIL", null, HttpStatusCode.ServiceUnavailable),
                "https://cdn.example/Clink-0.4.2.exe"),
            "HTTP 503", "HTTP status");
        Both(Updater.DownloadErrorNote(
                new IOException("EVIL", new System.Net.Sockets.SocketException()),
                "https://cdn.example/Clink-0.4.2.exe"),
            "network error (cdn.example)", "network error");
        Both(Updater.DownloadErrorNote(
                new UnauthorizedAccessException("EVIL"), "https://cdn.example/Clink-0.4.2.exe"),
            "the download could not be saved in the updates folder", "not saved");
        Both(Updater.DownloadErrorNote(new FormatException("EVIL"), "https://cdn.example/Clink-0.4.2.exe"),
            "unexpected error (details in the log)", "unexpected");
        Both(Updater.DownloadErrorNote(
                new TaskCanceledException("EVIL"), "https://cdn.example/Clink-0.4.2.exe"),
            "no answer within 30 s", "no answer");

        // The update's failure reasons are all in the English catalog.
        foreach (var key in new[] { "update|the offer carries no signed SHA-256",
            "update|size mismatch", "update|SHA-256 mismatch",
            "update|the downloaded file is not a Windows executable",
            "update|download stalled (no data for {seconds} s)", "update|download took too long (over {seconds} s)",
            "update|download too slow (under {rate} KB/s)", "update|the download server did not answer within {seconds} s",
            "update|the downloaded exe does not report v{version}", "update|unknown error" })
            Check.True(L.Catalogs.English.Entries.ContainsKey(key), $"the English catalog has \"{key}\"");

        // And a reason inside a sentence is worded in the sentence's language.
        Both(Note.Of("downloading v{version} failed: {reason}", ("version", "0.4.2"),
                ("reason", Note.Of("update|download stalled (no data for {seconds} s)", ("seconds", "60")))),
            "downloading v0.4.2 failed: download stalled (no data for 60 s)", "reason inside a sentence");

        var unexplained = L.Missing.ToArray();
        Check.Equal(Array.Empty<string>(), unexplained, "every text is in a catalog");
    }

    // === Typed exceptions for what the app reacted to by the exact text ==============

    [UnitTest]
    public static void Already_recording_and_not_enough_space_are_told_by_type_and_the_low_disk_sentence_carries_the_bytes() {
        L.ClearMissing();

        // The exception type is still an InvalidOperationException, so no other handler
        // changes, and what it says is English.
        var already = new AlreadyRecordingException();
        // Deriving from InvalidOperationException keeps every existing catch of the base working
        // while new code catches the exact type.
        Check.True(already is InvalidOperationException, "still an InvalidOperationException for every other handler");
        Check.Equal("Already recording", already.Message, null);

        var noSpace = new NotEnoughFreeSpaceException(
            "Not enough free disk space to record (111 MB free, 1024 MB needed)", 116_391_941, 1_073_741_824);
        Check.Equal(116_391_941L, noSpace.FreeBytes, null);
        Check.Equal(1_073_741_824L, noSpace.NeededBytes, null);
        Both(AppController.NotEnoughSpaceNote(noSpace),
            "Not enough free space to record. Not enough free disk space to record (111 MB free, 1024 MB needed)",
            "low disk sentence");
        Check.Equal(noSpace.Message, "Not enough free disk space to record (111 MB free, 1024 MB needed)", null);

        // The type, not the spelled sentence, picks the branch; no logic reads the text.
        var sayRoot = L10nSourceScan.Root();
        if (sayRoot == null) throw new TestFailure($"Clink.csproj was not found above {AppContext.BaseDirectory}");
        var recording = File.ReadAllText(Path.Combine(sayRoot, @"Services\AppController.Recording.cs"));
        Check.Contains(recording, "catch (AlreadyRecordingException", "the type picks the branch");
        Check.False(recording.Contains("Contains(\"Already recording\"", StringComparison.Ordinal), "no logic on the message text");
        Check.False(File.ReadAllText(Path.Combine(sayRoot, @"Engine\Engine.cs"))
            .Contains("new InvalidOperationException(\"Already recording\")", StringComparison.Ordinal), "the engine throws the type");
        Check.False(File.ReadAllText(Path.Combine(sayRoot, @"Engine\RecordingSink.cs"))
            .Contains("new InvalidOperationException(\"Already recording\")", StringComparison.Ordinal), "so does the sink");

        // And "Not recording: the engine is not running" is told by its type as well.
        var engineExc = new EngineNotRunningException();
        Check.True(engineExc is InvalidOperationException, "still an InvalidOperationException for every other handler");
        Check.Equal("Not recording: the engine is not running", engineExc.Message, null);
        Check.Contains(recording, "catch (EngineNotRunningException", "the type picks the branch");
        Check.False(File.ReadAllText(Path.Combine(sayRoot, @"Engine\Engine.cs"))
            .Contains("new InvalidOperationException(\"Not recording: the engine", StringComparison.Ordinal), "the engine throws the type");
        Both(Note.Of("Already recording"), "Already recording", "already recording");
        Both(Note.Of("Not recording: the engine is not running"), "Not recording: the engine is not running",
            "engine not running");

        // And the race turns into a translated note instead of sending the raw text on.
        Check.Contains(recording, "return Note.Of(\"Already recording\")", "the race shows the catalog note");

        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in a catalog");
    }

    [UnitTest]
    public static void A_trim_refused_for_alignment_is_a_typed_exception_mapped_to_the_catalog_notes() {
        L.ClearMissing();

        // Still an InvalidOperationException for anyone that catches the base, and it says
        // the English wording of its kind.
        var guess = new TrimAlignmentException(TrimAlignmentRefusal.Untrusted);
        var older = new TrimAlignmentException(TrimAlignmentRefusal.OlderClink);
        Check.True(guess is InvalidOperationException, "still an InvalidOperationException");
        // The message is English and fixed per kind; the window never reads it, it maps the Kind
        // to a catalog note.
        Check.Equal("This Windows reads clips differently: sources cannot be changed inside All audio", guess.Message, null);
        Check.Equal("Recorded or trimmed by an older Clink: sources cannot be changed inside All audio",
            older.Message, null);

        // The window maps each kind to a catalog note.
        Both(TrimWindow.AlignmentRefusalNote(guess.Kind),
            "This Windows reads clips differently: sources cannot be changed inside All audio", "untrusted");
        Both(TrimWindow.AlignmentRefusalNote(older.Kind),
            "Recorded or trimmed by an older Clink: sources cannot be changed inside All audio", "older Clink");

        // The Trimmer throws the type, and the window tells them apart by it, never by the
        // text.
        var sayRoot = L10nSourceScan.Root();
        if (sayRoot == null) throw new TestFailure($"Clink.csproj was not found above {AppContext.BaseDirectory}");
        var trimmer = File.ReadAllText(Path.Combine(sayRoot, @"Engine\Trimmer.cs"));
        Check.False(trimmer.Contains("new InvalidOperationException(ClipAlignment.", StringComparison.Ordinal), "the trimmer throws the type");
        var trimWindow = File.ReadAllText(Path.Combine(sayRoot, @"UI\TrimWindow.xaml.cs"));
        Check.Contains(trimWindow, "catch (TrimAlignmentException", "the window maps the kind");

        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in a catalog");
    }

    // === The selection bar: one kind per button, however the kind is worded ==========

    [UnitTest]
    public static void The_selection_bar_acts_by_the_kind_of_a_share_button_not_by_its_label() {
        // The same kinds must come out in both languages: a test in "en" alone would not show that
        // the branch ignores the label.
        foreach (var code in new[] { "en", "qps-ploc" }) {
            using var scope = L.Scope(code);
            // Cloud on: the whole operation is one button
            var cloud = BulkActions.ShareButtons(true, true, 2, 2);
            Check.Equal(1, cloud.Count, null);
            Check.Equal(BulkBarButtonKind.Split, cloud[0].Kind, null);

            // Cloud off with share on: the two remaining buttons are told apart by their
            // kind, so a translated label decides nothing
            var off = BulkActions.ShareButtons(false, true, 2, 2);
            Check.Equal(new[] { BulkBarButtonKind.ShareFiles, BulkBarButtonKind.CopyLinks },
                off.Select(b => b.Kind).ToArray(), code);
            // Button labels and kinds come in one order, so the index ties a label to its kind.
            Check.Equal(BulkActions.ShareButtonLabels(false, true, 2, 2).ToArray(), off.Select(b => b.Label).ToArray(), "the labels are the same list");

            // With share off, only the links are copied
            Check.Equal(new[] { BulkBarButtonKind.CopyLinks },
                BulkActions.ShareButtons(false, false, 2, 2).Select(b => b.Kind).ToArray(), "cloud off, all linked");
        }

        // In the pseudo-locale the label is the translation and the kind is the same
        using (var scope = L.Scope("qps-ploc")) {
            // With cloud off and share on, the first button is ShareFiles; its label is translated
            // while its kind is not.
            Check.True(PseudoLocale.IsPseudo(BulkActions.ShareButtons(false, true, 1, 0)[0].Label), "the label is translated, the kind is not");
        }

        // And the selection can no longer compare what it shows with a literal
        var source = File.ReadAllText(Path.Combine(
            L10nSourceScan.Root() ?? throw new TestFailure($"Clink.csproj was not found above {AppContext.BaseDirectory}"),
            @"UI\ClipsPane.Selection.cs"));
        Check.False(source.Contains("label == BulkActions.", StringComparison.Ordinal), "no comparison with a translated label");
    }
    // === A refusal is worded by its kind, with no text cut from the refusal ===========

    [UnitTest]
    public static void A_refusal_to_upload_is_worded_by_its_kind_with_no_text_cut_from_the_refusal() {
        var source = File.ReadAllText(Path.Combine(
            L10nSourceScan.Root() ?? throw new TestFailure($"Clink.csproj was not found above {AppContext.BaseDirectory}"),
            @"UI\TrimWindow.xaml.cs"));

        // No re-casing of a translated sentence
        Check.False(source.Contains("ToLowerInvariant(refusal[0])", StringComparison.Ordinal), "no re-casing of a refusal");
        // And not branched on the language either
        Check.False(source.Contains("L.Code == \"en\"", StringComparison.Ordinal), "no branch on the language");
    }

    // === The accessible name of a row checkbox ========================================

    [UnitTest]
    public static void The_accessible_name_of_a_row_checkbox_is_a_whole_sentence_for_the_generic_titles() {
        L.ClearMissing();
        var created = new DateTime(2026, 10, 12, 14, 3, 0);
        // The same format the app formats the column with, so a machine's regional setting
        // never decides whether this test passes
        string when = created.ToString("MMM d, HH:mm", L.FormatCulture);

        using (L.Scope("en")) {
            Check.Equal("Select Clip, " + when, new ClipRow(new ClipEntry { Path = @"C:\c\a.mp4", Created = created }).SelectName, null);
            Check.Equal("Select Trimmed clip, " + when, new ClipRow(new ClipEntry { Path = @"C:\c\a (trim).mp4", Created = created, IsTrim = true }).SelectName, null);
            Check.Equal("Select Neon Drift, " + when, new ClipRow(new ClipEntry { Path = @"C:\c\a.mp4", Created = created, Game = "Neon Drift" }).SelectName, null);

            Check.Equal("Select Screenshot, " + when, new ScreenshotRow(new ScreenshotItem(new ScreenshotEntry { Path = @"C:\s\a.png", Created = created }, true, 10, 10)).SelectName, null);
            Check.Equal("Select Neon Drift, " + when, new ScreenshotRow(new ScreenshotItem(new ScreenshotEntry { Path = @"C:\s\a.png", Created = created, Game = "Neon Drift" }, true, 10, 10)).SelectName, null);
        }

        // In the pseudo-locale the generic word is translated with the sentence, never
        // left as an English word inside it.
        using (L.Scope("qps-ploc")) {
            foreach (var name in new[] { new ClipRow(new ClipEntry { Path = @"C:\c\a.mp4", Created = created }).SelectName,
                new ClipRow(new ClipEntry { Path = @"C:\c\a (trim).mp4", Created = created, IsTrim = true }).SelectName,
                new ScreenshotRow(new ScreenshotItem(new ScreenshotEntry { Path = @"C:\s\a.png", Created = created }, true, 10, 10)).SelectName }) {
                Check.True(PseudoLocale.IsPseudo(name), $"from the catalog: {name}");
                // An English "Clip" or "Screenshot" in the pseudo text would mean the generic
                // title was put into a slot instead of being part of the translated sentence.
                Check.False(name.Contains("Clip", StringComparison.Ordinal) || name.Contains("Screenshot", StringComparison.Ordinal),
                    $"the generic word is inside the sentence, not a slot filled with English: {name}");
            }
        }
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in a catalog");
    }

    // === The save prompt: what was changed, or a new capture =========================

    [UnitTest]
    public static void The_save_prompt_names_a_new_capture_differently_from_the_changes_to_a_saved_screenshot() {
        L.ClearMissing();
        using (L.Scope("en")) {
            Check.Equal("Save this screenshot?", ScreenshotEditorWindow.SavePromptText(true, false, false), null);
            Check.Equal("Save this screenshot before Clink quits?", ScreenshotEditorWindow.SavePromptText(true, true, false), null);
            Check.Equal("Save the changes to this screenshot?", ScreenshotEditorWindow.SavePromptText(false, false, false), null);
            Check.Equal("Save the changes to this screenshot before Clink quits?", ScreenshotEditorWindow.SavePromptText(false, true, false), null);
            Check.Equal("Save this screenshot before Clink restarts?", ScreenshotEditorWindow.SavePromptText(true, true, true), null);
            Check.Equal("Save the changes to this screenshot before Clink restarts?", ScreenshotEditorWindow.SavePromptText(false, true, true), null);
            // The restart flag only counts when onQuit is true; a plain close never says restart.
            Check.Equal("Save this screenshot?", ScreenshotEditorWindow.SavePromptText(true, false, true), "a close is never a restart");
        }

        using (L.Scope("qps-ploc")) {
            var distinctOntheQuitPrompt = new HashSet<string>();
            foreach (var isNewCapture in new[] { true, false }) foreach (var onQuit in new[] { true, false }) foreach (var forRestart in new[] { true, false }) {
                var prompt = ScreenshotEditorWindow.SavePromptText(isNewCapture, onQuit, forRestart);
                Check.True(PseudoLocale.IsPseudo(prompt), $"from the catalog (new {isNewCapture}, quit {onQuit}, restart {forRestart})");
                // Only the quit prompts are collected: new or saved times quit or restart gives
                // four texts, and all four must differ.
                if (onQuit) distinctOntheQuitPrompt.Add(prompt);
            }
            Check.Equal(4, distinctOntheQuitPrompt.Count, "new capture / saved screenshot, quit / restart: four different questions");
        }
        // Six distinct English texts are built above; the eighth combination repeats the plain
        // close question.
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "all six are in Locales/en/editor.json");
    }

    // === The editor's flag, on a real window ===========================================

    [UnitTest]
    public static void The_editor_asks_the_new_capture_question_until_the_capture_has_been_saved() {
        // The save delegate reads this captured flag on each call, so flipping it between the two
        // SaveCoreAsync calls makes the first save refuse and the second succeed without building
        // a new request.
        var saves = false;
        // The flag is private to the window, so it is read by reflection; a rename breaks this
        // lookup with a TestFailure instead of a null dereference later.
        var flag = typeof(ScreenshotEditorWindow).GetProperty("HoldsUnsavedNewCapture",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?? throw new TestFailure("no HoldsUnsavedNewCapture");

        EditorRequest Request(bool isNew) => new() {
            Document = DocumentState.Create(new BgraImage(40, 30)), Title = "t", IsNewCapture = isNew, Options = new ScreenshotEditorOptions(),
            SaveAsync = (_, _, _) => Task.FromResult(saves),
        };

        foreach (var isNew in new[] { true, false }) {
            var host = new EditorWindowHost { ShowWindows = false };
            var open = host.EditAsync(Request(isNew));
            var window = host.Window;

            // The question the window would ask, read in English.
            string PromptFor(bool onQuit) {
                // The flag is read afresh each time, so the prompt follows the window's state
                // after each save attempt rather than the state at creation.
                using (L.Scope("en")) return ScreenshotEditorWindow.SavePromptText((bool)flag.GetValue(window)!, onQuit, false);
            }

            try {
                Check.Equal(isNew, (bool)flag.GetValue(window)!, isNew ? "a new capture that was never saved" : "a picture that came from a file");

                // Before any save, the capture is named, and a failed attempt asks again.
                Check.Equal(isNew ? "Save this screenshot?" : "Save the changes to this screenshot?", PromptFor(false), "before any save");
                saves = false;
                // A refused save must leave the flag as it was: a new capture that failed to save
                // is still unsaved, so the prompt must keep naming it as a capture.
                var failed = window.SaveCoreAsync(false); // refused - the document stays unsaved
                // SaveCoreAsync completes on the dispatcher, so the test pumps messages until it
                // is done; blocking on the task without pumping would wait up to the 10 s limit
                // and fail.
                ScreenshotUploadTests.Pump(() => failed.IsCompleted, "the save that fails", 10000);
                Check.False(failed.GetAwaiter().GetResult(), "the save was refused");
                Check.Equal(isNew, (bool)flag.GetValue(window)!, "a save that failed does not make it a saved screenshot");
                Check.Equal(isNew ? "Save this screenshot before Clink quits?" : "Save the changes to this screenshot before Clink quits?", PromptFor(true), "after a failed save");

                saves = true;
                var saved = window.SaveCoreAsync(false);
                ScreenshotUploadTests.Pump(() => saved.IsCompleted, "the save that works", 10000);
                Check.True(saved.GetAwaiter().GetResult(), "the save worked");
                // After a save that worked, a new capture becomes a saved picture, so both kinds
                // of window end with the changes question.
                Check.False((bool)flag.GetValue(window)!, "once it has been saved, it is a saved screenshot: the changes are asked about");
                Check.Equal("Save the changes to this screenshot?", PromptFor(false), "after a save");
                Check.Equal("Save the changes to this screenshot before Clink quits?", PromptFor(true), "after a save, on quit");
            } finally {
                // CloseApproved closes without asking, so the loop never stops on a prompt; the
                // pump then waits for EditAsync to finish before the next window is opened.
                window.CloseApproved();
                ScreenshotUploadTests.Pump(() => open.IsCompleted, "the window to close", 10000);
            }
        }

        // And both the quit and the restart prompt are worded by the same flag
        var root = L10nSourceScan.Root() ?? throw new TestFailure($"Clink.csproj was not found above {AppContext.BaseDirectory}");
        var source = File.ReadAllText(Path.Combine(root, @"UI\Screenshots\ScreenshotEditorWindow.xaml.cs"));
        // These are literal source checks: reformatting the call, renaming an argument or the flag
        // makes them fail even if the behaviour is unchanged.
        Check.Contains(source, "SavePromptText(HoldsUnsavedNewCapture, onQuit: true, onRestart: forRestart)", "the quit and restart prompt");
        Check.Contains(source, "SavePromptText(HoldsUnsavedNewCapture, onQuit: false)", "the close prompt");
    }
}
