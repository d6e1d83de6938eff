using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clink.Services;
using L = Clink.Services.Localization.L;

namespace Clink.UI;

/// <summary>The hotkeys editor: the default hotkey first (full length, no
/// length picker, not removable), then any number of extras, each with its
/// own keys, action and (for clips) length.</summary>
public partial class HotkeyListEditor : UserControl
{
    /// <summary>(label, action) for the extra hotkeys.</summary>
    static readonly (string Label, string Action)[] s_actions =
    {
        ("hotkey-action|Clip", "clip"),
        ("Pause / resume", "pause"),
        ("Share last clip", "share-last"),
        ("Start / stop recording", "record"),
        ("Take screenshot", "screenshot"),
        ("Edit last screenshot", "screenshot-edit-last"),
    };

    /// <summary>Common fixed clip lengths (seconds) offered for extra hotkeys;
    /// only those shorter than the replay buffer are offered.</summary>
    static readonly int[] s_lengths = { 5, 10, 15, 20, 30, 45, 60, 90, 120, 180, 300, 600, 900, 1200, 1800, 2700, 3600 };

    /// <summary>Default length picked when adding a new hotkey: the longest
    /// common choice that fits under the replay length.</summary>
    static readonly int[] s_newLengths = { 30, 15, 10, 5 };

    /// <summary>
    /// Position 0 is the main hotkey; Load keeps it a full-length clip (Seconds 0), and rows are
    /// built from index 1 on.
    /// </summary>
    readonly List<HotkeyAction> _actions = new();
    /// <summary>
    /// Set while rows are rebuilt or a picker is refilled, so the SelectionChanged handlers skip
    /// writing back and Changed is not raised.
    /// </summary>
    bool _building;
    /// <summary>
    /// The keys button now waiting for a combo, or null; asynchronous capture callbacks check it to
    /// tell whether they are stale.
    /// </summary>
    Button? _capturing;
    /// <summary>
    /// The button's text before capture, put back when the capture ends without a new combo.
    /// </summary>
    string? _capturingLabel;
    Window? _window;
    int _defaultSeconds = 45;

