/*
 * Tests for ClipGrouping and its row types, which turn a newest-first list of clip entries into
 * display rows where each trim sits one level beneath the clip it was cut from. Small helpers
 * build entries at fixed minute offsets, sort them newest first, flatten them with a chosen set of
 * expanded keys, and reduce the rows to file names for comparison. The cases cover how a trim's
 * parent is found (by source path or by file name), cycles and the depth cap, the flat filtered
 * view, opening clips for new trims, the chevron toggle and its WPF binding, and carrying open
 * state across archive moves. The last group tests SyncRows, which edits an observable collection
 * toward a wanted list with inserts and removes, and rebuilds it once the edit count passes a
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Clink.Services;
using Clink.UI;

namespace Clink.Tests;

/// <summary>Nested trim groups: a trim is listed beneath the clip it was cut from.</summary>
internal static class NestedTrimTests
{
    /// <summary>
    /// Fixed base time. Every entry's Created is an offset in minutes from it, so the order of
    /// entries depends only on the minutes passed to Clip.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 10, 1, 12, 0, 0);
    /// <summary>
    /// The path most tests use for the parent clip. It is also passed as an expanded key, and
    /// Key(A) gives the form the grouping stores.
    /// </summary>
    private const string A = @"C:\Clips\Game A.mp4";

    /// <summary>
    /// Builds an entry with just the fields the grouping reads: path, creation time, trim flag,
    /// source path and recording flag. Leaving out source makes SourcePath null, which the
    /// file-name matching tests rely on.
    /// </summary>
    private static ClipEntry Clip(string path, int minutes, bool trim = false, string? source = null, bool recording = false) =>
        new() { Path = path, Created = T0.AddMinutes(minutes), IsTrim = trim, SourcePath = source, IsRecording = recording };

    /// <summary>
    /// Sorts by Created, newest first, which is the order the grouping expects to receive. For
    /// example, minutes 0, 5, 9, 7 come out as 9, 7, 5, 0.
    /// </summary>
    private static List<ClipEntry> Newest(params ClipEntry[] entries) =>
        entries.OrderByDescending(e => e.Created).ToList();

    /// <summary>
    /// Flattens with the identity selector and an expanded set built from the given keys. With no
    /// keys, every parent comes out collapsed.
    /// </summary>
    private static List<ClipListItem<ClipEntry>> Flat(IReadOnlyList<ClipEntry> list, params string[] expanded) =>
        ClipGrouping.Flatten(list, e => e, ClipGrouping.NewExpanded(expanded));

    /// <summary>
    /// Keeps only file names so the expected orders stay short. Where the folder matters, the tests
    /// check counts or Kind instead.
    /// </summary>
    private static string[] Shown(IEnumerable<ClipListItem<ClipEntry>> items) => [.. items.Select(i => Path.GetFileName(i.Item.Path))];

    // ---- nesting ---------------------------------------------------------

    [UnitTest] public static void A_trim_is_listed_under_the_clip_it_was_cut_from()
    {
        var parent = Clip(A, 0);
        var trim = Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true, source: A);
        var list = Newest(parent, trim);

        // With nothing expanded the trim is hidden, but the parent still reports ChildCount 1, so
        // the chevron has something to show.
        var collapsed = Flat(list);
        Check.Equal(["Game A.mp4"], Shown(collapsed), "collapsed: only the clip");
        Check.Equal(ClipRowKind.Parent, collapsed[0].Kind);
        Check.Equal(1, collapsed[0].ChildCount);
        Check.False(collapsed[0].Expanded);

        // Passing A as an expanded key opens the parent. Its child follows directly at depth 1 and
        // carries the same GroupKey.
        var expanded = Flat(list, A);
        Check.Equal(["Game A.mp4", "Game A (trim).mp4"], Shown(expanded), "expanded: the trim directly beneath");
        Check.Equal(ClipRowKind.Child, expanded[1].Kind);
        Check.Equal(1, expanded[1].Depth);
        Check.Equal(0, expanded[0].Depth);
        Check.True(expanded[0].Expanded);
        Check.Equal(expanded[0].GroupKey, expanded[1].GroupKey, "the child names its parent");
    }

    [UnitTest] public static void A_trim_of_a_trim_goes_under_the_root_and_several_trims_are_newest_first()
    {
        var parent = Clip(A, 0);
        var first = Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true, source: A);
        var second = Clip(@"C:\Clips\Game A (trim) (trim).mp4", 9, trim: true, source: first.Path); // its file name already has one "(trim)"
        var another = Clip(@"C:\Clips\Game A (trim 2).mp4", 7, trim: true, source: A);

        // The source of second is first, not A, yet second is listed under A. A chain of trims
        // resolves to its top-level clip, and the children come out newest first: minutes 9, 7, 5.
        var expanded = Flat(Newest(parent, first, second, another), A);
        Check.Equal(["Game A.mp4", "Game A (trim) (trim).mp4", "Game A (trim 2).mp4", "Game A (trim).mp4"], Shown(expanded), "all under the root, newest first, one level deep");
        Check.Equal(3, expanded[0].ChildCount);
        Check.True(expanded.Skip(1).All(i => i.Kind == ClipRowKind.Child && i.Depth == 1)); // one level, not deeper

        // This input is out of time order (minutes 5, 0, 7, 9). The children still come out 9, 7,
        // 5, so they are ordered by creation time, not by their position in the list.
        var collapsed = Flat([first, parent, another, second], A);
        Check.Equal(["Game A.mp4", "Game A (trim) (trim).mp4", "Game A (trim 2).mp4", "Game A (trim).mp4"], Shown(collapsed));
    }

    [UnitTest] public static void A_trim_whose_clip_is_not_listed_stays_where_it_is()
    {
        var parent = Clip(A, 0);
        var orphan = Clip(@"C:\Clips\Gone (trim).mp4", 10, trim: true, source: @"C:\Clips\Gone.mp4");
        var orphanChild = Clip(@"C:\Clips\Gone (trim) (trim).mp4", 11, trim: true, source: orphan.Path);
        var kept = Clip(@"C:\Clips\Game A (trim).mp4", 3, trim: true, source: A);

        // Gone.mp4 is not listed, so neither the orphan nor its own trim reaches a root. Both stay
        // plain rows in newest-first place (minutes 11, 10), then the parent at 0. The kept trim
        // nests under A and is hidden while A is collapsed.
        var list = Flat(Newest(parent, orphan, orphanChild, kept));
        Check.Equal(["Gone (trim) (trim).mp4", "Gone (trim).mp4", "Game A.mp4"], Shown(list), "today's order, orphans untouched");
        Check.Equal(ClipRowKind.Plain, list[0].Kind);
        Check.Equal(ClipRowKind.Plain, list[1].Kind);
        Check.Equal(ClipRowKind.Parent, list[2].Kind);

        // A clip that is not a trim stays at the top, whatever its source says.
        var notATrim = Clip(@"C:\Clips\Other.mp4", 1, source: A);
        // Here the entry's source is A but IsTrim is false. Both rows therefore stay at top level
        // and the collapsed count is 2. Had it nested, the count would be 1.
        Check.Equal(2, Flat(Newest(parent, notATrim)).Count);
    }

    [UnitTest] public static void Older_trims_without_a_source_are_matched_by_file_name_when_it_is_unambiguous()
    {
        var parent = Clip(A, 0);
        var nameOnly = Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true);              // no source, like an older entry
        // An empty source counts the same as a missing one and falls back to the name match.
        var emptySource = Clip(@"C:\Clips\Game A (trim 2).mp4", 6, trim: true, source: "");
        // A two-digit numbered suffix such as "(trim 12)" still maps back to Game A.mp4.
        var twelve = Clip(@"C:\Clips\Game A (trim 12).mp4", 7, trim: true);

        var list = Newest(parent, nameOnly, emptySource, twelve);
        // All three nest under A with no source path needed, and come out newest first: minutes 7,
        // 6, 5.
        Check.Equal(["Game A.mp4", "Game A (trim 12).mp4", "Game A (trim 2).mp4", "Game A (trim).mp4"], Shown(Flat(list, A)));

        // ambiguous: two clips share Game A
        var other = Clip(A, 1);
        // A second entry with the same path A makes the name match ambiguous. The trim then stays
        // at top level, and neither copy of Game A becomes a parent.
        Check.Equal(3, Flat(Newest(parent, other, nameOnly), A).Count, "ambiguous: nothing nests");
        Check.True(Flat(Newest(parent, other, nameOnly), A).All(i => i.Kind == ClipRowKind.Plain));

        // a different folder or a different extension is not the same clip
        Check.Equal(2, Flat(Newest(parent, Clip(@"D:\Other\Game A (trim).mp4", 5, trim: true))).Count);
        Check.Equal(2, Flat(Newest(parent, Clip(@"C:\Clips\Game A (trim).mkv", 5, trim: true))).Count);

        // there is no one to match: left alone
        Check.Equal(1, Flat(Newest(Clip(@"C:\Clips\Nothing (trim).mp4", 5, trim: true))).Count);

        Check.Equal(2, Flat(Newest(parent, Clip(@"C:\Clips\Game A (trim).mp4", 5))).Count, "only a trim is matched");
        // A trim whose stated source is not listed is not nested by its name either, even though
        // the name points at a listed clip.
        Check.Equal(2, Flat(Newest(parent, Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true, source: @"C:\Gone\Game A.mp4"))).Count);
    }

    [UnitTest] public static void Paths_are_compared_without_regard_to_case_or_spelling()
    {
        var parent = Clip(A, 0);
        // This source differs from A in letter case, in folder spelling (sub\..) and in extension
        // case. It still resolves to A.
        var trim = Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true, source: @"c:\CLIPS\sub\..\game a.MP4");

        // The expanded key is spelled differently as well, so keys are normalized on both sides
        // before they are compared.
        var list = Flat(Newest(parent, trim), @"C:\clips\GAME A.mp4");
        Check.Equal(2, list.Count, "expanded under a differently spelled key");
        Check.Equal(ClipRowKind.Child, list[1].Kind);

        // The name match also ignores case, in the trim word and in the extension.
        var nameOnly = Clip(@"c:\clips\game a (TRIM 3).MP4", 6, trim: true);
        Check.Equal(2, Flat(Newest(parent, nameOnly), A).Count);
        Check.Equal(ClipRowKind.Child, Flat(Newest(parent, nameOnly), A)[1].Kind);
    }

    [UnitTest] public static void A_loop_or_a_very_long_chain_never_hangs_and_stays_at_the_top()
    {
        // A cycle: each points at the other, so neither has a root.
        var x = Clip(@"C:\Clips\X (trim).mp4", 2, trim: true, source: @"C:\Clips\Y (trim).mp4");
        var y = Clip(@"C:\Clips\Y (trim).mp4", 1, trim: true, source: x.Path);
        // This entry names itself as its source. Like the x and y pair, it has no root.
        var self = Clip(@"C:\Clips\Self (trim).mp4", 3, trim: true, source: @"C:\Clips\Self (trim).mp4");

        // Every path is marked expanded, yet nothing nests. The call still returns, so cycle
        // handling does not depend on which keys are open.
        var cycled = Flat(Newest(x, y, self), x.Path, y.Path, self.Path);
        Check.Equal(3, cycled.Count);
        Check.True(cycled.All(i => i.Kind == ClipRowKind.Plain), "a cycle has no root");

        // A chain deeper than the cap: the deep end stays where it would normally be.
        var parent = Clip(A, 0);
        var chain = new List<ClipEntry> { parent };
        var previous = A;
        // Builds A followed by 40 trims, each cut from the previous one, so trim i sits i+1 steps
        // from A.
        for (int i = 0; i < 40; i++)
        {
            var next = Clip($@"C:\Clips\Game A (trim {i}).mp4", 1 + i, trim: true, source: previous);
            chain.Add(next);
            previous = next.Path;
        }
        var deep = Flat(Newest([.. chain]), A);
        // Trim 0 is one step from A and nests.
        Check.True(deep.Any(i => i.Item.Path == @"C:\Clips\Game A (trim 0).mp4" && i.Kind == ClipRowKind.Child)); // within the cap
        // Trim 39 is 40 steps from A, past the depth cap the grouping applies, so it is left where
        // it would appear as a plain row.
        var anchored = deep.Single(i => i.Item.Path == @"C:\Clips\Game A (trim 39).mp4");
        Check.Equal(ClipRowKind.Plain, anchored.Kind, "beyond the cap it stays at the top level");
    }

    [UnitTest] public static void A_recording_can_hold_trims()
    {
        var recording = Clip(@"C:\Clips\Session.mp4", 0, recording: true);
        var trim = Clip(@"C:\Clips\Session (trim).mp4", 4, trim: true, source: recording.Path);

        // IsRecording does not stop an entry from being a parent; the trim nests under it through
        // its source.
        var list = Flat(Newest(recording, trim), recording.Path);
        Check.Equal(["Session.mp4", "Session (trim).mp4"], Shown(list));
        Check.Equal(ClipRowKind.Parent, list[0].Kind);
    }

    [UnitTest] public static void A_parent_keeps_its_place_and_only_the_expanded_ones_list_their_trims()
    {
        var newer = Clip(@"C:\Clips\Newest.mp4", 100);
        var withTrims = Clip(A, 50);
        var trim = Clip(@"C:\Clips\Game A (trim).mp4", 90, trim: true, source: A);
        var otherWithTrims = Clip(@"C:\Clips\B.mp4", 40);
        var otherTrim = Clip(@"C:\Clips\B (trim).mp4", 120, trim: true, source: otherWithTrims.Path); // this copy is the NEWER one
        var plain = Clip(@"C:\Clips\Plain.mp4", 10);

        var list = Newest(newer, withTrims, trim, otherWithTrims, otherTrim, plain);

        // Collapsed, the parents keep their own newest-first slots (minutes 100, 50, 40, 10). The
        // trims at 90 and 120 drop out, even though B's trim is newer than every other row.
        Check.Equal(["Newest.mp4", "Game A.mp4", "B.mp4", "Plain.mp4"], Shown(Flat(list)), "collapsed: today's order minus the nested trims");
        // Opening only B inserts its trim right after B, while Game A stays closed.
        Check.Equal(["Newest.mp4", "Game A.mp4", "B.mp4", "B (trim).mp4", "Plain.mp4"], Shown(Flat(list, otherWithTrims.Path)), "only B open");
        Check.Equal(["Newest.mp4", "Game A.mp4", "Game A (trim).mp4", "B.mp4", "B (trim).mp4", "Plain.mp4"], Shown(Flat(list, A, otherWithTrims.Path)), "both open");

        // Newest.mp4 and Plain.mp4 have no trims and are Plain; the two clips that have trims are
        // Parent rows.
        Check.Equal([ClipRowKind.Plain, ClipRowKind.Parent, ClipRowKind.Parent, ClipRowKind.Plain], Flat(list).Select(i => i.Kind).ToArray());
        // Empty input gives an empty row list.
        Check.Equal(0, Flat([]).Count);
    }

    [UnitTest] public static void The_trimmed_filter_and_the_shared_level_stay_flat()
    {
        var parent = Clip(A, 0);
        var trim = Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true, source: A);
        var another = Clip(@"C:\Clips\Game A (trim 2).mp4", 6, trim: true, source: A);
        var all = Newest(parent, trim, another);
        // This is what the Trimmed chip shows: only the trims, kept in newest-first order.
        var filtered = all.Where(e => e.IsTrim).ToList();

        // Trimmed chip on: just the trims, newest first, all level 0.
        var chipOn = ClipGrouping.View(all, filtered, chipOn: true, e => e, ClipGrouping.NewExpanded([A]));
        Check.Equal(["Game A (trim 2).mp4", "Game A (trim).mp4"], Shown(chipOn), "the trims as they are, in list order, even with the clip open");
        Check.True(chipOn.All(i => i.Kind == ClipRowKind.Plain && i.Depth == 0 && i.ChildCount == 0));

        // Trimmed chip off: grouped.
        var shared = ClipGrouping.View(all, filtered, chipOn: false, e => e, ClipGrouping.NewExpanded(null));
        Check.Equal(["Game A.mp4"], Shown(shared)); // collapsed by default

        // The archive levels include the trims as before.
        var archive = LibraryView.Pick(all, LibraryLevel.Shared, archiveHasTrims: false, e => true, e => true, e => e.IsTrim);
        Check.Equal(3, archive.Count);

        // And the Local level lists them too.
        var local = LibraryView.Pick(all, LibraryLevel.Local, archiveHasTrims: false, e => true, e => false, e => e.IsTrim);
        Check.Equal(3, local.Count);
    }

    // A new trim opens its clip.
    [UnitTest] public static void A_new_trim_opens_its_clip_but_what_was_there_at_the_first_look_does_not()
    {
        var parent = Clip(A, 0);
        var trim = Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true, source: A);
        // The same expanded set goes to every call, and each result depends on what the earlier
        // calls saw, so the calls must stay in this order.
        var expanded = ClipGrouping.NewExpanded(null);
        // The first call only records the trims already present and returns no keys.
        var none = ClipGrouping.TakeNewTrimParents(Newest(parent, trim), e => e, expanded, nestOn: true);
        Check.Equal(0, none.Count, "the first look only remembers");

        // The same list again: no trim is new, so no key comes back.
        Check.Equal(0, ClipGrouping.TakeNewTrimParents(Newest(parent, trim), e => e, expanded, nestOn: false).Count, "nothing new");

        var anotherTrim = Clip(@"C:\Clips\Game A (trim 2).mp4", 9, trim: true, source: trim.Path); // a trim of the trim
        // Here anotherTrim is new. Its source is the earlier trim, yet the key returned belongs to
        // the top-level clip A, the same chain resolution that Flatten uses.
        var more = ClipGrouping.TakeNewTrimParents(Newest(parent, trim, anotherTrim), e => e, expanded, nestOn: false);
        Check.Equal([ClipGrouping.Key(A)], more.ToArray()); // the parent's key, resolved from a trim's source
        Check.Equal(0, ClipGrouping.TakeNewTrimParents(Newest(parent, trim, anotherTrim), e => e, expanded, nestOn: false).Count, "only once");

        // A trim no parent can be found for is opened nowhere.
        var parentless = Clip(@"C:\Clips\Other.mp4", 12); // a plain clip
        var orphan = Clip(@"C:\Clips\Lost (trim).mp4", 13, trim: true, source: @"C:\Gone\Lost.mp4");
        // parentless is not a trim, and orphan's source is not listed, so neither yields a key.
        Check.Equal(0, ClipGrouping.TakeNewTrimParents(Newest(parent, trim, anotherTrim, parentless, orphan), e => e, expanded, nestOn: false).Count);

        // Nor is one from the archive.
        var archived = Clip(@"\\nas\archive\Game A (trim 3).mp4", 14, trim: true, source: A);
        // Setting ArchivedAt marks this entry as archived. Such a new trim opens nothing, even
        // though its source is A.
        archived.ArchivedAt = T0;
        Check.Equal(0, ClipGrouping.TakeNewTrimParents(Newest(parent, trim, anotherTrim, parentless, orphan, archived), e => e, expanded, nestOn: false).Count);
    }

    // The chevron drives the model only when the two disagree.
    [UnitTest] public static void A_chevron_acts_only_when_its_state_differs_from_the_model()
    {
        // The arguments are the toggle's IsChecked, the row's IsExpanded, whether the row is a
        // parent, and whether the Trimmed chip is on. An action is needed only when checked and
        // expanded disagree on a parent with the chip off.
        Check.True(ClipGrouping.ShouldToggle(true, false, true, false), "checked while collapsed: expand");
        Check.True(ClipGrouping.ShouldToggle(false, true, true, false), "unchecked while expanded: collapse");
        // A null IsChecked is treated as false, so it disagrees with an expanded row.
        Check.True(ClipGrouping.ShouldToggle(null, true, true, false), "indeterminate counts as unchecked");
        Check.False(ClipGrouping.ShouldToggle(true, true, true, false), "the model setting the toggle: nothing to do");
        Check.False(ClipGrouping.ShouldToggle(false, false, true, false));
        Check.False(ClipGrouping.ShouldToggle(true, false, true, true), "Trimmed chip on: flat list, the toggle snaps back");
        Check.False(ClipGrouping.ShouldToggle(true, false, false, false), "not a parent");
    }

    // The toggle mirrors IsExpanded one way, and a user toggle must not break that.
    [UnitTest] public static void A_user_toggle_keeps_the_one_way_binding_to_the_row()
    {
        var row = new ClipRow(new ClipEntry { Path = A, Game = "Game A" });
        row.SetNesting(ClipRowKind.Parent, childCount: 2, expanded: false);
        var toggle = new ToggleButton();
        // OneWay means the row's IsExpanded flows into IsChecked; nothing the toggle does is
        // written back to the row.
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ClipRow.IsExpanded)) { Source = row, Mode = BindingMode.OneWay });
        Check.False(toggle.IsChecked == true);

        int checkedCount = 0, uncheckedCount = 0, clicks = 0;
        // Starts true, so the final check proves the Unchecked handler ran and decided against any
        // action.
        bool actionOnUnchecked = true;
        toggle.Checked += (_, _) => checkedCount++;
        toggle.Unchecked += (_, _) =>
        {
            uncheckedCount++;
            // Records what ShouldToggle says at the moment Unchecked fires, the point where a real
            // handler would decide.
            actionOnUnchecked = ClipGrouping.ShouldToggle(toggle.IsChecked, row.IsExpanded, row.IsParent, false);
        };
        toggle.Click += (_, _) => clicks++;

        // The automation route, as a screen reader opens the chevron.
        var peer = new ToggleButtonAutomationPeer(toggle);
        // The automation peer drives the toggle the way assistive software does, without a mouse
        // click.
        var provider = peer.GetPattern(PatternInterface.Toggle) as IToggleProvider;
        Check.True(provider != null, "TogglePattern is offered");
        provider!.Toggle();
        Check.True(toggle.IsChecked == true, "the automation toggle flipped the state");
        Check.Equal(1, checkedCount, "Checked raised once by the automation toggle");
        Check.Equal(0, clicks, "UIA Toggle raises no Click");

        // The model agreeing with the toggle's state must fire nothing, expand or collapse.
        row.SetNesting(ClipRowKind.Parent, childCount: 2, expanded: true);
        Check.Equal(1, checkedCount, "the model agreeing raises nothing more");
        Check.Equal(0, uncheckedCount);

        // And the model still drives the toggle afterwards.
        row.SetNesting(ClipRowKind.Parent, childCount: 2, expanded: false);
        Check.False(toggle.IsChecked == true, "the model still drives the toggle after a user toggle");
        Check.Equal(1, uncheckedCount, "Unchecked raised once by the model collapsing");
        Check.False(actionOnUnchecked, "at that moment the state equals the model: no action");
        Check.Equal(1, checkedCount);
        Check.Equal(0, clicks);
    }

    // The chevron's label and screen reader name, and a row's indent.
    [UnitTest] public static void The_chevron_has_a_label_and_a_screen_reader_name_and_a_row_knows_its_place()
    {
        // Singular for one trim, plural otherwise.
        Check.Equal("1 trim", ClipGrouping.TrimsLabel(1));
        Check.Equal("3 trims", ClipGrouping.TrimsLabel(3));
        // Reads Show while collapsed and Hide while expanded, followed by the count label and the
        // game name.
        Check.Equal("Show 3 trims of Game A", ClipGrouping.ToggleName(false, 3, "Game A", false));
        Check.Equal("Hide 1 trim of Game A", ClipGrouping.ToggleName(true, 1, "Game A", false));

        var row = new ClipRow(new ClipEntry { Path = A, Game = "Game A" });
        // A new row is plain and has no indent.
        Check.False(row.IsParent || row.IsChild || row.IsExpanded, "a row is plain until the pane says otherwise");
        Check.Equal(0d, row.NestMargin.Left);

        // SetNesting is what turns a row into a parent and feeds TrimsLabel and ToggleName from
        // the same count.
        row.SetNesting(ClipRowKind.Parent, childCount: 2, expanded: false);
        Check.True(row.IsParent);
        Check.Equal("2 trims", row.TrimsLabel);
        Check.Equal("Show 2 trims of Game A", row.ToggleName);
        row.SetNesting(ClipRowKind.Parent, childCount: 2, expanded: true);
        Check.Equal("Hide 2 trims of Game A", row.ToggleName);

        row.SetNesting(ClipRowKind.Child, 0, false);
        Check.True(row.IsChild);
        Check.Equal(28d, row.NestMargin.Left, "a trim is indented 28 px");

        // A no-op restating the same values must not tell WPF again.
        var changes = new List<string>();
        row.PropertyChanged += (_, e) => changes.Add(e.PropertyName ?? "");
        // Restating Child, 0, false matches the current state, so no PropertyChanged is raised.
        row.SetNesting(ClipRowKind.Child, 0, false);
        Check.Equal(0, changes.Count, "no change, no notification");
        // Going back to Plain changes both IsChild and the indent, so both are announced.
        row.SetNesting(ClipRowKind.Plain, 0, false);
        Check.True(changes.Contains(nameof(ClipRow.IsChild)) && changes.Contains(nameof(ClipRow.NestMargin)));
    }

    [UnitTest] public static void An_open_parent_stays_open_when_the_archive_moves_it()
    {
        var parent = Clip(A, 0);
        var trim = Clip(@"C:\Clips\Game A (trim).mp4", 5, trim: true, source: A);
        var list = Newest(parent, trim);
        // The stamp is keyed by object identity, so an entry is still found after its Path
        // changes.
        var stamp = new Dictionary<ClipEntry, string>(ReferenceEqualityComparer.Instance);
        var expanded = ClipGrouping.NewExpanded([A]);

        ClipGrouping.CarryExpanded(list, e => e, stamp, expanded); // the first look stamps each entry
        Check.True(expanded.Contains(ClipGrouping.Key(A)), "nothing moved: still open");

        // Archiving moves the clip, and its trim's source follows.
        parent.Path = @"\\nas\archive\Game A.mp4";
        trim.SourcePath = @"\\nas\archive\Game A.mp4";
        // CarryExpanded compares each entry with its stamp from the previous call, and moves the
        // open key to the parent's new path.
        ClipGrouping.CarryExpanded(list, e => e, stamp, expanded);
        Check.False(expanded.Contains(ClipGrouping.Key(A)), "the old key is dropped");
        Check.True(expanded.Contains(ClipGrouping.Key(@"\\nas\archive\Game A.mp4"))); // the new one is opened
        // The spread copies the carried keys into Flat's expanded list.
        Check.Equal(2, Flat(list, [.. expanded]).Count, "the trim is still listed under the moved parent");

        // A clip nobody opened stays closed, and entries no longer listed are forgotten.
        var other = Clip(@"C:\Clips\B.mp4", 1);
        var closed = ClipGrouping.NewExpanded(null);
        // other is stamped here, then moved. Its old key was never open, so the second call adds
        // nothing.
        ClipGrouping.CarryExpanded([other], e => e, stamp, closed);
        other.Path = @"\\nas\archive\B.mp4";
        ClipGrouping.CarryExpanded([other], e => e, stamp, closed);
        Check.Equal(0, closed.Count, "collapsed stays collapsed");
        // The stamp now holds only other: parent and trim were not in this call's list and have
        // been dropped.
        Check.Equal(1, stamp.Count, "entries no longer listed are forgotten");
    }

    // ---- row sync --------------------------------------------------------

    private sealed class R(string n)
    {
        /// <summary>
        /// A plain reference type with a readable name. SyncRows and the checks compare rows by
        /// reference, so two R objects with the same name are still different rows.
        /// </summary>
        public readonly string Name = n;
        public override string ToString() => Name;
    }

    /// <summary>
    /// Makes n fresh rows named r0 upward. Each call creates new objects, so rows from separate
    /// calls never match.
    /// </summary>
    private static List<R> Rs(int n) => [.. Enumerable.Range(0, n).Select(i => new R("r" + i))];

    /// <summary>
    /// Runs SyncRows with limit 64, counts Reset events raised during that one call, then checks
    /// the target holds exactly the wanted rows, by reference and in order.
    /// </summary>
    private static void Sync(ObservableCollection<R> target, IReadOnlyList<R> rows, out int resets)
    {
        int r = 0;
        NotifyCollectionChangedEventHandler h = (_, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) r++; };
        target.CollectionChanged += h;
        ClipGrouping.SyncRows(target, rows, limit: 64);
        // Unsubscribes so that later calls on the same collection are not counted.
        target.CollectionChanged -= h;
        resets = r;
        Check.True(target.Count == rows.Count && target.Zip(rows).All(p => ReferenceEquals(p.First, p.Second)),
            "target equals the wanted rows");
    }

    // Expanding and collapsing is done with inserts and removes, never a Reset.
    [UnitTest] public static void SyncRows_expands_and_collapses_with_inserts_and_removes_only()
    {
        var rows = Rs(12);
        var trims = new[] { new R("k1"), new R("k2") };
        var collapsed = rows.ToList();
        // Two trims are inserted after the third row, so expanding is two inserts and collapsing
        // two removes, well under the limit.
        var expanded = rows.Take(3).Concat(trims).Concat(rows.Skip(3)).ToList();
        var target = new ObservableCollection<R>(collapsed);

        Sync(target, expanded, out int resets);
        Check.Equal(0, resets, "expand: no reset");
        Sync(target, collapsed, out resets);
        Check.Equal(0, resets, "collapse: no reset");
    }

    [UnitTest] public static void SyncRows_handles_a_new_top_row_with_an_expansion_in_one_refresh()
    {
        var rows = Rs(12);
        var added = new R("new");
        var closed = new[] { new R("k1"), new R("k2") };
        var target = new ObservableCollection<R>(rows);
        // One new row at the top and two inserted after the fifth row: three edits in one call,
        // still no rebuild.
        var wanted = new[] { added }.Concat(rows.Take(5)).Concat(closed).Concat(rows.Skip(5)).ToList();

        Sync(target, wanted, out int resets);
        Check.Equal(0, resets, "no reset");
    }

    // A parent that goes leaves its trim as a top-level row, without a Reset.
    [UnitTest] public static void SyncRows_a_removed_parent_turns_its_trim_into_a_top_level_row()
    {
        var parent = new R("parent"); var trim = new R("kid"); var other = new R("other");
        var target = new ObservableCollection<R> { other, parent, trim };
        // Removing parent moves trim up to index 1 with a single remove.
        Sync(target, new List<R> { other, trim }, out int resets);
        Check.Equal(0, resets, "no reset");
        Check.True(ReferenceEquals(target[1], trim));
    }

    [UnitTest] public static void SyncRows_rebuilds_when_the_change_is_large_and_always_matches_the_target()
    {
        // The two lists of 200 share no object, so far more than 64 edits would be needed.
        // SyncRows therefore rebuilds with exactly one Reset.
        Sync(new ObservableCollection<R>(Rs(200)), Rs(200), out int resets);
        Check.Equal(1, resets, "a wholesale change is rebuilt");

        // A fixed seed makes the random trials run the same way each time.
        var rnd = new Random(20261026);
        for (int trial = 0; trial < 400; trial++)
        {
            var all = Rs(30);
            // A refresh keeps some rows (in some order, possibly with duplicates) and may add
            // ones not listed before.
            var source = all.Where(_ => rnd.Next(3) > 0).OrderBy(_ => rnd.Next()).ToList();
            if (source.Count > 0 && rnd.Next(2) == 0) source.Insert(rnd.Next(source.Count + 1), source[rnd.Next(source.Count)]); // a repeat
            var wanted = all.Where(_ => rnd.Next(3) > 0).ToList();
            if (rnd.Next(2) == 0) wanted = wanted.OrderBy(_ => rnd.Next()).ToList();
            else if (source.Count > 0) wanted = source.Where(_ => rnd.Next(5) > 0).ToList(); // just a different subset, same order
            if (rnd.Next(2) == 0) wanted.Insert(rnd.Next(wanted.Count + 1), new R("x"));

            // Sync's own check is the assertion here: whatever mix of repeats, moves and new rows,
            // the target must end equal to wanted.
            Sync(new ObservableCollection<R>(source), wanted, out _);
        }
    }

    // With no limit, expanding and collapsing many trims never rebuilds.
    [UnitTest] public static void SyncRows_a_toggle_never_rebuilds_even_for_many_trims()
    {
        // With 70 trims the edits would pass a limit of 64, but with int.MaxValue as the limit
        // SyncRows never falls back to a rebuild.
        foreach (int trims in new[] { 9, 70 })
        {
            var rows = Rs(5);
            var trim = Enumerable.Range(0, trims).Select(i => new R("k" + i)).ToList();
            var collapsed = rows.ToList();
            var expanded = rows.Take(2).Concat(trim).Concat(rows.Skip(2)).ToList();
            var target = new ObservableCollection<R>(collapsed);

            int resets = 0;
            target.CollectionChanged += (_, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) resets++; };
            ClipGrouping.SyncRows(target, expanded, limit: int.MaxValue);
            Check.True(target.SequenceEqual(expanded), $"expanded equals target ({trims})");
            ClipGrouping.SyncRows(target, collapsed, limit: int.MaxValue);
            Check.True(target.SequenceEqual(collapsed), $"collapsed equals target ({trims})");
            Check.Equal(0, resets, $"no reset for {trims} trims");
        }
    }

    // A heavy reorder over the limit finishes quickly.
    [UnitTest] public static void SyncRows_a_heavy_reorder_is_quick_and_the_trial_stops_early()
    {
        const int n = 5000;
        var wanted = Rs(n);
        // Reversing 5000 rows leaves nearly every row out of place, far past limit 64, so this
        // exercises the over-limit path.
        var source = Enumerable.Reverse(wanted).ToList(); // every row in the wrong place
        var target = new ObservableCollection<R>(source);

        var watch = Stopwatch.StartNew();
        ClipGrouping.SyncRows(target, wanted, limit: 64);
        watch.Stop();
        Check.True(target.SequenceEqual(wanted), "equals target");
        // The bound checks that the over-limit case for 5000 rows still ends quickly.
        Check.True(watch.ElapsedMilliseconds < 2000, $"finished quickly ({watch.ElapsedMilliseconds} ms)");

        // The trial stops soon after the limit, not at the end of the list.
        int probe = ClipGrouping.TrialEdits(source, wanted, limit: 64);
        Check.True(probe > 64 && probe <= 66, $"the trial stops right after the limit ({probe})");
    }

    // Duplicate rows left in the target are removed.
    [UnitTest] public static void SyncRows_removes_duplicates_left_in_the_target()
    {
        var a = new R("a"); var b = new R("b");
        int resets;
        // The target holds two references to a but only one is wanted. Sync's check fails unless
        // the extra copy is removed.
        Sync(new ObservableCollection<R> { a, a }, new[] { a }, out resets);
        // The duplicate sits before b, so after the sync b must end at index 1.
        Sync(new ObservableCollection<R> { a, a, b }, new[] { a, b }, out resets);
    }
}
