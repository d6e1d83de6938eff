/*
 * Tests that text about engine errors, low disk space, the share window and updater failures
 * reaches the user through the localization catalog, while log lines stay English. L.Scope
 * switches the language for a block. Under qps-ploc, PseudoLocale.IsPseudo shows that a string
 * came from the catalog, and L.Missing, cleared first, must stay empty. Source reads project files
 * so some tests can also require that certain code patterns are absent or present.
 */
using System.IO;
using System.Reflection;
using Clink.Engine;
using Clink.Services;
using Clink.Services.Localization;
using L = Clink.Services.Localization.L;

namespace Clink.Tests;

/// <summary>Translation gaps that cross two files at a time (engine to window, app state to message).</summary>
internal static class L10nCrossSliceTests
{
    /// <summary>
    /// Returns an empty string when no source tree is found. The Contains checks then pass or are
    /// skipped.
    /// </summary>
    private static string Source(string relative)
    {
        string root = L10nSourceScan.Root();
        return root == null ? "" : File.ReadAllText(Path.Combine(root, relative));
    }

    [UnitTest]
    public static void Engine_errors_are_shown_through_the_helper_and_kept_english_for_the_log()
    {
        // GpuReset carries no text and takes its sentence from the catalog. Other carries the
        // engine's own message.
        var gpu = new EngineError(EngineErrorKind.GpuReset, null);
        var plain = new EngineError(EngineErrorKind.Other, "Access is denied. (0x80070005)");

        using (L.Scope("en"))
        {
            Check.Equal("Error: The GPU was reset (graphics driver crash or TDR)",
                AppController.TrayStatusFor("Error", RecordingState.Error, gpu));
            Check.Equal("Error: Access is denied. (0x80070005)",
                AppController.TrayStatusFor("Error", RecordingState.Error, plain));
            // The error text is appended only in the Error state and only when there is an error.
            Check.Equal("Recording", AppController.TrayStatusFor("Recording", RecordingState.Recording, gpu),
                "only while the state is Error");
            Check.Equal("Error", AppController.TrayStatusFor("Error", RecordingState.Error, null),
                "no error text: the status as it is");
        }
        using (L.Scope("qps-ploc"))
        {
            // Clearing first limits the Missing check below to keys looked up inside this block.
            L.ClearMissing();
            Check.True(PseudoLocale.IsPseudo(AppController.TrayStatusFor("Error", RecordingState.Error, gpu)),
                "the tray line is from the catalog");

            // Note keeps a shown form and an English form, and the nested error note is
            // substituted into each. The notice is therefore localized while the log line stays
            // English.
            Note about = Note.Of("Recording failed: {error}",
                ("error", EngineStatusText.ErrorNote(gpu)));
            Check.True(PseudoLocale.IsPseudo(about.Shown), "the notice is from the catalog: " + about.Shown);
            Check.Equal("Recording failed: The GPU was reset (graphics driver crash or TDR)",
                about.English, "the log line is English");

            Check.Equal(gpu.English, EngineStatusText.ErrorNote(gpu).English);
            // For an Other error the engine's message passes through unchanged, even in the
            // pseudo-locale.
            Check.Equal("Access is denied. (0x80070005)", EngineStatusText.ErrorNote(plain).Shown);
            Check.Equal("Recording failed: Access is denied. (0x80070005)",
                Note.Of("Recording failed: {error}",
                    ("error", EngineStatusText.ErrorNote(plain))).English);
            Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every key is in the English catalog");
        }
        // These checks forbid passing the raw Engine.Error string into a notice, the notification
        // or the tray line.
        string app = Source("Services\\AppController.cs");
        Check.False(app.Contains("(\"error\", Engine.Error)"), "no engine error string in a notice");
        Check.False(app.Contains("NotifyProblem(L.T(\"Clink is not recording\"), Engine.Error)"),
            "no engine error string in the notification");
        Check.False(app.Contains("TrayStatusFor(status, State, Engine.Error)"), "no engine error string in the tray line");
    }

    [UnitTest]
    public static void Not_enough_free_space_is_told_by_the_exception_type_not_by_its_words()
    {
        // The subclass keeps existing IOException handlers working, while recording code chooses
        // its sentence by catching the type.
        Check.True(typeof(IOException).IsAssignableFrom(typeof(NotEnoughFreeSpaceException)),
            "still an IOException for every other handler");
        string rec = Source("Services\\AppController.Recording.cs");
        if (rec.Length == 0) return;
        Check.False(rec.Contains("StartsWith(\"Not enough free\""), "no logic on the message text");
        Check.True(rec.Contains("catch (NotEnoughFreeSpaceException"), "the type picks the sentence");
        Check.True(Source("Engine\\Engine.cs").Contains("new NotEnoughFreeSpaceException("), "the engine throws the type");
    }

    [UnitTest]
    public static void The_share_window_failure_text_follows_the_language()
    {
        using (L.Scope("en")) Check.Equal("Could not open the share window", AppController.ShareWindowFailedText);
        using (L.Scope("qps-ploc"))
        {
            L.ClearMissing();
            Check.True(PseudoLocale.IsPseudo(AppController.ShareWindowFailedText),
                "from the catalog, not a constant: " + AppController.ShareWindowFailedText);
            Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every key is in the English catalog");
        }
    }

    [UnitTest]
    public static void The_updater_s_last_error_reaches_the_main_window_in_the_users_language_and_dev_mode_is_told_by_its_flag()
    {
        // The fifth parameter of UpdateProblemLine, found by reflection, must be a required bool
        // named lastErrorIsDevMode. Dev mode therefore arrives as a flag rather than being
        // detected by comparing English text.
        ParameterInfo flag = typeof(MainWindow)
            .GetMethod("UpdateProblemLine", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
            .GetParameters()[4];
        Check.Equal("lastErrorIsDevMode", flag.Name);
        Check.False(flag.IsOptional, "required");
        Check.Equal(typeof(bool), flag.ParameterType);
        string source = Source("MainWindow.xaml.cs");
        if (source.Length > 0)
        {
            Check.False(source.Contains("Updater.DevModeNote"), "no comparison with the English dev-mode text");
            Check.False(source.Contains("(\"error\", up.LastError)"), "the manual check shows LastErrorText");
            Check.False(source.Contains("up.LastError?.TrimEnd"), "the 'found, but ...' line shows LastErrorText");
        }
    }
}
