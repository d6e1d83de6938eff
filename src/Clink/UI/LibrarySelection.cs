using System.Collections.Generic;

#nullable enable
namespace Clink.UI;

/// <summary>
/// The selection shared by both library lists, so the behaviour cannot drift between
/// clips and screenshots. A click toggles one item and sets the range anchor, the
/// range gesture selects just the span from the anchor, and the other gesture adds
/// that span to what is already picked.
/// Items are compared by reference, so two entries with the same name stay separate.
///
/// Pure model, no UI types, the view decides what a gesture means and calls
/// <see cref="Apply"/>. Anything can change underneath it while a menu is open,
/// so <see cref="Prune"/> drops whatever is no longer actionable before each action.
/// </summary>
internal sealed class LibrarySelection<T> where T : class
{
    private readonly HashSet<T> _set = new(ReferenceEqualityComparer.Instance);

    public int Count => _set.Count;
    public bool Active => _set.Count > 0;
    public T? Anchor { get; private set; }
    public bool Contains(T item) => _set.Contains(item);

    public event System.Action? Changed;

    /// <summary>Click, ctrl+click and shift+click.</summary>
    public void Apply(T item, SelectGesture gesture, IReadOnlyList<T> visible)
    {
        int at = IndexOf(visible, item);
        int anchor = gesture == SelectGesture.Replace || Anchor == null
            ? -1 : IndexOf(visible, Anchor);

        // Same thing as a plain click when there is no anchor yet, or either one is not in the list.
        if (gesture is SelectGesture.Replace or SelectGesture.Toggle || anchor < 0 || at < 0)
        {
            // Remove first and Add only when Remove found nothing, so a click on a picked item
            // unpicks it and on any other item picks it; either way the set changes, so changed is
            // always true here.
            bool changed = _set.Remove(item) || _set.Add(item);
            // The anchor moves even when the click unpicked the item, so the next range starts
            // from the last clicked row.
            Anchor = item;
            if (changed) Changed?.Invoke();
            return;
        }

        // Order-free span: anchor at 5 and click at 2 gives from 2, to 5, four items inclusive.
        int from = System.Math.Min(anchor, at), to = System.Math.Max(anchor, at);
        bool grew = false;
        if (gesture == SelectGesture.Range)
        {
            // Shift replaces the selection with the range. There is
            // no other way back to "everything from here to here" after disjoint clicks.
            var span = new HashSet<T>(ReferenceEqualityComparer.Instance);
            for (int i = from; i <= to; i++) span.Add(visible[i]);
            // An identical range raises no Changed, so repeating the same shift+click is silent.
            if (!_set.SetEquals(span))
            {
                _set.Clear();
                foreach (T r in span) _set.Add(r);
                // Set when the selection was replaced, even if it shrank; the name only means
                // "changed".
                grew = true;
            }
        }
        else
        {
            // Ctrl extends from the anchor, the picks you already have are kept.
            for (int i = from; i <= to; i++) grew |= _set.Add(visible[i]);
        }
        if (grew) Changed?.Invoke();
    }

    public void SelectAll(IReadOnlyList<T> visible)
    {
        bool grew = false;
        // Adds to what is picked and leaves the anchor where it was; items outside the visible
        // list stay selected.
        foreach (T r in visible) grew |= _set.Add(r);
        if (grew) Changed?.Invoke();
    }

    public void Clear()
    {
        // The anchor is reset even on an empty set, so the next click always starts fresh.
        Anchor = null;
        if (_set.Count == 0) return;
        _set.Clear();
        Changed?.Invoke();
    }

    /// <summary>Drops anything that left the list: file removed, filter changed, page
    /// reloaded. True when something was dropped.</summary>
    public bool Prune(IReadOnlyList<T> visible)
    {
        var shown = new HashSet<T>(ReferenceEqualityComparer.Instance);
        foreach (T r in visible) shown.Add(r);
        int n = _set.RemoveWhere(r => !shown.Contains(r));
        // A stale anchor is dropped without raising Changed, since the selection itself did not
        // change.
        if (Anchor != null && !shown.Contains(Anchor)) Anchor = null;
        if (n == 0) return false;
        Changed?.Invoke();
        return true;
    }

    /// <summary>The selection in list order, for actions that read top to bottom.</summary>
    public List<T> InOrder(IReadOnlyList<T> visible)
    {
        var list = new List<T>(_set.Count);
        // Walks the visible list, not the set, so the order follows the list and picks no longer
        // shown are left out.
        foreach (T r in visible) if (_set.Contains(r)) list.Add(r);
        return list;
    }

    private static int IndexOf(IReadOnlyList<T> list, T item)
    {
        // Guards the null anchor; a null item never matches a list entry.
        if (item == null) return -1;
        // Reference match, consistent with the set's comparer, so equal-looking records still find
        // their own row.
        for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], item)) return i;
        return -1;
    }
}

/// <summary>Click, ctrl+click, shift+click and ctrl+shift+click, as the view reads them.</summary>
internal enum SelectGesture { Replace, Toggle, Range, AddRange }
