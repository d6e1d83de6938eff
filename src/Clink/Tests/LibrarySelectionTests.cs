/*
 * Unit tests for the library list's selection set, driven through its gesture API: Apply with
 * Toggle, Range or AddRange, then SelectAll, Clear, Prune, InOrder and the Changed event. Every
 * test builds fresh rows and a fresh LibrarySelection. The list passed to Apply, Prune or InOrder
 * decides where ranges run, whether the anchor is still listed, and the order of the results.
 */
using System.Collections.Generic;
using System.Linq;
using Clink.UI;

namespace Clink.Tests;

// The library list's selection set in isolation. No UI, no library database: only the set.
internal static class LibrarySelectionTests
{
	// The test rows: tiny, identity is what matters.
	private static List<Item> Items(int n) => Enumerable.Range(1, n).Select(i => new Item("r" + i)).ToList();

	[UnitTest]
	public static void Toggle_flips_a_row_and_makes_it_the_anchor()
	{
		var rows = Items(4);
		var sel = new LibrarySelection<Item>();
		Check.False(sel.Active, "empty is not active");

		sel.Apply(rows[1], SelectGesture.Toggle, rows);
		Check.True(sel.Active);
		Check.Equal(1, sel.Count);
		Check.True(sel.Contains(rows[1]));
		// Item does not override Equals, so == compares references. The check proves that the
		// anchor is the very row object that was toggled.
		Check.True(rows[1] == sel.Anchor, "the anchor");

		sel.Apply(rows[1], SelectGesture.Toggle, rows);      // off again
		Check.Equal(0, sel.Count);
		Check.False(sel.Active);
		Check.True(rows[1] == sel.Anchor, "a toggled-off row is still the anchor");
	}

	[UnitTest]
	public static void A_range_replaces_the_selection_in_either_direction()
	{
		var rows = Items(6);
		var sel = new LibrarySelection<Item>();
		sel.Apply(rows[1], SelectGesture.Toggle, rows);      // anchor r2
		// The anchor is at index 1 and the target at index 4, so the range covers indexes 1
		// through 4, with both ends included.
		sel.Apply(rows[4], SelectGesture.Range, rows);       // down
		Check.Equal(new[] { rows[1], rows[2], rows[3], rows[4] }, sel.InOrder(rows).ToArray(), "down");
		Check.True(rows[1] == sel.Anchor, "a range keeps its anchor");

		// The new range runs from index 1 down to index 0. It rebuilds the set from the anchor, so
		// r3..r5 from the downward range are dropped and not merged.
		sel.Apply(rows[0], SelectGesture.Range, rows);       // up from the same anchor replaces what it was
		Check.Equal(new[] { rows[0], rows[1] }, sel.InOrder(rows).ToArray(), "up from the same anchor replaces the earlier range");
		Check.False(sel.Contains(rows[4]));
	}

	[UnitTest]
	public static void AddRange_adds_to_what_is_selected()
	{
		var rows = Items(8);
		var sel = new LibrarySelection<Item>();
		sel.Apply(rows[0], SelectGesture.Toggle, rows);      // r1, anchor
		sel.Apply(rows[5], SelectGesture.Toggle, rows);      // r6, anchor
		// AddRange leaves the anchor on r6; the range is added from r6 to r8 without moving it,
		// which is what the next step depends on.
		sel.Apply(rows[7], SelectGesture.AddRange, rows);    // add r6..r8
		Check.Equal(new[] { rows[0], rows[5], rows[6], rows[7] }, sel.InOrder(rows).ToArray());

		// The range runs from index 5 down to index 3, adding r4, r5 and r6. r1 stays selected
		// because AddRange only adds.
		sel.Apply(rows[3], SelectGesture.AddRange, rows);    // add from the anchor (r6) up to r4
		Check.Equal(new[] { rows[0], rows[3], rows[4], rows[5], rows[6], rows[7] }, sel.InOrder(rows).ToArray(), "from the anchor (r6) up to r4 is added");
	}

	[UnitTest]
	public static void A_range_with_no_anchor_or_an_anchor_that_is_not_listed_acts_as_a_toggle()
	{
		var rows = Items(5);
		var sel = new LibrarySelection<Item>();
		sel.Apply(rows[3], SelectGesture.Range, rows);       // nothing yet
		Check.Equal(new[] { rows[3] }, sel.InOrder(rows).ToArray(), "no anchor");

		sel.Clear();
		// Clear has dropped the anchor. With no anchor, AddRange falls back to a toggle: r4 goes
		// on and becomes the anchor.
		sel.Apply(rows[3], SelectGesture.AddRange, rows);    // anchor r4 again
		Check.Equal(1, sel.Count);
		sel.Apply(rows[4], SelectGesture.Toggle, rows);
		var firstFour = rows.Take(4).ToList();               // r5 leaves the visible list
		// The anchor is now r5, from the toggle above, and firstFour does not list it. The range
		// therefore degrades to toggling r2 on, and r4 and r5 stay selected.
		sel.Apply(rows[1], SelectGesture.Range, firstFour);
		Check.True(sel.Contains(rows[1]) && sel.Contains(rows[4]) && sel.Contains(rows[3]), "toggled on, nothing else changed");
		Check.Equal(3, sel.Count);
	}

