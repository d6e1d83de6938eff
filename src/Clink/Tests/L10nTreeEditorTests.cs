/*
 * Checks that the screenshot editor's user-facing text goes through the catalog L, and that
 * English output is unchanged. Most tests switch L to the pseudo locale with a disposable scope
 * and clear the missing-key record. They then drive real windows, toolbars, pickers, sessions and
 * services, ask L10nTreeHarness for visible strings that are not pseudo-marked, and require
 * L.Missing to stay empty. The English-scope tests compare exact rendered strings. The log tests
 * subscribe to Log.Line to show that log lines stay English while toasts and batch notes follow
 * the user language. The last test scans the slice's source files for keys and checks each one
 * against the editor and core key sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Clink.Native;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI.Screenshots;

namespace Clink.Tests;

// The editor slice (tools, prompts and status lines, toolbar and the
// effects warning, the Insert image picker, capture failures) reaches the user
// through the catalog, and the English catalog answers with what the code said
// before.
internal static class L10nTreeEditorTests
{
    /// <summary>
    /// Predicate passed to L10nTreeHarness.Unlocalized where file names can appear; it returns true
    /// only for text ending in .png in any letter case, so "one.PNG" and "here.png" both match.
    /// </summary>
    private static bool Allow(string text) => text.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds an editor request over a blank 200 x 150 image marked as a new capture; SaveAsync
    /// finishes at once with true, so a save reports success without any further work.
    /// </summary>
    private static EditorRequest Request(string title, string hint = null) => new()
    {
        Document = DocumentState.Create(new BgraImage(200, 150)),
        Title = title,
        Hint = hint,
        IsNewCapture = true,
        Options = new ScreenshotEditorOptions(),
        SaveAsync = (_, _, _) => Task.FromResult(true),
    };

    /// <summary>
    /// Finds a named element in the logical tree below root and casts it to T. A missing name or an
    /// element of another type throws with the name, so a renamed XAML element fails the test with
    /// a readable message instead of a null reference later.
    /// </summary>
    private static T Find<T>(DependencyObject root, string name) where T : class =>
        LogicalTreeHelper.FindLogicalNode(root, name) as T
        ?? throw new InvalidOperationException("no element named " + name);

    [UnitTest]
    public static void The_editor_window_has_no_hard_coded_text_with_every_tool_selected_and_the_warnings_showing()
    {
        // The scope is disposed when the method returns. ClearMissing empties the missing-key
        // record, so the final L.Missing check sees only lookups made by this test.
        using var pseudo = L.Scope(PseudoLocale.Code);
        L.ClearMissing();

        // ShowWindows = false keeps the window off screen. The EditAsync task is only waited on in
        // the finally block, after the window is closed, so every check runs while the window is
        // open.
        var host = new EditorWindowHost { ShowWindows = false };
        // The title is itself looked up with L.T, so it shows up pseudo-marked in the scan like
        // every other text.
        var open = host.EditAsync(Request(L.T("New screenshot"), ScreenshotService.SpanHint));
        var window = host.Window;
        try
        {
            var session = window.Session;

            // Cycling over every tool rearranges the ribbon, the tooltips and the
            // observable title; all of it comes from editor.json.
            foreach (var tool in Enum.GetValues<EditorTool>())
                session.SetTool(tool);
            // Ending on Select gives the scan a fixed final tool, whatever the last member of the
            // enum is.
            session.SetTool(EditorTool.Select);

            // The result lists the visible strings of the window that are not pseudo-marked; an
            // empty array means every string came from the catalog or passed Allow.
            var clean = L10nTreeHarness.Unlocalized(window, Allow);
            Check.Equal(Array.Empty<string>(), clean.ToArray(), "the editor window at rest");

            // Past the real annotation cap: the session answers with a warning text.
            for (var i = 0; i < 50; i++)
                session.Add(new HighlightRect(0, new RectI(i % 100, i % 20, 5, 5), System.Windows.Media.Colors.Yellow));
            // The session's notice lands in StatusText. The text must be pseudo-marked and still
            // contain 50, the number of highlights added, so the count reaches the text as a
            // placeholder value and not as part of a literal.
            var status = Find<TextBlock>(window, "StatusText");
            Check.True(PseudoLocale.IsPseudo(status.Text), "the warning comes from the catalog: " + status.Text);
            Check.Contains(status.Text, "50", null);

            // The paste and file-insert refusals are set by the window, not by XAML.
            session.Clipboard = new NoPictureClipboard();
            // The clipboard never holds a picture, so the paste must fail with Ok false, and its
            // refusal must still be catalog text. Pump waits until the task has completed; the
            // label names what was awaited.
            var paste = session.PasteImageAsync(new Point(10, 10));
            ScreenshotUploadTests.Pump(() => paste.IsCompleted, "the paste");
            Check.False(paste.Result.Ok, null);
            Check.True(PseudoLocale.IsPseudo(status.Text), "the paste refusal: " + status.Text);

            // A path that does not exist makes the file insert fail the same way; the status line
            // is then overwritten with the file refusal.
            var insert = session.InsertImageFileAsync("C:\\definitely\\not\\here.png", new Point(10, 10));
            ScreenshotUploadTests.Pump(() => insert.IsCompleted, "the file insert");
            Check.False(insert.Result.Ok, null);
            Check.True(PseudoLocale.IsPseudo(status.Text), "the file refusal: " + status.Text);

            // A second scan runs after the status messages, because those texts are set by code
            // and not present when the window is at rest.
            clean = L10nTreeHarness.Unlocalized(window, Allow);
            Check.Equal(Array.Empty<string>(), clean.ToArray(), "the editor window with a status message");
            // An empty missing list means every key looked up during the test exists in the
            // English catalog.
            Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in Locales/en/editor.json");
        }
        finally
        {
            // Closing first and then pumping until the EditAsync task completes leaves no open
            // window or pending task, even when a check above has thrown.
            window.CloseApproved();
            ScreenshotUploadTests.Pump(() => open.IsCompleted, "the window to close");
        }
    }

    [UnitTest]
    public static void The_toolbar_full_and_compact_and_the_adjust_flyout_have_no_hard_coded_text()
    {
        using var pseudo = L.Scope(PseudoLocale.Code);
        L.ClearMissing();
        // The session is built directly, without a window, over a 120 x 90 image; Release in
        // finally runs whatever the checks do.
        var session = new EditorSession(DocumentState.Create(new BgraImage(120, 90)), null, null, 200);
        try
        {
            // The toolbar is attached before the zoom and tool changes so it follows the session's
            // state, and all tool-dependent texts exist before the first scan.
            var bar = new EditorToolbar();
            bar.Attach(session);
            bar.SetZoom(1.5);
            foreach (var tool in Enum.GetValues<EditorTool>())
                session.SetTool(tool);
            Check.Equal(Array.Empty<string>(), L10nTreeHarness.Unlocalized(bar).ToArray(), "the full toolbar");

            // Narrow: the same commands in an overflow menu, with the Copy split
            // button folded in; every item text comes from the catalog.
            bar.Compact = true;
            // The same toolbar instance is scanned again after switching to the compact layout, so
            // texts created only for the overflow menu are covered too.
            Check.Equal(Array.Empty<string>(), L10nTreeHarness.Unlocalized(bar).ToArray(), "the compact toolbar");

            // The sliders need an open picture (they are disabled without one).
            session.SetAdjust(new AdjustmentValues(25, -10, 40), remember: true);
            // SetAdjust with remember: true runs first so that the flyout has content; a null
            // Child would make the scan below look at nothing.
            Check.True(bar.AdjustPopup.Child != null, "the flyout exists");
            Check.Equal(Array.Empty<string>(), L10nTreeHarness.Unlocalized(bar.AdjustPopup).ToArray(), "the Adjust flyout");

            // The generic template of the tool hints: the hint text wraps the
            // key name and the key name is a marked placeholder value of the
            // catalog instead of a literal in XAML. Pseudo does not frame
            // values, so the untranslatable name is this assertion instead of
            // L10nTreeXamlTests.Value_placeholders_decide_for_the_whole_text.
            var undoTip = (string)Find<Button>(bar, "UndoButton").ToolTip;
            // The tooltip must be pseudo-marked as a whole while still containing the plain
            // "Ctrl+Z", which shows that the key name entered as a placeholder value.
            Check.True(PseudoLocale.IsPseudo(undoTip) && undoTip.Contains("Ctrl+Z"), "the key name is a placeholder value: " + undoTip);
            Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in Locales/en/editor.json");
        }
        finally
        {
            // Release runs even when a check throws.
            session.Release();
        }
    }

    /// <summary>
    /// Invokes the non-public LoadAsync through reflection and waits for its task. If the method is
    /// renamed or becomes public, GetMethod returns null and the call fails with a null reference
    /// despite the ! operator.
    /// </summary>
    private static void RunLoad(InsertImagePicker picker)
    {
        // LoadAsync is non-public; the constructor schedules it as well, the call
        // here makes the check independent of the render time.
        var load = (Task)typeof(InsertImagePicker).GetMethod(
                "LoadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(picker, null)!;
        // Pump returns once the load task has completed, so the tiles and the empty line are in
        // their final state before they are inspected.
        ScreenshotUploadTests.Pump(() => load.IsCompleted, "the picker to load");
    }

    [UnitTest]
    public static void The_insert_image_picker_has_no_hard_coded_text_with_and_without_history()
    {
        using var pseudo = L.Scope(PseudoLocale.Code);
        L.ClearMissing();

        // A model with three null arguments gives the picker no history. canPaste: true is passed
        // so that the paste option takes part in the scan.
        var empty = new InsertImagePicker(new InsertPickerModel(null, null, null), canPaste: true);
        RunLoad(empty);
        // With no history the empty line must be visible, so its text is part of what is scanned.
        Check.Equal(Visibility.Visible, Find<TextBlock>(empty, "EmptyText").Visibility,
            "no history: the empty line shows");
        Check.Equal(Array.Empty<string>(), L10nTreeHarness.Unlocalized(empty, Allow).ToArray(), "the picker without history");

        // Tiles exist, the caption frames the count and the tile name frames the file name.
        var entries = new List<ScreenshotEntry>
        {
            new() { Path = "C:\\shots\\one.png", Created = new DateTime(2026, 03, 05, 13, 30, 0), Width = 1280, Height = 720 },
            new() { Path = "C:\\shots\\two.png", Created = new DateTime(2026, 03, 06, 09, 05, 0), Width = 640, Height = 480 },
        };
        // The first delegate returns the two entries and an empty string array, the second answers
        // true for every entry, and the third returns null; the test expects both entries to
        // become tiles.
        var picker = new InsertPickerModel(
            () => (entries, Array.Empty<string>()), _ => true, _ => null!);
        var one = new InsertImagePicker(picker);
        RunLoad(one);
        var tiles = Find<WrapPanel>(one, "Tiles");
        // Two entries give two tiles; a different count means entries were dropped or duplicated.
        Check.Equal(2, tiles.Children.Count, "a tile per recent screenshot");
        Check.Equal(Visibility.Collapsed, Find<TextBlock>(one, "EmptyText").Visibility, null);
        Check.Equal(Array.Empty<string>(), L10nTreeHarness.Unlocalized(one, Allow).ToArray(),
            "the picker with history (captions, tile names)");
        // The automation name is not visible text, so the tree scan does not cover it. It must be
        // pseudo-marked and still hold the raw file name "one.png".
        var tileName = AutomationProperties.GetName(tiles.Children[0]);
        Check.True(PseudoLocale.IsPseudo(tileName) && tileName.Contains("one.png"),
            "the tile's automation name is a template around the file name: " + tileName);
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in Locales/en/editor.json");
    }

    [UnitTest]
    public static void Texts_the_code_sets_come_from_the_catalog()
    {
        using var pseudo = L.Scope(PseudoLocale.Code);
        L.ClearMissing();

        // Texts built in code outside any window. The three Subtitle calls cover copied, clipboard
        // busy and neither. The idle text is built for 2 and 20 minutes, and the size label for a
        // 1280 x 720 rectangle.
        string[] shown =
        [
            ScreenshotService.SpanHint,
            ScreenshotService.DisabledText,
            ComposeQueue.RetryingNotice,
            ComposeQueue.GaveUpNotice,
            ImageInput.TooLarge,
            ImageInput.Unreadable,
            ScreenshotService.Subtitle(new ScreenshotEntry { Width = 1280, Height = 720 },
                new ScreenshotToastState(Copied: true, ClipboardBusy: false, BusyRetried: false)),
            ScreenshotService.Subtitle(new ScreenshotEntry { Width = 1280, Height = 720 },
                new ScreenshotToastState(Copied: false, ClipboardBusy: true, BusyRetried: false)),
            ScreenshotService.Subtitle(new ScreenshotEntry { Width = 1280, Height = 720 },
                new ScreenshotToastState(Copied: false, ClipboardBusy: false, BusyRetried: false)),
            RegionOverlayPicker.IdleCancelledText(TimeSpan.FromMinutes(2)),
            RegionOverlayPicker.IdleCancelledText(TimeSpan.FromMinutes(20)),
            SelectionMath.SizeLabel(new RectI(5, 5, 1280, 720)),
            EffectsWarning(),
        ];
        // Each text must carry the pseudo marking; a plain English string here was built without
        // the catalog.
        foreach (var text in shown)
            Check.True(PseudoLocale.IsPseudo(text), "not from the catalog: " + text);
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in Locales/en/editor.json");
    }

    /// <summary>
    /// Adds 50 highlight rectangles to a fresh session and returns the first text raised by Notice.
    /// The rectangles are 5 x 5 at (i % 100, i % 20) inside the 200 x 150 image; for example, i =
    /// 23 gives (23, 3).
    /// </summary>
    private static string EffectsWarning()
    {
        var session = new EditorSession(DocumentState.Create(new BgraImage(200, 150)), null, null, 200);
        try
        {
            string? warning = null;
            // ??= keeps only the first notice, so later notices raised by further adds cannot
            // replace the warning being checked.
            session.Notice += text => warning ??= text;
            for (var i = 0; i < 50; i++)
                session.Add(new HighlightRect(0, new RectI(i % 100, i % 20, 5, 5), System.Windows.Media.Colors.Yellow));
            // No notice at all after 50 adds throws, so both callers fail instead of comparing
            // against null.
            return warning ?? throw new InvalidOperationException("the session raised no warning");
        }
        finally
        {
            session.Release();
        }
    }

    [UnitTest]
    public static void The_after_capture_choices_stay_english_catalog_keys_for_the_settings_tab_to_translate()
    {
        using var pseudo = L.Scope(PseudoLocale.Code);
        // The labels and hints are read under the pseudo scope but must stay plain English,
        // because they are keys that another view translates.
        var choices = ScreenshotModes.Choices;
        // The keys the settings view looks up; translated over there.
        Check.Equal(["Save only", "Open editor", "Edit on screen"], choices.Select(c => c.Label).ToArray(), null);
        Check.True(choices.All(c => !PseudoLocale.IsPseudo(c.Label) && !PseudoLocale.IsPseudo(c.Hint)), "untranslated keys");
        // Only the hints of the first two choices are compared word for word; the third is covered
        // by the key check above.
        Check.Equal("Save the picture at once; the notification has an Edit button", choices[0].Hint, null);
        Check.Equal("Open the editor on the picture first; Done saves it", choices[1].Hint, null);
    }

    [UnitTest]
    public static void The_english_texts_of_the_editor_are_what_they_were()
    {
        // Every expected string below is exact English output, so a change to the English catalog
        // shows up as a failed comparison.
        using var english = L.Scope("en");
        L.ClearMissing();

        // Templates take named values as tuples. Numbers are rounded or formatted with
        // L.FormatCulture before they are passed; for example, 2.5 with "0.##" becomes "2.5", and
        // then "2.5x".
        Check.Equal("Undo (Ctrl+Z)", L.T("Undo ({keys})", ("keys", L.Ltr("Ctrl+Z"))), null);
        Check.Equal("4 px", L.T("unit|{n} px", ("n", Math.Round(4d))), null);
        Check.Equal("2.5x", L.T("factor|{n}x", ("n", 2.5.ToString("0.##", L.FormatCulture))), null);
        Check.Equal("100%", L.T("unit|{n}%", ("n", Math.Round(100d))), null);

        // The size label uses only the width and height; the offset (5, 5) does not appear in
        // "1280 x 720".
        Check.Equal("1280 x 720", SelectionMath.SizeLabel(new RectI(5, 5, 1280, 720)), null);
        Check.Equal("1280 x 720 · copied to clipboard",
            ScreenshotService.Subtitle(new ScreenshotEntry { Width = 1280, Height = 720 },
                new ScreenshotToastState(Copied: true, ClipboardBusy: false, BusyRetried: false)), null);
        Check.Equal("1280 x 720 · clipboard busy, not copied",
            ScreenshotService.Subtitle(new ScreenshotEntry { Width = 1280, Height = 720 },
                new ScreenshotToastState(Copied: false, ClipboardBusy: true, BusyRetried: false)), null);
        Check.Equal("1280 x 720",
            ScreenshotService.Subtitle(new ScreenshotEntry { Width = 1280, Height = 720 },
                new ScreenshotToastState(Copied: false, ClipboardBusy: false, BusyRetried: false)), null);

        // Text before the bar is a context. English output is only the part after it, so
        // "pixelate|Block" gives "Block", just as "unit|{n} px" gave "4 px" above.
        Check.Equal("Block", L.T("pixelate|Block"), null);
        Check.Equal("Dim", L.T("spotlight|Dim"), null);
        Check.Equal("Fit", L.T("zoom|Fit"), null);
        Check.Equal("Source", L.T("magnify|Source"), null);
        Check.Equal("Blur", L.T("spotlight|Blur"), null);
        Check.Equal("Outline", L.T("magnify|Outline"), null);

        // The English warning names the count of 50 effects added by EffectsWarning.
        Check.Equal("50 effects on this picture: more of them make editing slower. Consider flattening by saving and reopening.", EffectsWarning(), null);

        // Together with the 1-minute case, these lines check both the singular and the plural
        // English wording of the idle text.
        Check.Equal("Screenshot cancelled after 2 minutes without input",
            RegionOverlayPicker.IdleCancelledText(TimeSpan.FromMinutes(2)), null);
        Check.Equal("Screenshot cancelled after 20 minutes without input",
            RegionOverlayPicker.IdleCancelledText(TimeSpan.FromMinutes(20)), null);
        Check.Equal("Screenshot cancelled after 1 minute without input",
            RegionOverlayPicker.IdleCancelledText(TimeSpan.FromMinutes(1)), null);

        // L.Bytes renders 2,100,000 bytes as "2.1 MB" and 1,000,000 as "1 MB", that is, in units
        // of 1,000,000 bytes.
        Check.Equal("Saved locally. The picture is 2.1 MB, over your Sydalor upload limit of 1 MB.",
            L.T("Saved locally. The picture is {size}, over your Sydalor upload limit of {limit}.",
                ("size", L.Bytes(2_100_000)), ("limit", L.Bytes(1_000_000))), null);
        // The file name passes through L.Ltr and comes out unchanged in the English text.
        Check.Equal("Insert one.png", L.T("Insert {name}", ("name", L.Ltr("one.png"))), null);
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), null);
    }

    [UnitTest]
    public static void The_english_texts_of_the_file_check_before_an_upload_are_what_they_were()
    {
        using var english = L.Scope("en");
        L.ClearMissing();
        // TempDir is disposed at the end of the method; the file holds 100 zero bytes, which is
        // the size the entries below compare against.
        using var directory = new TempDir();
        var file = directory.File("one.png");
        File.WriteAllBytes(file, new byte[100]);

        // For a path that does not exist, the result has three forms: a lowercase clause for the
        // log, a full toast sentence built around that clause, and a capitalized line for a batch.
        var missing = ScreenshotService.ChangedSinceSaved(new ScreenshotEntry { Path = directory.File("none.png"), Size = 100 });
        Check.Equal("the file is gone", missing.Log, null);
        Check.Equal("Saved locally, but it was not uploaded: the file is gone.", missing.Toast, null);
        Check.Equal("The file is gone", missing.Batch.English, null);

        // The entry records 50 bytes but the file has 100, so the file counts as changed.
        var changed = ScreenshotService.ChangedSinceSaved(new ScreenshotEntry { Path = file, Size = 50 });
        Check.Equal("the file changed after it was saved", changed.Log, null);
        Check.Equal("Saved locally, but it was not uploaded: the file changed after it was saved.", changed.Toast, null);
        Check.Equal("The file changed after it was saved", changed.Batch.English, null);

        // The path exists and the size matches, so the check returns null, meaning no problem.
        Check.True(ScreenshotService.ChangedSinceSaved(new ScreenshotEntry { Path = file, Size = 100 }) == null, "an untouched file passes");
        // The second argument stands in for the file check and throws; the exception message
        // appears in parentheses in all three forms.
        var locked = ScreenshotService.ChangedSinceSaved(new ScreenshotEntry { Path = file, Size = 100 }, _ => throw new IOException("disk on fire"));
        Check.Equal("the file could not be checked (disk on fire)", locked.Log, null);
        Check.Equal("Saved locally, but it was not uploaded: the file could not be checked (disk on fire).", locked.Toast, null);
        Check.Equal("The file could not be checked (disk on fire)", locked.Batch.English, null);
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in Locales/en/editor.json");
    }

    [UnitTest]
    public static void A_changed_file_is_reported_in_the_user_language_in_the_toast_and_the_batch_line_and_in_english_in_the_log()
    {
        using var pseudo = L.Scope(PseudoLocale.Code);
        L.ClearMissing();
        using var directory = new TempDir();
        // The rig is built with premium: true, and Capture saves one picture. Appending "x" makes
        // the file one byte longer than the saved entry, so the check before upload refuses it.
        var rig = ScreenshotUploadTests.Make(directory, premium: true);
        ScreenshotUploadTests.Capture(rig);
        var saved = rig.Toasts.LastEntry;
        File.AppendAllText(saved.Path, "x");

        string? batchText = null, batchEnglish = null;
        var lines = new List<string>();
        // The list is only touched under its own lock, both here and when it is read after the
        // uploads.
        void Collect(string line)
        {
            lock (lines)
                lines.Add(line);
        }

        // The handler is removed in finally, so later tests do not keep adding to this list.
        Log.Line += Collect;
        try
        {
            // The first call is the single upload and the second is the batch form
            // (canContinueSydalor: true). Each logs one skip line, so two are expected.
            var one = rig.Service.UploadAsync(saved, manual: true, batchSize: null, ConsentContext.ScreenshotUploadManual, canContinueSydalor: false);
            ScreenshotUploadTests.Pump(() => one.IsCompleted, "the check");
            // onNote captures both the shown and the English form of the batch note, for the
            // checks after the uploads.
            var batch = rig.Service.UploadAsync(saved, manual: true, batchSize: null, ConsentContext.ScreenshotUploadManual, canContinueSydalor: true,
                onNote: note =>
                {
                    batchText = note.Shown;
                    batchEnglish = note.English;
                });
            ScreenshotUploadTests.Pump(() => batch.IsCompleted, "the batch check");
        }
        finally
        {
            Log.Line -= Collect;
        }

        // Both uploads stop at the file check, so the rig records no call.
        Check.Equal(0, rig.Calls.Count, "nothing was sent");
        Check.True(PseudoLocale.IsPseudo(rig.Toasts.LastProblemText), "the toast text: " + rig.Toasts.LastProblemText);
        Check.True(batchText != null && PseudoLocale.IsPseudo(batchText), "the batch line: " + batchText);
        Check.Equal("The file changed after it was saved", batchEnglish, "the batch note keeps an English form for a log");
        string[] skipped;
        lock (lines)
            skipped = lines.Where(l => l.Contains("upload skipped for", StringComparison.Ordinal)).ToArray();
        // Each of the two uploads logs one skip line; a different count means a skip was logged
        // twice or not at all.
        Check.Equal(2, skipped.Length, null);
        // Every skip line must end with the English clause and carry no pseudo marking, although
        // the scope is pseudo.
        Check.True(skipped.All(l => l.EndsWith(": the file changed after it was saved", StringComparison.Ordinal) && !PseudoLocale.IsPseudo(l)),
            "the log stays English: " + string.Join(" | ", skipped));
        Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in Locales/en/editor.json");
    }

    // A single small monitor that no source handles.
    private static readonly MonitorInfo Display1 = new(0, @"\\.\DISPLAY1", "", 0, 0, 64, 48, true, false, 80f, 0f, "");

    // A clipboard that never holds a picture.
    private sealed class NoPictureClipboard : IImageClipboard
    {
        /// <summary>
        /// Reports neither an image nor an error.
        /// </summary>
        public BgraImage GetImage(out string error)
        {
            error = null;
            return null;
        }
    }

    // A screen source that never matches, so every capture has no source.
    private sealed class NobodyHandles : IScreenshotSource
    {
        public string Name => "none";
        public bool Handles(MonitorInfo monitor) => false;
        /// <summary>
        /// Capture throws if it is ever reached, which would surface as a different exception type
        /// in the tests.
        /// </summary>
        public FrozenMonitor Capture(MonitorInfo monitor) => throw new InvalidOperationException("not called");
    }

    [UnitTest]
    public static void Capture_failures_keep_an_english_message_for_the_log_and_give_the_user_text_in_the_user_language()
    {
        // A monitor with zero width and height, which GdiScreenshotSource rejects with the 0 x 0
        // message below.
        var broken = new MonitorInfo(0, @"\\.\DISPLAY1", "", 0, 0, 0, 0, true, false, 80f, 0f, "");
        // The same cases run under English and under pseudo, and the missing-key record is cleared
        // for each pass.
        foreach (var scope in new[] { "en", PseudoLocale.Code })
        {
            using var pseudo = L.Scope(scope);
            var localized = scope != "en";
            L.ClearMissing();

            // Each case pairs a failing capture with the English message its exception must carry:
            // a zero-size monitor, an empty monitor list, and a monitor no source handles.
            var cases = new[]
            {
                (Capture: new Func<Exception>(() => Catch(() => new GdiScreenshotSource().Capture(broken))),
                    English: "DISPLAY1 has an unusable size (0 x 0)"),
                (Capture: new Func<Exception>(() => Catch(() => FrozenDesktop.CaptureAll([], [new NobodyHandles()]))), English: "No monitor was found"),
                (Capture: new Func<Exception>(() => Catch(() => FrozenDesktop.CaptureAll([Display1], [new NobodyHandles()]))), English: "No screenshot source handles DISPLAY1"),
            };
            foreach (var (capture, english) in cases)
            {
                // If nothing is thrown, Catch returns null, the cast succeeds, and the next line
                // fails on a null reference.
                var thrown = (ScreenshotCaptureException)capture();
                Check.Equal(english, thrown.Message, "the log message is English under " + scope);
                // Message stays English in both scopes. UserText equals it under English and is
                // catalog text under pseudo.
                if (localized)
                    Check.True(PseudoLocale.IsPseudo(thrown.UserText), "the user text comes from the catalog: " + thrown.UserText);
                else
                    Check.Equal(english, thrown.UserText, "English user text = today's toast text");
            }

            Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every text is in Locales/en/editor.json");
        }

        // The exception without user text is what every other capture error says.
        Check.Equal("plain", new ScreenshotCaptureException("plain").UserText, null);

        // A detail value passed into the template keeps its plain form inside the pseudo-marked
        // text.
        using (L.Scope(PseudoLocale.Code))
        {
            var gdi = L.T("The screen could not be read ({detail})", ("detail", "GetDC failed"));
            Check.True(PseudoLocale.IsPseudo(gdi) && gdi.Contains("GetDC failed"), gdi);
        }
    }

    /// <summary>
    /// Returns the exception that the action throws, or null when it completes normally.
    /// </summary>
    private static Exception Catch(Action action)
    {
        try
        {
            action();
            return null!;
        }
        catch (Exception e)
        {
            return e;
        }
    }

    [UnitTest]
    public static void The_screenshot_not_taken_toast_shows_the_user_text_and_the_log_the_english_message()
    {
        // The list is shared by both passes and cleared at the start of each one, so the count of
        // 1 below is per scope.
        var lines = new List<string>();
        void Collect(string line)
        {
            lock (lines)
                lines.Add(line);
        }

        foreach (var scope in new[] { "en", PseudoLocale.Code })
        {
            using var pseudo = L.Scope(scope);
            using var directory = new TempDir();
            var rig = ScreenshotUploadTests.Make(directory, true, true);
            // The service gets only NobodyHandles and a monitor list holding Display1, so the
            // region capture fails with "No screenshot source handles DISPLAY1".
            var service = new ScreenshotService(rig.Settings, rig.Toasts, new ScreenshotUploadTests.OnePicker(), () => null, () => null!,
                [new NobodyHandles()], () => [Display1]);

            lock (lines)
                lines.Clear();
            Log.Line += Collect;
            try
            {
                var task = service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
                // Pump waits until the capture task completes, so the toast and log line exist
                // before the checks.
                ScreenshotUploadTests.Pump(() => task.IsCompleted, "the failed capture");
            }
            finally
            {
                Log.Line -= Collect;
            }

            // Exactly one toast per scope: under English its body is the English message, under
            // pseudo it is catalog text.
            Check.Equal(1, rig.Toasts.Shown.Count, "one toast under " + scope);
            if (scope == "en")
                Check.Equal("No screenshot source handles DISPLAY1", rig.Toasts.LastProblemText, null);
            else
                Check.True(PseudoLocale.IsPseudo(rig.Toasts.LastProblemText), "the toast body: " + rig.Toasts.LastProblemText);

            string[] problem;
            lock (lines)
                problem = lines.Where(l => l.Contains("No screenshot source handles", StringComparison.Ordinal)).ToArray();
            Check.Equal(1, problem.Length, null);
            // The single log line ends with the English message after a "screenshot: " prefix and
            // has no pseudo marking in either scope.
            Check.True(problem[0].EndsWith("screenshot: No screenshot source handles DISPLAY1", StringComparison.Ordinal) && !PseudoLocale.IsPseudo(problem[0]), "the log stays English: " + problem[0]);
        }
    }

    [UnitTest]
    public static void Every_key_in_the_slice_sources_is_in_editor_or_core_json()
    {
        var root = L10nSourceScan.Root();
        // Without a source root the test returns early and reports no failure.
        if (root == null) return;
        var editor = L10nSourceScan.AreaKeys(root, "editor");
        var core = L10nSourceScan.AreaKeys(root, "core");

        var missing = new List<string>();
        // Keys are collected from calls that begin with the listed prefixes in the named C# files,
        // and from the named XAML files below.
        var found = L10nSourceScan.CSharp(root, files: [
                "Screenshots\\Editing\\ComposeQueue.cs", "Screenshots\\Editing\\ImageInput.cs",
                "Screenshots\\ScreenshotService.cs", "Screenshots\\Sources\\GdiScreenshotSource.cs",
                "Screenshots\\Sources\\FrozenDesktop.cs", "Screenshots\\Geometry\\SelectionMath.cs",
                "UI\\Screenshots\\EditorCanvas.cs", "UI\\Screenshots\\EditorSession.cs",
                "UI\\Screenshots\\EditorToolbar.xaml.cs", "UI\\Screenshots\\InsertImagePicker.xaml.cs",
                "UI\\Screenshots\\RegionOverlayWindow.xaml.cs", "UI\\Screenshots\\ScreenshotEditorWindow.xaml.cs"
            ], callers: ["L.T(", "L.Plural(", "Tip(", "Note.Of("]);
        found.AddRange(L10nSourceScan.Xaml(root, files: [
                "UI\\Screenshots\\EditorToolbar.xaml", "UI\\Screenshots\\InsertImagePicker.xaml",
                "UI\\Screenshots\\RegionOverlayWindow.xaml", "UI\\Screenshots\\ScreenshotEditorWindow.xaml"
            ]));
        // A key passes if it is in either key set; every other key is recorded with its file for
        // the failure message.
        foreach (var hit in found)
            if (!editor.Contains(hit.Key) && !core.Contains(hit.Key))
                missing.Add(hit.File + ": " + hit.Key);

        // Requiring more than 150 hits makes the test fail when the scan finds too few keys,
        // instead of passing with nothing to check.
        Check.True(found.Count > 150, "found the keys of the slice's sources: " + found.Count);
        Check.Equal(Array.Empty<string>(), missing.ToArray(), "keys missing from editor.json / core.json");
    }
}
