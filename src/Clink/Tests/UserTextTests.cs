using Clink.Playback;
using Clink.Screenshots.Sources;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.Tests;

/// <summary>"What the user sees" travels with the exception as metadata, so the
/// checks fail when that link breaks or is copied onto the wrong exception.</summary>
internal static class UserTextTests
{
    [UnitTest]
    public static void Of_prefers_the_attached_text_then_the_message()
    {
        // Pin the language so notes resolve to their English text no matter which culture runs the
        // tests.
        using var _ = L.Scope("en");
        // Nothing attached: the exception's own message is used.
        Check.Equal("plain", UserText.Of(new InvalidOperationException("plain")));

        var classic = UserText.Attach(new InvalidOperationException("english message"), "attached text");
        Check.Equal("attached text", UserText.Of(classic));

        // A note is the translatable form: it resolves against the language at the
        // moment the message is shown.
        var noted = UserText.Attach(
            new InvalidOperationException("english message"),
            Note.Of("Clink is not running"));
        Check.Equal("Clink is not running", UserText.Of(noted));

        // Attach returns the same instance. A single inner exception passes its text
        // on; several inner exceptions fall back to the aggregate's own message.
        var first = new IOException("m");
        // Reference equality: Attach must hand back the instance it was given, not a copy.
        Check.True(first == UserText.Attach(first, "x"), "same instance");
        Check.Equal("attached text", UserText.Of(new AggregateException(classic)));

        // With two inner exceptions neither text can be chosen, so the aggregate's own message is
        // expected.
        var combined = new AggregateException(classic, new InvalidOperationException("x"));
        Check.Equal(combined.Message, UserText.Of(combined));
    }

    [UnitTest]
    public static void A_note_is_translated_when_it_is_shown_and_the_log_text_stays_english()
    {
        // Only a note is passed, so the English text must serve as Message as well as the
        // translatable user text.
        var ex = new ClipPlayerException(Note.Of("No video stream in file"));

        // Message keeps the log text in English ...
        Check.Equal("No video stream in file", ex.Message, "the log text is English");

        // ... and the user text follows the language when it is shown.
        using (L.Scope("qps-ploc"))
        {
            // The pseudo-locale marks translated text, so this proves the text came from the
            // catalog at display time rather than from the stored English.
            Check.True(PseudoLocale.IsPseudo(UserText.Of(ex)),
                "shown from the catalog under the pseudo-locale: " + UserText.Of(ex));
            Check.Equal("No video stream in file", ex.Message, "the Message does not change with the language");
            // NoteOf keeps the note itself, so a log line can still get English while the language
            // is switched.
            Check.Equal("No video stream in file", UserText.NoteOf(ex)!.English, "English for a log line");
        }

        using (L.Scope("en"))
            Check.Equal("No video stream in file", UserText.Of(ex));
    }

    [UnitTest]
    public static void Every_exception_type_that_carries_a_user_text_uses_the_helper()
    {
        using var _ = L.Scope("en");

        // SelfInstallException: the note's text is shown.
        Check.Equal("The new copy could not be started.",
            UserText.Of(new SelfInstallException(Note.Of("The new copy could not be started."))));

        // ScreenshotCaptureException: the full English message remains in the log.
        var shot = new ScreenshotCaptureException("log text", Note.Of("No monitor was found"));
        Check.Equal("No monitor was found", shot.UserText);
        Check.Equal("log text", shot.Message);
        Check.Equal("plain", new ScreenshotCaptureException("plain").UserText, "no note: the message");
        // The user text is stored in Data under this key, so UserText.Of can read it without
        // knowing the exception type.
        Check.True(shot.Data.Contains("Clink.UserText"), "stored under the one key");

        // TimeoutException thrown by SydalorErrors.Shown.
        var timeout = SydalorErrors.Shown(m => new TimeoutException(m),
            Note.Of("Sydalor did not finish its answer within {seconds} s", ("seconds", 30)));
        // The {seconds} placeholder is filled from the named argument: 30 gives "within 30 s".
        Check.Equal("Sydalor did not finish its answer within 30 s", timeout.Message);
        Check.Equal(timeout.Message, UserText.Of(timeout));

        // SydalorHttpException: the HTTP code for the caller, the user text under Data.
        var http = new SydalorHttpException(503, SydalorClient.ErrorNote(503, "", "Clip"));
        Check.Equal("Sydalor is having trouble (HTTP 503), try again later", http.Message);
        using (L.Scope("qps-ploc"))
            Check.True(PseudoLocale.IsPseudo(UserText.Of(http)), "the HTTP refusal is translated at display time");
        // The status code is kept apart from the message so callers can act on 503 without parsing
        // text.
        Check.Equal(503, http.StatusCode);
    }
}