	[UnitTest]
	public static void SelectAll_selects_every_visible_row_and_Clear_empties_it()
	{
		var rows = Items(5);
		var sel = new LibrarySelection<Item>();
		sel.SelectAll(rows);
		Check.Equal(5, sel.Count);
		sel.Clear();
		Check.Equal(0, sel.Count);
		Check.True(sel.Anchor == null, "Clear drops the anchor");
	}

	[UnitTest]
	public static void Prune_drops_what_is_no_longer_listed_keeps_the_order_and_resets_a_vanished_anchor()
	{
		var rows = Items(6);
		var sel = new LibrarySelection<Item>();
		sel.SelectAll(rows);
		// Toggling a selected row twice leaves the set as it was but moves the anchor to r3.
		sel.Apply(rows[2], SelectGesture.Toggle, rows);        // anchor r3, off; the set stays
		sel.Apply(rows[2], SelectGesture.Toggle, rows);        // back on, anchor again

		var after = new List<Item> { rows[5], rows[0], rows[3] };   // the anchor r3 is gone
		// Prune returns true only when it removed something. Here r2, r3 and r5 are not in the
		// list, so 6 - 3 = 3 rows remain.
		Check.True(sel.Prune(after), "something was dropped");
		Check.Equal(3, sel.Count);
		Check.Equal(new[] { rows[5], rows[0], rows[3] }, sel.InOrder(after).ToArray(), "InOrder follows the visible list");
		Check.True(sel.Anchor == null, "the anchor row (r3) is gone: reset");
		Check.False(sel.Prune(after), "nothing more to drop");
	}

	[UnitTest]
	public static void Prune_keeps_the_anchor_while_the_anchor_row_is_still_listed()
	{
		var rows = Items(6);
		var sel = new LibrarySelection<Item>();
		sel.SelectAll(rows);
		sel.Apply(rows[3], SelectGesture.Toggle, rows);        // anchor r4, off

		// The anchor survives because r4 is still listed, even though r4 itself is unselected.
		// Keeping the anchor depends on the list, not on the set.
		Check.True(sel.Prune(rows.Take(5).ToList()), "r6 dropped");          // r4 still listed
		Check.True(rows[3] == sel.Anchor, "something else was dropped, the anchor row is still there");
		// This Range replaces the set with indexes 3 down to 0. The earlier selection of r1, r2,
		// r3 and r5 is rebuilt, not added to.
		sel.Apply(rows[0], SelectGesture.Range, rows.Take(5).ToList());      // from the kept anchor
		Check.Equal(new[] { rows[0], rows[1], rows[2], rows[3] }, sel.InOrder(rows).ToArray(), "a Shift range still starts from it");

		Check.True(sel.Prune(rows.Take(3).ToList()));                        // now r4 itself is gone
		Check.True(sel.Anchor == null, "now the anchor row itself is gone");
	}

	[UnitTest]
	public static void InOrder_follows_the_list_and_leaves_out_what_is_not_listed()
	{
		var rows = Items(4);
		var sel = new LibrarySelection<Item>();
		sel.Apply(rows[3], SelectGesture.Toggle, rows);        // anchor r4
		sel.Apply(rows[0], SelectGesture.Toggle, rows);        // anchor r1
		Check.Equal(new[] { rows[0], rows[3] }, sel.InOrder(rows).ToArray());
		// rows[0] is selected but missing from the passed list, so it is left out. rows[1] is
		// listed but not selected.
		Check.Equal(new[] { rows[3] }, sel.InOrder(new[] { rows[1], rows[3] }).ToArray(), "r1 is not selected, r0 is not listed");
	}

	[UnitTest]
	public static void Changed_fires_only_when_the_set_changes()
	{
		var rows = Items(4);
		var sel = new LibrarySelection<Item>();
		int fired = 0;
		// The handler takes no arguments and only counts firings. The event signals that the set
		// changed, not what changed.
		sel.Changed += () => ++fired;

		sel.Clear();                                            // nothing to clear
		Check.Equal(0, fired, "clearing nothing");

		sel.Apply(rows[0], SelectGesture.Toggle, rows);        // r1 in
		Check.Equal(1, fired);
		sel.Apply(rows[2], SelectGesture.Range, rows);         // r1..r3
		Check.Equal(2, fired, "range r1..r3 changed the set");
		// The gesture repeats, but the resulting set is identical, so nothing fires. Firing
		// depends on the set's content, not on a gesture being applied.
		sel.Apply(rows[2], SelectGesture.Range, rows);         // the same range again
		Check.Equal(2, fired, "the same range again changes nothing");
		sel.Apply(rows[2], SelectGesture.AddRange, rows);      // AddRange onto what is there
		Check.Equal(2, fired, "adding what is there changes nothing");

		// Only r4 was missing, so SelectAll changes the set and fires once.
		sel.SelectAll(rows);                                    // r4 joins
		Check.Equal(3, fired);
		sel.SelectAll(rows);                                    // all selected already
		Check.Equal(3, fired, "all selected already");
		sel.Prune(rows);                                        // nothing dropped
		Check.Equal(3, fired, "nothing to prune");
		// The set is non-empty here, so Clear fires. The second Clear finds nothing to remove and
		// does not fire.
		sel.Clear();
		Check.Equal(4, fired);
		sel.Clear();
		Check.Equal(4, fired);
	}

	// A stand-in row.
	private sealed class Item
	{
		/// <summary>
		/// Rows are compared by reference; the label only serves ToString when a check prints its
		/// values.
		/// </summary>
		public Item(string name) => label = name;
		private readonly string label;
		public override string ToString() => label;
	}
}
