/*
 * Moves local clips to the archive location in one run. On load it checks the destination and
 * counts the clips in the background, then offers two scopes: the clips due by the rules, or all
 * clips. Archive_Click hands the chosen scope to RunManualAsync with a progress reporter and a
 * cancellation token. Afterwards it checks the destination again and recounts. UpdateControls
 * reads the shared flags and the latest preview to decide which buttons are shown and enabled, and
 * the static helpers at the end turn counts and results into localized text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

// the one click "move older clips to the archive location" experience: it counts what
// the folder holds, says what it is about to do, then watches the move go by. the
// calculation and the copying all live in ArchiveService; this window only asks it
// questions and shows the answers

public partial class ArchiveWindow
{
    private readonly AppController _app;
    private readonly string _destination;

    // the counts behind each choice; a newer count replaces an older one still on its way
    private CancellationTokenSource? _cts;
    private ArchivePreview? _preview;
    private bool _running;
    private bool _cancelling;
    private bool _closed;
    private int _countGen;

    // true while the destination fails its check, so archiving stays off until it works
    private bool _refused;

    internal ArchiveWindow(AppController app)
    {
        _app = app;
        InitializeComponent();
        // A missing setting becomes an empty string, and every later check treats a length of 0 as
        // no destination.
        _destination = (app.Settings.ArchivePath ?? "").Trim();
        DestinationText.Text = _destination.Length > 0
            ? L.Ltr(_destination)
            : L.T("No archive location is set");
        if (_destination.Length > 0)
        {
            // A path reads left to right even in a right-to-left UI; the else branch restores the
            // inherited values for the localized message.
            DestinationText.FlowDirection = FlowDirection.LeftToRight;
            DestinationText.HorizontalAlignment = HorizontalAlignment.Left;
        }
        else
        {
            DestinationText.ClearValue(FrameworkElement.FlowDirectionProperty);
            DestinationText.ClearValue(FrameworkElement.HorizontalAlignmentProperty);
        }
        DestinationText.ToolTip = _destination.Length > 0 ? L.Ltr(_destination) : null;
        DueRule.Text = RuleText(app.Settings.ArchiveAfterDays, app.Settings.ArchiveWhenLocalExceedsGB);

        Loaded += async (_, _) =>
        {
            // The destination check is not awaited, so it runs alongside the first count.
            _ = ShowDestinationAsync();
            await RefreshCountsAsync(first: true);
        };

        // closing the window stops a move that is still running
        Closing += (_, _) =>
        {
            if (_running) _cts?.Cancel();
        };
        // _closed lets awaited work that finishes after the window is gone skip touching its
        // controls.
        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// A rule exists when either threshold is positive; zero or a negative value turns that rule
    /// off.
    /// </summary>
    private bool HasRule => _app.Settings.ArchiveAfterDays > 0 || _app.Settings.ArchiveWhenLocalExceedsGB > 0;

    // checks that the archive location can be written to; any trouble from here is
    // shown instead of thrown
    private async Task ShowDestinationAsync()
    {
        if (_destination.Length == 0)
        {
            ShowDestination(L.T("Set an archive location under Storage first"), ok: false);
            return;
        }
        bool ok;
        string message;
        // An exception becomes a failed check carrying its message, so _refused is set and the
        // archive button stays off.
        try { (ok, message, _) = await _app.Archive.TestAsync(_destination); }
        catch (Exception ex) { (ok, message) = (false, ex.Message); }
        if (_closed) return;
        ShowDestination(message, ok);
    }

    private void ShowDestination(string message, bool ok)
    {
        DestinationInfo.Text = message;
        // The colors are resource references, so they follow a change of theme.
        DestinationInfo.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Good" : "Warn");
        _refused = !ok;
        // Before the first count arrives there is nothing to enable; RefreshCountsAsync calls
        // UpdateControls once it has a preview.
        if (_preview is not null) UpdateControls();
    }

    private async Task RefreshCountsAsync(bool first)
    {
        // Each call takes a new generation number, and a result whose number no longer matches
        // _countGen is dropped because a newer count has started since.
        var gen = ++_countGen;
        DueTitle.Text = L.T("Everything due by your rules (counting…)");
        AllTitle.Text = L.T("All local clips (counting…)");
        ArchivePreview preview;
        try { preview = await Task.Run(_app.Archive.Preview); }
        catch (Exception ex)
        {
            Log.Warn("archive window: counting the clips failed: " + ex.Message);
            // The failure is only logged; the window carries on with the default preview.
            preview = default;
        }
        if (_closed || gen != _countGen) return;
        _preview = preview;
        DueTitle.Text = HasRule
            ? L.T("Everything due by your rules ({counts})", ("counts", CountText(preview.DueCount, preview.DueBytes)))
            : L.T("Everything due by your rules");
        AllTitle.Text = L.T("All local clips ({counts})", ("counts", CountText(preview.AllCount, preview.AllBytes)));
        // only on the first count: preselect the rules scope when a rule exists and something is
        // due, otherwise all clips. Later refreshes keep the user's choice
        if (first) (HasRule && preview.DueCount > 0 ? DueRadio : AllRadio).IsChecked = true;
        if (first && preview.AllCount == 0) StatusText.Text = L.T("There are no clips in the clips folder to move.");
        UpdateControls();
    }

    private void Scope_Changed(object sender, RoutedEventArgs e) => UpdateControls();

    private void UpdateControls()
    {
        DueRadio.IsEnabled = HasRule && !_running;
        AllRadio.IsEnabled = !_running;
        // The count follows the checked radio. With AllRadio checked and 12 clips in total, count
        // is 12; with neither radio checked it is 0 and the button stays off.
        var count = _preview is { } p
            ? (AllRadio.IsChecked == true ? p.AllCount : DueRadio.IsChecked == true ? p.DueCount : 0)
            : 0;
        ArchiveButton.IsEnabled = !_running && count > 0 && _destination.Length > 0 && !_refused;
        ArchiveButton.Visibility = _running ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = _running ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.IsEnabled = _running && !_cancelling;
        // Hidden rather than Collapsed keeps the bar's space reserved, so the layout does not jump
        // when a move starts.
        Bar.Visibility = _running ? Visibility.Visible : Visibility.Hidden;
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _preview is null || _destination.Length == 0) return;
        // Anything but the all-clips radio maps to the rules scope.
        var scope = AllRadio.IsChecked == true ? ArchiveScope.All : ArchiveScope.DueByRules;
        _cts = new CancellationTokenSource();
        _running = true;
        _cancelling = false;
        Bar.Value = 0;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        StatusText.Text = L.T("Checking the archive location…");
        UpdateControls();
        ArchiveRunResult result;
        try
        {
            // The Progress instance is created on the UI thread and reports back there, so
            // OnProgress may touch controls directly. The lambda lets the service ask, while it
            // runs, whether AppController currently has a game.
            result = await _app.Archive.RunManualAsync(
                scope,
                () => _app.CurrentGame is not null,
                new Progress<ArchiveProgress>(OnProgress),
                _cts.Token);
        }
        catch (Exception ex)
        {
            Log.Warn("archive window: " + ex.Message);
            // A thrown error becomes a result with zero counts and the exception message, so
            // ShowResult still reports it.
            result = new ArchiveRunResult(0, 0, 0, 0, 0, 0, ex.Message, false);
        }
        // If the window closed during the move, no controls are updated and no recount starts.
        if (_closed) return;
        _running = false;
        ShowResult(result);
        UpdateControls();
        _ = ShowDestinationAsync();
        await RefreshCountsAsync(first: false);
    }

    private void OnProgress(ArchiveProgress p)
    {
        // Reports still queued after a cancel or close are ignored, so they do not overwrite the
        // Cancelling text.
        if (!_running || _cancelling || _closed) return;
        // Index is 1-based, so the third of 4 files at 50 % gives (3 - 1 + 0.5) / 4 * 100 = 62.5.
        // Math.Max keeps a Count of zero from dividing by zero, and the clamp holds the bar within
        // 0 to 100.
        Bar.Value = Math.Clamp((p.Index - 1 + p.Percent / 100d) / Math.Max(1, p.Count) * 100d, 0, 100);
        StatusText.Text = ProgressText(p);
    }

    private void ShowResult(ArchiveRunResult r)
    {
        // A run is clean only if something moved and nothing was cancelled, skipped or failed. A
        // problem or a failure shows in Warn, and other partial results show in the normal color.
        var clean = r.Moved > 0 && !r.Cancelled && r.Failed == 0 && r.InUse == 0
                    && r.TooNew == 0 && r.Problem is null;
        StatusText.Text = ResultText(r, _destination);
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            clean ? "Good" : (r.Problem is not null || r.Failed > 0) ? "Warn" : "Fg");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_running || _cancelling) return;
        // Setting this flag disables the cancel button and stops progress updates until the run
        // returns.
        _cancelling = true;
        _cts?.Cancel();
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        StatusText.Text = L.T("Cancelling…");
        UpdateControls();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // the same enter-instead-of-the-button-that-is-actually-focused guard as the
        // other dialogs: enter dismisses, it does not start the move
        if (e.Key != Key.Enter) return;
        // Marking the key handled keeps it from reaching the focused button.
        e.Handled = true;
        Close();
    }

    // ─── wording, kept apart from the controls ───

    internal static string Clips(int n) => L.Plural("{count} clips", n);

    /// <summary>
    /// Zero clips shows only the count wording, with no size.
    /// </summary>
    internal static string CountText(int count, long bytes) => count > 0
        ? L.T("{clips} · {size}", ("clips", Clips(count)), ("size", ArchiveService.FormatBytes(bytes)))
        : Clips(0);

    internal static string RuleText(int days, double gb)
    {
        var age = days > 0 ? L.Plural("older than {count} days", days) : null;
        var size = gb > 0
            ? L.T("while the folder is over {gb} GB", ("gb", gb.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))
            : null;
        // With both rules set the two phrases are joined, with one rule set only that phrase is
        // used, and with neither the text is no rule set.
        return age is not null && size is not null
            ? L.T("{age} / {size}", ("age", age), ("size", size))
            : age ?? size ?? L.T("no rule set");
    }

    internal static string ProgressText(ArchiveProgress p)
        => L.T("Moving {index} of {count} · Copying {file} ({percent} %)",
            ("index", p.Index), ("count", p.Count), ("file", L.Ltr(p.File)), ("percent", p.Percent));

    internal static string ResultText(ArchiveRunResult r, string destination)
    {
        var parts = new List<string>();
        // Exactly one headline comes first: moved, cancelled after moving, cancelled with nothing
        // moved, the problem when nothing was eligible, nothing to move, or nothing was moved.
        if (r.Moved > 0)
        {
            parts.Add(L.Plural(
                r.Cancelled ? "Cancelled after moving {count} clips ({size}) to {destination}" : "Moved {count} clips ({size}) to {destination}",
                r.Moved,
                ("size", ArchiveService.FormatBytes(r.BytesMoved)), ("destination", L.Ltr(destination))));
        }
        else if (r.Cancelled) parts.Add(L.T("Cancelled, nothing was moved"));
        else if (r.Eligible == 0 && !string.IsNullOrEmpty(r.Problem))
        {
            // Upper-cases the first letter of the problem in the UI culture so that it can open
            // the sentence.
            parts.Add(char.ToUpper(r.Problem![0], L.UiCulture) + r.Problem[1..]);
        }
        else if (r.Eligible == 0) parts.Add(L.T("Nothing to move"));
        else parts.Add(L.T("Nothing was moved"));

        // Each nonzero in-use, too-new or failed count adds its own part. For example, 3 moved and
        // 1 in use gives the headline and the in-use note joined by a dot.
        if (r.InUse > 0) parts.Add(L.Plural("{count} in use, try again later", r.InUse));
        if (r.TooNew > 0) parts.Add(L.Plural("{count} saved less than {age} ago, try again later", r.TooNew, ("age", L.Duration(ArchiveService.MinAgeSeconds))));
        if (r.Failed > 0) parts.Add(r.Problem is not null
            ? L.Plural("{count} failed: {problem}", r.Failed, ("problem", r.Problem))
            : L.Plural("{count} failed", r.Failed));
        return string.Join(" · ", parts);
    }
}
