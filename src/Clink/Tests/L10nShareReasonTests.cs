    /*
     * These tests check that a share-copy failure keeps two texts apart: the English (exception
     * Message, result Error, log lines, a note's English) stays fixed in every language, while the
     * text the window shows comes from the catalog. Each test switches language with L.Scope,
     * calls L.ClearMissing first and NoMissing last, so any key absent from the English catalog
     * fails the test that used it. Under "qps-ploc" catalog lookups come out marked, so Marked and
     * English can tell a translated string from a raw one. The job tests drive a real copy through
     * ShareCopyJobTests.Rig and read back the ShareCopyResult.
     */
    using System.Collections.Concurrent;
    using System.IO;
    using System.Runtime.InteropServices;
    using Clink.Engine;
    using Clink.Services;
    using Clink.Services.Localization;

    namespace Clink.Tests;

    /// <summary>
    /// The failed share copy is translated like every other status line, and the English it was built from is
    /// kept: the log, the results and ErrorKind keep their wording exactly. What changes is how the window
    /// speaks when a user's machine cannot encode the clip.
    /// </summary>
    internal static class L10nShareReasonTests
    {
        /// <summary>
        /// Passes only when the text is non-empty and PseudoLocale.IsPseudo accepts it; in the
        /// pseudo-locale a string that skipped the catalog stays plain and fails here.
        /// </summary>
        private static void Marked(string text, string what)
            => Check.True(!string.IsNullOrEmpty(text) && PseudoLocale.IsPseudo(text), $"{what}: not from the catalog: \"{text}\"");

        /// <summary>
        /// The inverse of Marked: a null text is treated as empty, so it passes both checks.
        /// </summary>
        private static void English(string text, string what)
        {
            Check.False(PseudoLocale.IsPseudo(text ?? ""), $"{what}: must stay English: \"{text}\"");
            // Looks for the literal frame opener as a second check that does not depend on
            // IsPseudo's verdict.
            Check.False((text ?? "").Contains("[!!"), $"{what}: no pseudo frame: \"{text}\"");
        }

        /// <summary>
        /// Compares against an empty array, so the failure message lists every key that was looked
        /// up without being in the catalog since the last L.ClearMissing.
        /// </summary>
        private static void NoMissing(string what)
            => Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), $"{what}: every key is in the English catalog");

        // --------------------------------------------------------------------
        // The catalog: every reason the classifier can produce is translated and keeps its English message.
        // --------------------------------------------------------------------

        [UnitTest]
        public static void Every_classified_failure_has_an_english_message_and_a_reason_shown_in_the_users_language()
        {
            // Each row pairs an exception with the English message Classify must produce; the
            // COMException and IOException rows carry HRESULTs, and every row here has Translates
            // set to true.
            var cases = new (Exception Exn, string Message, bool Translates)[]
            {
                (new IOException("full", unchecked((int)0x80070070)), "the disk is full", true),
                (new COMException("no decoder", unchecked((int)0xC00D5212)), "Windows has no decoder for this clip's video", true),
                (new COMException("bad file", unchecked((int)0xC00D36C4)), "the file is not a video Clink can read", true),
                (new COMException("gpu", unchecked((int)0x887A0005)), "the graphics driver was reset", true),
                (new TimeoutException("slow"), "the hardware encoder stopped responding", true),
                (new FileNotFoundException("gone"), "the clip file is not there", true),
                (new UnauthorizedAccessException("denied"), "the copy could not be written (access denied)", true),
                (new IOException("io"), "the copy could not be written", true),
                (new InvalidOperationException("odd"), "something went wrong while encoding", true),
                (new COMException("hr", unchecked((int)0x80004005)), "Media Foundation failed (0x80004005)", true),
            };
            // The same rows run in both languages: in "en" the shown text must equal the message,
            // and in the pseudo-locale it must be marked while Message stays identical.
            foreach (var loc in new[] { "en", "qps-ploc" })
            {
                using (L.Scope(loc))
                {
                    // Cleared for each language so that NoMissing at the end reports only the
                    // lookups made in this pass.
                    L.ClearMissing();
                    foreach (var (exn, message, translates) in cases)
                    {
                        // Classify turns the raw exception into a ShareTranscodeException whose
                        // Message and Reason.English must both equal the row's message.
                        var e = ShareTranscoder.Classify(exn);
                        var what = $"{loc}: {exn.GetType().Name}";
                        // The Message is the log's text: invariant in every language.
                        Check.Equal(message, e.Message, $"{what}: the Message (the log's text) is English");
                        Check.Equal(message, e.Reason.English, $"{what}: the note's English");
                        var shown = UserText.Of(e);
                        // The `!translates` branch lets a row expect untranslated text even in the
                        // pseudo-locale; with every row set to true, only "en" takes it.
                        if (loc == "en" || !translates) Check.Equal(message, shown, $"{what}: shown");
                        else Marked(shown, what);
                        English(e.Message, what);
                    }
                    ShareTranscodeException judged;
                    {
                        // These inputs must make JudgeEncoderLoss return an exception (its Message
                        // is read next); the two out values are discarded.
                        judged = ShareTranscoder.JudgeEncoderLoss("enc", 100, 100, 100, 90, 0, 0, out _, out _);
                        Check.Equal("the hardware encoder lost frames", judged.Message, null);
                        if (loc != "en") Marked(UserText.Of(judged), "encoder loss");
                        // Runs inside the language loop, so a key that is missing in either pass
                        // is reported with that pass's language.
                        NoMissing($"the classified failures ({loc})");
                    }
                }
            }
        }

        // --------------------------------------------------------------------
        // The result and the log: a failed copy is shown translated, the result and the log keep the English.
        // --------------------------------------------------------------------

        [UnitTest]
        public static void A_failed_copy_is_shown_translated_while_the_result_and_the_log_stay_english()
        {
            // Collects every Log.Line raised while the job runs; the handler is removed in finally
            // so later tests do not keep filling this queue.
            var logged = new ConcurrentQueue<string>();
            Log.Line += logged.Enqueue;
            try
            {
                // The pseudo-locale is active for the whole job, so any translated text that
                // leaked into Error or the log would carry pseudo marks.
                using var scope = L.Scope("qps-ploc");
                L.ClearMissing();
                using var r = new ShareCopyJobTests.Rig();
                // A 6,000,000-byte, 5-second clip, which is over the free plan's 20 MB limit only
                // in the note's wording below, not in size; the fake transcoder is what makes it
                // fail.
                var big = r.Clip("broken.mp4", 6 * 1000 * 1000L, 5);
                // The fake transcoder throws a Failed exception whose note is keyed "reason|…", so
                // the job takes its failure path with that reason.
                r.Fake.Hold = (_, _) =>
                    throw new ShareTranscodeException(ShareTranscodeFailure.Failed,
                        Note.Of("reason|the hardware encoder stopped responding"), null);
                // Blocks on the job's task; the result is disposed at the end of the scope.
                using var result = r.Ask(big).GetAwaiter().GetResult();
                Check.Equal(ShareCopyOutcome.Failed, result.Outcome);
                Check.Equal("the hardware encoder stopped responding", result.Error, "the result keeps the English data");
                Check.NotNull(result.ErrorNote, "and the note");
                English(result.Error!, "result.Error");
                // Rebuilds the window's note from the stored result, as the window does later: 6
                // MB original against the free plan.
                var note = ShareFitModel.TextNote(ShareFitModel.StateFor(result),
                    ShareFitModel.ForPlan("free"), 6 * 1000 * 1000L, 5);
                Marked(note.Shown, "the window text");
                // The English sentence joins the stored reason with the size comparison, 6 MB
                // against 20 MB, with no pseudo text even though it was built in the
                // pseudo-locale.
                Check.Equal("Couldn't make a smaller copy: the hardware encoder stopped responding. The original is 6 MB, over Discord free (20 MB).",
                    note.English, "the note's English is fully English even though the target was built in the pseudo-locale");
                English(note.English, "note.English");
                Check.True(logged.Any(l => l.Contains("share copy of broken.mp4 failed (Failed): the hardware encoder stopped responding")),
                    "the log has the English reason");
                // Only share-copy lines are checked for the pseudo frame opener, so other log
                // lines may contain it.
                Check.False(logged.Any(l => l.Contains("share copy of") && l.Contains("[!!")), "no pseudo text in the log");
                NoMissing("the failed copy");
            }
            finally { Log.Line -= logged.Enqueue; }
        }

        [UnitTest]
        public static void The_job_s_own_failures_carry_catalog_reasons_by_kind()
        {
            // The job's reasons: the deleted clip, the disk space, the copy that stayed too big, and the generic
            // failure. Classified transcoder reasons are tested above.
            using var scope = L.Scope("qps-ploc");
            L.ClearMissing();
            using var r = new ShareCopyJobTests.Rig();
            // The path sits in the rig's clips folder but the file is never written, so the job
            // must report FileMissing.
            var gone = new ClipEntry { Path = Path.Combine(r.Dir.File("clips"), "never.mp4"), Size = 6 * 1000 * 1000L, Duration = 5 };
            using var missing = r.Ask(gone).GetAwaiter().GetResult();
            Check.Equal(ShareCopyError.FileMissing, missing.ErrorKind);
            Check.Equal("the clip's file is not there any more", missing.Error);
            Marked(ShareFitModel.Text(ShareFitModel.StateFor(missing), ShareFitModel.ForPlan("free"), 6 * 1000 * 1000L, 5), "file missing");
            // A result built by hand with LowDisk; the expected "about 111 MB" figure comes from
            // LowDiskReason and LowDiskNote for 20 MB, not from the 46 MB clip size passed to
            // TextNote.
            var low = ShareFitModel.TextNote(ShareFitModel.StateFor(new ShareCopyResult(ShareCopyOutcome.Failed, "x.mp4", 1)
            {
                ErrorKind = ShareCopyError.LowDisk, Error = ShareFitModel.LowDiskReason(20 * 1000 * 1000L),
                ErrorNote = ShareFitModel.LowDiskNote(20 * 1000 * 1000L),
            }), ShareFitModel.ForPlan("free"), 46 * 1000 * 1000L, 45);
            Marked(low.Shown, "low disk"); Check.Contains(low.English,
                "there is not enough free disk space (about 111 MB are needed)", null); English(low.English, "low disk English");
            // For StayedTooBig the Error text is deliberately meaningless: the note must use the
            // catalog sentence chosen by ErrorKind, not Error.
            Check.Contains(ShareFitModel.TextNote(ShareFitModel.StateFor(new ShareCopyResult(ShareCopyOutcome.Failed, "x.mp4", 1)
            {
                ErrorKind = ShareCopyError.StayedTooBig, Error = "words that mean nothing",
            }), ShareFitModel.ForPlan("free"), 46 * 1000 * 1000L, 45).English, "the copy stayed too big");
            // For the generic Failed kind the Error text is inserted after the colon and ends the
            // sentence with a full stop.
            Check.Contains(ShareFitModel.TextNote(ShareFitModel.StateFor(new ShareCopyResult(ShareCopyOutcome.Failed, "x.mp4", 1)
            {
                ErrorKind = ShareCopyError.Failed, Error = "the disk is full",
            }), ShareFitModel.ForPlan("free"), 46 * 1000 * 1000L, 45).English, ": the disk is full.");
            NoMissing("the job's failures");
        }

        // --------------------------------------------------------------------
        // unavailable: the error comes from deep inside the engine (English), but WHY is an enum with one
        // whole sentence per language behind it.
        // --------------------------------------------------------------------

        [UnitTest]
        public static void The_unavailable_reason_is_an_enum_with_one_whole_sentence_each()
        {
            var target = ShareFitModel.ForPlan("free");
            // Appended to every sentence: a 46 MB original against the free plan's 20 MB.
            var tail = " The original is 46 MB, over Discord free (20 MB).";
            var sentences = new (ShareUnavailableKind Why, string Sentence)[]
            {
                (ShareUnavailableKind.Elevated, "Smaller copies are not available while Clink runs as administrator." + tail),
                (ShareUnavailableKind.Redirected, "Smaller copies are not available because the share cache folder is redirected somewhere else (a junction or link)." + tail),
                (ShareUnavailableKind.Linked, "Smaller copies are not available because the share cache folder for this copy is a junction or link." + tail),
                (ShareUnavailableKind.Unknown, "Smaller copies are not available." + tail),
            };
            foreach (var loc in new[] { "en", "qps-ploc" })
            {
                using (L.Scope(loc))
                {
                    L.ClearMissing();
                    foreach (var (why, sentence) in sentences)
                    {
                        // The sentence is chosen by the enum value alone; no English text from the
                        // engine is passed in.
                        var n = ShareFitModel.UnavailableNote(target, why, 46 * 1000 * 1000L);
                        Check.Equal(sentence, n.English, $"{why}: English");
                        if (loc == "en") Check.Equal(sentence, n.Shown, $"{why}: shown");
                        else Marked(n.Shown, $"{why}");
                        // The key holds a whole sentence for each kind, so no translator has to
                        // fit an English fragment into a slot.
                        Check.False(n.Key.Contains("{reason}"), $"{why}: no {{reason}} slot");
                    }
                    NoMissing($"the unavailable sentences ({loc})");
                }
            }
            // The exception carries the English Message for the log and the Why enum for the
            // window.
            var e = new ShareCacheUnavailableException(
                "not available because the share cache folder is redirected somewhere else (a junction or link)",
                ShareUnavailableKind.Redirected);
            Check.Equal(ShareUnavailableKind.Redirected, e.Why, null);
            // The job's shape for an unavailable cache: outcome UseOriginal, with Message copied
            // to Error and Why copied to Unavailable.
            var result = new ShareCopyResult(ShareCopyOutcome.UseOriginal, "a.mp4", 46 * 1000 * 1000L)
            {
                ErrorKind = ShareCopyError.CacheUnavailable, Error = e.Message, Unavailable = e.Why,
            };
            var state = ShareFitModel.StateFor(result);
            Check.Equal(ShareFitStateKind.Unavailable, state.Kind, null);
            Check.Equal(ShareUnavailableKind.Redirected, state.Why, null);
            using (L.Scope("qps-ploc"))
                Marked(ShareFitModel.Text(state, target, 46 * 1000 * 1000L, 45), "unavailable state");
            // The `with` copy changes Unavailable to Unknown and Error to unrelated words; the
            // text must then be the generic sentence, showing Error is not read for this state.
            var bare = ShareFitModel.StateFor(result with { Unavailable = ShareUnavailableKind.Unknown, Error = "some words" });
            Check.Equal("Smaller copies are not available." + tail,
                ShareFitModel.Text(bare, target, 46 * 1000 * 1000L, 45));
        }

        [UnitTest]
        public static void The_job_says_why_the_cache_is_unavailable_as_an_enum()
        {
            // The rig's predicate returns true, and the job must answer with the Elevated kind
            // rather than a copy.
            using var r = new ShareCopyJobTests.Rig(() => true);
            var clip = r.Clip("admin.mp4", 6 * 1000 * 1000L, 5);
            using var result = r.Ask(clip).GetAwaiter().GetResult();
            Check.Equal(ShareCopyOutcome.UseOriginal, result.Outcome);
            Check.Equal(ShareUnavailableKind.Elevated, result.Unavailable);
            Check.Equal("not available while Clink runs as administrator", result.Error, "English data");
            // A cache built directly, outside the job, with isElevated returning true, so
            // BeginCopy must throw before copying.
            var cache = new ShareCache(r.Dir.File("cache2"), isElevated: () => true);
            // The first argument is a 32-character string of '1's.
            var e = Check.Throws<ShareCacheUnavailableException>(() => cache.BeginCopy(new string('1', 32), "a.mp4"));
            Check.Equal(ShareUnavailableKind.Elevated, e.Why, null);
            Check.Equal("not available while Clink runs as administrator", e.Message, null);
            cache.Dispose();
        }

        [UnitTest]
        public static void A_target_built_in_another_language_keeps_the_english_of_its_notes_english()
        {
            // A copy may land a while after the language changed: its notes are English, always.
            using (L.Scope("qps-ploc"))
            {
                // Targets are built here, in the pseudo-locale, to show that a target made before
                // a language change still gives English notes.
                L.ClearMissing();
                var free = ShareFitModel.ForPlan("free");
                var sydalor = ShareFitModel.ForSydalor(true);
                Marked(free.Label, "the label itself is translated (the combo and the buttons)");
                // The English name travels on the target as NameKey, while Label holds the
                // translated text.
                Check.Equal("Discord free (20 MB)", free.NameKey, "the key rides on the target");
                Check.Equal("Sydalor Plus", sydalor.ShortLabel, null);
                foreach (var (note, expected) in new (Note Note, string Expected)[]
                {
                    (ShareFitModel.OverNote(free, 46 * 1000 * 1000L),
                        "Too big for Discord free (20 MB): this clip is 46 MB"),
                    (ShareFitModel.FailedNote(free, "the disk is full", 46 * 1000 * 1000L),
                        "Couldn't make a smaller copy: the disk is full. The original is 46 MB, over Discord free (20 MB)."),
                    (ShareFitModel.StayedTooBigNote(free, 46 * 1000 * 1000L, 30),
                        "Couldn't make a smaller copy: the copy stayed too big. The original is 46 MB, over Discord free (20 MB). Trim it to about 0:30."),
                    (ShareFitModel.UnavailableNote(free, ShareUnavailableKind.Elevated, 46 * 1000 * 1000L),
                        "Smaller copies are not available while Clink runs as administrator. The original is 46 MB, over Discord free (20 MB)."),
                    (ShareFitModel.GameRefusalNote(free),
                        "Too big for Discord free (20 MB): open Clink to make a smaller copy"),
                    (ShareFitModel.GameRefusalNote(sydalor), "Too big for Sydalor Plus: open Clink to make a smaller copy"),
                    (ShareFitModel.GameRefusalNote(ShareFitModel.ForPlan("nitro")),
                        "Too big for Discord Nitro (1 GB): open Clink to make a smaller copy"),
                })
                {
                    // Each note must give exact English, contain no pseudo text, and still have a
                    // marked Shown text.
                    Check.Equal(expected, note.English, $"English: {expected}");
                    English(note.English, expected);
                    Marked(note.Shown, $"shown: {expected}");
                }
                // The shown refusal still contains the name unchanged, so the plan name is not
                // translated.
                Check.Contains(ShareFitModel.GameRefusalNote(sydalor).Shown, "Sydalor Plus", null);
                NoMissing("the target notes");
            }
            // A target built from a label instead of a plan: the label carries the size.
            var unnamed = new ShareFitTarget(2 * 1000 * 1000L, 0, "Discord test (2 MB)");
            Check.Equal("Too big for Discord test (2 MB): this clip is 6 MB",
                ShareFitModel.OverNote(unnamed, 6 * 1000 * 1000L).English, null);
        }

        [UnitTest]
        public static void The_game_refusal_result_stores_the_english_text_and_the_window_shows_it_in_the_users_language()
        {
            using var r = new ShareCopyJobTests.Rig();
            // A game or full-screen app is reported, and copies during games are turned off, so
            // the job must refuse.
            r.App.GameOrFullScreenProbe = () => true;
            r.S.ShareCopiesDuringGames = false;
            var clip = r.Clip("game.mp4", 6 * 1000 * 1000L, 5);
            using (L.Scope("qps-ploc"))
            {
                using var result = r.Ask(clip).GetAwaiter().GetResult();
                Check.Equal(ShareCopyOutcome.Refused, result.Outcome);
                // The rig's target is labelled "Discord test (2 MB)", and the refusal stored in
                // Error is English even though the job ran in the pseudo-locale.
                Check.Equal("Too big for Discord test (2 MB): open Clink to make a smaller copy", result.Error,
                    "English data, nothing translated is kept");
                English(result.Error!, "refusal Error");
                // The window rebuilds the refusal from the result's state and shows it translated.
                Marked(ShareFitModel.Text(ShareFitModel.StateFor(result), r.Target, 6 * 1000 * 1000L, 5),
                    "the refusal the window shows");
            }
        }
    }
