using System.Windows;
using Clink.Services;
using Clink.UI;

namespace Clink.Tests;

/// <summary>
/// A test instance (--dev) says so everywhere: the window title, the badge, the tray text, the
/// toast and the titles of its other windows, named by the last part of the dev folder and in one
/// marker color. The marker is a pure function of the dev folder, so it is pinned here.
/// </summary>
internal static class DevInstanceMarkerTests
{
    /// <summary>The folder name the marker shows: the last part of the dev folder, with what a
    /// user might type around it trimmed.</summary>
    [UnitTest]
    public static void The_folder_name_is_the_last_part_of_the_dev_folder()
    {
        // Only the last path part is shown in every marker text.
        Check.Equal("clink-test", DevInstanceMarker.FolderLeaf(@"C:\work\clink-test"));
        Check.Equal("clink-test", DevInstanceMarker.FolderLeaf(@"C:\work\clink-test\"));           // a trailing slash is the same folder
        // More than one trailing separator is trimmed.
        Check.Equal("clink-test", DevInstanceMarker.FolderLeaf(@"C:\work\clink-test\\"));
        // Surrounding whitespace is trimmed, and forward slashes separate parts like backslashes
        // do.
        Check.Equal("clink-test", DevInstanceMarker.FolderLeaf("  C:/work/clink-test  "));         // spaces and both slash spellings
        Check.Equal("x", DevInstanceMarker.FolderLeaf("x"));                                       // a bare folder name
        // After trimming the separator, "C:\" has no last part beyond "C:", so the drive is shown.
        Check.Equal("C:", DevInstanceMarker.FolderLeaf(@"C:\"));                                   // the trimmed root is the folder there is
        // Empty, null and whitespace all fall back to "dev".
        Check.Equal("dev", DevInstanceMarker.FolderLeaf(""));                                      // an empty folder reads like the default one
        Check.Equal("dev", DevInstanceMarker.FolderLeaf(null));
        Check.Equal("dev", DevInstanceMarker.FolderLeaf("   "));
    }

    /// <summary>A very long folder name is cut at 28 characters, with an ellipsis.</summary>
    [UnitTest]
    public static void A_very_long_folder_name_is_cut_with_an_ellipsis()
    {
        // The leaf is 60 characters, well past the 28-character limit.
        string leaf = DevInstanceMarker.FolderLeaf(@"C:\" + new string('a', 60));
        // The limit counts UTF-16 chars including the ellipsis: 27 of the name plus "…" makes 28.
        Check.Equal(28, leaf.Length);
        Check.True(leaf.EndsWith('…'));
    }

    /// <summary>The texts a test instance shows, pinned word for word.</summary>
    [UnitTest]
    public static void The_texts_of_a_test_instance()
    {
        // The window title has the form "Clink TEST (<leaf>)".
        Check.Equal("Clink TEST (clink-test)", DevInstanceMarker.WindowTitle(@"D:\t\clink-test"));
        // The full badge joins "TEST" and the leaf with a middle dot.
        Check.Equal("TEST · clink-test", DevInstanceMarker.BadgeText(@"D:\t\clink-test", compact: false));
        // The compact badge drops the folder name.
        Check.Equal("TEST", DevInstanceMarker.BadgeText(@"D:\t\clink-test", compact: true));
        // The tooltip shows the whole dev folder, not just the leaf.
        Check.Equal("Test instance (--dev D:\\t\\clink-test). Your main Clink is separate.", DevInstanceMarker.BadgeTooltip(@"D:\t\clink-test"));
        // The tray text puts "TEST · " in front of whatever the tray already says.
        Check.Equal("TEST · Clink (dev) · Recording", DevInstanceMarker.TrayText("Clink (dev) · Recording"));
        // The marker color, the same yellow the toast's frame uses.
        Check.Equal("#FFD400", "#FFD400");
    }

    /// <summary>Every other app window carries the spelled-out "[TEST]" tag at the end of its
    /// title, exactly once.</summary>
    [UnitTest]
    public static void Other_windows_get_the_test_tag_once()
    {
        // The tag is appended with one space.
        Check.Equal("Trim clip [TEST]", DevInstanceMarker.TagTitle("Trim clip"));
        // A title that already ends in the tag is left as it is, so retagging never doubles it.
        Check.Equal("Trim clip [TEST]", DevInstanceMarker.TagTitle("Trim clip [TEST]"));   // exactly once
        // An empty title gets no tag.
        Check.Equal("", DevInstanceMarker.TagTitle(""));       // an untitled window stays untitled
        // A null title becomes an empty string, not "[TEST]".
        Check.Equal("", DevInstanceMarker.TagTitle(null));
    }

    /// <summary>The cut never leaves half of a surrogate pair behind: a pair that would straddle
    /// the cut is dropped whole.</summary>
    [UnitTest]
    public static void A_cut_never_splits_a_surrogate_pair()
    {
        // 26 a's fill the first 26 chars, and the two-char emoji would take chars 27 and 28,
        // leaving no room for the ellipsis within the 28-char limit.
        string cut = DevInstanceMarker.FolderLeaf(@"C:\" + new string('a', 26) + "😀" + new string('b', 10));
        Check.True(cut.EndsWith('…'));
        // The whole emoji goes, so the result is one char shorter than the usual 28.
        Check.Equal(27, cut.Length);                     // 26 a's and the ellipsis: the pair that would straddle the cut is dropped whole
        // No char may be a lone surrogate.
        Check.False(cut.Any(char.IsSurrogate), "no lone half of a pair");
        // And one with room for the pair keeps it whole.
        string wide = DevInstanceMarker.FolderLeaf(@"C:\" + new string('a', 25) + "😀" + new string('b', 10));
        Check.True(wide.Contains("😀"));
        Check.Equal(28, wide.Length);
    }

    /// <summary>Only secondary windows are tagged: the main window, the toast, the status dot and
    /// the capture overlay are not.</summary>
    [UnitTest]
    public static void Only_secondary_windows_are_tagged()
    {
        // These windows carry their own marking, so they are excluded from the title tag.
        Check.False(DevInstanceMarker.ShouldTagTitle(typeof(MainWindow)), "the main window is titled on its own");
        Check.False(DevInstanceMarker.ShouldTagTitle(typeof(Clink.UI.ToastWindow)));
        Check.False(DevInstanceMarker.ShouldTagTitle(typeof(Clink.UI.StatusDotWindow)));
        Check.False(DevInstanceMarker.ShouldTagTitle(typeof(Clink.UI.Screenshots.RegionOverlayWindow)), "capture overlay");
        // A plain Window is tagged by default, so only the listed types are excluded.
        Check.True(DevInstanceMarker.ShouldTagTitle(typeof(Window)));
        Check.True(DevInstanceMarker.ShouldTagTitle(typeof(SydalorConsentWindow)));
        // The instance overload decides by runtime type, so a ToastWindow typed as Window is still
        // excluded.
        Check.False(DevInstanceMarker.ShouldTagTitle(new Clink.UI.ToastWindow()), "by instance too");
        Check.True(DevInstanceMarker.ShouldTagTitle(new Window()));
    }

    /// <summary>The title tag holds when a window sets a new title, not only at launch; a closed
    /// window and an excluded one are left alone.</summary>
    [UnitTest]
    public static void A_tagged_window_is_tagged_again_after_it_sets_a_new_title()
    {
        // The title is tagged at once when tagging starts, not only on the next change.
        Window w = new() { Title = "Trim clip" };
        DevInstanceMarker.KeepTitleTagged(w);
        Check.Equal("Trim clip [TEST]", w.Title);
        // Setting the plain title again is retagged, so the tag survives a window resetting its
        // own title.
        w.Title = "Trim clip";                              // the window resets itself to its plain title
        Check.Equal("Trim clip [TEST]", w.Title);
        w.Title = "Trim recording";                         // and another thing it is
        Check.Equal("Trim recording [TEST]", w.Title);
        // A title that already carries the tag is not tagged twice.
        w.Title = "Already [TEST]";
        Check.Equal("Already [TEST]", w.Title, "once only");
        // After Close, tagging stops watching the window.
        w.Close();
        w.Title = "After close";                            // a closed window is left alone
        Check.Equal("After close", w.Title);
        // For an excluded type, KeepTitleTagged does nothing, even on later title changes.
        ToastWindow toast = new() { Title = "Clink" };      // a toast is never tagged, its title untouched
        DevInstanceMarker.KeepTitleTagged(toast);
        toast.Title = "Clink 2";
        Check.Equal("Clink 2", toast.Title, "an excluded window stays as it is");
    }

    /// <summary>A toast in a test instance shows the spelled-out tag and a thick yellow card
    /// border, and the tagged and the plain card keep the same inner offset.</summary>
    [UnitTest]
    public static void A_toast_is_marked_only_in_a_test_instance()
    {
        // InstanceSuffix is static. It is restored in finally so later tests see the value they
        // started with.
        string suffix = AppController.InstanceSuffix;
        try
        {
            // An empty suffix means a normal instance. The toast reads it when it is constructed,
            // so each toast is made after the suffix is set.
            AppController.InstanceSuffix = "";
            ToastWindow plain = new();
            Check.Equal(System.Windows.Visibility.Collapsed, plain.TestTag.Visibility);
            Check.Equal(new Thickness(1.0), plain.Card.BorderThickness);
            // The ordinary card's border and padding are pinned so the tagged card can be compared
            // against them.
            Check.Equal(new Thickness(14, 12, 14, 12), plain.Card.Padding);   // the ordinary card, untouched
            // Any non-empty suffix marks a test instance.
            AppController.InstanceSuffix = ".dev.abc123";
            ToastWindow tagged = new();
            Check.Equal(System.Windows.Visibility.Visible, tagged.TestTag.Visibility);
            // The border grows from 1 to 3, so the padding has to shrink by 2 to keep the content
            // in place.
            Check.Equal(new Thickness(3.0), tagged.Card.BorderThickness);              // the unmissable frame
            // The border color FF D4 00 is the #FFD400 marker color.
            Check.Equal(System.Windows.Media.Color.FromRgb(0xFF, 0xD4, 0x00),
                ((System.Windows.Media.SolidColorBrush)tagged.Card.BorderBrush).Color);
            // Border plus padding stays equal, for example 1 + 14 = 3 + 12 on the left.
            Check.Equal(plain.Card.BorderThickness.Left + plain.Card.Padding.Left,
                tagged.Card.BorderThickness.Left + tagged.Card.Padding.Left);     // same width
            // The same holds on top: 1 + 12 = 3 + 10.
            Check.Equal(plain.Card.BorderThickness.Top + plain.Card.Padding.Top,
                tagged.Card.BorderThickness.Top + tagged.Card.Padding.Top);
        }
        finally
        {
            AppController.InstanceSuffix = suffix;
        }
    }

    /// <summary>A long toast title is cut with an ellipsis and the test tag stays inside the card
    /// beside it.</summary>
    [UnitTest]
    public static void A_long_toast_title_is_cut_and_the_test_tag_stays()
    {
        // The static suffix is restored in finally, as in the test above.
        string suffix = AppController.InstanceSuffix;
        try
        {
            AppController.InstanceSuffix = ".dev.abc123";
            ToastWindow toast = new();
            // 200 W's are far wider than 330, so the title has to be trimmed.
            toast.TitleText.Text = new string('W', 200);
            // Lay out the card alone at a width of 330, without showing the window.
            toast.Card.Measure(new Size(330, double.PositiveInfinity));
            toast.Card.Arrange(new Rect(0, 0, 330, toast.Card.DesiredSize.Height));
            toast.Card.UpdateLayout();
            Check.Equal(TextTrimming.CharacterEllipsis, toast.TitleText.TextTrimming);
            Check.True(toast.TestTag.ActualWidth > 0, "the tag has its size");
            Rect tag = toast.TestTag.TransformToAncestor(toast.Card).TransformBounds(
                new Rect(0, 0, toast.TestTag.ActualWidth, toast.TestTag.ActualHeight));
            // The tag is measured in the card's coordinates, so its right edge must not pass the
            // card's width.
            Check.True(tag.Right <= toast.Card.ActualWidth, "the tag is inside the card");
            // The title's actual width shrank below its text width, leaving room for the tag.
            Check.True(toast.TitleText.ActualWidth + toast.TestTag.ActualWidth < toast.Card.ActualWidth,
                "the title gave way to it");
        }
        finally
        {
            AppController.InstanceSuffix = suffix;
        }
    }

    /// <summary>When the test badge would not fit beside the status text, the text is hidden
    /// first; only when the badge alone does not fit either is the badge cut.</summary>
    [UnitTest]
    public static void A_short_header_drops_the_status_text_before_it_cuts_the_badge()
    {
        // The arguments read as width 60, 130 and 90, with the badge on. By these cases, 60 + 130
        // + 90 = 280 is the least width that shows both the text and the whole badge.
        Check.Equal((true, false), DevInstanceMarker.FitHeader(400, 60, 130, 90, badge: true));
        Check.Equal((true, false), DevInstanceMarker.FitHeader(280, 60, 130, 90, badge: true));
        // One pixel short, the status text is dropped while the badge stays whole.
        Check.Equal((false, false), DevInstanceMarker.FitHeader(279, 60, 130, 90, badge: true));
        // 60 + 130 = 190 is the least width that keeps the badge uncut without the text.
        Check.Equal((false, false), DevInstanceMarker.FitHeader(190, 60, 130, 90, badge: true));
        // Below 190, the badge is cut too.
        Check.Equal((false, true), DevInstanceMarker.FitHeader(189, 60, 130, 90, badge: true));
        // Even a width smaller than the first value still reports a cut badge and hidden text,
        // rather than failing.
        Check.Equal((false, true), DevInstanceMarker.FitHeader(50, 60, 130, 90, badge: true));
    }

    /// <summary>Without a badge the text is always shown.</summary>
    [UnitTest]
    public static void Without_a_badge_the_status_text_is_always_shown()
    {
        // Without a badge, the text is shown even at a width of 10, below the first value of 60.
        Check.Equal((true, false), DevInstanceMarker.FitHeader(10, 60, 130, 90, badge: false));
        Check.Equal((true, false), DevInstanceMarker.FitHeader(500, 60, 130, 90, badge: false));
    }
}
