using System.Text.RegularExpressions;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

internal enum ClipRowKind
{
  Plain,
  Parent,
  Child,
}

// A ready-to-render row. The tree is not stored on ClipItem.
internal sealed record ClipListItem<T>(
  T Item,
  ClipRowKind Kind,
  int Depth,
  int ChildCount,
  string GroupKey,
  bool Expanded
);

// Pure helpers for the Clips tab's trim tree.
internal static class ClipGrouping
{
  // Deeper mixed chains render as ordinary rows.
  public const int MaxDepth = 32;

  // Edit budget before SyncRows falls back to a full reset.
  public const int MaxEdits = 64;

  // Full path without trailing separators; compare with OrdinalIgnoreCase.
  public static string Key(string path)
  {
    if (string.IsNullOrWhiteSpace(path))
      return "";
    try
    {
      return Path.GetFullPath(path).TrimEnd('\\', '/');
    }
    catch
    {
      return path.Trim();
    }
  }

  // StringComparer.OrdinalIgnoreCase, never string.Equals.
  public static HashSet<string> NewExpanded(IEnumerable<string>? paths = null) =>
    new(
      (paths ?? Array.Empty<string>()).Select(Key),
      StringComparer.OrdinalIgnoreCase
    );

  public static string TrimsLabel(int count) => L.Plural("{count} trims", count);

  /// <summary>
  /// When game is null, the label names the clip kind. The parent row chooses between "Trimmed
  /// clip" and "Clip" using isTrim.
  /// </summary>
  public static string ToggleName(bool expanded, int count, string? game, bool isTrim = false) =>
    game is null
      ? isTrim
        ? expanded
          ? L.Plural("Hide {count} trims of Trimmed clip", count)
          : L.Plural("Show {count} trims of Trimmed clip", count)
        : expanded
        ? L.Plural("Hide {count} trims of Clip", count)
        : L.Plural("Show {count} trims of Clip", count)
      : expanded
      ? L.Plural("Hide {count} trims of {title}", count, ("title", game))
      : L.Plural("Show {count} trims of {title}", count, ("title", game));

  // Only parent rows toggle, and never while the trimmed-only filter is on.
  public static bool ShouldToggle(
    bool? toggleChecked,
    bool modelExpanded,
    bool isParent,
    bool trimmedChipOn
  ) =>
    isParent
    && !trimmedChipOn
    && !(toggleChecked.GetValueOrDefault() == modelExpanded);

  /// <summary>
  /// Per-index results of Analyze. Root is the index of the non-trim ancestor, or -1 for non-trims
  /// and for trims whose chain breaks.
  /// </summary>
  private sealed class Plan
  {
    public ClipEntry[] Entries = Array.Empty<ClipEntry>();
    public string[] Keys = Array.Empty<string>();
    public int[] Root = Array.Empty<int>();
  }

  // Resolves each trim to its non-trim root. Duplicate keys never resolve by name.
  private static Plan Analyze<T>(IReadOnlyList<T> items, Func<T, ClipEntry> entryOf)
  {
    var n = items.Count;
    var p = new Plan
    {
      Entries = new ClipEntry[n],
      Keys = new string[n],
      Root = new int[n],
    };
    var byKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    var dup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    for (var i = 0; i < n; i++)
    {
      p.Entries[i] = entryOf(items[i]);
      p.Keys[i] = Key(p.Entries[i].Path);
      // Any path seen twice goes into dup. byKey keeps the first index, so a SourcePath lookup
      // still resolves to that one.
      if (!byKey.TryAdd(p.Keys[i], i))
        dup.Add(p.Keys[i]);
    }
    for (var i = 0; i < n; i++)
    {
      p.Root[i] = -1;
      if (!p.Entries[i].IsTrim)
        continue;
      // seen stops a cycle of trims pointing at each other. That chain then ends unresolved
      // instead of looping until MaxDepth.
      var seen = new HashSet<int> { i };
      var cur = i;
      for (var d = 0; d < MaxDepth; d++)
      {
        var par = ParentOf(cur, p, byKey, dup);
        if (par < 0 || !seen.Add(par))
          break;
        // The walk goes through intermediate trims, so a trim of a trim is grouped under the first
        // non-trim ancestor. The tree is only ever one level deep.
        if (!p.Entries[par].IsTrim)
        {
          p.Root[i] = par;
          break;
        }
        cur = par;
      }
    }
    return p;
  }

