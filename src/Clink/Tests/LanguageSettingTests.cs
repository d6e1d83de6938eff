/*
 * Tests for the language card on the App tab and the app's own restart for a new language, run
 * inside the live WPF application. Most tests build a MainWindow or an AppController, or both,
 * through a Rig. The Rig points settings and the clip index at a temporary folder and swaps the
 * process start, exit and message-box delegates for recorders. Catalogs are swapped with
 * L.UseCatalogs and the running language with L.Scope. Private controller and window state is read
 * and set through reflection. Questions that must stay open are held by a TaskCompletionSource and
 * finished with SetResult, and the asynchronous continuation is waited for with
 * ScreenshotUploadTests.Pump.
 */
namespace Clink.Tests;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Clink.Services;
using Clink.Services.Localization;

/// <summary>
/// The language setting in the App tab: its card, the picker, saving the choice, the
/// restart hint, Clink's own restart for a new language, and the archive rule row that
/// is built from one translatable sentence.
/// </summary>
internal static class LanguageSettingTests
{
    /// <summary>The Automatic item's label in English.</summary>
    private const string Auto = "Automatic (Windows display language)";

    /// <summary>The restart hint in English.</summary>
    private const string Hint = "Restart Clink to use the new language.";

    /// <summary>
    /// Most tests call this first, so a run outside the app process fails with one clear message
    /// instead of an error somewhere inside WPF construction.
    /// </summary>
    private static void NeedsApp()
    {
        // Application.Current is null when the tests are run without the WPF application, for
        // example from a plain test host.
        if (Application.Current is null)
        {
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");
        }
    }

    /// <summary>English, German and Arabic catalogs holding only the two texts the card uses.</summary>
    private static CatalogSet ThreeLanguages() =>
        CatalogSet.Build(
            new[]
            {
                new CatalogSource(
                    "en",
                    "t",
                    "{ \"Automatic (Windows display language)\": \"Automatic (Windows display language)\", \"Restart Clink to use the new language.\": \"Restart Clink to use the new language.\" }"),
                new CatalogSource(
                    "de",
                    "t",
                    "{ \"Automatic (Windows display language)\": \"Automatisch (Windows-Anzeigesprache)\", \"Restart Clink to use the new language.\": \"Starte Clink neu, um die neue Sprache zu verwenden.\" }"),
                new CatalogSource(
                    "ar",
                    "t",
                    "{ \"Automatic (Windows display language)\": \"[ar] Automatic (Windows display language)\", \"Restart Clink to use the new language.\": \"[ar] Restart Clink to use the new language.\" }")
            },
            null);

    /// <summary>Ends the window's loading state, so a selection counts as the user's pick.</summary>
    private static void SetLoaded(MainWindow w) =>
        (typeof(MainWindow).GetField("_loading", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?? throw new TestFailure("MainWindow._loading is gone")).SetValue(w, false);

    /// <summary>
    /// Single throws when no item or more than one item carries the tag, so a missing or duplicated
    /// language code fails the test right here. Tag is cast to string because the card stores the
    /// saved value there.
    /// </summary>
    private static ComboBoxItem Item(MainWindow w, string tag) =>
        w.LanguageCombo.Items.OfType<ComboBoxItem>().Single(i => (string)i.Tag == tag);

    /// <summary>
    /// The labels come back in the combo's own order, which the tests compare element by element
    /// with an expected array.
    /// </summary>
    private static string[] Labels(MainWindow w) =>
        w.LanguageCombo.Items.OfType<ComboBoxItem>().Select(i => (string)i.Content).ToArray();

    /// <summary>
    /// Takes the expected label from the same L.Known table the window reads, so a test can expect
    /// the Arabic name without spelling it out. Single throws if the code is not listed.
    /// </summary>
    private static string NativeName(string code) =>
        L.Known.Single(k => k.Code == code).NativeName;

    // ---- the App tab: the card comes first ----

    [UnitTest]
    public static void The_language_card_is_the_first_card_of_the_App_tab_with_the_exact_labels()
    {
        // The window is built but FillLanguageCard is never called, so this checks the card's
        // structure and English wording as the window creates them.
        NeedsApp();
        using Rig _ = new();
        var w = new MainWindow();
        // The page is reached through AppTab, then its ScrollViewer, then the StackPanel inside
        // it. If that nesting changes, the casts throw and the test fails.
        var page = (StackPanel)((ScrollViewer)w.AppTab.Content).Content;
        // Only direct TextBlock children of the page count as headings, so text inside the cards'
        // Borders is not mixed in.
        var headings = page.Children.OfType<TextBlock>().Select(t => t.Text).ToArray();
        Check.Equal(
            ["LANGUAGE", "FEATURES", "CLOUD SHARING", "SYDALOR", "APPEARANCE", "UPDATES", "SETTINGS", "ABOUT"],
            headings,
            "LANGUAGE comes first, the other headings are as they were");
        // This checks the heading is the very first child of the page, not just the first
        // TextBlock among the children.
        var first = page.Children[0] as TextBlock;
        Check.True(first is not null && first.Text == "LANGUAGE", "the heading is the first element");
        // Children[1] must be a Border, so the card has to come immediately after its heading with
        // nothing placed between them.
        var card = page.Children[1] as Border ?? throw new TestFailure("the card follows its heading");
        Check.True(card.IsAncestorOf(w.LanguageCombo), "the picker is in the first card");
        Check.True(
            card.IsAncestorOf(w.LanguageRestartButton) && card.IsAncestorOf(w.LanguageRestartHint),
            "so are the restart hint and button");
        // The accessible name is what screen readers announce for the picker, and it is separate
        // from the visible label checked below.
        Check.Equal("Language", AutomationProperties.GetName(w.LanguageCombo), "the picker's accessible name");
        Check.Equal("Restart now", (string)w.LanguageRestartButton.Content, null);
        // Nothing has changed the selection on a fresh window, so the restart panel has to start
        // out collapsed.
        Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, "no hint before anything is chosen");

        // The other cards kept their headings and wording.
        var all = page.Children.OfType<Border>().SelectMany(Descendants)
            .OfType<TextBlock>().Select(t => t.Text).ToArray();
        // `all` holds the text of every TextBlock in every card. Contains on the array needs an
        // exact match of one whole block.
        Check.True(all.Contains("Language"), "the label next to the picker");
        Check.Equal("Clips", (string)w.FeatureClipsCheck.Content, null);
        Check.Equal("Screenshots", (string)w.FeatureScreenshotsCheck.Content, null);
        Check.Equal(
            "Allow cloud sharing (Sydalor uploads for clips and screenshots)",
            (string)w.CloudSharingCheck.Content,
            null);
        Check.Equal("Install updates automatically (checks every 6 hours)", (string)w.AutoUpdateCheck.Content, null);
        Check.Equal("Run at startup", (string)w.StartupCheck.Content, null);
        // The texts are joined with "|" so a substring search finds a sentence within one block.
        // The sought text has no "|", so a match cannot run across two blocks.
        Check.Contains(
            string.Join("|", all),
            "The accent colours buttons, toggles, sliders and the selected tab.",
            null);
        Check.Contains(
            string.Join("|", all),
            "replay buffer, recording, clip library",
            null);
    }