    public HotkeyListEditor()
    {
        InitializeComponent();
        WireCapture(MainKeys, () => Main);
        AddButton.ToolTip = L.T("Another key combo, e.g. {keys} for a shorter clip (the last 15 s)", ("keys", L.Ltr("Shift+F9")));
        Loaded += (_, _) => HookWindow();
        Unloaded += (_, _) =>
        {
            CancelCapture();
            UnhookWindow();
        };
        // Hiding the editor without unloading it also ends a pending capture.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is false)
                CancelCapture();
        };
    }

    /// <summary>Raised whenever the list changes (not for the initial load).</summary>
    public event Action? Changed;

    /// <summary>The configured actions, main hotkey first (keys may be unset).</summary>
    internal IReadOnlyList<HotkeyAction> Actions => _actions;

    /// <summary>The replay length backing the default (main) hotkey.</summary>
    public int DefaultSeconds
    {
        get => _defaultSeconds;
        set
        {
            if (value == _defaultSeconds)
                return;
            _defaultSeconds = value;
            Rebuild();
        }
    }

    /// <summary>Replaces the list; the first entry (or a synthesized one) is the
    /// default hotkey, backed by the full replay.</summary>
    internal void Load(IEnumerable<HotkeyAction> actions, int defaultSeconds)
    {
        _defaultSeconds = defaultSeconds;
        _actions.Clear();
        // Null entries are dropped, so every element of _actions can be dereferenced.
        _actions.AddRange(actions.Where(a => a != null));
        // The default hotkey is always present and always a full-length clip.
        if (_actions.Count == 0 || !Hotkeys.IsClip(_actions[0].Action) || _actions[0].Seconds > 0)
            _actions.Insert(0, new HotkeyAction { Keys = new HotkeyBinding { Vk = 0 }, Action = "clip", Seconds = 0 });
        Rebuild();
    }

    HotkeyAction? Main => _actions.Count > 0 ? _actions[0] : null;

    /// <summary>The fixed lengths offered in general settings, up to (not
    /// including) the given replay length.</summary>
    internal static int[] AdditionalLengths(int replaySeconds)
        => s_lengths.Where(l => l < replaySeconds).ToArray();

    /// <summary>The clip length a newly added hotkey starts on: the longest
    /// common choice that still fits under the replay (e.g. 30 s under a
    /// 45 s replay), or a small clip if none do.</summary>
    internal static int DefaultNewLength(int replaySeconds)
    {
        // Candidates are tried longest first; the first one strictly below the replay wins, e.g.
        // replay 20 gives 15 and replay 5 gives none, so the fallback of 5 is used.
        foreach (var candidate in s_newLengths)
            if (candidate < replaySeconds)
                return candidate;
        return 5;
    }

    /// <summary>The length picker's choices for an existing hotkey: the
    /// standard fixed lengths, plus the row's own length when it isn't one,
    /// so the saved value stays visible and selectable.</summary>
    internal static List<(int Length, string Label)> LengthChoices(int replaySeconds, int current)
    {
        var items = AdditionalLengths(replaySeconds)
            .Select(l => (l, Capabilities.FormatDuration(l)))
            .ToList();
        var full = L.T("Full replay ({length})", ("length", Capabilities.FormatClipLength(replaySeconds)));
        // Zero or a negative value means the full replay, which is listed last under the "Full
        // replay" label.
        if (current <= 0)
            items.Add((0, full));
        else if (items.All(i => i.Item1 != current))
        {
            // A saved length at or above the replay still saves the whole replay, e.g. 60 under a
            // 45 s replay is listed as "1 min (capped to replay)".
            bool capped = current >= replaySeconds;
            // If no fixed lengths fit, e.g. a replay of 5 s or less, the capped value is labelled
            // simply as the full replay.
            var label = items.Count == 0 && capped
                ? full
                : capped
                    ? L.T("{length} (capped to replay)", ("length", Capabilities.FormatDuration(current)))
                    : Capabilities.FormatDuration(current);
            items.Add((current, label));
        }

        // Ascending by seconds, with the zero entry forced to the end: {0, 10, 5} sorts to 5, 10,
        // 0.
        return items.OrderBy(i => i.Item1 == 0 ? int.MaxValue : i.Item1).ToList();
    }

    /// <summary>Row tooltip explaining how much the hotkey saves.</summary>
    internal static string LengthTip(int replaySeconds, int current)
    {
        string replay = Capabilities.FormatClipLength(replaySeconds);
        if (current <= 0) return L.T("Saves the full replay ({replay}), like the main hotkey. Pick a length to make it a shorter clip", ("replay", replay));
        if (current >= replaySeconds) return L.T("The replay is {replay} long, so this hotkey saves all of it; the {length} you set counts again once the replay is longer", ("replay", replay), ("length", Capabilities.FormatDuration(current)));
        return L.T("How much this hotkey saves: a fixed length shorter than the replay length (the main hotkey saves the whole replay)");
    }

    void Rebuild()
    {
        _building = true;
        try
        {
            // Rows are about to be rebuilt, so a capture holding a reference to an old button has
            // to end first.
            CancelCapture();
            RefreshMain();
            Rows.Children.Clear();
            for (int i = 1; i < _actions.Count; i++)
                Rows.Children.Add(BuildRow(_actions[i]));
            // The main hotkey is always at index 0 and is not counted, so a list of one means
            // there are no extras.
            EmptyText.Visibility = _actions.Count <= 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _building = false;
        }
    }

    void RefreshMain()
    {
        var main = Main;
        MainKeys.Content = main == null ? L.T("Not set") : KeysLabel(main);
        MainKeys.IsEnabled = main != null;
        // Clear only makes sense when a real key is bound; Vk 0 means unset.
        MainClear.IsEnabled = main?.Keys is { Vk: > 0 };
        MainHint.Text = L.T("saves the full replay ({length})", ("length", Capabilities.FormatClipLength(_defaultSeconds)));
    }

    void MainClear_Click(object sender, RoutedEventArgs e)
    {
        var main = Main;
        if (main == null)
            return;
        CancelCapture();
        main.Keys = new HotkeyBinding { Vk = 0 };
        RefreshMain();
        Raise();
    }

    void WireCapture(Button keys, Func<HotkeyAction?> row)
    {
        keys.Click += (_, _) =>
        {
            if (row() is { } a)
                BeginCapture(keys, a);
        };
        keys.LostKeyboardFocus += (_, _) =>
        {
            if (ReferenceEquals(_capturing, keys))
                CancelCapture();
        };
        keys.PreviewKeyDown += (_, e) =>
        {
            // While capturing, arrow keys are swallowed so focus stays on the button and the
            // capture does not end through LostKeyboardFocus.
            if (ReferenceEquals(_capturing, keys) && e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
                e.Handled = true;
        };
    }

    UIElement BuildRow(HotkeyAction a)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 84 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var keys = new Button
        {
            Content = KeysLabel(a),
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            FontWeight = FontWeights.SemiBold,
            ToolTip = L.T("Click, then press the key combo you want (Esc cancels)"),
            Tag = a,
        };
        WireCapture(keys, () => a);
        grid.Children.Add(keys);

        var template = TryFindResource("OneLine") as DataTemplate;
        var action = new ComboBox { Margin = new Thickness(8, 0, 0, 0), Width = 156, ToolTip = L.T("What the keys do"), ItemTemplate = template };
        action.ItemsSource = s_actions.Select(x => new Choice(L.T(x.Label), x.Action)).ToArray();
        // The match ignores case and goes through Normalize, so "share" and blank values map to
        // list entries; anything unknown falls back to the first choice, Clip.
        action.SelectedItem = ((Choice[])action.ItemsSource).FirstOrDefault(c => string.Equals((string?)c.Value, Normalize(a.Action), StringComparison.OrdinalIgnoreCase))
            ?? ((Choice[])action.ItemsSource)[0];
        Grid.SetColumn(action, 1);
        grid.Children.Add(action);

        var length = new ComboBox { Margin = new Thickness(8, 0, 0, 0), Width = 124, ItemTemplate = template };
        // The picker is filled whatever the action is and only shown for clips, so switching the
        // action to Clip just needs it made visible.
        FillLengths(length, a.Seconds);
        length.Visibility = Hotkeys.IsClip(a.Action) ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(length, 2);
        grid.Children.Add(length);

        var remove = new Button
        {
            Style = TryFindResource("GlyphButton") as Style,
            Content = "\uE711",
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = L.T("Remove this hotkey"),
        };
        Grid.SetColumn(remove, 3);
        grid.Children.Add(remove);

        action.SelectionChanged += (_, _) =>
        {
            if (_building || action.SelectedItem is not Choice c)
                return;
            a.Action = (string)c.Value;
            // A clip with Seconds 0 would be a second full-replay hotkey; a row switched to Clip
            // is given a fixed length instead.
            if (Hotkeys.IsClip(a.Action) && a.Seconds <= 0)
            {
                // Turning an extra hotkey into a clip needs a length.
                a.Seconds = DefaultNewLength(_defaultSeconds);
                // The choices are refilled because the new length may not be in the previous list.
                FillLengths(length, a.Seconds);
            }

            length.Visibility = Hotkeys.IsClip(a.Action) ? Visibility.Visible : Visibility.Collapsed;
            Raise();
        };
        length.SelectionChanged += (_, _) =>
        {
            if (_building || length.SelectedItem is not Choice c)
                return;
            a.Seconds = (int)c.Value;
            length.ToolTip = LengthTip(_defaultSeconds, a.Seconds);
            Raise();
        };
        remove.Click += (_, _) =>
        {
            if (ReferenceEquals(_capturing, keys))
                CancelCapture();
            // Removal is by reference, so another row holding equal values is left alone.
            _actions.Remove(a);
            Rebuild();
            Raise();
        };

        return grid;
    }

    void FillLengths(ComboBox combo, int current)
    {
        var choices = LengthChoices(_defaultSeconds, current)
            .Select(x => new Choice(x.Label, x.Length))
            .ToList();

        // The previous state is restored rather than cleared, because FillLengths also runs inside
        // Rebuild.
        bool wasBuilding = _building;
        _building = true;
        try
        {
            combo.ItemsSource = choices;
            // Negative lengths are matched as 0, the full-replay entry; if nothing matches, the
            // first choice is selected.
            combo.SelectedItem = choices.FirstOrDefault(c => (int)c.Value == Math.Max(0, current)) ?? choices[0];
            combo.ToolTip = LengthTip(_defaultSeconds, current);
        }
        finally
        {
            _building = wasBuilding;
        }
    }

    static string Normalize(string action)
    {
        // Null or blank counts as "clip"; "share" is an alias of "share-last".
        var a = (action ?? "clip").Trim().ToLowerInvariant();
        return a switch
        {
            "share" => "share-last",
            _ => a.Length == 0 ? "clip" : a,
        };
    }

    static string KeysLabel(HotkeyAction a)
        => a.Keys is { Vk: > 0 } keys ? keys.ToString() : L.T("Not set");

    void BeginCapture(Button button, HotkeyAction a)
    {
        CancelCapture();
        _capturing = button;
        _capturingLabel = button.Content as string;
        button.Content = L.T("Press keys");
        button.Focus();
        // If the capture hook cannot be armed, the label is restored and no capture stays pending.
        if (!Arm(button, a))
        {
            _capturing = null;
            button.Content = _capturingLabel;
        }
    }

    /// <summary>Installs the one-shot callback capturing the row's next key
    /// combo. Esc cancels; a combo another row already uses gets an inline
    /// hint and a re-arm; a rejected bare key shows a hint while the capture
    /// keeps waiting.</summary>
    bool Arm(Button button, HotkeyAction a) => Hotkeys.CaptureNext(
        (vk, ctrl, alt, shift, win) => Dispatcher.BeginInvoke(() =>
        {
            // The callback arrives through the dispatcher, so the capture may have been cancelled
            // or moved to another row before it runs.
            if (!ReferenceEquals(_capturing, button))
                return; // capture cancelled while the message was pending
            // Virtual-key 27 is Esc: it cancels and keeps the old binding.
            if (vk == 27)
            {
                _capturing = null;
                button.Content = _capturingLabel;
                Hint(null);
                return;
            }

            var keys = new HotkeyBinding { Vk = vk, Ctrl = ctrl, Alt = alt, Shift = shift, Win = win };
            // Two bindings clash only when the key and all four modifiers match; the row being
            // edited is skipped so it can be rebound to its own combo.
            bool duplicate = _actions.Any(o => !ReferenceEquals(o, a)
                && o.Keys is { } k && k.Vk == vk && k.Ctrl == ctrl && k.Alt == alt && k.Shift == shift && k.Win == win);
            if (duplicate)
            {
                Hint(DuplicateKeysHint(keys));
                // CaptureNext is one-shot, so it must be re-armed to keep waiting after a
                // duplicate.
                Arm(button, a);
                return;
            }

            _capturing = null;
            Hint(null);
            a.Keys = keys;
            button.Content = keys.ToString();
            // Called for every row, since the main row's Clear button state depends on its keys.
            RefreshMain();
            Raise();
        }),
        () => Dispatcher.BeginInvoke(() =>
        {
            // A bare key was rejected; keep waiting and say why.
            if (ReferenceEquals(_capturing, button))
                Hint(BareKeyHint());
        }));

    internal static string DuplicateKeysHint(HotkeyBinding keys)
        => L.T("{keys} is already used by another hotkey. Press other keys, or Esc.", ("keys", L.Ltr(keys.ToString())));

    internal static string BareKeyHint()
        => L.T("Letters, digits and editing keys need Ctrl or Alt; F-keys, PrintScreen, ScrollLock and Pause work alone.");

    void Hint(string? text)
    {
        // The hint shows under the main row while that row is capturing, otherwise below the extra
        // rows; both are hidden first, so only one is ever visible.
        var visible = ReferenceEquals(_capturing, MainKeys) ? MainCaptureHint : CaptureHint;
        MainCaptureHint.Visibility = CaptureHint.Visibility = Visibility.Collapsed;
        if (text == null)
            return;
        visible.Text = text;
        visible.Visibility = Visibility.Visible;
    }

    /// <summary>Disarms an in-progress key capture, restoring row labels.</summary>
    public void CancelCapture()
    {
        if (_capturing == null)
            return;
        // Passing nulls removes the pending capture callbacks; any message already queued is
        // dropped by the _capturing check.
        Hotkeys.CaptureNext(null, null);
        _capturing.Content = _capturingLabel;
        _capturing = null;
        Hint(null);
    }

    void Add_Click(object sender, RoutedEventArgs e)
    {
        var a = new HotkeyAction { Keys = new HotkeyBinding { Vk = 0 }, Action = "clip", Seconds = DefaultNewLength(_defaultSeconds) };
        _actions.Add(a);
        Rebuild();
        // Jump straight into capturing the new row's keys.
        if (Rows.Children.Count > 0 && Rows.Children[^1] is Grid g && g.Children.Count > 0
            && g.Children[0] is Button k)
            BeginCapture(k, a);
        Raise();
    }

    void Raise()
    {
        if (!_building)
            Changed?.Invoke();
    }

    // A pending key capture is cancelled when the hosting window loses
    // activation.
    void HookWindow()
    {
        // Detaches from the previous window first, so a second Loaded cannot leave two
        // subscriptions.
        if (_window != null)
            _window.Deactivated -= OnWindowDeactivated;
        _window = Window.GetWindow(this);
        if (_window != null)
            _window.Deactivated += OnWindowDeactivated;
    }

    void UnhookWindow()
    {
        if (_window == null)
            return;
        _window.Deactivated -= OnWindowDeactivated;
        _window = null;
    }

    void OnWindowDeactivated(object? sender, EventArgs e) => CancelCapture();

    /// <summary>An action-list choice; also a fixed length in seconds for extra
    /// hotkeys, where 0 means a clip over the full replay.</summary>
    sealed record Choice(string Label, object Value)
    {
        public override string ToString() => Label;
    }
}