  public static List<ClipListItem<T>> Flatten<T>(
    IReadOnlyList<T> items,
    Func<T, ClipEntry> entryOf,
    ICollection<string> expanded
  )
  {
    var p = Analyze(items, entryOf);
    // Children are keyed by root index. A root with no entry here renders as a Plain row, not as a
    // Parent with zero trims.
    var kids = new Dictionary<int, List<int>>();
    for (var i = 0; i < items.Count; i++)
      if (p.Root[i] >= 0)
      {
        if (!kids.TryGetValue(p.Root[i], out var l))
          kids[p.Root[i]] = l = [];
        l.Add(i);
      }
    var list = new List<ClipListItem<T>>(items.Count);
    for (var i = 0; i < items.Count; i++)
    {
      // Resolved trims are skipped at top level. They appear only as children, and only when their
      // root is expanded.
      if (p.Root[i] >= 0)
        continue;
      if (!kids.TryGetValue(i, out var ch))
      {
        list.Add(new(items[i], ClipRowKind.Plain, 0, 0, p.Keys[i], false));
        continue;
      }
      // Expanded state is looked up by Key, so callers must store keys produced by Key or
      // NewExpanded.
      var exp = expanded.Contains(p.Keys[i]);
      list.Add(new(items[i], ClipRowKind.Parent, 0, ch.Count, p.Keys[i], exp));
      if (exp)
        foreach (var c in ch.OrderByDescending(c => p.Entries[c].Created))
          list.Add(new(items[c], ClipRowKind.Child, 1, 0, p.Keys[i], false));
    }
    return list;
  }

  // The child rows shown under a parent when it is expanded.
  public static List<T> TrimsOf<T>(
    IReadOnlyList<T> items,
    Func<T, ClipEntry> entryOf,
    T parent
  )
    where T : class
  {
    var key = Key(entryOf(parent).Path);
    // Reuses Flatten with only this parent expanded. The trims then come out in the same
    // newest-first order the list shows.
    return Flatten(items, entryOf, NewExpanded([key]))
      .Where(f => f.Kind == ClipRowKind.Child && string.Equals(f.GroupKey, key, StringComparison.OrdinalIgnoreCase))
      .Select(f => f.Item)
      .ToList();
  }

  public static List<ClipListItem<T>> View<T>(
    IReadOnlyList<T> all,
    IReadOnlyList<T> filtered,
    bool chipOn,
    Func<T, ClipEntry> entryOf,
    ICollection<string> expanded
  ) =>
    chipOn
      ? filtered.Select(i => new ClipListItem<T>(i, ClipRowKind.Plain, 0, 0, Key(entryOf(i).Path), false)).ToList()
      : Flatten(all, entryOf, expanded);

  // Moves expanded keys along when an item's path changes. Items are tracked
  // by reference; absent ones are dropped so lastKeys keeps no stale items.
  public static void CarryExpanded<T>(
    IReadOnlyList<T> items,
    Func<T, ClipEntry> entryOf,
    Dictionary<T, string> lastKeys,
    ICollection<string> expanded
  )
    where T : class
  {
    var present = new HashSet<T>(items, ReferenceEqualityComparer.Instance);
    foreach (var stale in lastKeys.Keys.Where(k => !present.Contains(k)).ToList())
      lastKeys.Remove(stale);
    foreach (var i in items)
    {
      var now = Key(entryOf(i).Path);
      // The old key moves to the new one only if it was actually expanded. Collapsed items never
      // add entries.
      if (
        lastKeys.TryGetValue(i, out var was)
        && !string.Equals(was, now, StringComparison.OrdinalIgnoreCase)
        && expanded.Remove(was)
      )
        expanded.Add(now);
      lastKeys[i] = now;
    }
  }

  private static readonly Regex s_legacy = new(
    @"^(?<stem>.+) \(trim(?: \d+)?\)$",
    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
  );

  // Patches target toward rows in place, or resets it when that takes too many edits.
  public static void SyncRows<T>(IList<T> target, IReadOnlyList<T> rows, int limit = MaxEdits)
    where T : class
  {
    // Large tails fall back to Clear+Add rather than patching thousands of positions.
    var cap =
      limit == int.MaxValue ? int.MaxValue : Math.Min(limit, Math.Max(8, Math.Max(target.Count, rows.Count) / 2));
    // The trial runs on a copy, so target is untouched when the budget is exceeded. With limit
    // at int.MaxValue the trial is skipped and the list is always patched.
    if (cap != int.MaxValue && SyncCore(new List<T>(target), rows, cap) > cap)
    {
      target.Clear();
      foreach (var r in rows)
        target.Add(r);
      return;
    }
    SyncCore(target, rows, int.MaxValue);
  }