    /// <summary>Every element in the logical tree under the root (for reading the card back).</summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // This walks the logical tree, not the visual tree, so it works on a window that was never
        // shown or templated.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            // GetChildren can return plain objects such as content strings. Those are skipped
            // because only DependencyObjects are yielded.
            if (child is DependencyObject d)
            {
                // Pre-order: each element is yielded before its own descendants, and the recursion
                // goes as deep as the tree.
                yield return d;
                foreach (var rest in Descendants(d))
                {
                    yield return rest;
                }
            }
        }
    }

    // ---- the picker ----

    [UnitTest]
    public static void The_picker_offers_Automatic_then_the_available_languages_by_their_own_names_and_never_a_pseudo_locale()
    {
        NeedsApp();
        using Rig rig = new();
        var w = new MainWindow();
        // The rig's settings are fresh defaults, so the fill below runs with the default language
        // value.
        w.FillLanguageCard(rig.S);

        // The available languages in the real binary: English and the translations.
        Check.Equal(
            new[] { Auto }.Concat(L.Known.Where(k => L.Available.Contains(k.Code)).Select(k => k.NativeName)).ToArray(),
            Labels(w),
            "Automatic, then every available language");
        // A floor for the checks that follow: at least Automatic and English must be listed.
        Check.True(Labels(w).Length >= 2, "at least Automatic and English");
        // This pins the item count to 17, which is Automatic plus sixteen languages. Adding or
        // removing a built-in catalog changes it.
        Check.Equal(1 + 16, Labels(w).Length, "Automatic plus all 16 languages");
        Check.Equal("English", Labels(w)[1], "English is the first language");
        // The tags are what gets saved: "auto" first, then the language codes in L.Known order,
        // keeping only the codes in L.Available.
        Check.Equal(
            new[] { "auto" }.Concat(L.Known.Where(k => L.Available.Contains(k.Code)).Select(k => k.Code)).ToArray(),
            w.LanguageCombo.Items.OfType<ComboBoxItem>().Select(i => (string)i.Tag!).ToArray(),
            "the values saved");
        // Case-insensitive search through every label for "Pseudo" or "qps".
        Check.False(Labels(w).Any(l => l.Contains("Pseudo", StringComparison.OrdinalIgnoreCase) || l.Contains("qps", StringComparison.OrdinalIgnoreCase)),
            "no pseudo-locale");
        // The default language value of fresh settings selects the item tagged "auto".
        Check.Equal("auto", (string)((ComboBoxItem)w.LanguageCombo.SelectedItem).Tag!, "a new install starts on Automatic");

        // With three catalogs, each language keeps its own name and its own direction.
        using (L.UseCatalogs(ThreeLanguages()))
        {
            // Filling again rebuilds the items from the three catalogs. The next check expects
            // exactly four labels, so the earlier items must be gone.
            w.FillLanguageCard(rig.S);
            Check.Equal(new[] { Auto, "English", "Deutsch", NativeName("ar") }, Labels(w), null);
            Check.Equal(FlowDirection.LeftToRight, Item(w, "en").FlowDirection, null);
            Check.Equal(FlowDirection.LeftToRight, Item(w, "de").FlowDirection, null);
            // FlowDirection is set on each item by its language, not on the whole combo, so the
            // Arabic name sits right to left beside left-to-right names.
            Check.Equal(FlowDirection.RightToLeft, Item(w, "ar").FlowDirection, "the Arabic name lays out right to left");
            Check.Equal(NativeName("ar"), (string)Item(w, "ar").Content, "and is not translated");
        }
    }

    // ---- saving ----

    [UnitTest]
    public static void A_pick_is_saved_and_read_back_and_filling_the_card_is_not_a_pick()
    {
        NeedsApp();
        using Rig rig = new();
        var w = new MainWindow();
        using (L.UseCatalogs(ThreeLanguages()))
        {
            // The window was just created, so the fill runs while it is still loading and the
            // selection the fill makes is not treated as a pick.
            w.FillLanguageCard(rig.S);
            // From here on, setting SelectedItem counts as the user's choice and is written to the
            // settings.
            SetLoaded(w);
            // WindowsLanguages is replaced so the result does not depend on the test machine's
            // display language.
            w.WindowsLanguages = () => ["en-US"];
            // Setting SelectedItem raises the selection change. The window's handler copies the
            // tag into rig.S.Language and saves it to settings.json in the rig's folder.
            w.LanguageCombo.SelectedItem = Item(w, "de");
            Check.Equal("de", rig.S.Language, null);
            // Settings.Load reads the file back, which shows the choice reached the disk and not
            // only the object in memory.
            Check.Equal("de", Settings.Load().Language, "saved to settings.json");
            w.LanguageCombo.SelectedItem = Item(w, "auto");
            Check.Equal("auto", rig.S.Language, null);
            Check.Equal("auto", Settings.Load().Language, null);
            w.LanguageCombo.SelectedItem = Item(w, "ar");
            Check.Equal("ar", Settings.Load().Language, null);

            // A fresh fill follows the saved choice, picks nothing, writes nothing.
            rig.S.Language = "de";
            // The window is no longer loading at this point, yet the fill must still not count as
            // a pick. The fill has to hold back its own selection change.
            w.FillLanguageCard(rig.S);
            Check.Equal("de", (string)((ComboBoxItem)w.LanguageCombo.SelectedItem).Tag!, null);
            // The value is unchanged, and since the fill wrote nothing there is no save to check.
            Check.Equal("de", rig.S.Language, null);

            // A language there is no catalog for shows as Automatic and is not rewritten.
            rig.S.Language = "ja";
            // None of the three catalogs has "ja", so no item carries that tag. The card shows
            // Automatic but leaves the saved value alone.
            w.FillLanguageCard(rig.S);
            Check.Equal("auto", (string)((ComboBoxItem)w.LanguageCombo.SelectedItem).Tag!, null);
            Check.Equal("ja", rig.S.Language, "shown, not rewritten");

            // The language is a difference an import offers, under its own label.
            Check.True(SettingsImport.HasLabelOrIsVolatile("Language"), "the import offer names the Language setting");
            // Both settings start from the same empty JSON, so they share defaults and differ only
            // in the Language set next.
            var localLanguages = Settings.FromJson("{}");
            var otherLanguages = Settings.FromJson("{}");
            otherLanguages.Language = "de";
            // Differences returns the labels of the properties that differ, and exactly one is
            // expected here, under the label "language".
            Check.Equal(
                new[] { "language" },
                SettingsImport.Differences(localLanguages.ToJson(), otherLanguages.ToJson()).ToArray(),
                "another copy's language is an import difference, under its own label (not volatile)");
            // The label text matches the catalog key, which is the English wording.
            Check.Equal("language", SettingsImport.LabelText("language"), "and the label reads as it does in English");
        }
    }

    // ---- the "restart to change the language" hint ----

    [UnitTest]
    public static void The_restart_hint_shows_only_when_the_choice_is_not_the_running_language_and_is_written_in_the_new_language()
    {
        NeedsApp();
        using Rig rig = new();
        var w = new MainWindow();
        using (L.UseCatalogs(ThreeLanguages()))
        {
            // The scope fixes the running language to English for this block and restores the
            // previous one when it is disposed.
            using (L.Scope("en"))
            {
                w.FillLanguageCard(rig.S);
                SetLoaded(w);
                w.WindowsLanguages = () => ["en-US"];
                // UpdateLanguageHint is called directly because no selection has changed yet. It
                // compares the language the current choice resolves to against the running
                // language.
                w.UpdateLanguageHint();
                Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, "Automatic on an English Windows is the running language");
                // When the panel is hidden the hint text is also cleared to empty, not just made
                // invisible.
                Check.Equal("", w.LanguageRestartHint.Text, null);

                // German differs from the running English, so the panel shows, and the hint is
                // taken from the German catalog.
                w.LanguageCombo.SelectedItem = Item(w, "de");
                Check.Equal(Visibility.Visible, w.LanguageRestartPanel.Visibility, "German is not what runs");
                Check.Equal(
                    "Starte Clink neu, um die neue Sprache zu verwenden.",
                    w.LanguageRestartHint.Text,
                    "the hint is in German, the language just chosen, though Clink runs in English");
                // L.TIn translates into a named language rather than the running one, and it gives
                // the same German text the window shows.
                Check.Equal(L.TIn("de", Hint), w.LanguageRestartHint.Text, "through L.TIn");
                // Under the English scope L.T gives the English hint, which must differ from what
                // the window shows.
                Check.NotEqual(L.T(Hint), w.LanguageRestartHint.Text, "not the running language's text");
                Check.Equal(FlowDirection.LeftToRight, w.LanguageRestartHint.FlowDirection, null);
                // The button's text is not re-translated on a pick, so it stays in the language
                // the app runs in.
                Check.Equal(
                    "Restart now",
                    (string)w.LanguageRestartButton.Content,
                    "the button stays in the running language");

                w.LanguageCombo.SelectedItem = Item(w, "ar");
                Check.Equal(Visibility.Visible, w.LanguageRestartPanel.Visibility, null);
                Check.Equal("[ar] Restart Clink to use the new language.", w.LanguageRestartHint.Text, null);
                // The hint's FlowDirection follows the chosen language, so the Arabic text
                // switches the hint to right to left.
                Check.Equal(FlowDirection.RightToLeft, w.LanguageRestartHint.FlowDirection, "an Arabic hint lays out right to left");

                // Picking the running language again hides the panel and empties the hint.
                w.LanguageCombo.SelectedItem = Item(w, "en");
                Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, "back to English: the choice is the running language again");
                Check.Equal("", w.LanguageRestartHint.Text, null);

                // Automatic follows the Windows languages.
                w.WindowsLanguages = () => ["de-DE", "en-US"];
                // With de-DE first in the Windows list, Automatic resolves to German, which
                // differs from the running English, so the German hint shows.
                w.LanguageCombo.SelectedItem = Item(w, "auto");
                Check.Equal(Visibility.Visible, w.LanguageRestartPanel.Visibility, null);
                Check.Equal("Starte Clink neu, um die neue Sprache zu verwenden.", w.LanguageRestartHint.Text, null);

                // None of the three catalogs has Japanese, and the test expects the panel hidden.
                // Automatic must therefore resolve to the running English.
                w.WindowsLanguages = () => ["ja-JP"];
                w.UpdateLanguageHint();
                Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, null);

                // zh-TW has no catalog here and en-US follows it, so both ways of reading the list
                // end on English, and the panel stays hidden.
                w.WindowsLanguages = () => ["zh-TW", "en-US"];
                w.UpdateLanguageHint();
                Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, null);
            }
        }
    }

    [UnitTest]
    public static void When_Clink_runs_in_another_language_picking_English_asks_for_a_restart_in_English()
    {
        NeedsApp();
        using Rig rig = new();
        var w = new MainWindow();
        using (L.UseCatalogs(ThreeLanguages()))
        {
            // Here the running language is German, so English is the choice that needs a restart.
            using (L.Scope("de"))
            {
                w.FillLanguageCard(rig.S);
                SetLoaded(w);
                // Automatic on a German-only Windows list resolves to the running German, so there
                // is nothing to restart for.
                w.WindowsLanguages = () => ["de-DE"];
                w.UpdateLanguageHint();
                Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, "Automatic on a German Windows is German");
                w.LanguageCombo.SelectedItem = Item(w, "en");
                Check.Equal(Visibility.Visible, w.LanguageRestartPanel.Visibility, null);
                // The English catalog maps each key to itself, so the hint equals the English
                // constant.
                Check.Equal(Hint, w.LanguageRestartHint.Text, "in English, the language just chosen");
                w.LanguageCombo.SelectedItem = Item(w, "de");
                Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, null);
            }
        }
    }

    [UnitTest]
    public static void A_pseudo_locale_counts_as_English_for_the_hint()
    {
        NeedsApp();
        using Rig rig = new();
        var w = new MainWindow();
        // qps-ploc is a pseudo-locale used to check layout. While it runs, the hint logic treats
        // the running language as English.
        using (L.Scope("qps-ploc"))
        {
            w.FillLanguageCard(rig.S);
            SetLoaded(w);
            w.WindowsLanguages = () => ["en-US"];
            w.UpdateLanguageHint();
            // Automatic with en-US resolves to English, which matches the pseudo-locale treated as
            // English, so no hint shows.
            Check.Equal(Visibility.Collapsed, w.LanguageRestartPanel.Visibility, "a look at the layout is not a language to restart out of");
            Check.Equal("", w.LanguageRestartHint.Text, null);
        }
    }

    // ---- the restart ----

    /// <summary>
    /// Restarting for a language goes through the one restart path.
    /// </summary>
    [UnitTest]
    public static void Restart_now_saves_the_choice_and_restarts_through_the_one_restart_path()
    {
        NeedsApp();
        using Rig rig = new();
        // This changes only the in-memory settings. The restart itself has to write the value to
        // disk.
        rig.S.Language = "de";
        // A true result means the restart went ahead. Here that means the rig's StartProcess and
        // ExitForRestart recorders were each called once.
        Check.True(rig.App.RestartForLanguage(null), "the restart is under way");
        Check.Equal(1, rig.Started.Count, "the new Clink is started once");
        // The arguments are exactly --show, --after-pid and this process's id. The rig's own
        // --minimized and --no-update do not carry over into the new process.
        Check.Equal(
            new[] { "--show", "--after-pid", Environment.ProcessId.ToString() },
            rig.Started[0].ArgumentList.ToArray(),
            "like an import's restart: --show, and waiting for this process");
        // Exits counts calls to the rig's ExitForRestart delegate, which replaces ending the
        // process.
        Check.Equal(1, rig.Exits, "and this process ends");
        // After the restart begins, settings saves are frozen, so this process cannot overwrite
        // the file the new process reads.
        Check.True(Settings.SavesFrozen, "nothing saves over the settings after that");
        // With no recording running, the LanguageRestartAsk delegate is never called.
        Check.Equal(0, rig.Asked.Count, "no recording: nothing to ask");
        // The file is read as raw JSON, independent of Settings.Load, to check the exact property
        // the new process will see.
        using (var saved = JsonDocument.Parse(File.ReadAllText(rig.Dir.File("settings.json"))))
        {
            Check.Equal("de", saved.RootElement.GetProperty("Language").GetString(),
                "the choice is in the file the new Clink reads");
        }

        // A second restart while one is under way is refused.
        Check.False(rig.App.RestartForLanguage(null), "a second restart while one is under way is refused");
        // The refused second request never reaches StartProcess.
        Check.Equal(1, rig.Started.Count, null);
    }

    [UnitTest]
    public static void The_Restart_now_button_asks_the_controller_to_restart()
    {
        NeedsApp();
        using Rig rig = new();
        var w = new MainWindow();
        // The Click event is raised directly on the button, so no mouse or layout is needed. The
        // rig's recorders count the restart it causes.
        w.LanguageRestartButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
        Check.Equal(1, rig.Started.Count, "the click restarted");
        Check.Equal(1, rig.Exits, null);
    }

    // ---- the recording question, the editor question, and freeing the restart ----

    [UnitTest]
    public static void While_a_recording_runs_the_restart_asks_first_in_the_current_language_and_says_the_replay_buffer_is_cleared()
    {
        NeedsApp();
        using Rig rig = new();
        // StartRecording sets the controller's private _wantRecording flag, which
        // IsManualRecording reports. No capture actually runs.
        rig.StartRecording();
        Check.True(rig.App.IsManualRecording, "the test's recording is on");
        // Answer is what the rig's LanguageRestartAsk delegate returns, standing in for the user's
        // reply to the message box.
        rig.Answer = MessageBoxResult.No;
        Check.False(rig.App.RestartForLanguage(null), "no keeps Clink as it is");
        Check.Equal(1, rig.Asked.Count, null);
        // The exact English wording, including the blank line between the explanation and the
        // question.
        Check.Equal(
            "A recording is running. Restarting Clink ends it and saves what was recorded, " +
            "and the replay buffer is cleared.\n\nRestart Clink to change the language?",
            rig.Asked[0],
            null);
        Check.Equal(0, rig.Started.Count, null);
        Check.Equal(0, rig.Exits, null);
        Check.False(Settings.SavesFrozen, "nothing was frozen");
        Check.True(rig.App.IsManualRecording, "and the recording goes on");

        // Closing the box is no too.
        rig.Answer = MessageBoxResult.Cancel;
        // Cancel, what closing the box gives, is handled like No: nothing starts, nothing exits.
        Check.False(rig.App.RestartForLanguage(null), "closing the box is no too");
        Check.Equal(0, rig.Started.Count, null);

        // Yes restarts, and the question was asked once per request.
        rig.Answer = MessageBoxResult.Yes;
        Check.True(rig.App.RestartForLanguage(null), "yes restarts");
        // Three requests, each asked once: 1 for No, 1 for Cancel and 1 for Yes, so 3 in total.
        Check.Equal(3, rig.Asked.Count, null);
        Check.Equal(1, rig.Started.Count, null);
        Check.Equal(1, rig.Exits, null);
    }

    [UnitTest]
    public static void The_recording_question_is_asked_in_the_current_ui_language()
    {
        NeedsApp();
        using Rig rig = new();
        rig.StartRecording();
        rig.Answer = MessageBoxResult.No;

        // Under the pseudo-locale the question comes back pseudo-shaped, so it was
        // taken from the catalog of the language Clink runs in.
        using (L.Scope("qps-ploc"))
        {
            // The request runs inside the pseudo-locale scope, so the question text is built while
            // the pseudo-locale is the running language.
            rig.App.RestartForLanguage(null);
        }

        // Single throws unless the question was asked exactly once.
        Check.True(PseudoLocale.IsPseudo(rig.Asked.Single()),
            "the question comes from the catalog of the language Clink runs in: " + rig.Asked.Single());
        // L.Missing lists texts looked up that have no English catalog entry, and it must be
        // empty.
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in the English catalog");
    }

    [UnitTest]
    public static void A_language_restart_drops_dev_language_and_a_failed_one_puts_it_back()
    {
        NeedsApp();
        using Rig rig = new();
        // InstanceSuffix and DevLanguage are static. Rig.Dispose resets both so the next test
        // starts clean.
        AppController.InstanceSuffix = ".dev.test";
        AppController.DevLanguage = "qps-plocm";
        // This command line stands for a dev instance started with a forced pseudo language and
        // minimized.
        var argv = new[] { "--dev", rig.Dir.Path, "--dev-language", "qps-plocm", "--minimized" };
        rig.App.CommandLine = argv;

        // An ordinary restart keeps the argument.
        Check.True(AppController.RestartArguments(argv).Contains("--dev-language"),
            "an ordinary restart (an import's) keeps the language of a dev instance");

        // A restart that cannot start Clink leaves this process running, so the
        // pseudo-locale comes back with it.
        rig.FailStart = true;
        // With FailStart set, the rig's StartProcess records the attempt and then throws, so
        // Started counts attempts, not successes.
        Check.False(rig.App.RestartForLanguage(null), "the new Clink could not be started");
        // This process keeps running, so the forced dev language is put back in force.
        Check.Equal("qps-plocm", AppController.DevLanguage, "this Clink goes on as it was, so --dev-language is back");
        Check.Equal(1, rig.Started.Count, null);
        Check.Equal(0, rig.Exits, null);

        // When one is started, it is the same dev instance without --dev-language,
        // which would otherwise hide the language just chosen.
        rig.FailStart = false;
        Check.True(rig.App.RestartForLanguage(null), null);
        // Started[1] is the second attempt. The first, failed attempt is still Started[0].
        var started = rig.Started[1].ArgumentList.ToArray();
        Check.True(started.Contains("--dev"), "still the same dev instance: " + string.Join(" ", started));
        Check.False(started.Contains("--dev-language"), "but without --dev-language, or the new language would be hidden: " + string.Join(" ", started));
        Check.False(started.Contains("qps-plocm"), string.Join(" ", started));
        // Once the new process starts, the forced dev language is cleared in this process as well.
        Check.Equal(null, AppController.DevLanguage, "and not in force any more");
    }

    [UnitTest]
    public static void A_restart_that_cannot_start_Clink_goes_on_thaws_the_saves_and_tells_the_user()
    {
        NeedsApp();
        using Rig rig = new();
        rig.S.Language = "de";
        rig.FailStart = true;
        Check.False(rig.App.RestartForLanguage(null), null);
        // The failed start does not call ExitForRestart.
        Check.Equal(0, rig.Exits, "this process stays");

        // Still saving, so a later window or tray change is not dropped just because
        // an attempted language restart failed.
        Check.False(Settings.SavesFrozen, "saves are thawed");
        // The notice must carry three things: that the restart failed, the exception message
        // thrown by the rig's StartProcess, and when the new language takes effect.
        Check.True(rig.Notices.Any(n =>
            n.Contains("could not restart itself") &&
            n.Contains("no memory for another Clink") &&
            n.Contains("new language applies the next time Clink starts")),
            "the user is told: " + string.Join(" | ", rig.Notices));

        // The choice stays saved, so the new language applies at the next start.
        Check.Equal("de", Settings.Load().Language, "the choice stays saved: it applies at the next start");
        rig.FailStart = false;
        // The second try succeeds, which shows the failure released the restart's in-progress
        // state.
        Check.True(rig.App.RestartForLanguage(null), "and a second try can restart");
    }

    [UnitTest]
    public static void The_language_restart_leaves_the_clip_index_live_so_a_recording_that_ends_during_it_is_kept()
    {
        NeedsApp();
        using Rig rig = new();
        Check.True(rig.App.RestartForLanguage(null), "the restart is under way");
        Check.True(Settings.SavesFrozen, "the settings are frozen (they were saved just before)");
        // The clip library has its own freeze flag, separate from the settings' SavesFrozen.
        Check.False(rig.App.Library.SavesFrozen,
            "the clip index is not: a recording, a clip or a link that finishes during the restart is written");

        // ...and a finishing recording, through the path a finished one takes.
        var folder = Path.Combine(rig.S.ClipsFolder, "Recordings");
        // The file only needs to exist in the clips folder. Its bytes are not real media.
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "after-restart.mp4");
        File.WriteAllBytes(file, new byte[64]);
        const System.Reflection.BindingFlags Special =
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        // AddRecording is private and is called by reflection with positional arguments. If its
        // signature changes, Invoke throws and the test fails.
        var add = typeof(AppController).GetMethod("AddRecording", Special)
            ?? throw new TestFailure("AppController.AddRecording is gone");
        add.Invoke(rig.App, [file, 12.0, 64L, null, Array.Empty<string>()]);
        Check.True(rig.App.Library.Find(file) is not null, "it is in the library");
        // clips.json is in the rig's folder through ClipLibrary.IndexPathOverride, so this is the
        // index the next process would read.
        Check.Contains(File.ReadAllText(rig.Dir.File("clips.json")), "after-restart.mp4",
            "and in clips.json, which the next Clink reads");
    }

    [UnitTest]
    public static void An_import_restart_still_freezes_the_clip_index()
    {
        // StopForRestart freezes the clip index unless its caller says otherwise.
        NeedsApp();
        using Rig _ = new();
        // This checks the method's declared shape, not its behavior: a single parameter whose
        // default value is true.
        const System.Reflection.BindingFlags Special =
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        var m = typeof(AppController).GetMethod("StopForRestart", Special)
            ?? throw new TestFailure("AppController.StopForRestart is gone");
        Check.Equal(1, m.GetParameters().Length, "StopForRestart(freezeLibrary)");
        // DefaultValue is boxed, and the non-null assertion assumes the parameter is optional.
        Check.True((bool)m.GetParameters()[0].DefaultValue!,
            "frozen unless the caller says otherwise: an import's merged clips.json is not written over");
    }

    [UnitTest]
    public static void A_restart_that_is_refused_tells_the_user()
    {
        NeedsApp();
        using Rig rig = new();
        Check.True(rig.App.RestartForLanguage(null), null);
        // The notices from the first, accepted restart are cleared, so only the refusal's notice
        // is looked for.
        rig.Notices.Clear();

        // A second request while the first is going ahead is refused, and said so.
        Check.False(rig.App.RestartForLanguage(null), "a second restart is refused");
        // Contains on the list needs one notice that equals the text exactly.
        Check.True(rig.Notices.Contains("Clink is restarting"),
            "and the user is told: " + string.Join(" | ", rig.Notices));
        Check.Equal(1, rig.Started.Count, null);
    }

    /// <summary>
    /// While the recording question is up, an import, another restart or the app's exit
    /// may begin. This sets each of their flags from inside the question and checks that
    /// the restart went no further: asked once, nothing started, nothing told to close.
    /// </summary>
    [UnitTest]
    public static void A_restart_or_import_that_begins_while_the_recording_question_is_up_refuses_this_restart()
    {
        NeedsApp();
        // Each private field is one reason the controller may already be leaving, and each is set
        // from inside the question.
        string[] blockers = ["_importInProgress", "_restarting", "_exiting"];
        // Each field gets a fresh rig, so the flag set in one pass cannot carry into the next.
        foreach (var field in blockers)
        {
            using Rig rig = new();
            rig.StartRecording();
            // The rig's ask delegate is replaced for this test. It still records the question,
            // then sets the field while the question is up.
            rig.App.LanguageRestartAsk = (_, text) =>
            {
                rig.Asked.Add(text);
                const System.Reflection.BindingFlags Special =
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var f = typeof(AppController).GetField(field, Special)
                    ?? throw new TestFailure("AppController." + field + " is gone");
                f.SetValue(rig.App, true);
                // The answer is Yes, so only the flag set during the question can stop the
                // restart.
                return MessageBoxResult.Yes;
            };
            Check.False(rig.App.RestartForLanguage(null),
                field + ": the answer is yes, but the app is on its way out already");
            Check.Equal(1, rig.Asked.Count, field);
            Check.Equal(0, rig.Started.Count, field + ": no second process is started");
            Check.Equal(0, rig.Exits, field);
            Check.True(rig.Notices.Contains("Clink is restarting"),
                field + ": the user is told: " + string.Join(" | ", rig.Notices));
        }
    }

    [UnitTest]
    public static void An_open_screenshot_editor_asks_its_quit_question_first_and_cancel_keeps_Clink_running()
    {
        // The restart asks an open editor its quit question first. Cancel keeps Clink
        // running as it was and frees the restart; saved or discarded lets it go on.
        NeedsApp();
        using Rig rig = new();
        var asked = new List<bool>();
        // The delegate records the flag it is called with and answers false, which stands for
        // cancelling the editor's question.
        rig.App.LanguageEditorAsk = u =>
        {
            asked.Add(u);
            return Task.FromResult(false);
        };
        Check.False(rig.App.RestartForLanguage(null), "cancel at the editor's question: no restart");
        // The editor is asked with true, the same flag a quit the user asked for passes, so the
        // editor can offer cancel.
        Check.Equal(new[] { true }, asked.ToArray(), "asked as the user's own quit (it can be cancelled)");
        Check.Equal(0, rig.Started.Count, null);
        Check.Equal(0, rig.Exits, null);
        Check.False(Settings.SavesFrozen, "nothing was frozen");
        // The test reads ImportInProgress to see that the restart has let go of the state it holds
        // while under way.
        Check.False(rig.App.ImportInProgress, "and the restart is free again");

        rig.App.LanguageEditorAsk = u =>
        {
            asked.Add(u);
            return Task.FromResult(true);
        };
        Check.True(rig.App.RestartForLanguage(null), "saved or discarded: the restart goes on");
        Check.Equal(1, rig.Started.Count, null);
        Check.Equal(1, rig.Exits, null);
    }

    [UnitTest]
    public static void The_editor_question_is_awaited_while_it_is_up_and_a_second_restart_is_refused_meanwhile()
    {
        // Nothing starts until the editor's question is answered, and a second request
        // while it is up is refused.
        NeedsApp();
        using Rig rig = new();
        // The editor question stays open until SetResult is called, which lets the test act while
        // it is up.
        var answer = new TaskCompletionSource<bool>();
        rig.App.LanguageEditorAsk = _ => answer.Task;
        // RestartForLanguage returns true once the restart is under way, before the editor's
        // answer arrives.
        Check.True(rig.App.RestartForLanguage(null), "the question is up: the restart is under way");
        Check.Equal(0, rig.Started.Count, "nothing starts before the answer");
        // The pending question still holds the restart, so the second call is refused without
        // starting anything.
        Check.False(rig.App.RestartForLanguage(null), "a second request while the question is up is refused");
        answer.SetResult(true);
        // The work after SetResult runs asynchronously, so the test pumps until the process is
        // started rather than checking at once.
        ScreenshotUploadTests.Pump(() => rig.Started.Count == 1, "the restart after the answer");
        Check.Equal(1, rig.Exits, null);

        // A cancelled editor question frees the restart and starts nothing.
        using (var cancelled = new Rig())
        {
            var no = new TaskCompletionSource<bool>();
            cancelled.App.LanguageEditorAsk = _ => no.Task;
            Check.True(cancelled.App.RestartForLanguage(null), null);
            no.SetResult(false);
            // A false answer releases the restart without starting a process.
            ScreenshotUploadTests.Pump(() => !cancelled.App.ImportInProgress, "cancel frees the restart");
            Check.Equal(0, cancelled.Started.Count, null);
        }
    }

    /// <summary>
    /// Reads a private controller field by name and returns it boxed for the caller to cast. A
    /// renamed field throws TestFailure.
    /// </summary>
    private static object Priv(AppController app, string field) =>
        (typeof(AppController).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?? throw new TestFailure("AppController." + field + " is gone")).GetValue(app)!;

    /// <summary>
    /// Invokes the private QuitAsync. The task it returns is discarded, so the test goes on once
    /// the method reaches its first await.
    /// </summary>
    private static void CallQuitAsync(AppController app, bool userInitiated) =>
        (typeof(AppController).GetMethod("QuitAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?? throw new TestFailure("AppController.QuitAsync is gone")).Invoke(app, [userInitiated]);

    [UnitTest]
    public static void While_the_editor_question_is_up_a_tray_quit_cannot_open_a_second_save_box()
    {
        // The language restart holds the quit question, so a user's quit meanwhile
        // opens no second question and is not remembered as forced.
        NeedsApp();
        using Rig rig = new();
        var answer = new TaskCompletionSource<bool>();
        rig.App.LanguageEditorAsk = _ => answer.Task;
        Check.True(rig.App.RestartForLanguage(null), null);
        // While the language restart waits on the editor, it holds the same _quitAsking flag the
        // quit path uses.
        Check.True((bool)Priv(rig.App, "_quitAsking"), "the language path holds the quit question");
        // A quit the user asked for arrives while the restart holds the question.
        CallQuitAsync(rig.App, true);
        Check.False((bool)Priv(rig.App, "_forcedQuitPending"), "a user's quit is not remembered as forced");
        Check.Equal(0, rig.Started.Count, null);
        // Cancelling releases both the restart and the quit question, and starts nothing.
        answer.SetResult(false);
        ScreenshotUploadTests.Pump(() => !rig.App.ImportInProgress, "cancel frees the restart");
        Check.False((bool)Priv(rig.App, "_quitAsking"), "and the quit question is free again");
        Check.Equal(0, rig.Started.Count, null);
    }

    [UnitTest]
    public static void A_forced_quit_during_the_editor_question_wins_over_the_language_restart()
    {
        // A forced quit that arrives while the editor's question is up is remembered and
        // goes on after the answer, whatever it is, instead of the language restart.
        NeedsApp();
        // Both editor answers are tried, because a forced quit must win over the restart either
        // way.
        foreach (var forcedAnswer in new[] { true, false })
        {
            using Rig rig = new();
            var quits = new List<bool>();
            // QuitOverride records each quit's flag in place of quitting.
            rig.App.QuitOverride = u => quits.Add(u);
            var answer = new TaskCompletionSource<bool>();
            rig.App.LanguageEditorAsk = _ => answer.Task;
            Check.True(rig.App.RestartForLanguage(null), null);
            // False passes userInitiated as false, which the tests call a forced quit.
            CallQuitAsync(rig.App, false);
            Check.True((bool)Priv(rig.App, "_forcedQuitPending"), "remembered");
            answer.SetResult(forcedAnswer);
            ScreenshotUploadTests.Pump(() => quits.Count == 1, $"the quit goes on (answer {forcedAnswer})");
            // The remembered quit ran once, still marked as forced, and the language restart did
            // not start.
            Check.Equal(new[] { false }, quits.ToArray(), "as a forced quit");
            Check.Equal(0, rig.Started.Count, "no language restart");
            Check.Equal(0, rig.Exits, null);
            Check.False((bool)Priv(rig.App, "_quitAsking"), "the question is released");
            Check.False((bool)Priv(rig.App, "_forcedQuitPending"), null);
        }
    }

    /// <summary>Runs the controller's editor step of a quit and waits for its answer.</summary>
    private static bool ResolveEditorForExit(AppController app, bool userInitiated) =>
        ((Task<bool>)(typeof(AppController).GetMethod("ResolveEditorForQuitAsync",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?? throw new TestFailure("AppController.ResolveEditorForQuitAsync is gone"))
            .Invoke(app, [userInitiated])!).GetAwaiter().GetResult();

    [UnitTest]
    public static void An_answered_editor_question_is_not_asked_again_on_the_way_out_but_a_cancel_then_forced_quit_saves_a_copy()
    {
        // An editor question answered saved or discarded marks the editor as resolved, so
        // the exit does not ask it again; a cancelled one leaves no mark.
        NeedsApp();
        // Each pass answers the editor saved, once without a forced quit and once with one
        // arriving during the question.
        foreach (var forcedToo in new[] { false, true })
        {
            using (var rig = new Rig())
            {
                var asked = new List<bool>();
                var quits = new List<bool>();
                rig.App.QuitOverride = u => quits.Add(u);
                var answer = new TaskCompletionSource<bool>();
                rig.App.LanguageEditorAsk = u =>
                {
                    asked.Add(u);
                    return answer.Task;
                };
                Check.True(rig.App.RestartForLanguage(null), null);
                if (forcedToo)
                {
                    // A forced quit while the question is up replaces the language restart once
                    // the answer comes.
                    CallQuitAsync(rig.App, false);
                }
                answer.SetResult(true);
                // With the forced quit, success means the quit ran. Without it, success means the
                // restart started a process.
                ScreenshotUploadTests.Pump(
                    () => forcedToo ? quits.Count == 1 : rig.Started.Count == 1,
                    $"the exit goes on (forced quit too: {forcedToo})");
                // A saved-or-discarded answer sets this mark, so the exit path knows the editor
                // was already dealt with.
                Check.True((bool)Priv(rig.App, "_editorResolvedForExit"), "the editor is marked as answered");
                // The exit's editor step returns true without calling the delegate again, so
                // `asked` still holds only the first call.
                Check.True(ResolveEditorForExit(rig.App, false), "the exit path goes on");
                Check.Equal(
                    new[] { true },
                    asked.ToArray(),
                    "and the editor was not asked a second time");
            }
        }

        // A cancelled question followed by a forced quit: the exit asks the editor again,
        // this time as a forced quit.
        using (var rig = new Rig())
        {
            var asked = new List<bool>();
            var quits = new List<bool>();
            rig.App.QuitOverride = u => quits.Add(u);
            var answer = new TaskCompletionSource<bool>();
            rig.App.LanguageEditorAsk = u =>
            {
                asked.Add(u);
                // The first call, from the restart, waits on the test's task. Any later call, from
                // the exit path, answers saved at once.
                return asked.Count == 1 ? answer.Task : Task.FromResult(true);
            };
            Check.True(rig.App.RestartForLanguage(null), null);
            CallQuitAsync(rig.App, false);
            // Cancel sets no mark, so the forced quit that follows has to ask the editor again.
            answer.SetResult(false);
            ScreenshotUploadTests.Pump(() => quits.Count == 1, "the forced quit goes on");
            Check.False((bool)Priv(rig.App, "_editorResolvedForExit"), "a cancel resolves nothing");
            Check.True(ResolveEditorForExit(rig.App, false), "the exit path saves the copy and goes on");
            // The second question is asked with false, the forced-quit flag.
            Check.Equal(new[] { true, false }, asked.ToArray(), "asked again as a forced quit");
        }

        // A restart that cannot be started leaves no mark, so the next quit asks again.
        using (var rig = new Rig())
        {
            // The editor answers saved, but the start then fails. The mark set by that answer is
            // cleared so a later quit asks again.
            rig.FailStart = true;
            rig.App.LanguageEditorAsk = _ => Task.FromResult(true);
            Check.False(rig.App.RestartForLanguage(null), "the new Clink could not be started");
            Check.False((bool)Priv(rig.App, "_editorResolvedForExit"), "the mark is cleared");
        }
    }

    [UnitTest]
    public static void A_failing_recording_question_after_the_editor_answer_frees_the_quit_and_the_restart()
    {
        // A recording question that throws after the editor's answer still releases the
        // quit question and the restart.
        NeedsApp();
        using Rig rig = new();
        var answer = new TaskCompletionSource<bool>();
        rig.App.LanguageEditorAsk = _ => answer.Task;
        // The recording question throws, standing for a message box that fails.
        rig.App.LanguageRestartAsk = (_, _) => throw new InvalidOperationException("the box failed");
        Check.True(rig.App.RestartForLanguage(null), null);
        // The recording starts after the restart began but before the editor's answer, so the
        // recording question is only reached after that answer.
        rig.StartRecording();
        answer.SetResult(true);
        // Even after the throw, the restart is released and the quit flags are cleared.
        ScreenshotUploadTests.Pump(() => !rig.App.ImportInProgress, "the restart is free again");
        Check.False((bool)Priv(rig.App, "_quitAsking"), "a later quit is not swallowed");
        Check.False((bool)Priv(rig.App, "_forcedQuitPending"), null);
        Check.Equal(0, rig.Started.Count, "not going ahead");
    }

    [UnitTest]
    public static void A_tray_quit_during_the_editor_question_quits_after_the_answer_instead_of_restarting()
    {
        NeedsApp();
        // saved=true stands for a saved or discarded editor, saved=false for a cancelled one.
        foreach (var saved in new[] { true, false })
        {
            using Rig rig = new();
            var quits = new List<bool>();
            rig.App.QuitOverride = u => quits.Add(u);
            var answer = new TaskCompletionSource<bool>();
            rig.App.LanguageEditorAsk = _ => answer.Task;
            Check.True(rig.App.RestartForLanguage(null), null);

            // A user's quit while the restart holds the question: remembered, not
            // thrown away and not turned into a forced quit.
            CallQuitAsync(rig.App, true);
            // The user's quit is kept in _userQuitPending rather than being forwarded or dropped.
            Check.True((bool)Priv(rig.App, "_userQuitPending"), "remembered");
            Check.False((bool)Priv(rig.App, "_forcedQuitPending"), null);
            answer.SetResult(saved);
            ScreenshotUploadTests.Pump(
                () => !(bool)Priv(rig.App, "_quitAsking"), $"the question is released (answer {saved})");

            // The remembered quit replaces the language restart.
            Check.Equal(0, rig.Started.Count, "no language restart");
            Check.False((bool)Priv(rig.App, "_userQuitPending"), null);
            // Only after a saved answer does the remembered quit go on, and it then skips asking
            // the editor again.
            if (saved)
            {
                Check.Equal(new[] { true }, quits.ToArray(), "the user's quit goes on after the editor's answer");
                Check.True((bool)Priv(rig.App, "_editorResolvedForExit"), "and does not ask the editor again");
            }
            else
            {
                Check.Equal(0, quits.Count, "a cancelled editor question keeps Clink running");
                Check.False(rig.App.ImportInProgress, null);
            }
        }
    }

    [UnitTest]
    public static void A_cancelled_quit_question_forgets_a_second_tray_quit_so_a_later_language_restart_restarts()
    {
        // A quit cancelled at its question must not leave a remembered quit behind.
        NeedsApp();
        using Rig rig = new();
        var quits = new List<bool>();
        rig.App.QuitOverride = u => quits.Add(u);
        var answer = new TaskCompletionSource<bool>();
        rig.App.LanguageEditorAsk = _ => answer.Task;
        // In this test the quit path's editor question also goes through LanguageEditorAsk, so the
        // pending task holds this first quit.
        CallQuitAsync(rig.App, true);
        Check.True((bool)Priv(rig.App, "_quitAsking"), "the quit holds the question");
        // A second quit while the first holds the question is remembered, not asked.
        CallQuitAsync(rig.App, true);
        Check.True((bool)Priv(rig.App, "_userQuitPending"), "remembered");
        answer.SetResult(false);
        ScreenshotUploadTests.Pump(() => !(bool)Priv(rig.App, "_quitAsking"), "the question is released");
        // Cancelling the first quit also clears the remembered second one, so it cannot fire
        // later.
        Check.False((bool)Priv(rig.App, "_userQuitPending"), "the cancelled quit leaves nothing remembered");

        // The editor now answers at once, so the restart can go straight through.
        rig.App.LanguageEditorAsk = _ => Task.FromResult(true);
        Check.True(rig.App.RestartForLanguage(null), null);
        ScreenshotUploadTests.Pump(() => rig.Started.Count == 1, "the language restart goes on");
        Check.Equal(0, quits.Count, "and does not quit instead");
    }

    [UnitTest]
    public static void A_recording_that_starts_during_the_editor_question_is_asked_about_after_it()
    {
        // A recording can start while the editor's question is up, so the recording
        // question is asked only after the editor's answer.
        NeedsApp();
        using (var rig = new Rig())
        {
            var editorAnswer = new TaskCompletionSource<bool>();
            rig.App.LanguageEditorAsk = _ => editorAnswer.Task;
            Check.True(rig.App.RestartForLanguage(null), null);
            // No recording was running when the restart began, so nothing has been asked yet.
            Check.Equal(0, rig.Asked.Count, "no recording yet: no recording question");
            // The recording begins while the editor's question is still pending.
            rig.StartRecording();
            editorAnswer.SetResult(true);
            ScreenshotUploadTests.Pump(
                () => rig.Started.Count == 1,
                "the restart after the recording question");
            Check.Equal(1, rig.Asked.Count, "asked once, after the editor's answer");
            // The one question asked is the recording question, and it comes after the editor's
            // answer.
            Check.Contains(rig.Asked[0], "A recording is running", "the recording question");
        }

        // A no to the recording question keeps Clink running.
        using (var rig = new Rig())
        {
            rig.Answer = MessageBoxResult.No;
            var editorAnswer = new TaskCompletionSource<bool>();
            rig.App.LanguageEditorAsk = _ => editorAnswer.Task;
            Check.True(rig.App.RestartForLanguage(null), null);
            rig.StartRecording();
            editorAnswer.SetResult(true);
            ScreenshotUploadTests.Pump(() => !rig.App.ImportInProgress, "a no to the recording question keeps Clink running");
            Check.Equal(1, rig.Asked.Count, null);
            Check.Equal(0, rig.Started.Count, null);
            Check.False((bool)Priv(rig.App, "_quitAsking"), null);
        }

        // A recording running before the editor is asked about does not get its question
        // twice.
        using (var rig = new Rig())
        {
            // Here the recording is already running, so the recording question is asked inside
            // RestartForLanguage before the editor.
            rig.StartRecording();
            var editorAnswer = new TaskCompletionSource<bool>();
            rig.App.LanguageEditorAsk = _ => editorAnswer.Task;
            Check.True(rig.App.RestartForLanguage(null), null);
            // One question so far: the recording question came before the editor was asked.
            Check.Equal(1, rig.Asked.Count, "asked first");
            editorAnswer.SetResult(true);
            ScreenshotUploadTests.Pump(() => rig.Started.Count == 1, "the restart");
            // It is not asked a second time after the editor answers.
            Check.Equal(1, rig.Asked.Count, "and not again after the editor");
        }

        // A cancelled editor question asks nothing more and starts nothing.
        using (var rig = new Rig())
        {
            var editorAnswer = new TaskCompletionSource<bool>();
            rig.App.LanguageEditorAsk = _ => editorAnswer.Task;
            Check.True(rig.App.RestartForLanguage(null), null);
            rig.StartRecording();
            editorAnswer.SetResult(false);
            ScreenshotUploadTests.Pump(() => !rig.App.ImportInProgress, "cancel");
            // After a cancelled editor question, the recording question is never reached.
            Check.Equal(0, rig.Asked.Count, null);
            Check.Equal(0, rig.Started.Count, null);
        }
    }

    [UnitTest]
    public static void The_restart_panel_shows_the_replay_buffer_sentence_and_the_hint_is_announced_in_its_own_language()
    {
        // The replay buffer warning is shown in the panel, not only as a tooltip, and
        // the hint and the picker's names carry the language they are written in.
        NeedsApp();
        using Rig rig = new();
        var w = new MainWindow();
        using (L.UseCatalogs(ThreeLanguages()))
        {
            using (L.Scope("en"))
            {
                w.FillLanguageCard(rig.S);
                SetLoaded(w);
                w.WindowsLanguages = () => ["en-US"];

                // The replay buffer note is visible text in the panel, in English here.
                Check.Equal(
                    "Restarting Clink clears the replay buffer: the moments recorded just before the restart are not kept.",
                    w.LanguageRestartNote.Text,
                    "visible text, not only a tooltip");
                Check.True(w.LanguageRestartPanel.IsAncestorOf(w.LanguageRestartNote), "in the restart panel");
                // The button's tooltip holds the same text as the note.
                Check.Equal(
                    w.LanguageRestartNote.Text,
                    (string?)w.LanguageRestartButton.ToolTip,
                    "and still the button's tooltip");

                w.LanguageCombo.SelectedItem = Item(w, "de");
                // Language is the element's XmlLanguage, which WPF uses to pick fonts and shape
                // text. It follows the language the hint is written in.
                Check.Equal("de", w.LanguageRestartHint.Language.IetfLanguageTag,
                    "the hint is shaped for the language it is written in");
                Check.Equal("de", Item(w, "de").Language.IetfLanguageTag,
                    "so is each name in the picker");
                Check.Equal("ar", Item(w, "ar").Language.IetfLanguageTag, null);

                // Polite means assistive technology announces changes to the hint without
                // interrupting.
                Check.Equal(
                    AutomationLiveSetting.Polite,
                    AutomationProperties.GetLiveSetting(w.LanguageRestartHint),
                    "a live region (the hint is set through SetLive)");
            }
        }
    }

    // ---- the archive rule is a sentence with two places in it ----

    /// <summary>
    /// The English pieces, in the order the card is read, with the two boxes spelled
    /// as their keys.
    /// </summary>
    private static readonly string[] EnglishRule =
    [
        "T:Move clips older than",
        "[days]",
        "T:days, or when the local folder exceeds",
        "[size]",
        "T:GB · whichever comes first"
    ];

    [UnitTest]
    public static void The_archive_rule_is_laid_out_as_before_in_English()
    {
        // In English the row is text, then two units of a box and the text after it,
        // with the boxes' names, widths, tips and accessible names as before, and one
        // key for the whole sentence instead of its old fragments.
        NeedsApp();
        using Rig _ = new();
        var window = new MainWindow();
        // RulePieces reads the row from the built tree, so this compares what is on screen with
        // the English layout.
        Check.Equal(EnglishRule, RulePieces(window), "the same pieces in the same order");
        var row = window.ArchiveRulesPanel;
        // The row's children are a leading TextBlock and two horizontal StackPanels, each a box
        // followed by its text.
        Check.Equal(3, row.Children.Count, "text, then two units (a box with the text after it), as before");
        Check.Equal(new Thickness(0, 0, 6, 4), ((TextBlock)row.Children[0]).Margin, null);
        var units = new[] { (StackPanel)row.Children[1], (StackPanel)row.Children[2] };
        Check.True(
            units.All(u => u.Orientation == System.Windows.Controls.Orientation.Horizontal),
            "each unit stays on one line");
        // The boxes on screen are the same instances as the named fields, so code that reads
        // ArchiveDaysBox and ArchiveGbBox still reads the visible boxes.
        Check.True(
            ReferenceEquals(units[0].Children[0], window.ArchiveDaysBox)
                && ReferenceEquals(units[1].Children[0], window.ArchiveGbBox),
            "the boxes keep their names");
        Check.Equal(new Thickness(0, 0, 6, 4), ((TextBlock)units[0].Children[1]).Margin, null);
        Check.Equal(new Thickness(0, 0, 0, 4), ((TextBlock)units[1].Children[1]).Margin, null);
        // The widths are fixed: 46 for days and 54 for gigabytes.
        Check.Equal(46d, window.ArchiveDaysBox.Width, null);
        Check.Equal(54d, window.ArchiveGbBox.Width, null);
        Check.Equal("0 = off", (string?)window.ArchiveDaysBox.ToolTip, null);
        Check.Equal("0 = off", (string?)window.ArchiveGbBox.ToolTip, null);
        Check.Equal("Days before a clip moves to the archive",
            AutomationProperties.GetName(window.ArchiveDaysBox), "the days box has its own accessible name");
        Check.Equal("Local folder limit in GB",
            AutomationProperties.GetName(window.ArchiveGbBox), "so has the size box");

        // The one key the row has, and none of its old fragments.
        const string sentence =
            "Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first";
        Check.Equal(sentence, "Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first", "the one key");
        // The English catalog is keyed by the English text, so the whole sentence must be a key.
        Check.True(L.Embedded.English.Entries.ContainsKey(sentence), "it is in the English catalog");
        string[] fragments =
        [
            "Move clips older than", "days, or when the local folder exceeds", "GB · whichever comes first"
        ];
        // No fragment of the sentence may remain a key on its own.
        foreach (var fragment in fragments)
        {
            Check.False(L.Embedded.English.Entries.ContainsKey(fragment), "the fragment \"" + fragment + "\" is gone");
        }
    }

    [UnitTest]
    public static void A_translation_can_put_the_two_boxes_in_the_order_its_language_needs()
    {
        // The row follows the sentence's order of the two places, and makes no text
        // piece where the sentence has none.
        NeedsApp();
        using Rig _ = new();
        var window = new MainWindow();

        // Here {size} comes before {days}, so the row must put the size box first.
        window.BuildArchiveRulesRow(
            "When the local folder exceeds {size} GB, or clips are older than {days} days, move them");
        // Each text piece is trimmed. " GB, or clips are older than " between the boxes becomes
        // "GB, or clips are older than".
        Check.Equal(
            new[]
            {
                "T:When the local folder exceeds", "[size]", "T:GB, or clips are older than", "[days]",
                "T:days, move them"
            },
            RulePieces(window),
            "size first, then days");
        // Leading text plus two units, the same shape as in English, only with the boxes' order
        // swapped.
        Check.Equal(3, window.ArchiveRulesPanel.Children.Count, null);

        // The sentence begins with {days}, so no leading TextBlock is made and the first child is
        // a unit.
        window.BuildArchiveRulesRow("{days} days or {size} GB");
        Check.Equal(
            ["[days]", "T:days or", "[size]", "T:GB"],
            RulePieces(window),
            "no text before the first box: none is made");
        // No text around or between the boxes, so each unit holds only its box and there are just
        // two children.
        window.BuildArchiveRulesRow("{size}{days}");
        Check.Equal(["[size]", "[days]"], RulePieces(window), "boxes only");
        Check.Equal(2, window.ArchiveRulesPanel.Children.Count, "two units");
        Check.True(
            window.ArchiveRulesPanel.IsAncestorOf(window.ArchiveDaysBox)
                && window.ArchiveRulesPanel.IsAncestorOf(window.ArchiveGbBox),
            "both boxes are in the row, once");

        // And back to the English sentence.
        window.BuildArchiveRulesRow(
            "Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first");
        Check.Equal(EnglishRule, RulePieces(window), "and back to English");
    }

    [UnitTest]
    public static void An_archive_rule_without_both_places_falls_back_to_the_English_sentence()
    {
        // A sentence without each place exactly once leaves the row in its English form.
        NeedsApp();
        using Rig _ = new();
        var window = new MainWindow();
        // Each sentence breaks the rule that each place appears exactly once: one is missing,
        // neither is there, the sentence is empty, or a place is doubled.
        foreach (var broken in new[]
        {
            "Move clips older than {days} days",
            "{size} GB only",
            "no places at all",
            "",
            "{days} {days} {size}",
            "{days} {size} {size}"
        })
        {
            // Each bad sentence rebuilds the row in its English form, so the same pieces come back
            // every time.
            window.BuildArchiveRulesRow(broken);
            Check.Equal(EnglishRule, RulePieces(window), "\"" + broken + "\"");
        }

        // With only {days}, SplitArchiveRule returns null, which is the signal to fall back to
        // English.
        Check.Equal(null, MainWindow.SplitArchiveRule("{days}"), "the splitter says so");
        // Worked example: "a {size} b {days} c" splits into "a", "b" and "c". Size comes before
        // days, so DaysFirst is false.
        var whole = MainWindow.SplitArchiveRule("a {size} b {days} c")
            ?? throw new TestFailure("a sentence with both places splits");
        Check.Equal(("a", "b", "c", false), (whole.Before, whole.Between, whole.After, whole.DaysFirst), null);
    }

    [UnitTest]
    public static void Under_the_pseudo_language_the_archive_rule_pieces_add_up_to_the_pseudo_sentence()
    {
        // The row's pieces rejoin to the framed pseudo sentence: nothing lost, nothing added.
        NeedsApp();
        using Rig _ = new();
        // The scope stays in force for the rest of the test, so the window below is built under
        // the pseudo-locale.
        using var _s = L.Scope("qps-ploc");
        var window = new MainWindow();
        // Each place is filled with its own marker, so the pseudo sentence keeps {days} and {size}
        // where the row puts its boxes.
        var sentence = L.T(
            "Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first",
            ("days", "{days}"), ("size", "{size}"));
        // Pseudo sentences are framed by "[!! " and " !!]".
        Check.True(
            sentence.StartsWith("[!! ", StringComparison.Ordinal) && sentence.EndsWith(" !!]", StringComparison.Ordinal),
            "the pseudo sentence is framed: " + sentence);
        var pieces = RulePieces(window);
        // Five pieces: text, box, text, box, text, as in English.
        Check.Equal(5, pieces.Length, string.Join(" | ", pieces));
        // The boxes turn back into their markers, and p[2..] drops the "T:" prefix of each text
        // piece. The pieces are joined with single spaces.
        var sentenceBack = string.Join(
            " ", pieces.Select(p => p == "[days]" ? "{days}" : p == "[size]" ? "{size}" : p[2..]));
        // The row trims its pieces, so whitespace is collapsed on both sides before comparing.
        Check.Equal(
            Regex.Replace(sentence, @"\s+", " "),
            Regex.Replace(sentenceBack, @"\s+", " "),
            "nothing lost, nothing added");
    }

    [UnitTest]
    public static void The_archive_rule_key_is_seen_by_the_source_scan()
    {
        // The source scan finds the key in the C#, and the XAML has no fragment of the rule.
        var root = L10nSourceScan.Root()
            ?? throw new TestFailure("Clink.csproj was not found above " + AppContext.BaseDirectory);
        // This scans MainWindow.Language.cs for "L.T(" calls and returns the keys it finds.
        var hits = L10nSourceScan.CSharp(root, ["MainWindow.Language.cs"], ["L.T("]);
        Check.True(
            hits.Any(h => h.Key == "Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first"),
            "L.T(\"Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first\") is found: " + string.Join(" | ", hits.Select(h => h.Key)));
        // The XAML is read from the project folder the scan located, not from the build output.
        var xaml = File.ReadAllText(Path.Combine(root, "MainWindow.xaml"));
        // An ordinal search for one fragment: the rule's words must now live only in the C# key.
        Check.False(xaml.Contains("days, or when the local folder exceeds", StringComparison.Ordinal),
            "the XAML has no fragment of it");
    }

    /// <summary>
    /// The pieces of the archive rule's row, in the order the card is read: each run
    /// of text as "T:" and each box as its key. Walked through the tree the window
    /// built, so the tests read what is on screen.
    /// </summary>
    private static string[] RulePieces(MainWindow w)
    {
        var pieces = new List<string>();
        // A recursive local function that appends to `pieces` in tree order.
        void Visit(UIElement e)
        {
            // TextBlocks, TextBoxes and StackPanels are handled. Any other element adds nothing.
            switch (e)
            {
                case TextBlock text:
                    pieces.Add("T:" + text.Text);
                    break;
                case TextBox box:
                    // A TextBox that is neither named box shows up as "[?]" and fails the
                    // comparison.
                    pieces.Add(ReferenceEquals(box, w.ArchiveDaysBox) ? "[days]"
                        : ReferenceEquals(box, w.ArchiveGbBox) ? "[size]" : "[?]");
                    break;
                // StackPanels are the box-and-text units, so their children are visited in order.
                case StackPanel panel:
                    foreach (UIElement child in panel.Children)
                    {
                        Visit(child);
                    }

                    break;
            }
        }

        // The row's direct children are visited in display order.
        foreach (UIElement child in w.ArchiveRulesPanel.Children)
        {
            Visit(child);
        }

        return pieces.ToArray();
    }

    /// <summary>Exercises Clink's own restart without another process.</summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// The settings the controller works with, and the object tests change before a restart.
        /// </summary>
        public readonly Settings S;

        public readonly AppController App;

        /// <summary>
        /// The texts the recording question was asked with, in order.
        /// </summary>
        public readonly List<string> Asked = [];

        /// <summary>
        /// One entry for each attempt to start a process, including attempts that then threw.
        /// </summary>
        public readonly List<ProcessStartInfo> Started = [];

        /// <summary>
        /// Each message the controller raised through its Notice event.
        /// </summary>
        public readonly List<string> Notices = [];

        /// <summary>
        /// The number of calls to ExitForRestart, which stands in for ending this process.
        /// </summary>
        public int Exits;

        /// <summary>
        /// The reply the recording question gets, Yes unless a test changes it.
        /// </summary>
        public MessageBoxResult Answer = MessageBoxResult.Yes;

        /// <summary>
        /// When set, StartProcess throws after recording the attempt, which stands for a failed
        /// start.
        /// </summary>
        public bool FailStart;

        /// <summary>
        /// The field initializer runs before the constructor body, so Dir.Path is ready for the
        /// overrides below.
        /// </summary>
        public readonly TempDir Dir = new();

        public Rig()
        {
            // DirOverride is static, so Settings.Load and every save after this use the rig's
            // folder.
            Settings.DirOverride = Dir.Path;
            // The clip index goes to the rig's folder too, where the tests read clips.json.
            ClipLibrary.IndexPathOverride = Dir.File("clips.json");
            // Settings from empty JSON start from defaults, whatever the machine's settings.json
            // holds.
            S = Settings.FromJson("{}");
            S.ClickSound = false;
            S.CaptureBorderNoticeDismissed = true;
            // The clips folder lives inside the temporary folder and is created here.
            S.ClipsFolder = Dir.File("clips");
            Directory.CreateDirectory(S.ClipsFolder);
            // The object initializer replaces starting a process, exiting and the recording
            // question with the recorders above.
            App = new AppController(S, new Updater(S))
            {
                CommandLine = ["--minimized", "--no-update"],
                ExitForRestart = () => Exits++,
                StartProcess = psi => { Started.Add(psi); if (FailStart) { throw new InvalidOperationException("no memory for another Clink"); } },
                LanguageRestartAsk = (_, text) => { Asked.Add(text); return Answer; },
            };
            // Notices are collected so tests can check what the user would be told.
            App.Notice += msg => Notices.Add(msg);
        }

        /// <summary>
        /// This sets the private _wantRecording flag, which IsManualRecording reports, without any
        /// actual capture.
        /// </summary>
        public void StartRecording() =>
            (typeof(AppController).GetField("_wantRecording", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?? throw new TestFailure("AppController._wantRecording is gone")).SetValue(App, true);

        /// <summary>
        /// Resets the static dev settings, then disposes the controller, then the temporary folder.
        /// </summary>
        public void Dispose()
        {
            AppController.InstanceSuffix = "";
            AppController.DevLanguage = null;
            App.Dispose();
            Dir.Dispose();
        }
    }
}
