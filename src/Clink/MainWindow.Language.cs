/*
 * Builds the settings window's language card and its archive-rule row, and declares fields that
 * other parts of the window share. The language combo is refilled with `_filling` raised so that
 * `LanguageChanged` ignores the selections the refill makes. A user's pick is saved, and a restart
 * hint is shown only when the resolved language differs from the one running. The archive sentence
 * is split around its two placeholders, and the day and size boxes are laid out in the order the
 * translation puts them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Clink.Native;
using Clink.Services;
using Clink.UI;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Clink.Services.Localization;
using static Clink.Services.Localization.L;
using Clipboard = System.Windows.Clipboard;
using MonitorInfo = Clink.Native.MonitorInfo;

namespace Clink;

public partial class MainWindow
{
    internal const string ArchiveRuleEnglish = "Move clips older than {days} days, or when the local folder exceeds {size} GB · whichever comes first";
    private const double WideWidth = 900d;
    private const double HeaderHeight = 44d;
    private readonly DispatcherTimer _restartTimer;
    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _bannerTimer;
    private bool _filling;
    private bool _pickingRunningApp;
    private bool _pickingSizeTarget;
    private bool _hintShown;
    private bool _checkingUpdate;
    private bool _recheckUpdate;
    private bool _wide;
    private bool _layoutApplied;
    private FrameworkElement? _tabStrip;
    private List<MonitorInfo>? _shownMonitors;
    private bool _loggedStripWidth;
    private bool _syncingUi;
    private bool _syncingPopupSydalor;
    private SydalorWelcomeWindow? _welcome;
    private bool _sydalorReady;
    private bool _renderingSydalor;
    private bool _tokenExpanded;
    private bool _signOutBusy;
    private string? _sydalorResultText;
    private SydalorPanel? _sydalorPanel;
    private SignInState _sydalorShown;
    private bool _askingUploadConsent;
    private bool _revertingCheck;
    private string? _archiveRefusal;
    private int _archiveRefusals;
    private bool _archiveRefusalForArchiveNow;
    private bool _archiveReachable;

    /// <summary>
    /// Pseudo-locale codes count as English, so picking "en" while one of them runs shows no
    /// restart hint.
    /// </summary>
    private static string RunningLanguage =>
        L.Code is "qps-ploc" or "qps-plocm" ? "en" : L.Code;

    internal string ChosenLanguage(string setting) =>
        LanguageNegotiation.Resolve(setting, WindowsLanguages(), L.Available);

    internal void FillLanguageCard(Settings s)
    {
        // The earlier value is restored rather than cleared, so a caller that already raised
        // `_filling` keeps it raised. The Clear and the SelectedItem assignment below would
        // otherwise reach `LanguageChanged` and save.
        var wasFilling = _filling;
        _filling = true;
        try
        {
            LanguageCombo.Items.Clear();
            LanguageCombo.Items.Add(new ComboBoxItem { Content = T("Automatic (Windows display language)"), Tag = "auto" });
            // A setting with no canonical code becomes "auto", which matches the tag of the first
            // entry.
            string current = L.CanonicalCode(s.Language) ?? "auto";
            foreach (var known in L.Known)
                if (L.Available.Contains(known.Code))
                    // Each language's OWN name, tagged with its culture so a Hebrew entry
                    // shapes and reads right even when the UI around it is English.
                    LanguageCombo.Items.Add(new ComboBoxItem
                    {
                        Content = known.NativeName,
                        Tag = known.Code,
                        Language = System.Windows.Markup.XmlLanguage.GetLanguage(known.Code),
                        FlowDirection = known.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    });
            var items = LanguageCombo.Items.OfType<ComboBoxItem>().ToList();
            // A saved language that is no longer available falls back to `items[0]`, the automatic
            // entry.
            LanguageCombo.SelectedItem = items.FirstOrDefault(i => (string?)i.Tag == current) ?? items[0];
        }
        finally
        {
            _filling = wasFilling;
        }
        // The button and its note are in the running language; only the hint above them follows the choice.
        LanguageRestartButton.Content = T("Restart now");
        LanguageRestartNote.Text = T("Restarting Clink clears the replay buffer: the moments recorded just before the restart are not kept.");
        LanguageRestartButton.ToolTip = LanguageRestartNote.Text;
        UpdateLanguageHint();
    }

    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _filling) return;
        if (LanguageCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag) return;
        var s = _app.Settings;
        // Saves only on a real change, compared ordinally, so picking the current value again
        // writes nothing.
        if (!string.Equals(s.Language, tag, StringComparison.Ordinal))
        {
            s.Language = tag;
            s.Save();
        }
        UpdateLanguageHint();
    }

    private static string RestartHintIn(string locale) =>
        TIn(locale, "Restart Clink to use the new language.");

    internal void UpdateLanguageHint()
    {
        string chosen = ChosenLanguage(_app.Settings.Language);
        // Compares case-insensitively. For example, "auto" resolved to "de" while "de" runs hides
        // the panel. Choosing "fr" while "de" runs shows it.
        bool restart = !chosen.Equals(RunningLanguage, StringComparison.OrdinalIgnoreCase);
        LanguageRestartPanel.Visibility = restart ? Visibility.Visible : Visibility.Collapsed;
        if (restart == false)
        {
            // The hint text is cleared as well as collapsed, so no stale text remains when the
            // panel shows again.
            SetLive(LanguageRestartHint, "");
            return;
        }
        // In what the user chose.
        LanguageRestartHint.Language = System.Windows.Markup.XmlLanguage.GetLanguage(chosen);
        SetLive(LanguageRestartHint, RestartHintIn(chosen));
        // A code missing from `L.Known` lays out left-to-right.
        LanguageRestartHint.FlowDirection = L.Known.Any(k => k.Code == chosen && k.Rtl)
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    private void LanguageRestart_Click(object sender, RoutedEventArgs e) =>
        _app.RestartForLanguage(this);

    /// <summary>
    /// The ARCHIVE_RULE sentence broken into its fields. Every language's translation
    /// keeps the two placeholders but not their order, so where a box goes is part of
    /// that language's translation and cannot be one fixed arrangement.
    /// </summary>
    internal static ArchiveRuleParts? SplitArchiveRule(string template)
    {
        int days = template.IndexOf("{days}", StringComparison.Ordinal);
        int size = template.IndexOf("{size}", StringComparison.Ordinal);
        // Returns null when either placeholder is missing or appears more than once, because then
        // the sentence cannot be cut into exactly three pieces.
        if (days < 0 || size < 0 ||
            template.LastIndexOf("{days}", StringComparison.Ordinal) != days ||
            template.LastIndexOf("{size}", StringComparison.Ordinal) != size)
            return null;
        // With the English template this gives Before "Move clips older than", Between "days, or
        // when the local folder exceeds", After "GB · whichever comes first", with DaysFirst true.
        bool daysFirst = days < size;
        int first = daysFirst ? days : size;
        int firstLength = (daysFirst ? "{days}" : "{size}").Length;
        int second = daysFirst ? size : days;
        return new ArchiveRuleParts(
            template[..first].Trim(),
            template[(first + firstLength)..second].Trim(),
            template[(second + (daysFirst ? "{size}" : "{days}").Length)..].Trim(),
            daysFirst);
    }

    internal void BuildArchiveRulesRow() =>
        BuildArchiveRulesRow(T(ArchiveRuleEnglish, ("days", "{days}"), ("size", "{size}")));

    internal void BuildArchiveRulesRow(string template)
    {
        // A translation that breaks its placeholders falls back to the English constant, which
        // holds each placeholder once, so the second split never returns null.
        var parts = SplitArchiveRule(template) ?? SplitArchiveRule(ArchiveRuleEnglish)!.Value;
        var row = ArchiveRulesPanel;
        // The boxes are detached from their old unit panels first, because a WPF element can have
        // only one parent. Re-adding a box that still has a parent throws.
        foreach (TextBox box in new[] { ArchiveDaysBox, ArchiveGbBox })
            (box.Parent as Panel)?.Children.Remove(box);
        row.Children.Clear();
        var (first, second) = parts.DaysFirst ? (ArchiveDaysBox, ArchiveGbBox) : (ArchiveGbBox, ArchiveDaysBox);
        if (parts.Before.Length > 0)
            row.Children.Add(RuleText(parts.Before, new Thickness(0, 0, 6, 4)));
        // Each box is grouped with the text that follows it, so the pair wraps together. The last
        // unit has no right margin.
        row.Children.Add(RuleUnit(first, parts.Between, new Thickness(0, 0, 6, 4)));
        row.Children.Add(RuleUnit(second, parts.After, new Thickness(0, 0, 0, 4)));
    }

    private TextBlock RuleText(string text, Thickness margin)
    {
        var block = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = margin };
        // A resource reference, rather than a fixed style, so the text follows later changes to
        // the MutedText resource.
        block.SetResourceReference(StyleProperty, "MutedText");
        return block;
    }

    private UIElement RuleUnit(TextBox box, string textAfter, Thickness margin)
    {
        var unit = new StackPanel { Orientation = Orientation.Horizontal };
        unit.Children.Add(box);
        // An empty piece adds no text block, which keeps an empty margin out of the row.
        if (textAfter.Length > 0) unit.Children.Add(RuleText(textAfter, margin));
        return unit;
    }
}