  internal static int TrialEdits<T>(IList<T> list, IReadOnlyList<T> rows, int limit)
    where T : class => SyncCore(new List<T>(list), rows, limit);

  private static int SyncCore<T>(IList<T> list, IReadOnlyList<T> rows, int limit)
    where T : class
  {
    var edits = 0;
    var keep = new HashSet<T>(rows, ReferenceEqualityComparer.Instance);
    // Removal runs backwards so that RemoveAt does not shift indices not yet visited.
    for (var k = list.Count - 1; k >= 0; k--)
      if (!keep.Contains(list[k]))
      {
        list.RemoveAt(k);
        edits++;
      }
    // limit lets a trial stop early. The returned count is then only a lower bound that is already
    // over the limit.
    if (edits > limit)
      return edits;
    // Move each row into place, taking it out of a later position if present.
    for (var r = 0; r < rows.Count; r++)
    {
      if (r >= list.Count || !ReferenceEquals(list[r], rows[r]))
      {
        // A row found later is removed before being reinserted, so each reference appears once. A
        // move counts as two edits.
        for (var p = r + 1; p < list.Count; p++)
          if (ReferenceEquals(list[p], rows[r]))
          {
            list.RemoveAt(p);
            edits++;
            break;
          }
        list.Insert(r, rows[r]);
        edits++;
        if (edits > limit)
          return edits;
      }
    }
    // Any tail left over after all rows are placed is trimmed off. Such entries can only be
    // surplus references still present in rows.
    while (list.Count > rows.Count)
    {
      list.RemoveAt(list.Count - 1);
      edits++;
    }
    return edits;
  }

  // SourcePath first, then the legacy file name pattern.
  private static int ParentOf(int i, Plan a, Dictionary<string, int> byKey, HashSet<string> dup)
  {
    var e = a.Entries[i];
    if (!e.IsTrim)
      return -1;
    // A recorded SourcePath is decisive. If it matches no item, the name pattern is not tried.
    if (!string.IsNullOrWhiteSpace(e.SourcePath))
    {
      return byKey.TryGetValue(Key(e.SourcePath), out var s) ? s : -1;
    }

    // Older .mp4 trims keep the " (trim)"/" (trim N)" suffix.
    var x = Path.GetExtension(e.Path ?? "");
    if (!string.Equals(x, ".mp4", StringComparison.OrdinalIgnoreCase))
      return -1;
    // For example, "Match (trim 2).mp4" has the stem "Match", so its parent is "Match.mp4" in the
    // same folder.
    var stem = s_legacy.Match(Path.GetFileNameWithoutExtension(e.Path) ?? "");
    var d = Path.GetDirectoryName(e.Path);
    if (!stem.Success || string.IsNullOrEmpty(d))
      return -1;
    var key = Key(Path.Combine(d, stem.Groups["stem"].Value + x));
    // The lookup gives up on an ambiguous path rather than guessing which duplicate is the parent.
    return !dup.Contains(key) && byKey.TryGetValue(key, out var p) ? p : -1;
  }

  public static List<string> TakeNewTrimParents<T>(
    IReadOnlyList<T> items,
    Func<T, ClipEntry> entryOf,
    HashSet<string> seen,
    bool nestOn
  )
  {
    var p = Analyze(items, entryOf);
    var fresh = new List<string>();
    for (var i = 0; i < items.Count; i++)
    {
      // seen.Add runs before any other check, so seeding and skipped items are still marked as
      // seen. With nestOn set, only the seen set fills and nothing is returned.
      var alreadySeen = !seen.Add(p.Keys[i]);
      // Plain clips, unresolved trims and archived trims are skipped. Only a newly seen live trim
      // reports its root's key.
      if (alreadySeen || nestOn || p.Root[i] < 0 || p.Entries[i].IsArchived)
        continue;
      var root = p.Keys[p.Root[i]];
      if (!fresh.Contains(root, StringComparer.OrdinalIgnoreCase))
        fresh.Add(root);
    }
    return fresh;
  }
}
