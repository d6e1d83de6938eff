/*
 * Tests that the app's windows mirror correctly under the pseudo right-to-left language. Each
 * window is built inside an `L.Scope` and passed to `RtlWindows.ApplyTo`. `Tree` then walks the
 * window's logical, visual, template, tooltip and context-menu nodes, and `Check_` reports each
 * pinned surface or context menu whose direction is wrong as a finding string. The first test
 * gathers findings from every window it builds, and it also counts the windows and pinned kinds it
 * walked, so a walk that reaches nothing cannot pass. The other tests check named path and
 * sentence controls, the status dot window and a left-to-right language, and all of them need the
 * running WPF application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;
using Clink.UI.Screenshots;

namespace Clink.Tests;

/// <summary>
/// The proof for right-to-left mirroring. Under the pseudo-right-to-left language every
/// window the app builds must read right to left, while pictures, timelines, the editor
/// canvas and the monitor map stay pinned left to right.
/// </summary>
internal static class LocalizationRtlWalkerTests
{
    /// <summary>
    /// Every type under test that holds media, a timeline or any other mark that
    /// lands at a captured position.
    /// </summary>
    private static bool IsPinnedKind(DependencyObject d) =>
        d is System.Windows.Controls.Image or TimelineControl or ReplayLengthSlider or
            EditorCanvas or MonitorMap;

    /// <summary>
    /// Depth-first walk over an explicit stack that yields each node before pushing its children.
    /// Because it is lazy, templates are applied and loaded only as the caller enumerates.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        var seen = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // The logical and visual trees overlap, so one node can be pushed twice. Without this
            // check it would be yielded twice, and pinned elements would be counted and reported
            // twice.
            if (!seen.Add(node))
                continue;
            yield return node;
            if (node is FrameworkElement el)
            {
                // `ApplyTemplate` builds the template's visual children on a window that is never
                // shown, so `VisualTreeHelper` has something to return. A template that throws is
                // skipped rather than ending the whole walk.
                try { el.ApplyTemplate(); } catch { }
                // `DataTemplate`s in resources are in no tree until used. `LoadContent` makes a
                // fresh instance of each one, so elements that exist only inside templates are
                // checked too.
                foreach (var template in Templates(el.Resources))
                {
                    DependencyObject? content = null;
                    try { content = template.LoadContent(); } catch { }
                    if (content != null)
                        stack.Push(content);
                }
                // Tooltips and context menus are not children of the element in either tree, so
                // they are pushed by hand. A tooltip that is plain text is not a
                // `DependencyObject` and is skipped.
                if (el.ToolTip is DependencyObject tip)
                    stack.Push(tip);
                if (el.ContextMenu is { } menu)
                    stack.Push(menu);
            }
            foreach (var child in LogicalTreeHelper.GetChildren(node))
                if (child is DependencyObject childDependency)
                    stack.Push(childDependency);
            // `VisualTreeHelper` accepts only `Visual` or `Visual3D`, so other nodes, such as
            // content elements, go through the logical children only.
            if (node is Visual or Visual3D)
                for (int i = 0, c = VisualTreeHelper.GetChildrenCount(node); i < c; i++)
                    stack.Push(VisualTreeHelper.GetChild(node, i));
        }
    }

    /// <summary>
    /// Yields the dictionary's own `DataTemplate` values first, then recurses into each merged
    /// dictionary. Other resource kinds, `ControlTemplate`s included, are not yielded.
    /// </summary>
    private static IEnumerable<DataTemplate> Templates(ResourceDictionary resources)
    {
        foreach (var value in resources.Values)
            if (value is DataTemplate t)
                yield return t;
        foreach (ResourceDictionary merged in resources.MergedDictionaries)
            foreach (var t in Templates(merged))
                yield return t;
    }

    /// <summary>
    /// True when the flow direction is written on the element itself, by its style or
    /// triggers, or by its template. A direction that only arrived by inheritance does
    /// not count.
    /// </summary>
    private static bool SetOnTheElement(DependencyObject d)
    {
        // An `Inherited` or `Default` source counts as not pinned. For example, an `Image` with
        // `FlowDirection` set in XAML reports `Local` and returns true, while an `Image` inside a
        // right-to-left grid with nothing set reports `Inherited` and returns false.
        var source = DependencyPropertyHelper.GetValueSource(d, FrameworkElement.FlowDirectionProperty);
        return source.BaseValueSource is BaseValueSource.Style or BaseValueSource.TemplateTrigger or BaseValueSource.StyleTrigger
            or BaseValueSource.ParentTemplate or BaseValueSource.ParentTemplateTrigger or BaseValueSource.Local;
    }

    /// <summary>
    /// Returns one string per problem for the named window, or an empty list when the window
    /// mirrors correctly.
    /// </summary>
    private static List<string> Check_(string name, Window window)
    {
        var problems = new List<string>();
        // If `ApplyTo` reports that it did nothing, the later checks would only repeat that one
        // fault, so the method returns early.
        if (!RtlWindows.ApplyTo(window))
        {
            problems.Add(name + ": ApplyTo did nothing");
            return problems;
        }
        if (window.Content is not FrameworkElement root || root.FlowDirection != FlowDirection.RightToLeft)
            problems.Add(name + ": the content root is not right-to-left");
        if (window.FlowDirection != FlowDirection.LeftToRight)
            problems.Add(name + ": the window itself is not left to right (its HWND would mirror)");
        var pinned = 0;
        foreach (DependencyObject d in Tree(window))
        {
            if (IsPinnedKind(d))
            {
                pinned++;
                // The cast requires that every pinned kind is a `FrameworkElement`. Inheritance is
                // tested first, so each element yields at most one finding, e.g. "MainWindow:
                // Image#Preview inherits its direction…".
                var element = (FrameworkElement)d;
                if (!SetOnTheElement(element))
                    problems.Add(name + ": " + d.GetType().Name + (element.Name.Length > 0 ? "#" + element.Name : "") +
                        " inherits its direction instead of pinning it left to right");
                else if (element.FlowDirection != FlowDirection.LeftToRight)
                    problems.Add(name + ": " + d.GetType().Name + (element.Name.Length > 0 ? "#" + element.Name : "") + " is not left to right");
            }
            // Context menus are checked on every element, not only on pinned ones, and each must
            // read right to left.
            if (d is FrameworkElement clicked && clicked.ContextMenu is { } menu
                && menu.FlowDirection != FlowDirection.RightToLeft)
                problems.Add(name + ": the context menu of " + clicked.GetType().Name + " reads left to right");
        }
        return problems;
    }

    private static AppController NewApp()
    {
        // The loaded settings are changed before the same instance goes to both `AppController`
        // and `Updater`.
        Settings settings = Settings.Load();
        settings.CaptureBorderNoticeDismissed = true;
        return new AppController(settings, new Updater(settings));
    }

    [UnitTest]
    public static void Under_the_pseudo_right_to_left_language_every_window_is_mirrored_and_the_pinned_surfaces_stay_left_to_right()
    {
        // Throws `TestFailure` when there is no WPF application.
        if (System.Windows.Application.Current == null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");

        var found = new List<string>();
        var windows = 0;
        var pinnedSeen = 0;
        var kinds = new HashSet<string>();

        // Local function that shares the counters below. It walks each window twice, once inside
        // `Check_` and again here to count the pinned surfaces and their type names.
        void One(string name, Window w)
        {
            windows++;
            found.AddRange(Check_(name, w));
            foreach (DependencyObject d in Tree(w))
                if (IsPinnedKind(d))
                {
                    pinnedSeen++;
                    kinds.Add(d.GetType().Name);
                }
        }

        // The scopes are disposed in reverse order, so the language scope closes before the
        // controller.
        using (var app = NewApp())
        using (L.Scope("qps-plocm"))
        {
            var mainWindow = new MainWindow();
            // `Populate` is private and is called by reflection. The `!` means a renamed method
            // fails with a `NullReferenceException` rather than being skipped.
            typeof(MainWindow).GetMethod("Populate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(mainWindow, null);
            One("MainWindow", mainWindow);
            One("ArchiveWindow", new ArchiveWindow(app));
            One("ThirdPartyNoticesWindow", new ThirdPartyNoticesWindow());
            One("ClipDeleteConfirmWindow", new ClipDeleteConfirmWindow(ClipDeleter.ConfirmBodyWithTrims("Neon Drift", 2, true, false), null, 2, null));
            One("SydalorConsentWindow", new SydalorConsentWindow(SydalorConsentWindow.Mode.Consent, true, false));
            One("SydalorWelcomeWindow",
                new SydalorWelcomeWindow(new SydalorWelcomeModel(true, (_, _) => { }), "Morgan",
                    () => false));
            var entry = new ClipEntry
            {
                Path = Path.Combine(Path.GetTempPath(), "clink-l10n-nonexistent", "Neon Drift 2026-10-20 21-04-11.mp4"),
                Game = "Neon Drift", Size = 190_000_000, Duration = 90, Created = DateTime.Now,
            };
            One("ShareWindow", new ShareWindow(entry));
            One("ShareFilesWindow", new ShareFilesWindow(
                new[] { new ShareFileItem(@"\\nas\clips\x.mp4", true, 1_000, 1.0) }, false));

            One("ToastWindow", new ToastWindow(null, "info", entry, null, "Clip saved",
                "Neon Drift · 1:30 · 190 MB", TimeSpan.FromSeconds(7), false,
                null, false));
            One("InsertImagePicker", new InsertImagePicker(new InsertPickerModel(null, null, null), true));

            // Controls that are not windows are hosted in a new `Window`, so `ApplyTo` and the
            // walk have a root. The canvas sits inside a `StackPanel` because the content root
            // must be right to left while the canvas must stay left to right, and one element
            // cannot be both.
            One("EditorToolbar", new Window { Content = new EditorToolbar() });
            One("EditorCanvas", new Window
            {
                Content = new System.Windows.Controls.StackPanel { Children = { new EditorCanvas() } },
            });
        }

        // The trim window is built by the rig from `TrimShareSplitTests` and is disposed before
        // the rig.
        using (var rig = new TrimShareSplitTests.Rig(true, true))
        using (L.Scope("qps-plocm"))
        using (var one = new TrimShareSplitTests.Win(rig.Entry))
        {
            One("TrimWindow", one.Window);
        }

        // An empty expected array makes any finding fail, and the message lists every finding.
        Check.Equal(Array.Empty<string>(), found.ToArray(), "right-to-left findings");
        // `One` runs 13 times in all, 12 in the first block plus the trim window, so a smaller
        // count means a window was skipped.
        Check.True(windows >= 13, "windows walked: " + windows);
        // `"Image"` is a literal because `GetType().Name` of `System.Windows.Controls.Image` is
        // just `Image`.
        foreach (string kind in new[] { "Image", nameof(TimelineControl), nameof(ReplayLengthSlider), nameof(EditorCanvas), nameof(MonitorMap) })
            Check.True(kinds.Contains(kind), "the walk met a " + kind + " (met: " + string.Join(", ", kinds) + ")");
        // Stops a pass that came from walking too few pinned surfaces, since an empty walk raises
        // no findings.
        Check.True(pinnedSeen >= 8, "pinned surfaces walked: " + pinnedSeen);
    }

    [UnitTest]
    public static void Path_boxes_stay_left_to_right_and_translated_sentences_follow_the_direction_of_the_window()
    {
        if (System.Windows.Application.Current == null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");

        using var app = NewApp();
        using (L.Scope("qps-plocm"))
        {
            var w = new MainWindow();
            typeof(MainWindow).GetMethod("Populate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(w, null);
            // `ApplyTo` must report a change here, or the direction checks below would only see
            // unmirrored values.
            Check.True(RtlWindows.ApplyTo(w), null);

            // Path boxes are pinned left to right.
            foreach (string name in new[] { "ClipsFolderBox", "ArchivePathBox", "ScreenshotFolderBox", "CustomAppBox" })
            {
                // A missing name fails through the `!` and the cast rather than through `Check`.
                var box = (System.Windows.Controls.TextBox)w.FindName(name)!;
                Check.True(SetOnTheElement(box) && box.FlowDirection == FlowDirection.LeftToRight, name + " is pinned left to right");
            }

            // A sentence around a path is translated: it reads in the direction of the language.
            var saved = (System.Windows.Controls.TextBlock)w.FindName("SettingsDirText")!;
            // The sentence must not be pinned. Its right-to-left direction has to come from the
            // window by inheritance.
            Check.False(SetOnTheElement(saved), "\"Saved in {folder}\" is a translated sentence: not pinned");
            Check.Equal(FlowDirection.RightToLeft, saved.FlowDirection, "it reads in the direction of the window");

            // The archive window without a location shows a translated sentence, not pinned.
            var archive = new ArchiveWindow(app);
            Check.True(RtlWindows.ApplyTo(archive), null);
            var name1 = (System.Windows.Controls.TextBlock)archive.FindName("DestinationText")!;
            Check.False(SetOnTheElement(name1), "\"No archive location is set\": not pinned");
            Check.Equal(FlowDirection.RightToLeft, name1.FlowDirection, null);

            // Once a path is there, the same control is pinned left to right.
            string? saved1 = app.Settings.ArchivePath;
            // This changes the shared settings. The `finally` puts back the old value even when a
            // `Check` throws, so later code sees the original path.
            app.Settings.ArchivePath = @"D:\Clips";
            try
            {
                var withPath = new ArchiveWindow(app);
                Check.True(RtlWindows.ApplyTo(withPath), null);
                var pinned = (System.Windows.Controls.TextBlock)withPath.FindName("DestinationText")!;
                Check.True(SetOnTheElement(pinned) && pinned.FlowDirection == FlowDirection.LeftToRight, "a bare path is pinned left to right");
            }
            finally { app.Settings.ArchivePath = saved1; }
        }
    }

    [UnitTest]
    public static void The_regional_windows_stay_pinned_and_a_left_to_right_language_changes_nothing()
    {
        if (System.Windows.Application.Current == null)
            throw new TestFailure("needs the running application (run it with Clink.exe --unittest)");

        using (L.Scope("qps-plocm"))
            Check.False(RtlWindows.ApplyTo(new StatusDotWindow()), "the status dot stays pinned");

        using (L.Scope("en"))
        {
            // A left-to-right language: nothing is mirrored.
            var notices = new ThirdPartyNoticesWindow();
            Check.False(RtlWindows.ApplyTo(notices), "English: nothing to do");
            Check.Equal(FlowDirection.LeftToRight, ((FrameworkElement)notices.Content!).FlowDirection, null);
            // An identity transform means the undo glyph has no flip or other transform applied
            // under English.
            Check.True(new EditorToolbar().UndoButton.RenderTransform.Value.IsIdentity, "English: no mirrored glyph");
        }
    }
}
