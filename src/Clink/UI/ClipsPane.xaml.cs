/*
 * Shows a library of clips, at a Local and a Shared level, and of screenshots, and runs both
 * single-row actions and bulk actions on a selection. Refresh is the entry point. It restores the
 * saved feature and level once, syncs the toggle buttons, and then rebuilds either the clip rows
 * from App.Library entries or the screenshot rows from an async load. Row objects are reused by
 * entry or by path, so containers, thumbnails and selection survive a rebuild. Each feature keeps
 * its own selection, and a change to either pushes check marks onto the rows and rebuilds the
 * selection bar through ApplySelection and UpdateBar. Background work (thumbnail loads, file
 * probes, bulk saves and uploads) reports back through the Dispatcher, and generation counters or
 * a finished flag drop stale results. Row flags IsUploading, IsSaving and IsDeleting keep single
 * actions and bulk actions from running on the same row at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clink.Screenshots;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink.UI;

public partial class ClipsPane : UserControl
{
    /// <summary>
    /// Read afresh from AppController.Instance on every use; handlers and Refresh check it for null
    /// and return, so nothing here runs before the controller exists.
    /// </summary>
    static AppController App => AppController.Instance;

    /// <summary>
    /// Two independent selections: _clipSel covers both clip levels and takes its order from
    /// VisibleClips, while _shotSel takes its order from _shots.
    /// </summary>
    readonly LibrarySelection<ClipRow> _clipSel = new();
    /// <summary>
    /// Each selection raises Changed, which the constructor routes to ApplySelection.
    /// </summary>
    readonly LibrarySelection<ScreenshotRow> _shotSel = new();

    /// <summary>What the selection bar is doing right now.</summary>
    enum BarBusy { None, Working, Saving, Uploading }
    /// <summary>
    /// Gates the bulk actions: each bulk method returns at once unless this is None. Working only
    /// disables the bar's buttons, while Saving and Uploading replace them with a single Cancel
    /// button.
    /// </summary>
    BarBusy _busy;

    /// <summary>What a probe found for a clip's file.</summary>
    enum FileState { Present, Missing, Offline }

    /// <summary>
    /// Every button the bar now holds, paired with the enabled state it was built with, so
    /// UpdateBar can disable all of them while Working and later restore each one's own state.
    /// </summary>
    readonly List<(Button Button, bool Enabled)> _barButtons = [];
    /// <summary>
    /// Key of the bar that was last built; it is set to null when the bar hides, so the next time
    /// the bar shows it is always rebuilt.
    /// </summary>
    string _barSignature;

    // The cancel for the save in progress; null outside one.
    CancellationTokenSource _saveCts;

    // The cancel for the upload in progress; null outside one, only while the cancel button is shown.
    CancellationTokenSource _uploadCts;

    // True once a cancel was asked for, so a second cannot go out.
    bool _uploadStopping;

    /// <summary>
    /// Raised by Trim_Click only after EnsureFileAsync confirmed that the file is reachable.
    /// </summary>
    internal event Action<ClipEntry> TrimRequested;
    /// <summary>
    /// PlayAsync uses this when a handler is attached; with no handler it opens the file through
    /// the shell.
    /// </summary>
    internal event Action<ClipEntry> PlayRequested;
    /// <summary>
    /// Raised after the person switches feature or level, before the Refresh that shows the change.
    /// </summary>
    internal event System.Action ViewChanged;

    /// <summary>
    /// Items of the three lists: _local is synced in place by ClipGrouping.SyncRows, while _shared
    /// and _shots are swapped whole through Replace.
    /// </summary>
    readonly ObservableCollection<ClipRow> _local = [];
    readonly ObservableCollection<ClipRow> _shared = [];
    readonly ObservableCollection<ScreenshotRow> _shots = [];

    /// <summary>The latest scan of the screenshots folders, newest first.</summary>
    List<ScreenshotItem> _shotItems = [];

    /// <summary>
    /// Created together by HookShots and replaced whenever App.Screenshots hands back a different
    /// service instance.
    /// </summary>
    ScreenshotListModel _shotModel;
    /// <summary>
    /// Compared by reference in HookShots to tell whether the service changed.
    /// </summary>
    ScreenshotService _shotService;
    /// <summary>
    /// Screenshot rows by file path, ignoring case, so a reload updates the existing rows instead
    /// of making new ones and losing their thumbnails and selection.
    /// </summary>
    readonly Dictionary<string, ScreenshotRow> _shotRows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Consumed one row at a time by ThumbnailLoopAsync; _thumbLoop below is true while that loop
    /// runs, so QueueThumbnails never starts a second one.
    /// </summary>
    readonly Queue<ScreenshotRow> _thumbQueue = new();

    /// <summary>Invalidates screenshot loads so an old one cannot paint over a newer one.</summary>
    int _shotGen;
    /// <summary>
    /// Cleared in the loop's finally, so a throw inside the loop still lets the next
    /// QueueThumbnails call start it again.
    /// </summary>
    bool _thumbLoop;
    /// <summary>
    /// False until the first screenshot load completes; until then RefreshShots shows a blank list
    /// with the empty text hidden instead of applying an empty _shotItems.
    /// </summary>
    bool _shotsLoaded;

    // The clip rows of the library, by entry.
    readonly Dictionary<ClipEntry, ClipRow> _rows = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Archive directories last found unreachable, with the UTC time. It is concurrent because
    /// Probe writes it from thread-pool work such as LoadThumbnails and EnsureFileAsync.
    /// </summary>
    readonly ConcurrentDictionary<string, DateTime> _offlineDirs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// How long Probe trusts an offline mark before it asks the disk again; ArchiveIsBack drops
    /// every mark early.
    /// </summary>
    static readonly TimeSpan OfflineRetry = TimeSpan.FromSeconds(30);

    // What Clips Local is showing as parent rows before the trims filter; screenshots do not use this.
    List<ClipRow> _localAll = [];

    // Which trim groups the person has opened, by parent key, so a refresh can leave each one where it is.
    readonly HashSet<string> _seenClips = ClipGrouping.NewExpanded();
    /// <summary>
    /// Keys of the trim groups that are open now; Trims_Changed adds and removes keys, and
    /// LocalView reads them.
    /// </summary>
    readonly HashSet<string> _expandedClips = ClipGrouping.NewExpanded();

    // What each row showed last time, by reference.
    readonly Dictionary<ClipRow, string> _lastClipKeys = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The person's choice of feature. Feature can differ from it when Settings switch that feature
    /// off.
    /// </summary>
    LibraryFeature _wantedFeature;
    /// <summary>
    /// The level, which clips and screenshots share; ShowList, VisibleClips and
    /// ScreenshotListModel.Pick all read it.
    /// </summary>
    LibraryLevel _level;
    /// <summary>
    /// Makes RestoreState read the saved feature and level only on the first Refresh, so later
    /// refreshes keep what the person picked since.
    /// </summary>
    bool _stateRestored;
    /// <summary>
    /// True while SyncSwitches sets IsChecked on the toggles, so Feature_Checked, Level_Checked and
    /// Trimmed_Changed ignore changes that the code made itself.
    /// </summary>
    bool _syncing;
    /// <summary>
    /// State of the trimmed-only chip; LibraryView.TrimmedOnly decides whether it applies to the
    /// current feature.
    /// </summary>
    bool _trimmedChip;
    /// <summary>
    /// Generation for clip thumbnail loads. Each LoadThumbnails call and each hide increments it,
    /// and a running background loop stops when it sees a newer value.
    /// </summary>
    int _refreshGen;
    /// <summary>
    /// False only until the first RefreshClips, whose call to TakeNewTrimParents is flagged as the
    /// seeding pass.
    /// </summary>
    bool _clipsSeeded;

    // The row pressed on mouse-down, so a drag that slides off does not count as a click.
    object _pressed;

    /// <summary>
    /// Binds the lists to their collections, hooks both selections, and sets up the mouse and
    /// visibility handlers.
    /// </summary>
    public ClipsPane()
    {
        InitializeComponent();
        // The tooltip names the Esc shortcut that OnPreviewKeyDown handles.
        SelectClearButton.ToolTip = L.T("Clear selection ({keys})", ("keys", L.Ltr("Esc")));
        ClipLocalList.ItemsSource = _local;
        ClipSharedList.ItemsSource = _shared;
        ShotList.ItemsSource = _shots;
        _clipSel.Changed += ApplySelection;
        _shotSel.Changed += ApplySelection;
        // Registered with handledEventsToo, so a left release anywhere in the pane clears the
        // pressed row even when a child control already handled the release.
        AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => _pressed = null), true);
        // This tunnelling handler runs on the pane before the row's own down handler, so every
        // press starts with no pressed row and Row_Down or Shot_Down then records the new one.
        PreviewMouseLeftButtonDown += (_, _) => _pressed = null;
        MouseLeave += (_, _) => _pressed = null;
        // On show, Refresh is posted rather than run at once, and IsVisible is checked again in
        // case the pane was hidden before the post ran.
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsVisible) Refresh();
                });
                return;
            }
            // On hide, moving the generation on makes a clip thumbnail loop that is still running
            // stop at its next row.
            _refreshGen++;
        };
    }

    /// <summary>
    /// Only save and upload count here; Working does not, so Clear and Esc still work during a
    /// share-files check or a delete.
    /// </summary>
    bool LongRunning => _busy is BarBusy.Saving or BarBusy.Uploading;

    /// <summary>What the list under the current level is, in display order; selection and Select all use that order.</summary>
    IReadOnlyList<ClipRow> VisibleClips => _level == LibraryLevel.Shared ? _shared : _local;

    /// <summary>
    /// True when screenshots are the feature shown, after the settings fallback, not just the
    /// feature that was asked for.
    /// </summary>
    bool OnShots => Feature == LibraryFeature.Screenshots;

    /// <summary>The feature shown; a switch off under Settings still shows, so they cannot lock themselves out.</summary>
    internal LibraryFeature Feature =>
        LibraryView.Fallback(_wantedFeature, App.Settings.ClipsEnabled, App.Settings.ScreenshotsEnabled);

    internal LibraryFeature WantedFeature => _wantedFeature;
    internal LibraryLevel Level => _level;

    /// <summary>
    /// Empties both selections and then pushes the empty state onto every row and the bar.
    /// </summary>
    void ClearSelections()
    {
        _clipSel.Clear();
        _shotSel.Clear();
        ApplySelection();
    }

    /// <summary>
    /// Drops selected rows that are no longer in their list. It runs at the end of every rebuild,
    /// so a bulk action never reaches a row that has left the list.
    /// </summary>
    void PruneSelection()
    {
        _clipSel.Prune(VisibleClips);
        _shotSel.Prune(_shots);
        ApplySelection();
    }

    /// <summary>Pushes both selections onto the rows shown and refreshes the bar; called on change and on relevant refreshes.</summary>
    void ApplySelection()
    {
        // ApplySelection can be raised by the selection objects before the controller is
        // available.
        if (App == null) return;

        bool onShots = OnShots;
        //? One selection of clips and one of screenshots, and the feature decides which set is showing,
        //? because switching must not lose a selection and must not act on the hidden one.
        bool showClips = !onShots && _clipSel.Active;
        // A selection is shown only when its own feature is shown and it is active; the hidden
        // feature's rows get their flags with showShots or showClips false.
        bool showShots = onShots && _shotSel.Active;
        // Walks every known row, not only the visible list, so rows of the other level do not keep
        // stale check marks when the level changes.
        foreach (var row in _rows.Values)
            row.SetSelection(_clipSel.Contains(row), showClips);
        foreach (var row in _shotRows.Values)
            row.SetSelection(_shotSel.Contains(row), showShots);

        UpdateBar();
    }

    bool SelectionActive => OnShots ? _shotSel.Active : _clipSel.Active;

    /// <summary>
    /// Maps modifiers to a gesture: Ctrl+Shift is AddRange and Shift is Range. Ctrl alone, or any
    /// click while a selection is active, is Toggle. A plain click with no active selection returns
    /// null, and the caller then plays or edits the row instead.
    /// </summary>
    static SelectGesture? GestureFor(bool selecting)
    {
        var mods = Keyboard.Modifiers;
        bool ctrl = (mods & ModifierKeys.Control) != 0, shift = (mods & ModifierKeys.Shift) != 0;
        if (ctrl && shift) return SelectGesture.AddRange;
        if (shift) return SelectGesture.Range;
        return (ctrl || selecting) ? SelectGesture.Toggle : null;
    }

    /// <summary>One checkbox for rows of either feature; the gesture comes from the modifier keys held.</summary>
    void Select_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || App == null) return;
        // The state the person just put the box in; the selection is compared against it below.
        bool want = box.IsChecked == true;
        var mods = Keyboard.Modifiers;
        bool ctrl = (mods & ModifierKeys.Control) != 0, shift = (mods & ModifierKeys.Shift) != 0;
        // Unlike GestureFor, a bare box click is always Toggle, because the checkbox itself is a
        // selection control.
        var kind = (mods & ModifierKeys.Shift) != 0 ? (ctrl ? SelectGesture.AddRange : SelectGesture.Range) : SelectGesture.Toggle;

        bool applied;
        switch (box.DataContext)
        {
            case ClipRow clip:
                // The selection already agrees with the box, so there is nothing to apply.
                if (_clipSel.Contains(clip) == want) return;
                _clipSel.Apply(clip, kind, VisibleClips);
                // Read back after applying, because a Range or AddRange gesture can leave this
                // row's membership different from what the box was just set to.
                applied = _clipSel.Contains(clip);
                break;
            case ScreenshotRow shot:
                if (_shotSel.Contains(shot) == want) return;
                _shotSel.Apply(shot, kind, _shots);
                applied = _shotSel.Contains(shot);
                break;
            default:
                return;
        }

        //? A gesture that does not change what is shown must put the box back where it was.
        if (box.IsChecked != applied)
            box.SetCurrentValue(ToggleButton.IsCheckedProperty, applied);
    }

    /// <summary>
    /// Clear done by Esc or the Clear button. It is refused while a save or upload runs, so the
    /// rows being worked on stay selected.
    /// </summary>
    void ClearByUser()
    {
        if (LongRunning) return;
        //? Clearing what is selected must leave the keyboard somewhere sensible: in the list, or on the level buttons.
        bool wasActive = SelectBar.IsKeyboardFocusWithin || !FocusInActiveList();
        ClearSelections();
        // Posted at Input priority so it runs after the bar has collapsed and the level row has
        // come back.
        if (wasActive) _ = Dispatcher.BeginInvoke(FocusActiveList, DispatcherPriority.Input);
    }

    /// <summary>The list control the current level and feature are in, for deciding what to put focus BACK into when
    /// the keyboard is on something that is about to disappear.</summary>
    Control ActiveList => OnShots ? ShotList : _level == LibraryLevel.Shared ? ClipSharedList : ClipLocalList;

    /// <summary>
    /// True only when the focused element is visible and sits inside the list for the current
    /// feature and level.
    /// </summary>
    bool FocusInActiveList()
    {
        //? On the bar is not on the lists, so clearing while focus is there still has to move it INTO a list.
        return Keyboard.FocusedElement is UIElement current
            && current.IsVisible
            && ActiveList.IsAncestorOf(current);
    }

    void FocusActiveList()
    {
        // Focuses the first visible, enabled row checkbox in visual-tree order, which is normally
        // the top row that has been realized.
        foreach (var box in Descendants<CheckBox>(ActiveList))
            if (box.IsVisible && box.IsEnabled && box.Focusable && box.Focus()) return;
        //? A list with nothing reachable in it still has the level buttons above it.
        (_level == LibraryLevel.Shared ? SharedLevel : LocalLevel).Focus();
    }

    /// <summary>Every visual descendant of one type, walked through the visual tree.</summary>
    static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first and lazy: a parent is yielded before its children, and the tree is walked
        // only as far as the caller enumerates.
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T hit) yield return hit;
            foreach (var deeper in Descendants<T>(child)) yield return deeper;
        }
    }

    /// <summary>Changes a live region's text and, only when it is actually changing, tells assistive technology the
    /// content changed.</summary>
    static void SetLive(TextBlock tb, string text)
    {
        // Unchanged text returns early, so repeated calls with the same text never announce twice.
        if (tb.Text == text) return;
        tb.Text = text;
        //! A live region is only announced when its text changes while it is shown.
        if (text.Length == 0 || !tb.IsVisible || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
        try
        {
            // Reuses the element's existing automation peer or creates one; a null peer is
            // skipped.
            var peer = UIElementAutomationPeer.FromElement(tb) ?? UIElementAutomationPeer.CreatePeerForElement(tb);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (Exception ex)
        {
            //! A failing peer must not abort the event that changed the text.
            Log.Warn("live region: " + ex.Message);
        }
    }

    /// <summary>
    /// As a preview handler it sees keys before the focused list or checkbox does, so Esc and
    /// Ctrl+A act here first.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Handled || App == null) return;

        //? Esc clears the selection; Ctrl+A in a list selects everything in it.
        switch (e.Key)
        {
            // Esc is claimed only while there is a selection and no save or upload; otherwise it
            // stays unhandled for other handlers.
            case Key.Escape when SelectionActive && !LongRunning:
                e.Handled = true;
                ClearByUser();
                break;
            // Needs exactly Ctrl with no other modifier, and focus inside the list now shown, so
            // Ctrl+A elsewhere in the pane keeps its normal meaning.
            case Key.A when Keyboard.Modifiers == ModifierKeys.Control
                            && ActiveList.IsKeyboardFocusWithin:
                e.Handled = true;
                // Select all works on the feature shown, in display order.
                if (OnShots)
                    _shotSel.SelectAll(_shots);
                else
                    _clipSel.SelectAll(VisibleClips);
                break;
        }
    }

    void SelectClear_Click(object sender, RoutedEventArgs e) => ClearByUser();

    /// <summary>Moves the bar between idle, working and the save in progress, then rebuilds its buttons.</summary>
    void SetBusy(BarBusy busy)
    {
        _busy = busy;
        UpdateBar();
    }

    /// <summary>Shows the bar's status line at once, bypassing the idle timer that hides an idle bar's leftovers.</summary>
    void ShowStatus(string text)
    {
        // Unlike SetBarStatus, this sets no timer, so bulk progress lines stay until something
        // replaces them.
        SelectStatus.Visibility = Visibility.Visible;
        SetLive(SelectStatus, text);
    }

    /// <summary>
    /// Null or empty text hides and empties the line. Other text shows at once, and when nothing is
    /// busy it is cleared 6 seconds later, but only if that same text is still shown and nothing
    /// became busy. For example, "3 links copied" stays six seconds unless another status replaced
    /// it first.
    /// </summary>
    void SetBarStatus(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            SelectStatus.Visibility = Visibility.Collapsed;
            SelectStatus.Text = "";
            return;
        }
        ShowStatus(text);
        if (_busy != BarBusy.None) return; //? Another action is in flight; do not clear its line.
        //? Once the action is over nothing would clear this again, so the status line would linger forever.
        Task.Delay(6000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            if (SelectStatus.Text == text && _busy == BarBusy.None) SetBarStatus(null);
        }));
    }

    void UpdateBar()
    {
        // Reads the count and busy state of the feature shown; the hidden feature's selection has
        // no effect on the bar.
        bool shots = OnShots;
        int count = shots ? _shotSel.Count : _clipSel.Count;
        bool busy = LongRunning;
        // The bar and the level row take turns in the same place. When the bar hides, its
        // signature and buttons are dropped so they are always rebuilt on the next show.
        bool barVisible = BulkActions.BarVisible(count, busy);
        SelectBar.Visibility = barVisible ? Visibility.Visible : Visibility.Collapsed;
        //? The level buttons hide while there is a selection to act on; the bar stands in their place.
        LevelRow.Visibility = barVisible ? Visibility.Collapsed : Visibility.Visible;
        SelectClearButton.IsEnabled = !busy;
        if (!barVisible)
        {
            _barSignature = null;
            _barButtons.Clear();
            SetBarStatus(null); //? No selection means no valid action; its last result must not linger over the empty bar.
            return;
        }

        // A count of zero can be shown while the bar stays up during a long run; the label then
        // names the running save or upload instead of a count.
        SetLive(SelectCount, count > 0
            ? BulkActions.CountLabel(count, shots)
            : _busy == BarBusy.Uploading ? L.T("Uploading…") : L.T("Saving copies…"));

        //? How many of the selected rows have a link.
        int linked = shots
            ? _shotSel.InOrder(_shots).Count(r => r.HasLink)
            : _clipSel.InOrder(VisibleClips).Count(r => r.HasLink);

        //? Same key means same buttons.
        bool hasToken = App.HasSydalorToken;
        bool cloudOn = App.Settings.CloudSharingEnabled;
        // The key holds every input BarButtons reads, and the raw count is not one of them, so
        // selecting one more row keeps the same buttons unless a flag changes. For example, 3 of 3
        // linked becoming 4 with 3 linked turns the all-linked flag from True to False, and the
        // bar is rebuilt without Copy links.
        string signature = $"{shots}|{_level}|{hasToken}|{cloudOn}|{linked == count}|{linked > 0}|{count > BulkActions.MaxShareFiles}|{_busy == BarBusy.Saving}|{_busy == BarBusy.Uploading}";
        if (signature != _barSignature)
        {
            _barSignature = signature;
            //? True while the action buttons hold the keyboard, so the replacements can be handed it back.
            bool focusInBar = SelectActions.IsKeyboardFocusWithin;
            _barButtons.Clear();
            while (SelectActions.Children.Count > 1) SelectActions.Children.RemoveAt(1);
            // Enumerating BarButtons is what fills _barButtons, because each BarButton call
            // records itself.
            foreach (var button in BarButtons(shots, count, linked, hasToken, cloudOn)) SelectActions.Children.Add(button);
            // Posted so that focus moves only after the new buttons are in the tree and can take
            // it.
            if (focusInBar) _ = Dispatcher.BeginInvoke(OfferAccessibleButton, DispatcherPriority.Input);
        }

        // Runs on every update, not just on a rebuild, so entering or leaving Working re-enables
        // each button exactly as it was built.
        foreach (var (button, enabled) in _barButtons)
            button.IsEnabled = enabled && _busy != BarBusy.Working; //! Nothing runs twice at once.
    }

    /// <summary>The first bar button that can take the keyboard.</summary>
    void OfferAccessibleButton()
    {
        // Tries the buttons in bar order and stops at the first one that takes focus.
        foreach (var (button, _) in _barButtons)
            if (button.IsEnabled && button.Focus()) return;
    }

    /// <summary>
    /// Builds one bar button and records it in _barButtons with its own enabled state, so it should
    /// only be called while the bar is being rebuilt. The tooltip also shows on a disabled button,
    /// so the reason it is disabled, such as too many files, can still be read.
    /// </summary>
    Button BarButton(string text, Action click, string tip = null, bool enabled = true, string style = null)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(9, 5, 9, 5),
            Margin = new Thickness(0, 0, 6, 2),
            IsEnabled = enabled && _busy != BarBusy.Working,
        };
        if (style != null) button.Style = (Style)FindResource(style);
        if (tip != null)
        {
            button.ToolTip = tip;
            ToolTipService.SetShowOnDisabled(button, true);
        }
        button.Click += (_, _) => click();
        _barButtons.Add((button, enabled));
        return button;
    }

    /// <summary>
    /// A lazy sequence: nothing is built until UpdateBar enumerates it, and every yielded button
    /// has already been added to _barButtons.
    /// </summary>
    IEnumerable<Button> BarButtons(bool shots, int count, int linked, bool hasToken, bool cloudOn)
    {
        // During a save, Cancel is the only button, and it signals the token that SaveCopiesAsync
        // owns.
        if (_busy == BarBusy.Saving)
        {
            yield return BarButton(L.T("Cancel"), () => _saveCts?.Cancel(),
                L.T("Stop saving; copies already made stay"));
            yield break;
        }
        // During an upload, Cancel goes through StopUpload, which cancels at most once.
        if (_busy == BarBusy.Uploading)
        {
            yield return BarButton(L.T("Cancel"), StopUpload,
                L.T("Stop after the current upload; links already made stay"));
            yield break;
        }

        // More selected files than MaxShareFiles disables Share files and puts the limit text in
        // its tooltip.
        bool tooMany = count > BulkActions.MaxShareFiles;
        // Screenshots: Upload when offered, Share files when cloud sharing is on, Copy links when
        // every selected screenshot has a link, and Delete last.
        if (shots)
        {
            if (BulkActions.UploadOffered(hasToken, cloudOn, count, linked))
                yield return BarButton(BulkActions.UploadLabel, () => Run(UploadSelectedAsync()),
                    BulkActions.UploadTip(true), true, "AccentButton");
            if (cloudOn)
                yield return BarButton(L.T("Share files…"), () => Run(ShareFilesAsync()),
                    tooMany ? BulkActions.TooManyToShareText : L.T("Drag or copy the files into Discord, a browser or a folder"), !tooMany);
            if (linked == count)
                yield return BarButton(L.T("Copy links"), BulkCopyLinks,
                    L.T("Copy the Sydalor links, one per line"));
            yield return BarButton(L.T("Delete"), () => Run(DeleteSelectedAsync()),
                L.T("Move the selected files to the Recycle Bin"), true, "DangerTextButton");
            yield break;
        }

        // At the Shared level the bar offers only Copy links, and only when at least one selected
        // clip has a link.
        if (_level == LibraryLevel.Shared)
        {
            if (linked > 0)
                yield return BarButton(L.T("Copy links"), BulkCopyLinks,
                    L.T("Copy the Sydalor links, one per line"));
            yield break; //! Upload, save and delete work on Clips Local.
        }

        // Clips Local: BulkActions.ShareButtons decides which share buttons appear and in what
        // order, and the first one gets the accent style.
        IReadOnlyList<BulkBarButton> buttons = BulkActions.ShareButtons(hasToken, cloudOn, count, linked);
        for (int i = 0; i < buttons.Count; i++)
        {
            var (kind, label) = buttons[i];
            string style = i == 0 ? "AccentButton" : null;
            switch (kind)
            {
                // A split button is yielded as two buttons, a main half that shares the files and
                // an arrow that opens the menu of other choices.
                case BulkBarButtonKind.ShareSplit:
                    //? The two halves, side by side and joined at the middle.
                    Button arrow = null;
                    Button main = null;
                    // Reads arrow and main from the enclosing scope; both are assigned below
                    // before either button can be clicked.
                    void OpenMenu()
                    {
                        var items = BulkActions.ShareMenu(hasToken, cloudOn, count, linked, true, false);
                        if (items != null)
                            ShareMenu.OpenBulk(arrow, items, RunBarAction, null, main);
                    }
                    // Main and arrow each take their own enabled flag from SplitEnabled(count), so
                    // the arrow's menu can stay reachable when the main half is off.
                    main = BarButton(label, () => RunBarAction(BulkAction.ShareFiles),
                        tooMany ? BulkActions.TooManyToShareText : BulkActions.SplitMainTip,
                        BulkActions.SplitEnabled(count).Item1, "AccentSplitMain");
                    arrow = BarButton("▾", OpenMenu, ShareChoices.SplitArrowTip,
                        BulkActions.SplitEnabled(count).Item2, "AccentSplitArrow");
                    // The main half drops its right margin so it meets the arrow with no gap.
                    main.Margin = new Thickness(0, 0, 0, 2);
                    main.MinWidth = 52;
                    arrow.Padding = new Thickness(7, 5, 7, 5);
                    AutomationProperties.SetName(main, BulkActions.SplitMainName);
                    AutomationProperties.SetName(arrow, ShareChoices.SplitArrowName);
                    // The open-menu key on the main half opens the same menu as the arrow, so
                    // keyboard users need not tab to it.
                    main.PreviewKeyDown += (_, e) =>
                    {
                        if (!ShareMenu.IsOpenKey(e)) return;
                        e.Handled = true;
                        OpenMenu();
                    };
                    yield return main;
                    yield return arrow;
                    break;
                case BulkBarButtonKind.ShareFiles:
                    yield return BarButton(label, () => RunBarAction(BulkAction.ShareFiles),
                        tooMany ? BulkActions.TooManyToShareText : L.T("Drag or copy the files into Discord, a browser or a folder"), !tooMany, style);
                    break;
                default:
                    yield return BarButton(label, BulkCopyLinks,
                        L.T("Copy the Sydalor links, one per line"), true, style);
                    break;
            }
        }
        // Delete is always the last button for local clips, whatever the share buttons were.
        yield return BarButton(L.T("Delete"), () => Run(DeleteSelectedAsync()), L.T("Move the selected clips to the Recycle Bin"), true, "DangerTextButton");
    }

    /// <summary>Runs one of the bar's actions, always over what is selected.</summary>
    void RunBarAction(BulkAction action)
    {
        switch (action)
        {
            case BulkAction.ShareFiles:
                Run(ShareFilesAsync());
                break;
            case BulkAction.CopyLinks:
                BulkCopyLinks();
                break;
            case BulkAction.Upload:
                Run(UploadSelectedAsync());
                break;
            case BulkAction.SaveCopies:
                Run(SaveCopiesAsync());
                break;
            case BulkAction.Delete:
                Run(DeleteSelectedAsync());
                break;
        }
    }

    /// <summary>
    /// Fire-and-forget runner for bulk tasks. A fault is logged and shown on the status line, and
    /// it clears the cancel tokens and the busy state, so the bar is not left stuck in Saving or
    /// Uploading.
    /// </summary>
    async void Run(Task task)
    {
        try { await task; }
        catch (Exception ex)
        {
            Log.Error("library: bulk action", ex);
            _saveCts = null;
            _uploadCts = null; //? A fault inside a call that owns a token must not leave it standing.
            SetBusy(BarBusy.None);
            SetBarStatus(L.T("Something went wrong: {error}", ("error", ex.Message)));
        }
    }


    // The status line says how many links were copied; a "links" button that says nothing reads as broken.
    void BulkCopyLinks()
    {
        // Links are taken in display order, and the status counts only what JoinLinks actually
        // produced.
        var links = OnShots
            ? _shotSel.InOrder(_shots).Select(r => r.Link).ToList()
            : _clipSel.InOrder(VisibleClips).Select(r => r.Link).ToList();
        string joined = BulkActions.JoinLinks(links);
        // The count comes from the joined text, so for example "a\r\nb" counts as 2 and an empty
        // result counts as 0.
        int count = joined.Length == 0 ? 0 : joined.Split("\r\n").Length;
        if (count == 0) { SetBarStatus(L.T("There are no links to copy")); return; }
        App.CopyToClipboard(joined);
        SetBarStatus(L.Plural("{count} links copied", count));
    }

    /// <summary>
    /// Captures the feature at the start so the result is about what was selected even if the view
    /// changes during the await.
    /// </summary>
    async Task ShareFilesAsync()
    {
        // One bulk action at a time; a second click while another is running does nothing.
        if (_busy != BarBusy.None) return;
        bool onShots = OnShots;
        SetBusy(BarBusy.Working);
        SetBarStatus(L.T("Looking for the files…"));
        string status;
        try
        {
            int total;
            List<ShareFileItem> files;
            if (onShots)
            {
                var rows = _shotSel.InOrder(_shots);
                total = rows.Count;
                // Paths and sizes are copied before Task.Run, so the background openable check
                // reads only these copies and no row objects.
                var paths = rows.Select(r => (Path: r.Entry.Path, Size: r.Entry.Size)).ToList();
                var shots = App.Screenshots;
                files = await Task.Run(() => paths
                    .Where(p => shots.IsOpenableEntry(p.Path))
                    .Select(p => new ShareFileItem(p.Path, false, p.Size, 0))
                    .ToList());
            }
            else
            {
                var rows = _clipSel.InOrder(VisibleClips);
                total = rows.Count;
                // Clips have no disk check here; only rows that are being deleted are left out.
                files = rows
                    .Where(r => !r.IsDeleting)
                    .Select(r => new ShareFileItem(r.Entry.Path, r.Entry.IsArchived, r.Entry.Size, r.Entry.Duration))
                    .ToList();
            }

            // Math.Max keeps the total at least 1, so an empty selection still gets a zero-of-one
            // summary; the fallback text covers a null summary.
            if (files.Count == 0)
                status = BulkActions.ShareFilesSummary(0, Math.Max(total, 1)) ?? L.T("None of the files could be reached");
            else if (files.Count > BulkActions.MaxShareFiles)
                status = BulkActions.TooManyToShareText;
            else if (!App.OpenShareFilesWindow(files, onShots))
                status = AppController.ShareWindowFailedText;
            else
                status = BulkActions.ShareFilesSummary(files.Count, total);
        }
        finally
        {
            SetBusy(BarBusy.None);
        }
        SetBarStatus(status);
    }

    async Task SaveCopiesAsync()
    {
        // Saving copies exists only for Clips Local.
        if (_busy != BarBusy.None || OnShots || _level != LibraryLevel.Local) return;
        var selected = _clipSel.InOrder(VisibleClips);
        // Rows that are being deleted or uploaded are left out of the save, but they are counted
        // as busy and added back into every total shown.
        var ready = selected.Where(r => !r.IsDeleting && !r.IsUploading).ToList();
        int busyRows = selected.Count - ready.Count;
        if (ready.Count == 0)
        {
            SetBarStatus(BulkActions.SaveSummary(0, Math.Max(selected.Count, 1), null, 0, busyRows));
            return;
        }

        // The token source is disposed when the method ends; _saveCts is set to null in the
        // finally before that.
        using var cts = new CancellationTokenSource();
        _saveCts = cts;
        int total = ready.Count;
        ClipRow current = null;
        bool finished = false;

        // Called before each copy starts; false skips that row.
        bool StartRow(int i)
        {
            if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => StartRow(i));
            if (current != null)
            {
                EndSavingRow(current);
                current = null;
            }
            if (finished || i < 0 || i >= total) return false;
            var row = ready[i];
            if (row.IsUploading || row.IsSaving || row.IsDeleting || !_local.Contains(row)) return false;
            current = row;
            row.IsProblem = false;
            // IsUploading is set along with IsSaving, so single-row actions that check IsUploading
            // leave the row alone while it is being copied.
            row.IsSaving = true;
            row.IsUploading = true;
            ShowStatus(L.T("Saving {index} of {total}…", ("index", i + 1), ("total", total)));
            return true;
        }

        // Posted rather than invoked, so a progress report never blocks the save loop. Reports
        // arriving after the end, or for a row that is not the current one, are dropped.
        void Report(int i, double p) => Dispatcher.BeginInvoke(() =>
        {
            if (finished || i < 0 || i >= total) return;
            var row = ready[i];
            if (!ReferenceEquals(current, row)) return;
            row.Progress = p;
            row.Status = L.T("Saving… {percent}", ("percent", p.ToString("P0", L.FormatCulture)));
        });

        SetBusy(BarBusy.Saving);
        ShowStatus(L.T("Saving {index} of {total}…", ("index", 1), ("total", total)));
        BulkSaveResult result;
        try
        {
            // StartRow acts as a gate, so the save skips any row it answers false for.
            result = await App.SaveCopiesAsync(ready.Select(r => r.Entry).ToList(), Window.GetWindow(this), Report, cts.Token, StartRow);
        }
        catch (Exception ex)
        {
            Log.Error("library: save copies", ex);
            // A thrown save counts as nothing saved, with the exception text as the first error.
            result = new BulkSaveResult(0, total, null, ex.Message, false, 0, 0);
        }
        finally
        {
            // Set first, so a StartRow or Report that arrives late does nothing, and the last row
            // is put back here.
            finished = true;
            if (current != null) EndSavingRow(current);
            _saveCts = null;
        }
        SetBusy(BarBusy.None);
        // A cancel with no folder chosen hides the line. Otherwise totals include busyRows; for
        // example, with 5 selected and 1 uploading, 4 are ready, and if the save reports a Total
        // of 4 and is cancelled after 2 the line reads "Cancelled. 2 of 5 saved."
        string status = result.Cancelled
            ? result.Folder == null ? null : L.T("Cancelled. {saved} of {total} saved.", ("saved", result.Saved), ("total", result.Total + busyRows))
            : BulkActions.SaveSummary(result.Saved, result.Total + busyRows, result.FirstError, result.Unreachable, busyRows + result.Busy);
        SetBarStatus(status);
    }

    /// <summary>
    /// Cancels only once per upload. ObjectDisposedException is ignored because the upload method's
    /// using disposes the source as soon as it ends.
    /// </summary>
    void StopUpload()
    {
        if (_uploadCts == null || _uploadStopping) return;
        _uploadStopping = true;
        try { _uploadCts.Cancel(); }
        catch (ObjectDisposedException) { }
        ShowStatus(BulkActions.UploadStoppingText);
    }

    Task UploadSelectedAsync() => OnShots ? UploadShotsAsync() : UploadClipsAsync();

    /// <summary>
    /// After a stop was asked for, every line shows the stopping text instead of progress, so
    /// progress updates cannot hide that the stop was taken.
    /// </summary>
    string UploadLine(int index, int total, double fraction = -1) =>
        _uploadStopping ? BulkActions.UploadStoppingText : BulkActions.UploadingStatus(index, total, fraction);

    async Task UploadClipsAsync()
    {
        // Uploading is offered for Clips Local only; screenshots go through UploadShotsAsync.
        if (_busy != BarBusy.None || OnShots || _level != LibraryLevel.Local) return;
        var rows = _clipSel.InOrder(VisibleClips).ToList();
        if (rows.Count == 0) return;

        using var cts = new CancellationTokenSource();
        _uploadCts = cts;
        _uploadStopping = false;
        int total = rows.Count;
        // Maps each entry, by reference, to its position, so ProgressFor can find the row for an
        // entry that the share code hands back.
        var index = new Dictionary<ClipEntry, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < total; i++) index[rows[i].Entry] = i;
        ClipRow current = null;
        bool finished = false;

        // Called before each upload starts; false skips that row.
        bool StartRow(int i)
        {
            if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => StartRow(i));
            if (current != null)
            {
                EndUploadingRow(current);
                current = null;
            }
            if (finished || i < 0 || i >= total) return false;
            var row = rows[i];
            if (row.IsUploading || row.IsSaving || row.IsDeleting || !_local.Contains(row)) return false;
            current = row;
            row.IsProblem = false;
            row.Progress = 0;
            row.IsUploading = true;
            row.Status = L.T("Uploading…");
            ShowStatus(UploadLine(i + 1, total));
            return true;
        }

        // Progress for one entry updates its row and the bar only while that row is the current
        // one, and an unknown entry gets -1 and is ignored.
        IProgress<double> ProgressFor(ClipEntry entry)
        {
            int at = index.TryGetValue(entry, out int found) ? found : -1;
            return new Progress<double>(p =>
            {
                if (finished || at < 0 || !ReferenceEquals(current, rows[at])) return;
                rows[at].Progress = p;
                rows[at].Status = App.ShareProgressText(rows[at].Entry, p);
                ShowStatus(UploadLine(at + 1, total, p));
            });
        }

        // From here until the finally, the bar shows only Cancel.
        SetBusy(BarBusy.Uploading);
        ShowStatus(UploadLine(1, total));
        BulkShareResult result;
        try
        {
            result = await App.ShareManyAsync(rows.Select(r => r.Entry).ToList(), StartRow, ProgressFor, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Error("library: upload", ex);
            // A thrown upload is turned into a result in which all rows failed, carrying the
            // exception text.
            result = new BulkShareResult(0, 0, total, Array.Empty<string>(), 0, 0, 0, ex.Message, false, false, null, 0, false);
        }
        finally
        {
            // Clears the flag and the cancel state whatever happened, so the next upload starts
            // with a fresh token.
            finished = true;
            if (current != null) EndUploadingRow(current);
            _uploadCts = null;
            _uploadStopping = false;
        }
        SetBusy(BarBusy.None);
        // Every row re-reads its link state; the full Refresh happens only when at least one
        // upload succeeded.
        foreach (var row in rows) row.Refresh();
        if (result.Uploaded > 0) Refresh();
        SetBarStatus(BulkActions.UploadStatus(result, false));
    }

    async Task UploadShotsAsync()
    {
        // Screenshot uploads, parallel to UploadClipsAsync; the rows have no progress bar or
        // saving state, so only the status text is updated.
        if (_busy != BarBusy.None || !OnShots) return;
        var rows = _shotSel.InOrder(_shots).ToList();
        if (rows.Count == 0) return;

        using var cts = new CancellationTokenSource();
        _uploadCts = cts;
        _uploadStopping = false;
        int total = rows.Count;
        // Position of each screenshot entry, by reference, for ProgressFor.
        var index = new Dictionary<ScreenshotEntry, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < total; i++) index[rows[i].Entry] = i;
        ScreenshotRow current = null;
        bool finished = false;

        // Called before each upload starts; false skips that row.
        bool StartRow(int i)
        {
            if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => StartRow(i));
            if (current != null)
            {
                EndUploadingShot(current);
                current = null;
            }
            if (finished || i < 0 || i >= total) return false;
            var row = rows[i];
            // A screenshot cannot be saving, so only upload, delete and list membership are
            // checked.
            if (row.IsUploading || row.IsDeleting || !_shots.Contains(row)) return false;
            current = row;
            row.IsProblem = false;
            row.IsUploading = true;
            row.Status = L.T("Uploading…");
            ShowStatus(UploadLine(i + 1, total));
            return true;
        }

        IProgress<double> ProgressFor(ScreenshotEntry entry)
        {
            int at = index.TryGetValue(entry, out int found) ? found : -1;
            return new Progress<double>(p =>
            {
                if (finished || at < 0 || !ReferenceEquals(current, rows[at])) return;
                rows[at].Status = AppController.UploadingPercentText(p);
                ShowStatus(UploadLine(at + 1, total, p));
            });
        }

        SetBusy(BarBusy.Uploading);
        ShowStatus(UploadLine(1, total));
        BulkShareResult result;
        try
        {
            result = await App.UploadShotsAsync(rows.Select(r => r.Entry).ToList(), StartRow, ProgressFor, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Error("library: screenshot upload", ex);
            result = new BulkShareResult(0, 0, total, Array.Empty<string>(), 0, 0, 0, ex.Message, false, false, null, 0, false);
        }
        finally
        {
            finished = true;
            if (current != null) EndUploadingShot(current);
            _uploadCts = null;
            _uploadStopping = false;
        }
        SetBusy(BarBusy.None);
        foreach (var row in rows) row.Refresh();
        // The list is reloaded only if screenshots are still the feature shown.
        if (result.Uploaded > 0 && OnShots) RefreshShots();
        SetBarStatus(BulkActions.UploadStatus(result, true));
    }

    /// <summary>Puts a row back after the bulk save moved on from it.</summary>
    internal static void EndSavingRow(ClipRow row)
    {
        // Clears both flags that StartRow and SaveAsync set for a save, along with the progress
        // and status.
        row.Progress = 0;
        row.Status = null;
        row.IsSaving = false;
        row.IsUploading = false;
    }

    /// <summary>Puts a row back after the bulk upload moved on from it.</summary>
    internal static void EndUploadingRow(ClipRow row)
    {
        // Leaves IsSaving alone; only the upload's own flags and text are cleared.
        row.Progress = 0;
        row.Status = null;
        row.IsUploading = false;
    }

    /// <summary>Puts a screenshot row back after the bulk upload moved on from it.</summary>
    internal static void EndUploadingShot(ScreenshotRow row)
    {
        row.Status = null;
        row.IsUploading = false;
    }

    Task DeleteSelectedAsync() => OnShots ? DeleteSelectedShotsAsync() : DeleteSelectedClipsAsync();

    /// <summary>
    /// Shared wrapper for the bulk deletes: it refuses while busy, disables the bar during the
    /// delete, and shows the returned status. A null status means the delete already reported
    /// through App.Say or was cancelled.
    /// </summary>
    async Task RunDelete(Func<Task<string>> delete)
    {
        if (_busy != BarBusy.None) return;
        SetBusy(BarBusy.Working);
        string status;
        try { status = await delete(); }
        finally { SetBusy(BarBusy.None); }
        if (status != null) SetBarStatus(status);
    }

    /// <summary>
    /// Window handle passed to the delete calls; it is 0 when there is no owner or the lookup
    /// throws.
    /// </summary>
    nint OwnerHandle(Window owner)
    {
        try
        {
            if (owner != null) return new WindowInteropHelper(owner).Handle;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Deleting is offered only at the Local level; at Shared nothing happens.
    /// </summary>
    Task DeleteSelectedClipsAsync() =>
        _level == LibraryLevel.Local ? RunDelete(DeleteClipsCoreAsync) : Task.CompletedTask;

    async Task<string> DeleteClipsCoreAsync()
    {
        // Rows that cannot be deleted are dropped before counting, so they are not part of the
        // total either.
        var rows = _clipSel.InOrder(VisibleClips).Where(r => r.CanDelete).ToList();
        if (rows.Count == 0) return null;

        // This deleter treats the selected rows' own uploads and saves as busy, in addition to the
        // controller's.
        var deleter = NewDeleter(rows);
        var blocked = new Dictionary<ClipRow, ClipDeleteResult>(ReferenceEqualityComparer.Instance);
        foreach (var row in rows)
        {
            // Rows blocked before confirming are kept apart, each with its reason, and are marked
            // after the delete.
            if (row.IsUploading)
                blocked[row] = ClipDeleteResult.Uploading;
            else if (deleter.Precheck(row.Entry) is { } why)
                blocked[row] = why;
        }
        // The first reason found is the one the summary names.
        ClipDeleteResult? first = blocked.Count > 0 ? blocked.Values.First() : null;
        var ready = rows.Where(r => !blocked.ContainsKey(r)).ToList();
        // When everything is blocked, each row gets its own reason and the status says nothing was
        // deleted, with no dialog shown.
        if (ready.Count == 0)
        {
            foreach (var (row, why) in blocked) row.SetProblem(ClipDeleter.ProblemText(why));
            return ClipDeleter.BulkProblemText(0, rows.Count, first);
        }

        //? Trims of a selected parent that are not selected themselves go with it.
        int trimsAlong = ready.Where(r => r.IsParent)
            .Sum(p => ClipGrouping.TrimsOf(_localAll, r => r.Entry, p).Count(t => !_clipSel.Contains(t)));
        string body = ClipDeleter.BulkConfirmBody(ready.Count, ready.Count(r => r.IsShared), trimsAlong, blocked.Count, false, 0);
        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        var confirm = new ClipDeleteConfirmWindow(ClipDeleter.BulkConfirmTitle(ready.Count, false), body, L.T("Delete"), owner);
        TestGuard.CheckLaunch("the delete confirm window");
        // Closing or declining the dialog returns null, so the status line is left as it was.
        if (confirm.ShowDialog() != true || !confirm.Confirmed) return null;

        nint handle = OwnerHandle(owner);
        SetBarStatus(L.T("Deleting…"));
        int deleted = 0;
        var kept = new List<(ClipRow, ClipDeleteResult)>();
        // Maps entries back to their rows, because BulkOrder hands back entries and may reorder
        // them.
        var byEntry = ready.ToDictionary<ClipRow, ClipEntry, ClipRow>(r => r.Entry, r => r, ReferenceEqualityComparer.Instance);
        foreach (var entry in ClipDeleter.BulkOrder(ready.Select(r => r.Entry).ToList()))
        {
            var row = byEntry[entry];
            // Re-checked for each row after the dialog: a row that left the list or is already
            // being deleted is skipped.
            if (!VisibleClips.Contains(row) || row.IsDeleting) continue;
            row.IsDeleting = true;
            var result = ClipDeleteResult.Failed;
            try
            {
                // A throw leaves the result as Failed, so the row is kept and reported.
                result = await deleter.DeleteAsync(entry, handle);
            }
            catch (Exception ex)
            {
                Log.Warn("library: clip delete: " + ex.Message);
            }
            finally
            {
                row.IsDeleting = false;
            }
            if (result == ClipDeleteResult.Deleted)
                deleted++;
            else
            {
                kept.Add((row, result));
                first ??= result;
            }
        }

        // The selection is emptied and the list rebuilt before problems are marked, so the texts
        // land on the rows that are still listed.
        _clipSel.Clear();
        Refresh();
        foreach (var (row, result) in kept.Concat(blocked.Select(b => (b.Key, b.Value))))
            row.SetProblem(ClipDeleter.ProblemText(result));
        var note = ClipDeleter.BulkProblemNote(deleted, rows.Count, first);
        // With no problem text, meaning all were deleted, a plural count is announced instead.
        // Null is returned so the status line does not repeat it.
        App.Say(note.Shown.Length == 0 ? Note.Build(() => L.Plural("Deleted {count} clips", deleted)) : note);
        return null;
    }

    Task DeleteSelectedShotsAsync() => RunDelete(DeleteShotsCoreAsync);

    async Task<string> DeleteShotsCoreAsync()
    {
        // Selected screenshots in display order; the plan's indices refer back into this list.
        var rows = _shotSel.InOrder(_shots);
        if (rows.Count == 0) return null;

        // The flags are copied on the UI thread so the disk checks in Task.Run read no row
        // objects.
        var snapshot = rows.Select(r => (Path: r.Entry.Path, HasFile: r.HasLocalFile, Uploading: r.IsUploading, Deleting: r.IsDeleting)).ToList();
        var screenshots = App.Screenshots;
        var facts = await Task.Run(() =>
        {
            var folders = screenshots.KnownFolders();
            return snapshot.Select(s =>
            {
                bool openable = s.HasFile && ScreenshotService.IsOpenable(s.Path, folders);
                // For an openable path the file must still exist on disk; for a path outside the
                // known folders the row's own HasLocalFile is kept without a disk check.
                bool hasFile = s.HasFile && (!openable || File.Exists(s.Path));
                return new ClipDeleter.ShotFacts(hasFile, s.Uploading, s.Deleting,
                    hasFile && openable && ScreenshotService.IsOpenableFile(s.Path, folders),
                    hasFile && ScreenshotService.IsOnLocalFixedDrive(s.Path));
            }).ToList();
        });
        // The plan lists the indices to delete and, for each skipped index, why it was skipped.
        var plan = ClipDeleter.PlanShotDelete(facts);
        var toDelete = plan.Delete.Select(i => rows[i]).ToList();
        int withoutFile = plan.Count(ClipDeleter.ShotSkip.NoFile);
        int otherSkips = plan.Skipped.Count(s => s.Item2 != ClipDeleter.ShotSkip.NoFile);

        // Marks every skipped row with its reason; a skip with no text leaves its row unmarked.
        void ShowSkips()
        {
            foreach (var (at, skip) in plan.Skipped)
            {
                string text = ClipDeleter.ShotSkipText(skip);
                if (!string.IsNullOrEmpty(text)) rows[at].SetProblem(text);
            }
        }

        if (toDelete.Count == 0)
        {
            ShowSkips();
            // Picks the message. Only no-file skips give "Nothing was deleted." with the count; if
            // every other skip is an upload, the uploading message; anything else gives the
            // generic one. For example, 3 skips that are all uploads give the uploading message.
            return withoutFile > 0 && otherSkips == 0
                ? L.JoinSentences(new[] { L.T("Nothing was deleted."), ClipDeleter.WithoutFileText(withoutFile) })
                : plan.Count(ClipDeleter.ShotSkip.Uploading) == otherSkips && otherSkips > 0
                    ? L.T("Nothing was deleted: the screenshots are uploading.")
                    : L.T("Nothing was deleted: the screenshots can't be deleted right now.");
        }

        string body = ClipDeleter.BulkConfirmBody(toDelete.Count, toDelete.Count(r => r.HasLink), 0, otherSkips, true, withoutFile);
        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        var confirm = new ClipDeleteConfirmWindow(ClipDeleter.BulkConfirmTitle(toDelete.Count, true), body, L.T("Delete"), owner);
        TestGuard.CheckLaunch("the delete confirm window");
        if (confirm.ShowDialog() != true || !confirm.Confirmed) return null;

        nint handle = OwnerHandle(owner);
        SetBarStatus(L.T("Deleting…"));
        int deleted = 0;
        var failed = new List<(ScreenshotRow, ScreenshotDeleteResult)>();
        var noFile = new List<ScreenshotRow>();
        foreach (var row in toDelete)
        {
            // Each row is checked again after the dialog, since uploads or other deletes may have
            // started while it was open.
            if (!_shots.Contains(row) || row.IsUploading || row.IsDeleting) continue;
            // A file that vanished since planning is counted with the no-file rows and not
            // attempted.
            if (!row.HasLocalFile)
            {
                noFile.Add(row);
                continue;
            }
            row.IsDeleting = true;
            var result = ScreenshotDeleteResult.Failed;
            try
            {
                result = await App.Screenshots.DeleteAsync(row.Entry, handle, true);
            }
            catch (Exception ex)
            {
                Log.Warn("library: screenshot delete: " + ex.Message);
            }
            finally
            {
                row.IsDeleting = false;
            }
            // A file that turned out to be gone counts as no file, not as a failure.
            if (result == ScreenshotDeleteResult.FileGone)
            {
                noFile.Add(row);
                continue;
            }
            // ListNotUpdated counts as deleted and is also listed as failed, so the row still gets
            // a problem text.
            if (result is ScreenshotDeleteResult.Deleted or ScreenshotDeleteResult.ListNotUpdated) deleted++;
            if (result != ScreenshotDeleteResult.Deleted) failed.Add((row, result));
        }

        _shotSel.Clear();
        // The list is reloaded only when screenshots are still shown.
        if (OnShots) RefreshShots();
        foreach (var (row, result) in failed)
            row.SetProblem(ScreenshotRow.DeleteProblemText(result, ScreenshotService.IsOnLocalFixedDrive(row.Entry.Path)));
        foreach (var row in noFile)
            row.SetProblem(ScreenshotRow.NoFileText);
        ShowSkips();
        // Files that were missing from the plan and those found missing during the loop are
        // reported together.
        App.Say(ClipDeleter.ShotBulkSummaryNote(deleted, rows.Count, withoutFile + noFile.Count));
        return null;
    }

    /// <summary>
    /// Re-reads the link and share state on every row, visible or not, then rebuilds the bar,
    /// because the linked counts and token feed its signature.
    /// </summary>
    public void RefreshShareButtons()
    {
        foreach (var row in _rows.Values.ToList()) row.Refresh();
        foreach (var row in _shotRows.Values.ToList()) row.Refresh();
        if (App != null) UpdateBar();
    }

    /// <summary>
    /// Runs once. Resolve is told both features are allowed, so the stored choice becomes
    /// _wantedFeature even when it is switched off now; Feature applies the fallback.
    /// </summary>
    void RestoreState()
    {
        if (_stateRestored) return;
        _stateRestored = true;
        var settings = App.Settings;
        (_wantedFeature, _level) = LibraryView.Resolve(settings.LibraryFeature, settings.LibraryLevel, true, true);
    }

    void SyncSwitches()
    {
        var settings = App.Settings;
        var feature = Feature;
        // Guards the toggles for the whole block; the finally clears the guard even if a Checked
        // handler throws.
        _syncing = true;
        try
        {
            ClipsFeature.IsChecked = feature == LibraryFeature.Clips;
            ShotsFeature.IsChecked = feature == LibraryFeature.Screenshots;
            LocalLevel.IsChecked = _level == LibraryLevel.Local;
            SharedLevel.IsChecked = _level == LibraryLevel.Shared;
            TrimmedChip.IsChecked = _trimmedChip;
        }
        finally
        {
            _syncing = false;
        }
        // The feature switch and the trimmed chip show or hide from settings and the feature
        // shown, not from the person's wish.
        FeatureBar.Visibility = LibraryView.ShowFeatureSwitch(settings.ClipsEnabled, settings.ScreenshotsEnabled) ? Visibility.Visible : Visibility.Collapsed;
        TrimmedChip.Visibility = LibraryView.ShowTrimmedChip(feature) ? Visibility.Visible : Visibility.Collapsed;
    }

    void SetLabels(int local, int shared)
    {
        // Button text and accessible name are kept the same, so screen readers hear the count too.
        string localText = LibraryView.Label("Local", local);
        string sharedText = LibraryView.Label("Shared", shared);
        LocalLevel.Content = localText;
        AutomationProperties.SetName(LocalLevel, localText);
        SharedLevel.Content = sharedText;
        AutomationProperties.SetName(SharedLevel, sharedText);
    }

    /// <summary>
    /// Both feature toggles share this handler, and the sender decides. Selections are cleared so
    /// nothing chosen before the switch stays selected.
    /// </summary>
    void Feature_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncing || App == null) return;
        _wantedFeature = sender == ShotsFeature ? LibraryFeature.Screenshots : LibraryFeature.Clips;
        ClearSelections();
        ViewChanged?.Invoke();
        Refresh();
    }

    void Level_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncing || App == null) return;
        // The same pattern as Feature_Checked, for the Local and Shared toggles.
        _level = sender == SharedLevel ? LibraryLevel.Shared : LibraryLevel.Local;
        ClearSelections();
        ViewChanged?.Invoke();
        Refresh();
    }

    void Trimmed_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncing || App == null) return;
        // Only the chip state changes; the view applies it on the next Refresh.
        _trimmedChip = TrimmedChip.IsChecked == true;
        Refresh();
    }

    /// <summary>
    /// Shows exactly one of the three lists; the count only decides whether the empty text appears.
    /// </summary>
    void ShowList(LibraryFeature feature, int count)
    {
        bool shots = feature == LibraryFeature.Screenshots;
        bool shared = _level == LibraryLevel.Shared;
        ClipLocalList.Visibility = !shots && !shared ? Visibility.Visible : Visibility.Collapsed;
        ClipSharedList.Visibility = !shots && shared ? Visibility.Visible : Visibility.Collapsed;
        ShotList.Visibility = shots ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = LibraryView.EmptyText(feature, _level, LibraryView.TrimmedOnly(feature, _trimmedChip),
            AppController.ScreenshotHotkeyLabelFor(App.Settings.Hotkeys));
        EmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Refresh()
    {
        if (App == null) return;
        RestoreState();
        SyncSwitches();
        // Switching feature empties the other feature's selection, so it cannot be acted on from
        // the hidden list.
        if (Feature == LibraryFeature.Screenshots)
        {
            _clipSel.Clear();
            RefreshShots();
            return;
        }
        _shotSel.Clear();
        RefreshClips();
    }

    void RefreshClips()
    {
        // The same counter RefreshShots checks after its await, so moving it on drops any
        // screenshot load that is still running.
        _shotGen++; //? A screenshot load still in flight must not paint over the clips.
        var entries = App.Library.Entries;
        var keep = new HashSet<ClipEntry>(ReferenceEqualityComparer.Instance);
        var all = new List<ClipRow>();
        var present = new HashSet<ClipRow>();
        foreach (var entry in entries)
        {
            // An archived entry is never local, even if a file sits at its path.
            bool localThere = !entry.IsArchived && entry.Exists;
            // Entries that are neither shared nor archived and have no local file get no row, and
            // their old rows are dropped below.
            if (!entry.IsShared && !entry.IsArchived && !localThere) continue;
            var row = RowFor(entry);
            keep.Add(entry);
            // A file that has come back, with no thumbnail yet, is unchecked so LoadThumbnails
            // probes it again.
            if (!entry.IsArchived && localThere && !row.HasLocalFile && row.Thumbnail == null)
                row.Checked = false;
            if (!entry.IsArchived)
                row.HasLocalFile = localThere;
            else if (row.Checked && !row.HasLocalFile)
                row.Checked = false;
            // Archived rows stay shown until a probe finds them deleted from the archive; local
            // rows need their file.
            bool shown = entry.IsArchived ? !row.DeletedFromArchive : localThere;
            all.Add(row);
            if (shown) present.Add(row);
        }
        // Rows for entries the library no longer lists are dropped, so later lookups cannot reuse
        // them.
        foreach (var gone in _rows.Keys.Where(k => !keep.Contains(k)).ToList())
            _rows.Remove(gone);

        bool trimmedOnly = LibraryView.TrimmedOnly(LibraryFeature.Clips, _trimmedChip);
        Func<ClipRow, bool> isPresent = present.Contains, isShared = r => r.IsShared, isTrim = r => r.IsTrim;
        // _localAll is the unfiltered parent list that trim grouping and delete counts use; local
        // may narrow it to trims only.
        _localAll = LibraryView.Pick(all, LibraryLevel.Local, false, isPresent, isShared, isTrim);
        var local = trimmedOnly ? LibraryView.Pick(all, LibraryLevel.Local, true, isPresent, isShared, isTrim) : _localAll;
        var shared = LibraryView.Pick(all, LibraryLevel.Shared, trimmedOnly, isPresent, isShared, isTrim);
        // Carries open groups over to rows whose key changed since last time, before any new view
        // is built.
        ClipGrouping.CarryExpanded(_localAll, r => r.Entry, _lastClipKeys, _expandedClips);
        // Newly seen trim parents open by default; on the seeding pass the flag tells
        // TakeNewTrimParents this is the first look.
        foreach (string key in ClipGrouping.TakeNewTrimParents(_localAll, r => r.Entry, _seenClips, !_clipsSeeded))
            _expandedClips.Add(key);
        _clipsSeeded = true;
        var localView = LocalView(local, trimmedOnly);
        // Synced rather than replaced so rows keep their containers; MaxEdits is passed through as a
        // limit to SyncRows.
        ClipGrouping.SyncRows(_local, localView, ClipGrouping.MaxEdits);
        // Shared is swapped whole; Replace skips the swap when nothing changed.
        Replace(_shared, shared);
        SetLabels(local.Count, shared.Count);
        var visible = _level == LibraryLevel.Shared ? shared : localView;
        ShowList(LibraryFeature.Clips, visible.Count);
        if (IsVisible)
            LoadThumbnails(visible.Where(r => !r.Checked).ToList());
        PruneSelection();
    }

    /// <summary>
    /// Asks ClipGrouping for the nested view, then stamps each row with its kind, child count and
    /// open state for the template.
    /// </summary>
    List<ClipRow> LocalView(List<ClipRow> filtered, bool trimmedOnly)
    {
        var items = ClipGrouping.View(_localAll, filtered, trimmedOnly, r => r.Entry, _expandedClips);
        foreach (var item in items)
            item.Item.SetNesting(item.Kind, item.ChildCount, item.Expanded);
        return items.Select(item => item.Item).ToList();
    }

    void Trims_Changed(object sender, RoutedEventArgs e)
    {
        // Only handles toggles whose DataContext is a clip row.
        if (RowOf(sender) is not { } row || sender is not ToggleButton toggle) return;
        bool trimmedOnly = LibraryView.TrimmedOnly(LibraryFeature.Clips, _trimmedChip);
        // When the toggle should not change anything, the box is put back to the row's real state.
        if (!ClipGrouping.ShouldToggle(toggle.IsChecked, row.IsExpanded, row.IsParent, trimmedOnly))
        {
            if (toggle.IsChecked != row.IsExpanded)
                toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, row.IsExpanded);
            return;
        }
        ClipGrouping.CarryExpanded(_localAll, r => r.Entry, _lastClipKeys, _expandedClips);
        // Groups are stored by their path key, so the open state survives rows being rebuilt.
        string key = ClipGrouping.Key(row.Entry.Path);
        if (toggle.IsChecked == true)
            _expandedClips.Add(key);
        else
            _expandedClips.Remove(key);
        // The view is rebuilt from the full parent list.
        var view = LocalView(_localAll, false);
        // No edit limit here, so the whole group appears or disappears at once.
        ClipGrouping.SyncRows(_local, view, int.MaxValue);
        // SetNesting in LocalView set IsExpanded, so the box is brought in line with it.
        if (toggle.IsChecked != row.IsExpanded)
            toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, row.IsExpanded);
        if (IsVisible && _level == LibraryLevel.Local)
            LoadThumbnails(view.Where(r => !r.Checked).ToList());
        PruneSelection();
    }

    /// <summary>
    /// Drops every offline mark so the next probes ask the disk at once instead of waiting out
    /// OfflineRetry.
    /// </summary>
    public void ArchiveIsBack()
    {
        _offlineDirs.Clear();
        Refresh();
    }

    /// <summary>
    /// Reuses the row for an entry, or makes one. A checked row whose recorded size no longer
    /// matches loses its thumbnail to be loaded again; for example, a file that grew since it was
    /// checked.
    /// </summary>
    ClipRow RowFor(ClipEntry entry)
    {
        if (!_rows.TryGetValue(entry, out var row))
        {
            row = new ClipRow(entry);
            _rows[entry] = row;
        }
        else
        {
            row.Refresh();
            if (row.Checked && row.CheckedSize != entry.Size)
            {
                row.Thumbnail = null;
                row.Checked = false;
            }
        }
        return row;
    }

    /// <summary>
    /// Leaves the collection untouched when it already holds the same rows in the same order;
    /// otherwise it clears and refills it.
    /// </summary>
    static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> rows) where T : class
    {
        if (target.Count == rows.Count && target.Zip(rows).All(p => ReferenceEquals(p.First, p.Second))) return;
        target.Clear();
        foreach (var row in rows) target.Add(row);
    }

    /// <summary>
    /// Each call claims a new generation, so an older loop stops at its next row.
    /// </summary>
    void LoadThumbnails(List<ClipRow> rows)
    {
        if (rows.Count == 0) return;
        int gen = ++_refreshGen;
        Task.Run(() =>
        {
            foreach (var row in rows)
            {
                // The values are read once per row, so Apply can later tell if the entry changed
                // meanwhile.
                if (gen != _refreshGen) return;
                string path = row.Entry.Path;
                bool archived = row.Entry.IsArchived;
                long size = row.Entry.Size;
                // Uses the offline cache, so an unreachable archive folder costs one slow look
                // every 30 seconds at most.
                var state = Probe(path, archived, true);
                BitmapSource bmp = null;
                if (state == FileState.Present && row.Thumbnail == null)
                {
                    // A failed thumbnail leaves bmp null; the row is still marked checked below.
                    try { bmp = Thumbnails.Get(path, 176, 100); }
                    catch { }
                }
                Dispatcher.BeginInvoke(() =>
                {
                    // Apply refuses when the path or archived flag changed since the probe, and
                    // then the row is not marked checked.
                    if (!Apply(row, path, archived, state, false)) return;
                    row.Checked = true;
                    row.CheckedSize = size;
                    if (bmp != null) row.Thumbnail = bmp;
                });
            }
        });
    }

    /// <summary>
    /// A local file is only asked whether it exists. An archived file's folder is checked first, so
    /// a missing drive reads as Offline rather than Missing.
    /// </summary>
    FileState Probe(string path, bool archived, bool useOfflineCache)
    {
        static bool FileThere(string p)
        {
            try { return File.Exists(p); }
            catch { return false; }
        }
        static bool DirThere(string p)
        {
            try { return Directory.Exists(p); }
            catch { return false; }
        }

        string dir = archived ? Path.GetDirectoryName(path) : null;
        // Also covers an archived path with no parent directory, which is tested as a plain file.
        if (dir == null) return FileThere(path) ? FileState.Present : FileState.Missing;

        //? An archive folder on a drive that is gone is not asked again for a while; each ask can hang.
        if (useOfflineCache && _offlineDirs.TryGetValue(dir, out var since) && DateTime.UtcNow - since < OfflineRetry)
            return FileState.Offline;

        FileState state;
        // A missing folder means the archive is offline, not that the clip was deleted.
        if (!DirThere(dir))
            state = FileState.Offline;
        else
        {
            try
            {
                // Throws FileNotFoundException when the folder is there but the file is not; the
                // folder is checked again to tell a deleted file from a drive that just went away.
                // Any other exception is treated as offline.
                File.GetAttributes(path);
                state = FileState.Present;
            }
            catch (FileNotFoundException)
            {
                state = DirThere(dir) ? FileState.Missing : FileState.Offline;
            }
            catch
            {
                state = FileState.Offline;
            }
        }
        // Offline marks the folder with the time; any other answer removes its mark.
        if (state == FileState.Offline)
            _offlineDirs[dir] = DateTime.UtcNow;
        else
            _offlineDirs.TryRemove(dir, out _);
        return state;
    }

    /// <summary>
    /// Applies a probe result to a row. It returns false when the row's entry moved or changed
    /// archived state since the probe, or when the entry was removed from the library here, and
    /// true otherwise.
    /// </summary>
    bool Apply(ClipRow row, string path, bool archived, FileState state, bool fromAction)
    {
        var entry = row.Entry;
        if (!string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase) || entry.IsArchived != archived) return false;
        bool wasDeleted = row.DeletedFromArchive;
        row.HasLocalFile = state == FileState.Present;
        row.DeletedFromArchive = archived && state == FileState.Missing;
        if (state == FileState.Present)
            row.ClearFileProblem();
        else if (archived)
        {
            string problem = state == FileState.Offline ? ClipRow.ArchiveOffline : ClipRow.DeletedFromArchiveText;
            // fromAction picks SetProblem, the text shown for an action the person started;
            // background probes use SetFileProblem.
            if (fromAction)
                row.SetProblem(problem);
            else
                row.SetFileProblem(problem);
        }
        // An archived, unshared entry whose file is gone is removed from the library, but only if
        // the library still maps that path to this same entry.
        if (row.DeletedFromArchive && !entry.IsShared && ReferenceEquals(App.Library.Find(path), entry))
        {
            Log.Info("clips: " + path + " is no longer in the archive, removed from the library");
            App.Library.Remove(entry);
            return false;
        }
        // Becoming deleted, or coming back, changes which rows are shown, so a Refresh is posted.
        if (wasDeleted != row.DeletedFromArchive)
            Dispatcher.BeginInvoke(() => Refresh());
        return true;
    }

    /// <summary>
    /// Makes sure a row's file can be used before an action. It returns true only when the file is
    /// present, and on failure sets the row's problem and, for local files, announces it.
    /// </summary>
    async Task<bool> EnsureFileAsync(ClipRow row)
    {
        var entry = row.Entry;
        string path = entry.Path;
        bool archived = entry.IsArchived;
        bool wasThere = row.HasLocalFile;
        FileState state;
        // A local file uses the entry's own existence check with no probe.
        if (!archived)
            state = entry.Exists ? FileState.Present : FileState.Missing;
        else
        {
            // Another probe for this row is already running, so the action fails rather than
            // waiting.
            if (row.Looking) return false;
            // A row already known to be offline fails at once, while a background recheck runs for
            // next time.
            if (!row.HasLocalFile && !row.DeletedFromArchive)
            {
                _ = RecheckArchivedAsync(row);
                row.SetProblem(ClipRow.ArchiveOffline);
                return false;
            }
            row.Looking = true;
            try
            {
                // The probe bypasses the offline cache, since an action the person asked for
                // deserves a fresh look.
                var probe = Task.Run(() => Probe(path, true, false));
                // The looking text appears only if the probe takes more than 250 ms, so fast
                // answers show nothing.
                if (await Task.WhenAny(probe, Task.Delay(250)) != probe)
                {
                    row.IsProblem = false;
                    row.Status = ClipRow.LookingText;
                }
                state = await probe;
            }
            finally
            {
                row.Looking = false;
            }
            // The looking text is removed only if nothing replaced it meanwhile.
            if (row.Status == ClipRow.LookingText) row.Status = null;
        }

        if (!Apply(row, path, archived, state, true))
        {
            // A false Apply here means the entry was removed from the archive, so the file name is
            // announced.
            if (archived && state == FileState.Missing && !entry.IsShared)
                App.SayT("{file} is no longer in the archive", ("file", Note.Ltr(entry.FileName)));
            return false;
        }
        if (state == FileState.Present)
        {
            // A file that became reachable and has no thumbnail triggers a refresh so one is
            // loaded.
            if (!wasThere && row.Thumbnail == null)
            {
                row.Checked = false;
                Refresh();
            }
            return true;
        }
        // A local file that is gone gets a problem and an announcement, and a Refresh drops its
        // row.
        if (!archived)
        {
            row.SetProblem(ClipRow.LocalDeleted);
            App.SayT("{file} is gone (deleted or moved outside Clink)", ("file", Note.Ltr(entry.FileName)));
            Refresh();
        }
        return false;
    }

    /// <summary>
    /// Fire-and-forget probe for a row shown as offline. Looking blocks overlapping probes, and a
    /// file that is back with no thumbnail causes a Refresh.
    /// </summary>
    async Task RecheckArchivedAsync(ClipRow row)
    {
        string path = row.Entry.Path;
        row.Looking = true;
        FileState state;
        try
        {
            state = await Task.Run(() => Probe(path, true, false));
        }
        finally
        {
            row.Looking = false;
        }
        if (Apply(row, path, true, state, false) && state == FileState.Present && row.Thumbnail == null)
        {
            row.Checked = false;
            Refresh();
        }
    }

    /// <summary>
    /// Replaces only the generic offline status with one that names the action; other problem texts
    /// are left alone.
    /// </summary>
    static void SayCannot(ClipRow row, string what)
    {
        if (row.Status == ClipRow.ArchiveOffline)
            row.SetProblem(ClipRow.CannotText(what));
    }

    /// <summary>
    /// Null for a sender with no element or whose DataContext is not a clip row.
    /// </summary>
    static ClipRow RowOf(object sender) => (sender as FrameworkElement)?.DataContext as ClipRow;

    async void Share_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;
        // A row busy with another action ignores the click.
        if (row.IsUploading || row.IsDeleting) return;
        await ShareAsync(row);
    }

    void ShareMain_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null || row.IsUploading || row.IsDeleting) return;
        // The main half of a row's split button shares the file itself.
        _ = RunShareChoiceAsync(row, ShareChoice.ShareFile);
    }

    void ShareArrow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button arrow) return;
        // The main half is the first Button in the arrow's panel.
        var main = (arrow.Parent as Panel)?.Children.OfType<Button>().FirstOrDefault();
        if (main != null)
            OpenShareMenu(RowOf(arrow), arrow, main);
    }

    void ShareMain_KeyDown(object sender, KeyEventArgs e)
    {
        if (!ShareMenu.IsOpenKey(e) || sender is not Button main) return;
        // The arrow is the last Button in the panel; the check against main skips a panel with a
        // single button.
        var arrow = (main.Parent as Panel)?.Children.OfType<Button>().LastOrDefault();
        if (arrow != null && arrow != main)
        {
            e.Handled = true;
            OpenShareMenu(RowOf(main), arrow, main);
        }
    }

    void OpenShareMenu(ClipRow row, Button arrow, Button main)
    {
        if (row == null || row.IsUploading || row.IsDeleting) return;
        var items = row.ShareMenuItems;
        // A row with no menu items opens nothing.
        if (items != null)
            ShareMenu.Open(arrow, items, choice => _ = RunShareChoiceAsync(row, choice), null, main);
    }

    /// <summary>
    /// Every choice other than ShareFile and SaveCopy goes to ShareAsync. A throw is logged and
    /// IsUploading is cleared, so the row is not left refusing actions.
    /// </summary>
    async Task RunShareChoiceAsync(ClipRow row, ShareChoice choice)
    {
        try
        {
            switch (choice)
            {
                case ShareChoice.ShareFile:
                    await ShareFileAsync(row);
                    break;
                case ShareChoice.SaveCopy:
                    await SaveAsync(row);
                    break;
                default:
                    await ShareAsync(row);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("share choice", ex);
            row.IsUploading = false;
        }
    }

    internal async Task ShareFileAsync(ClipRow row)
    {
        if (row.IsUploading || row.IsDeleting) return;
        row.Status = null;
        row.IsProblem = false;
        row.Progress = 0;
        // IsUploading is set only during the file check, so other actions are refused while it
        // runs.
        row.IsUploading = true;
        bool ready;
        try
        {
            ready = await EnsureFileAsync(row);
        }
        finally
        {
            row.IsUploading = false;
        }
        if (!ready)
        {
            SayCannot(row, "share");
            return;
        }
        // A window that fails to open is reported on the row.
        if (!App.ShareFile(row.Entry))
            row.SetProblem(AppController.ShareWindowFailedText);
    }

    internal async Task SaveAsync(ClipRow row)
    {
        if (row.IsUploading || row.IsDeleting) return;
        row.Status = null;
        row.IsProblem = false;
        row.Progress = 0;
        row.IsSaving = true;
        // IsUploading is set along with IsSaving for the whole save, so delete and share refuse
        // the row until the finally clears both.
        row.IsUploading = true;
        try
        {
            if (!await EnsureFileAsync(row))
            {
                SayCannot(row, "save");
                return;
            }
            var progress = new Progress<double>(p =>
            {
                row.Progress = p;
                row.Status = L.T("Saving… {percent}", ("percent", p.ToString("P0", L.FormatCulture)));
            });
            var result = await App.SaveCopyAsync(row.Entry, Window.GetWindow(this), progress);
            switch (result.Outcome)
            {
                case SaveOutcome.Saved:
                {
                    // Shows the folder's own name. For example, a copy saved as
                    // D:\Videos\Saved\clip.mp4 shows "Saved", while a copy at a drive root, whose
                    // name is empty, shows the whole root path.
                    string dir = Path.GetDirectoryName(result.SavedTo) ?? "";
                    string name = Path.GetFileName(dir);
                    string folder = string.IsNullOrEmpty(name) ? dir : name;
                    string text = L.T("Saved to {folder}", ("folder", L.Ltr(folder)));
                    row.IsProblem = false;
                    row.Status = text;
                    // The note is cleared after 4 seconds if it is still the status then.
                    Task.Delay(4000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
                    {
                        if (row.Status == text) row.Status = null;
                    }));
                    return;
                }
                case SaveOutcome.Cancelled:
                    row.Status = null;
                    row.IsProblem = false;
                    return;
                default:
                    row.SetProblem(L.T("Save failed: {error}", ("error", result.Error)));
                    return;
            }
        }
        finally
        {
            row.IsUploading = false;
            row.IsSaving = false;
        }
    }

    internal async Task ShareAsync(ClipRow row)
    {
        if (row.IsUploading || row.IsDeleting) return;
        row.Status = null;
        row.IsProblem = false;
        row.Progress = 0;
        // The file is checked only when there is no link yet; sharing an existing link needs no
        // file.
        if (!row.HasLink)
        {
            row.IsUploading = true;
            if (!await EnsureFileAsync(row))
            {
                row.IsUploading = false;
                return;
            }
        }
        row.Status = row.HasLink ? null : L.T("Uploading…");
        var progress = new Progress<double>(p =>
        {
            row.Progress = p;
            row.Status = App.ShareProgressText(row.Entry, p);
        });
        bool ok = await App.ShareAsync(row.Entry, progress, false, ConsentContext.ClipShare, false, null, true, null);
        row.IsUploading = false;
        // The outcome, refusal and error are read from the controller right after the share
        // returns.
        var (status, isProblem) = ShareStatusFor(ok, App.LastShareOutcome, App.ShareRefusal, App.ShareError, App.Settings.CloudSharingEnabled);
        row.Status = status;
        row.IsProblem = isProblem;
        // A null status means the file-share window opened, which needs no note or refresh.
        if (status == null) return;
        row.Refresh();
        if (ok)
        {
            Refresh();
            Task.Delay(4000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
                if (row.Status == ClipRow.LinkCopiedText) row.Status = null;
            }));
        }
    }

    /// <summary>
    /// Precedence: success, then file window opened, then declined, then a refusal message, then
    /// window failed, then the error text, then a generic failure. For example, ok false with no
    /// refusal and error "timeout" gives ("Upload failed: timeout", true).
    /// </summary>
    internal static (string Status, bool IsProblem) ShareStatusFor(bool ok, ShareOutcome outcome, string refusal, string error, bool cloudOn)
    {
        if (ok) return (ClipRow.LinkCopiedText, false);
        if (outcome == ShareOutcome.FileShareOpened) return (null, false);
        if (outcome == ShareOutcome.Declined)
            return (cloudOn ? L.T("Not shared") : L.T("Not shared: cloud sharing is off"), false);
        string text = refusal
            ?? (outcome == ShareOutcome.WindowFailed
                ? AppController.ShareWindowFailedText
                : error != null ? L.T("Upload failed: {error}", ("error", error)) : L.T("Upload failed"));
        return (text, true);
    }

    async void Trim_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        // Deleting rows are ignored; the trim request waits until the file is confirmed.
        if (row == null || row.IsDeleting) return;
        if (!await EnsureFileAsync(row))
        {
            SayCannot(row, "trim");
            return;
        }
        TrimRequested?.Invoke(row.Entry);
    }

    async void Folder_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;
        if (!await EnsureFileAsync(row))
        {
            SayCannot(row, "open its folder");
            return;
        }
        try
        {
            // Explorer's /select opens the folder with the clip highlighted; the path is quoted
            // for spaces.
            TestGuard.Start("explorer.exe", "/select,\"" + row.Entry.Path + "\"");
        }
        catch (Exception ex)
        {
            App.SayT("Could not open folder: {error}", ("error", ex.Message));
        }
    }

    /// <summary>
    /// A deleter over the library, reading the clips and archive folders from settings when it
    /// needs them. It treats a clip as busy when its trim window is open or the controller says it
    /// is uploading.
    /// </summary>
    ClipDeleter NewDeleter() =>
        new(App.Library, () => App.Settings.ClipsFolder, () => App.Settings.ArchivePath)
        {
            IsTrimOpen = e => TrimWindow.Find(e) != null,
            IsUploading = App.IsUploading,
        };

    /// <summary>A deleter that also counts the given rows' own uploads and saves as busy.</summary>
    ClipDeleter NewDeleter(IReadOnlyList<ClipRow> rows)
    {
        var deleter = NewDeleter();
        // Rows are looked up by entry reference, so only these exact entries add their own
        // IsUploading.
        var byEntry = rows.ToDictionary<ClipRow, ClipEntry, ClipRow>(r => r.Entry, r => r, ReferenceEqualityComparer.Instance);
        var app = deleter.IsUploading;
        // The controller's check is kept, and the rows' own flags are added on top, so a save
        // started here also blocks the delete.
        deleter.IsUploading = e => app(e) || (byEntry.TryGetValue(e, out var row) && row.IsUploading);
        return deleter;
    }

    async void ClipDelete_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;
        await DeleteClipAsync(row);
    }

    internal async Task DeleteClipAsync(ClipRow row)
    {
        if (!row.CanDelete) return;
        // IsUploading is also set during a save, so IsSaving chooses which message fits.
        if (row.IsUploading)
        {
            row.SetProblem(row.IsSaving ? ClipRow.SavingDeleteText : ClipDeleter.ProblemText(ClipDeleteResult.Uploading));
            return;
        }
        var deleter = NewDeleter();
        if (deleter.Precheck(row.Entry) is { } blocked)
        {
            row.SetProblem(ClipDeleter.ProblemText(blocked));
            return;
        }

        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        // Only a parent looks for its trims; any other row deletes alone.
        var trims = row.IsParent ? ClipGrouping.TrimsOf(_localAll, r => r.Entry, row) : new List<ClipRow>();
        bool withTrims = ClipDeleter.TrimsMode(trims.Count);
        // A trim that is being saved blocks deleting the whole group.
        if (withTrims && trims.Any(r => r.IsSaving))
        {
            row.SetProblem(ClipRow.SavingDeleteText);
            return;
        }
        // The group deleter also counts the trims' and the parent's own busy flags.
        var treeDeleter = withTrims ? NewDeleter(trims.Append(row).ToList()) : deleter;
        bool alsoTrims = false;
        // ConfirmNeeded decides from settings and the number of trims whether to ask.
        if (ClipDeleter.ConfirmNeeded(App.Settings, trims.Count))
        {
            string body = withTrims
                ? ClipDeleter.ConfirmBodyWithTrims(row.GameTitle, trims.Count, row.IsShared, row.Entry.IsTrim)
                : ClipDeleter.ConfirmBody(row.GameTitle, ClipDeleter.HasTrims(App.Library.Entries, row.Entry), row.IsShared, row.Entry.IsTrim);
            // Tells the dialog up front which trims could not be deleted, including ones already
            // being deleted.
            string trimsBlocked = withTrims
                ? ClipDeleter.TrimsBlockedText(treeDeleter.PrecheckTrims(trims.Select(r => r.Entry)), trims.Any(r => r.IsDeleting))
                : null;
            var confirm = new ClipDeleteConfirmWindow(body, owner, trims.Count, trimsBlocked);
            TestGuard.CheckLaunch("the delete confirm window");
            bool confirmed = confirm.ShowDialog() == true && confirm.Confirmed;
            if (!confirmed) return;
            alsoTrims = confirm.Choice == ClipDeleteChoice.ClipAndTrims;
            // Saving the dismissal is best effort; a failed save is logged and the delete goes on.
            if (ClipDeleter.Remember(confirmed, confirm.DoNotAskAgain))
            {
                App.Settings.ClipDeleteConfirmDismissed = true;
                try
                {
                    App.Settings.Save();
                }
                catch (Exception ex)
                {
                    Log.Warn("settings: " + ex.Message);
                }
            }
        }

        nint handle = OwnerHandle(owner);
        if (alsoTrims)
        {
            // Checked again after the dialog, since a trim may have started deleting while it was
            // open.
            if (trims.Any(r => r.IsDeleting))
            {
                row.SetProblem(L.T("Nothing was deleted: one of its trims is already being deleted."));
                return;
            }
            var tree = trims.Append(row).ToList();
            // Only rows not already being deleted are flagged here, and the finally unflags
            // exactly those.
            var mine = tree.Where(r => !r.IsDeleting).ToList();
            foreach (var t in mine) t.IsDeleting = true;
            // If the call throws, the outcome stays Failed with nothing deleted.
            var outcome = new ClipDeleter.TreeOutcome(ClipDeleteResult.Failed, 0, tree.Count, false);
            try
            {
                outcome = await treeDeleter.DeleteWithTrimsAsync(row.Entry, trims.Select(r => r.Entry).ToList(), handle);
            }
            catch (Exception ex)
            {
                Log.Warn("library: clip delete: " + ex.Message);
            }
            finally
            {
                foreach (var t in mine) t.IsDeleting = false;
            }
            // Refresh runs whatever the outcome, since some of the group may be gone.
            Refresh();
            if (outcome.Result != ClipDeleteResult.Deleted)
                row.SetProblem(ClipDeleter.TreeProblemText(outcome));
            return;
        }

        row.IsDeleting = true;
        var result = ClipDeleteResult.Failed;
        try
        {
            result = await deleter.DeleteAsync(row.Entry, handle);
        }
        catch (Exception ex)
        {
            Log.Warn("library: clip delete: " + ex.Message);
        }
        finally
        {
            row.IsDeleting = false;
        }
        // Success refreshes the list; any other result marks the row.
        if (result == ClipDeleteResult.Deleted)
            Refresh();
        else
            row.SetProblem(ClipDeleter.ProblemText(result));
    }

    /// <summary>
    /// Records which row the press started on; ClickedOn compares against it at release.
    /// </summary>
    void Row_Down(object sender, MouseButtonEventArgs e) => _pressed = RowOf(sender);

    /// <summary>True when the click landed on a button inside the row rather than on the row itself.</summary>
    static bool OnButton(MouseButtonEventArgs e, object row)
    {
        // Walks up from the clicked element to the row, using the visual parent for visuals and
        // the logical parent otherwise, as for text elements that are not visuals.
        for (var node = e.OriginalSource as DependencyObject;
             node != null && !ReferenceEquals(node, row);
             node = node is System.Windows.Media.Visual
                 ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                 : LogicalTreeHelper.GetParent(node))
        {
            if (node is ButtonBase) return true;
        }
        return false;
    }

    /// <summary>
    /// Consumes the recorded press, so one press can count as at most one click.
    /// </summary>
    bool ClickedOn(object row)
    {
        var pressed = _pressed;
        _pressed = null;
        return pressed == row;
    }

    async void Row_Click(object sender, MouseButtonEventArgs e)
    {
        var row = RowOf(sender);
        // A release on a different row from the press, or one already handled, does nothing.
        if (row == null || e.Handled || !ClickedOn(row)) return;
        if (row.IsDeleting)
        {
            e.Handled = true;
            return;
        }
        // Clicks on the row's buttons are left to those buttons.
        if (OnButton(e, sender)) return;
        // With modifiers, or while selecting, the click selects instead of playing.
        if (GestureFor(_clipSel.Active) is { } gesture)
        {
            e.Handled = true;
            _clipSel.Apply(row, gesture, VisibleClips);
            return;
        }
        // A row that is neither local nor archived, such as a shared-only clip, does nothing.
        if (!row.HasLocalFile && !row.Entry.IsArchived) return;
        e.Handled = true;
        await PlayAsync(row);
    }

    /// <summary>
    /// Marks the event handled first, so the row under the thumbnail does not also act on it.
    /// </summary>
    async void Thumb_Click(object sender, MouseButtonEventArgs e)
    {
        if (OnButton(e, sender)) return;
        e.Handled = true;
        var row = RowOf(sender);
        if (row == null || !ClickedOn(row) || row.IsDeleting) return;
        if (GestureFor(_clipSel.Active) is { } gesture)
        {
            _clipSel.Apply(row, gesture, VisibleClips);
            return;
        }
        await PlayAsync(row);
    }

    async Task PlayAsync(ClipRow row)
    {
        if (row.IsDeleting) return;
        if (!await EnsureFileAsync(row))
        {
            SayCannot(row, "play it");
            return;
        }
        // A listening handler plays the clip, and the shell is used only when there is none.
        var play = PlayRequested;
        if (play != null)
        {
            play(row.Entry);
            return;
        }

        string path = row.Entry.Path;
        // Errors from the shell are posted to the Dispatcher because Open may run on its own
        // thread.
        void Open()
        {
            try
            {
                TestGuard.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() => App.SayT("Open failed: {error}", ("error", ex.Message)));
            }
        }

        if (!row.Entry.IsArchived)
        {
            Open();
            return;
        }
        //? An archive on a slow or sleeping drive must not hold up the window.
        var thread = new Thread(Open) { IsBackground = true, Name = "Clink.OpenArchived" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row?.Link == null) return;
        App.CopyToClipboard(row.Link);
        row.Status = ClipRow.LinkCopiedText;
        row.IsProblem = false;
        // The copied note clears after 3 seconds if it is still the status.
        Task.Delay(3000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            if (row.Status == ClipRow.LinkCopiedText) row.Status = null;
        }));
    }

    void OpenPage_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        // The page address is preferred; the plain link is used when there is none.
        string link = row?.Entry.SydalorPageUrl ?? row?.Link;
        if (link == null) return;
        // Only an https address is opened; anything else is logged and ignored.
        if (!SydalorClient.IsHttpsUrl(link, out var uri))
        {
            Log.Warn("clips: not opened: the clip's link is not an https address");
            return;
        }
        try
        {
            TestGuard.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.SayT("Could not open the browser: {error}", ("error", ex.Message));
        }
    }

    static ScreenshotRow ShotOf(object sender) => (sender as FrameworkElement)?.DataContext as ScreenshotRow;

    /// <summary>
    /// Rebuilds the model when the service instance changes, and subscribes once for each new
    /// instance, posting history changes to the Dispatcher.
    /// </summary>
    ScreenshotService HookShots()
    {
        var svc = App.Screenshots;
        if (_shotService != svc)
        {
            _shotService = svc;
            _shotModel = new ScreenshotListModel(() => svc.HistoryEntries, null, null, null, svc.KnownFolders);
            svc.HistoryChanged += () => Dispatcher.BeginInvoke(OnShotHistoryChanged);
        }
        return svc;
    }

    void OnShotHistoryChanged()
    {
        // History changes reload only while screenshots are shown and the pane is visible.
        if (Feature == LibraryFeature.Screenshots && IsVisible)
            RefreshShots();
    }

    /// <summary>
    /// Loads screenshots asynchronously. The generation claimed here is checked after the await, so
    /// only the newest load is applied, and nothing is applied once the feature has changed.
    /// </summary>
    async void RefreshShots()
    {
        // With screenshots switched off nothing loads, and the list keeps what it last showed.
        if (!App.Settings.ScreenshotsEnabled) return;
        int gen = ++_shotGen;
        ScreenshotListModel model;
        try
        {
            HookShots();
            model = _shotModel;
        }
        catch (Exception ex)
        {
            Log.Warn("library: screenshots: " + ex.Message);
            return;
        }
        // After the first load the cached items are shown at once, so the list does not blank
        // while reloading.
        if (_shotsLoaded)
            ApplyShots();
        else
        {
            SetLabels(0, 0);
            // The count of 1 keeps the empty text hidden until the first load answers.
            ShowList(LibraryFeature.Screenshots, 1);
        }

        List<ScreenshotItem> items;
        try
        {
            items = await model.LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("library: screenshot history: " + ex.Message);
            // A failed load shows an empty list rather than keeping stale items.
            items = [];
        }
        if (gen != _shotGen || Feature != LibraryFeature.Screenshots) return;
        _shotItems = items;
        _shotsLoaded = true;
        ApplyShots();
    }

    void ApplyShots()
    {
        var items = _shotItems;
        // Counts come from every item, not just the level shown, so both level labels are right.
        var (local, shared) = LibraryView.Counts<ScreenshotItem>(items, false, ScreenshotListModel.IsLocal, ScreenshotListModel.IsShared, _ => false);
        var rows = new List<ScreenshotRow>();
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // Duplicate paths keep only their first item, which matches the path-keyed rows.
            if (!keep.Add(item.Entry.Path)) continue;
            if (_shotRows.TryGetValue(item.Entry.Path, out var row))
                row.Update(item);
            else
                _shotRows[item.Entry.Path] = new ScreenshotRow(item);
        }
        foreach (string gone in _shotRows.Keys.Where(k => !keep.Contains(k)).ToList())
            _shotRows.Remove(gone);
        // Picks the items for the current level in their given order, newest first.
        foreach (var item in ScreenshotListModel.Pick(items, _level))
            rows.Add(_shotRows[item.Entry.Path]);
        Replace(_shots, rows);
        SetLabels(local, shared);
        ShowList(LibraryFeature.Screenshots, rows.Count);
        if (IsVisible)
            QueueThumbnails(rows.Where(r => ShotList.ItemContainerGenerator.ContainerFromItem(r) != null));
        PruneSelection();
    }

    /// <summary>
    /// A row realized by scrolling asks for its thumbnail here.
    /// </summary>
    void ShotRow_Loaded(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        if (row != null && IsVisible && Feature == LibraryFeature.Screenshots)
            QueueThumbnails(new[] { row });
    }

    /// <summary>
    /// A recycled container that receives a new row asks for that row's thumbnail.
    /// </summary>
    void ShotRow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ScreenshotRow row && IsVisible && Feature == LibraryFeature.Screenshots)
            QueueThumbnails(new[] { row });
    }

    /// <summary>
    /// ThumbnailRequested keeps a row from being queued twice, and only rows with a local file and
    /// no thumbnail are queued.
    /// </summary>
    void QueueThumbnails(IEnumerable<ScreenshotRow> rows)
    {
        foreach (var row in rows)
        {
            if (row.HasLocalFile && row.Thumbnail == null && !row.ThumbnailRequested)
            {
                row.ThumbnailRequested = true;
                _thumbQueue.Enqueue(row);
            }
        }
        // Starts the loop only when none is running, so thumbnails load one at a time.
        if (!_thumbLoop && _thumbQueue.Count > 0)
            _ = ThumbnailLoopAsync();
    }

    /// <summary>
    /// Runs on the UI thread between awaits, so the queue and flags are read and written there
    /// only.
    /// </summary>
    async Task ThumbnailLoopAsync()
    {
        _thumbLoop = true;
        try
        {
            while (_thumbQueue.Count > 0)
            {
                var row = _thumbQueue.Dequeue();
                var model = _shotModel;
                // When the pane is hidden or the feature changed, the request flag is reset so the
                // row can be queued again when shown.
                if (model == null || !IsVisible || Feature != LibraryFeature.Screenshots)
                {
                    row.ThumbnailRequested = false;
                    continue;
                }
                BitmapSource bmp = null;
                // The version is taken before the load, so TrySetThumbnail can refuse a thumbnail
                // that is older than one set since.
                int version = row.ThumbnailVersion;
                try
                {
                    bmp = await model.ThumbnailAsync(row.Entry.Path);
                }
                catch { }
                row.TrySetThumbnail(bmp, version);
            }
        }
        finally
        {
            _thumbLoop = false;
        }
    }

    void Shot_Down(object sender, MouseButtonEventArgs e) => _pressed = ShotOf(sender);

    void Shot_Click(object sender, MouseButtonEventArgs e)
    {
        var row = ShotOf(sender);
        // Same press and button checks as Row_Click, but for screenshot rows.
        if (row == null || e.Handled || !ClickedOn(row) || OnButton(e, sender)) return;
        if (GestureFor(_shotSel.Active) is { } gesture)
        {
            e.Handled = true;
            _shotSel.Apply(row, gesture, _shots);
            return;
        }
        // A screenshot with no local file only responds to selection.
        if (!row.HasLocalFile) return;
        e.Handled = true;
        EditShot(row);
    }

    void ShotEdit_Click(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        if (row != null) EditShot(row);
    }

    void EditShot(ScreenshotRow row) => App.Screenshots.EditFile(row.Entry.Path, false);

    void ShotOpen_Click(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        if (row == null) return;
        string path = row.Entry.Path;
        // Only an openable entry whose file still exists is opened.
        if (!App.Screenshots.IsOpenableEntry(path) || !File.Exists(path))
        {
            Log.Warn("library: screenshot not opened: not a .png in a screenshots folder");
            App.SayT("Could not open the screenshot: it is not in the screenshots folder, or it is gone");
            return;
        }
        try
        {
            TestGuard.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.SayT("Could not open the screenshot: {error}", ("error", ex.Message));
        }
    }

    void ShotFolder_Click(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        if (row == null) return;
        // Folder opening needs an openable entry; the file's existence is not checked here.
        if (!App.Screenshots.IsOpenableEntry(row.Entry.Path))
        {
            App.SayT("The screenshot file is gone, or it is not in the screenshots folder");
            return;
        }
        try
        {
            TestGuard.Start("explorer.exe", "/select,\"" + row.Entry.Path + "\"");
        }
        catch (Exception ex)
        {
            App.SayT("Could not open folder: {error}", ("error", ex.Message));
        }
    }

    async void ShotUpload_Click(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        // A row already uploading ignores the click.
        if (row == null || row.IsUploading) return;
        row.IsProblem = false;
        row.Status = L.T("Uploading…");
        row.IsUploading = true;
        bool ok = false;
        try
        {
            ok = await App.Screenshots.UploadAsync(row.Entry, true, null, ConsentContext.ScreenshotUploadLibrary, false, null, null);
        }
        catch (Exception ex)
        {
            Log.Error("library: screenshot upload", ex);
        }
        finally
        {
            row.IsUploading = false;
        }
        // The row re-reads its link state before the result is shown.
        row.Refresh();
        if (ok)
        {
            string uploaded = L.T("screenshot|Uploaded");
            row.Status = uploaded;
            // The uploaded note clears after 4 seconds if it is still the status.
            Task.Delay(4000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
                if (row.Status == uploaded) row.Status = null;
            }));
        }
        else
        {
            // The failure text depends on whether cloud sharing is on.
            row.SetProblem(App.Settings.CloudSharingEnabled ? L.T("Not uploaded") : L.T("Not uploaded: cloud sharing is off"));
        }
    }

    void ShotCopyLink_Click(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        if (row?.Link == null) return;
        App.CopyToClipboard(row.Link);
        row.Status = ClipRow.LinkCopiedText;
        row.IsProblem = false;
        // Same 3-second note as the clip copy-link action.
        Task.Delay(3000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            if (row.Status == ClipRow.LinkCopiedText) row.Status = null;
        }));
    }

    void ShotOpenPage_Click(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        // Same choice as OpenPage_Click: the page address first, then the plain link.
        string link = row?.Entry.SydalorPageUrl ?? row?.Link;
        if (link == null) return;
        if (!SydalorClient.IsHttpsUrl(link, out var uri))
        {
            Log.Warn("library: screenshot page not opened: the link is not an https address");
            return;
        }
        try
        {
            TestGuard.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.SayT("Could not open the browser: {error}", ("error", ex.Message));
        }
    }

    async void ShotDelete_Click(object sender, RoutedEventArgs e)
    {
        var row = ShotOf(sender);
        // A busy row ignores delete.
        if (row == null || row.IsDeleting || row.IsUploading) return;
        bool hasFile = row.HasLocalFile;
        // HasLocalFile is read before the question, and that same value is passed to DeleteAsync.
        string question = ScreenshotRow.ConfirmText(row.Entry, hasFile);
        var owner = Window.GetWindow(this);
        TestGuard.CheckLaunch("a message box: " + question);
        if (Dialog.Show(owner, question, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, "Clink") != MessageBoxResult.Yes)
            return;
        //? The row may have started uploading or gone from the list while the question was open.
        if (row.IsDeleting || row.IsUploading || !_shots.Contains(row))
        {
            if (row.IsUploading)
                row.SetProblem(L.T("This screenshot is uploading. Delete it after the upload finishes."));
            return;
        }

        row.IsDeleting = true;
        var result = ScreenshotDeleteResult.Failed;
        // The handle comes from the pane's window, or the main window when there is none.
        nint handle = OwnerHandle(owner ?? Application.Current?.MainWindow);
        try
        {
            result = await App.Screenshots.DeleteAsync(row.Entry, handle, hasFile);
        }
        catch (Exception ex)
        {
            Log.Warn("library: screenshot delete: " + ex.Message);
        }
        finally
        {
            row.IsDeleting = false;
        }

        // A file that was already gone refreshes the list and marks the row.
        if (result == ScreenshotDeleteResult.FileGone)
        {
            if (OnShots) RefreshShots();
            row.SetProblem(ScreenshotRow.DeleteProblemText(result, false));
            return;
        }
        // ListNotUpdated also refreshes, since the file was removed even if the list was not
        // updated.
        if ((result is ScreenshotDeleteResult.Deleted or ScreenshotDeleteResult.ListNotUpdated) && OnShots)
            RefreshShots();
        // Any result other than Deleted marks the row, with text that depends on whether the file
        // is on a local fixed drive.
        if (result != ScreenshotDeleteResult.Deleted)
            row.SetProblem(ScreenshotRow.DeleteProblemText(result, ScreenshotService.IsOnLocalFixedDrive(row.Entry.Path)));
    }
}
