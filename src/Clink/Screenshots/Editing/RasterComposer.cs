using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Turns a <see cref="DocumentState"/> into a flat ARGB image: the base
/// raster with adjustments applied, then every raster object's
/// <see cref="IRasterOp"/> in z-order.
/// <para>
/// The adjusted base (brightness/contrast LUT over the optionally
/// sharpened base) is cached, keyed on base identity and adjustment
/// values; a change there forces a full rebuild. A below image — the
/// adjusted base through the entries under the recomposed range — is
/// kept between composes. Otherwise recomposes are incremental: the
/// matched prefix and suffix are kept, and only the region that the
/// old and new stacks' walks mark dirty is recomposed. A bounds change
/// forces a full rebuild. <see cref="IRasterOp.Affects"/> is clipped to
/// the current bounds.
/// </para>
/// </summary>
internal sealed class RasterComposer
{
    /// <summary>
    /// One composed node on the current z stack: its object, its op
    /// (<see langword="null"/> for a placed image), its clipped affect
    /// region, and a never-reused fingerprint of its output.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// The object this entry was composed from; prefix and suffix matching compare it against
        /// the new raster list.
        /// </summary>
        public required EditorObject Obj;
        public IRasterOp? Op;
        public RectI Affects;
        /// <summary>
        /// Every new entry takes a fresh stamp from _stampCounter, so a stamp names one output and
        /// never recurs after that output is replaced.
        /// </summary>
        public long OutStamp;
    }

    private bool _valid;
    private RectI _bounds;
    private long _stampCounter;
    private BgraImage? _base;
    private AdjustmentValues? _values;
    private BgraImage? _adjusted;
    private long _adjStamp;
    /// <summary>
    /// The prepared sharpen is keyed on base reference and sharpness; a brightness or contrast
    /// change reuses it without sharpening again.
    /// </summary>
    private (BgraImage Base, int Sharpness, BgraImage Adjusted)? _sharpBase;
    /// <summary>
    /// Remembers a pair whose sharpen threw, so later composes of that pair skip sharpening instead
    /// of throwing on every call.
    /// </summary>
    private (BgraImage Base, int Sharpness)? _sharpFailed;
    private BgraImage? _lut;
    private BgraImage? _final;
    private BgraImage? _composite;
    private BgraImage? _below;
    /// <summary>
    /// True when the below is the adjusted base itself; _below is then stale and must not be read.
    /// </summary>
    private bool _belowAlias;
    private BgraImage? _work;
    private BgraImage? _scratch;
    private RectI _dirty;

    private List<Entry> _ops = new();
    // Whether _adjusted holds the checkpoint-completed adjusted base
    // (base + adjustments + sharpness). Left false when a combination
    // checkpoint trips, so the next Compose redoes the completion instead of
    // treating the not-quite-adjusted _adjusted as final.
    private bool _adjustedComplete = true;
    // Ids of objects whose composed output is stale: the next
    // non-interactive incremental compose recomposes from the first of them.
    private readonly HashSet<int> _staleIds = new();

    // _below validity: -1 if invalid, otherwise the number of leading
    // entries the below holds.
    private int _belowK = -1;
    /// <summary>
    /// Starts true so the first TakeDirty reports the whole bounds.
    /// </summary>
    private bool _fullDirty = true;

    public IComposeCaches? Caches { get; set; }

    /// <summary>
    /// When set, adjustments run on the unsharpened base and the sharpen
    /// is left pending for <see cref="PrepareSharpened"/>. Off by default.
    /// </summary>
    public bool DeferSharpness { get; set; }

    /// <summary>
    /// Marks composes made during an interactive drag: they neither
    /// recompose stale entries nor clear the stale ids (a full pass still
    /// does), and the caches are told at the start of each compose.
    /// Off normally.
    /// </summary>
    public bool Interactive { get; set; }

    /// <summary>Entries recomposed by the last <see cref="Compose"/> — tests.</summary>
    internal int LastRecomputed { get; private set; }

    /// <summary>Below entries applied by the last recompose — tests.</summary>
    internal int LastBelowWork { get; private set; }

    /// <summary>
    /// The region of the composite changed since the last take, tracked
    /// in composite coordinates, or the whole bounds after a full change.
    /// Taking it resets the accumulator.
    /// </summary>
    public RectI TakeDirty()
    {
        // After a full change the accumulated rect is ignored, since the whole composite was
        // replaced.
        RectI dirty = _fullDirty ? _bounds : _dirty;
        _fullDirty = false;
        _dirty = RectI.Empty;
        return dirty;
    }

    /// <summary>Makes the next <see cref="TakeDirty"/> report the whole bounds.</summary>
    public void MarkAllDirty() => _fullDirty = true;

    /// <summary>The buffers the retained stack currently holds (distinct count).</summary>
    public int HeldBuffers => Held().Count;

    /// <summary>Total bytes held, caches and placed images included — tests.</summary>
    public long HeldBytes => Memory.Total;

    /// <summary>The bytes currently held by the stack and its cache tiers — a diagnostic read, no work.</summary>
    public ComposerMemory Memory
    {
        get
        {
            HashSet<BgraImage> set = Held();

            // Placed images are document content, not stack cache — counted
            // apart from the stack buffers.
            long inserted = 0;
            // Reference comparison, so one image placed several times is counted once.
            HashSet<BgraImage> seen = new(ReferenceEqualityComparer.Instance);
            foreach (Entry en in _ops)
            {
                if (en.Obj is InsertedImage ins && seen.Add(ins.Image))
                {
                    inserted += ins.Image.Pixels.Length;
                }
            }

            return new ComposerMemory(
                set.Sum(b => (long)b.Pixels.Length), set.Count,
                Caches?.Bytes ?? 0, Caches?.PeakBytes ?? 0, inserted);
        }
    }

    /// <summary>
    /// The buffers the composer retains — the adjusted tier, the prepared
    /// sharpen, the LUT stage, the composite, the below and the scratch
    /// buffers — excluding the base itself.
    /// </summary>
    private HashSet<BgraImage> Held()
    {
        HashSet<BgraImage> set = new(ReferenceEqualityComparer.Instance);
        void add(BgraImage? b)
        {
            // The base belongs to the document, so it is never counted as composer memory, even
            // when a tier aliases it.
            if (b is not null && !ReferenceEquals(b, _base))
            {
                set.Add(b);
            }
        }

        // _composite is not added on its own because it is always _final or the adjusted image, both
        // counted already.
        add(_adjusted);
        add(_sharpBase?.Adjusted);
        add(_lut);
        add(_final);
        add(_below);
        add(_work);
        add(_scratch);
        return set;
    }

    /// <summary>
    /// The adjusted base awaiting its sharpness checkpoint — the exact
    /// pair <see cref="PrepareSharpened"/> will sharpen — or null when
    /// there is nothing to sharpen. Lets a caller run the sharpen
    /// concurrently with another document's work.
    /// </summary>
    public (BgraImage Base, AdjustmentValues Values)? PendingSharpen
    {
        get
        {
            // A pending sharpen exists only while the adjusted base was built with the sharpen
            // deferred.
            if (_adjustedComplete || _adjusted is null
                || _base is null || _values is null)
            {
                return null;
            }

            return (_base, _values);
        }
    }

    /// <summary>
    /// Performs the pending sharpen ahead of the next <see cref="Compose"/>,
    /// so a caller can run several documents' recomposes at once. A no-op
    /// (false) when nothing is pending. On an exception the failure is
    /// remembered for this pair, the adjusted base counts as complete, and
    /// the exception propagates. The compose that follows then uses the
    /// prepared result instead of sharpening inline.
    /// </summary>
    public bool PrepareSharpened()
    {
        if (PendingSharpen is not { } pending)
        {
            return false;
        }

        (BgraImage bim, AdjustmentValues val) = pending;
        BgraImage sharpened;
        try
        {
            sharpened = SharpenBase(val.Sharpness, bim);
        }
        catch
        {
            // Recording the failure and marking the base complete keeps the next compose from
            // retrying the same pair; it uses the unsharpened result instead.
            _sharpFailed = (bim, val.Sharpness);
            _adjustedComplete = true;
            throw;
        }

        // Only the sharpened image is stored here; the next Compose sees SharpenedReady and
        // rebuilds the adjusted base from it.
        _sharpBase = (bim, val.Sharpness, sharpened);
        return true;
    }

    /// <summary>True when the prepared sharpen targets this exact pair.</summary>
    internal bool SharpenedReady(BgraImage baseImage, int sharpness)
        => _sharpBase is { } sb && ReferenceEquals(sb.Base, baseImage)
            && sb.Sharpness == sharpness;

    private bool SharpenFailed(BgraImage baseImage, int sharpness)
        => _sharpFailed is { } sf && ReferenceEqualityComparer.Instance.Equals(sf.Base, baseImage)
            && sf.Sharpness == sharpness;

    /// <summary>True when stale-object ids are pending.</summary>
    public bool HasStaleOutput => _staleIds.Count > 0;

    /// <summary>
    /// Composes the final ARGB image.
    ///
    /// A thrown raster op invalidates every cached tier before
    /// propagating, so the next compose starts from scratch.
    /// </summary>
    public BgraImage Compose(DocumentState state)
    {
        try
        {
            return ComposeCore(state);
        }
        catch
        {
            // Any tier may be half written when an op throws, so all of them are dropped rather
            // than trusted.
            Invalidate();
            throw;
        }
    }

    private BgraImage ComposeCore(DocumentState state)
    {
        LastRecomputed = 0;
        LastBelowWork = 0;

        // _ops is replaced only after every Apply has run.
        BgraImage adjusted = Adjusted(state, out bool changed);
        RectI bounds = adjusted.Bounds;
        ImmutableList<EditorObject> raster = state.Raster;
        int n = raster.Count;
        // Adjustments, a bounds change or a missing composite force a
        // full rebuild.
        bool full = changed || !_valid || bounds != _bounds || _composite is null;

        // Non-interactive composes recompose from the first stale entry on.
        int staleFrom = -1;
        // Stale ids only matter on an incremental, non-interactive pass; a full rebuild recomposes
        // everything anyway.
        if (!full && !Interactive && _staleIds.Count > 0)
        {
            staleFrom = FirstIndexOf(_ops, _staleIds);
        }

        // No stale entry is on the current stack, so the ids point at nothing and are dropped.
        if (!Interactive && staleFrom < 0)
        {
            _staleIds.Clear();
        }

        int matchedPrefix = 0, matchedSuffix = 0;
        List<Entry> newOps = full ? new List<Entry>() : _ops;

        // Entries below matchedPrefix reuse their committed outputs and stamps.
        if (!full)
        {
            while (matchedPrefix < n && matchedPrefix < newOps.Count
                && Same(newOps[matchedPrefix].Obj, raster[matchedPrefix]))
            {
                matchedPrefix++;
            }

            // Rejoin no later than the first stale entry, so it is
            // composed fresh this time.
            if (staleFrom >= 0)
            {
                // Cutting the prefix at the first stale entry makes that entry and everything
                // above it be rebuilt.
                matchedPrefix = Math.Min(matchedPrefix, staleFrom);
            }
            else if (matchedPrefix == n && n == newOps.Count)
            {
                // Nothing to do: the same stack over the same bounds and
                // the same adjusted base is the same composite.
                return _composite;
            }

            // The suffix may not overlap the prefix. For example, 5 old and 6 new entries with a
            // prefix of 3 allow at most a 2-entry suffix.
            int limit = Math.Min(n, newOps.Count) - matchedPrefix;
            // A suffix is matched only when nothing is stale; a stale entry could otherwise sit
            // inside the reused tail.
            if (staleFrom < 0)
            {
                while (matchedSuffix < limit && Same(newOps[newOps.Count - 1 - matchedSuffix].Obj, raster[n - 1 - matchedSuffix]))
                {
                    matchedSuffix++;
                }
            }

            // A below built past the matched prefix is no longer valid.
            if (_belowK > matchedPrefix)
            {
                // The below holds entries the new stack may no longer share, so it cannot be
                // advanced and must be rebuilt.
                _belowK = -1;
            }
        }
        else
        {
            // Full rebuild: the whole composite replaced.
            _belowK = -1;
            _fullDirty = true;
        }

        Caches?.BeginCompose(Interactive);

        bool completed = false;
        try
        {
            var built = new List<Entry>(n);
            for (int i = 0; i < matchedPrefix; i++)
            {
                built.Add(newOps[i]);
            }

            for (int i = matchedPrefix; i < n; i++)
            {
                // Each op is told the stamp of its input: the adjusted base for the first entry,
                // otherwise the entry under it.
                long inStamp = i == 0 ? _adjStamp : built[i - 1].OutStamp;
                IRasterOp? op = OpFor(raster[i], new OpContext(bounds, inStamp));
                built.Add(new Entry
                {
                    Obj = raster[i],
                    Op = op,
                    Affects = op is null ? RectI.Empty : op.Affects.Intersect(bounds),
                    OutStamp = ++_stampCounter,
                });
            }

            // The blit source: the last real entry.
            int k = LastReal(built);
            if (k < 0)
            {
                // No real op: the composite is the adjusted base alone.
                bool publish = _composite is not null
                    && !ReferenceEquals(_composite, adjusted);
                _ops = built;
                _valid = true;
                _bounds = bounds;
                _belowK = -1;
                _belowAlias = false;
                // With no real op these buffers have no use, so they are released.
                _below = _final = _scratch = _work = null;
                if (publish || full || !ReferenceEquals(_composite, adjusted))
                {
                    _fullDirty = true;
                }

                _composite = adjusted;
                completed = true;
                return adjusted;
            }

            // A composite that aliases the adjusted base cannot be patched in place without
            // writing into the adjusted tier, so it is rebuilt.
            if (full || ReferenceEquals(_composite, adjusted))
            {
                // Full rebuild: fresh below, fresh composite.
                BgraImage result = Rebuild(built, adjusted, bounds, k);
                _ops = built;
                _valid = true;
                _bounds = bounds;
                _fullDirty = true;
                completed = true;
                return result;
            }

            // Both walks are needed: pixels the old stack drew must be cleared, and pixels the new
            // stack draws must be painted.
            RectI oldDirty = Walk(_ops, matchedPrefix, _ops.Count - matchedSuffix, bounds);
            RectI newDirty = Walk(built, matchedPrefix, n - matchedSuffix, bounds);
            RectI e = oldDirty.Union(newDirty).Intersect(bounds);

            if (!e.IsEmpty)
            {
                Incremental(built, adjusted, bounds, matchedPrefix, e);
                _dirty = _dirty.Union(e);
            }

            _ops = built;
            completed = true;
            return _composite;
        }
        finally
        {
            // Stale ids clear once a full or non-interactive compose has
            // completed; interactive composes keep them for the final pass.
            Caches?.EndCompose(raster);
            if (completed)
            {
                if (full || !Interactive)
                {
                    _staleIds.Clear();
                }

                // The caches report which ids are now fresh and which
                // remain stale.
                if (Caches is not null)
                {
                    // Cache reports are applied after the clear, so ids they still flag stale
                    // survive into the next compose.
                    _staleIds.ExceptWith(Caches.FreshIds);
                    _staleIds.UnionWith(Caches.StaleIds);
                }
            }
        }
    }

    /// <summary>Index of the first entry whose object id is in <paramref name="ids"/>.</summary>
    private static int FirstIndexOf(List<Entry> list, HashSet<int> ids)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (ids.Contains(list[i].Obj.Id))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Content equality for matching a list entry to a raster object.
    /// Object identity is the fast path: every mutation site builds a
    /// NEW object and replaces its raster entry, so an untouched entry
    /// is the same reference. Real content equality is the fallback for
    /// rebuilt-but-identical states.
    /// </summary>
    private static bool Same(EditorObject a, EditorObject b)
        => ReferenceEquals(a, b) || a.Equals(b);

    /// <summary>Index of the last entry with an op and a non-empty affect
    /// region, or -1 when there is none.</summary>
    private static int LastReal(List<Entry> entries)
    {
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            if (entries[i].Op != null && !entries[i].Affects.IsEmpty)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>True when any non-empty op exists in <c>[from, to)</c>.</summary>
    private static bool AnyReal(List<Entry> entries, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            if (entries[i].Op != null && !entries[i].Affects.IsEmpty)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The primitives' reach on one stack over a region: Affects are
    /// unioned below <paramref name="matchedFrom"/>, and from there up the
    /// dirty region is carried through each op's AffectedBy; entries
    /// without an op are skipped. <paramref name="from"/> is the first
    /// entry walked.
    /// </summary>
    private static RectI Walk(List<Entry> list, int from, int matchedFrom, RectI bounds)
    {
        RectI dirty = RectI.Empty;
        for (int i = from; i < list.Count; i++)
        {
            Entry en = list[i];
            if (en.Op is null)
            {
                continue;
            }

            if (i >= matchedFrom)
            {
                if (!dirty.IsEmpty)
                {
                    // Above the matched prefix, an entry that is itself unchanged still changes
                    // where its input changed; AffectedBy widens the dirty rect by that reach.
                    dirty = en.Op.AffectedBy(dirty).Intersect(bounds);
                }
            }
            else
            {
                // Changed entries add their whole clipped affect region.
                dirty = dirty.Union(en.Affects);
            }
        }

        return dirty;
    }

    /// <summary>
    /// Full recompose: the below holds every entry under the last real
    /// one, which alone applies into the composite.
    /// </summary>
    private BgraImage Rebuild(List<Entry> entries, BgraImage adjusted, RectI bounds, int lastReal)
    {
        BuildBelow(entries, adjusted, bounds, lastReal);
        BgraImage bImg = BelowImage(adjusted);
        _final = EnsureSized(_final, bounds);
        _final.Blit(bImg, bounds, 0, 0);
        Entry en = entries[lastReal];
        // The last real entry reads the below and writes into _final, so the composite is the below
        // with that entry on top.
        en.Op!.Apply(bImg, _final, en.Affects);
        LastRecomputed++;
        _composite = _final;
        return _final;
    }

    /// <summary>
    /// The below image to read: the aliased adjusted base when the below
    /// is canvas-empty, otherwise the allocated below buffer.
    /// </summary>
    private BgraImage BelowImage(BgraImage adjusted) => _belowAlias ? adjusted : _below!;

    /// <summary>
    /// Composes the below — the adjusted base through entries
    /// <c>[0, k)</c>. The first applied entry reads the adjusted base;
    /// later entries apply in place. When no real op lies below k the
    /// adjusted base is aliased outright — an empty below is free.
    /// </summary>
    private void BuildBelow(List<Entry> entries, BgraImage adjusted, RectI bounds, int k, bool countAsRecomputed = true)
    {
        _belowK = -1; // invalid until the build completes
        // When every entry under k is empty the below equals the adjusted base, so it is aliased
        // and no buffer is allocated.
        if (!AnyReal(entries, 0, k))
        {
            // An all-null below — the common drawing case: two big
            // allocations and copies for nothing, every tick.
            _belowAlias = true;
            _belowK = k;
            return;
        }

        _below = EnsureSized(_below, bounds);
        _below.Blit(adjusted, bounds, 0, 0);
        _belowAlias = false;

        bool first = true;
        for (int i = 0; i < k; i++)
        {
            Entry en = entries[i];
            if (en.Op != null && !en.Affects.IsEmpty)
            {
                if (first)
                {
                    // The first op reads the untouched adjusted base directly, which saves a copy
                    // to scratch.
                    en.Op.Apply(adjusted, _below, en.Affects);
                }
                else
                {
                    // Each later op reads and writes _below, so it goes through the scratch
                    // buffer.
                    ApplyInPlace(en.Op, _below, en.Affects);
                }

                first = false;
                if (countAsRecomputed)
                {
                    LastRecomputed++;
                }
                else
                {
                    LastBelowWork++;
                }
            }
        }

        _belowK = k;
    }

    /// <summary>
    /// Applies one entry's op in place over its <c>Affects</c> and counts
    /// the work.
    /// </summary>
    private void ApplyInPlaceEntry(Entry en, BgraImage buf, bool countAsRecomputed = true)
    {
        if (en.Op is null || en.Affects.IsEmpty)
        {
            return;
        }

        ApplyInPlace(en.Op, buf, en.Affects);
        if (countAsRecomputed)
        {
            LastRecomputed++;
        }
        else
        {
            LastBelowWork++;
        }
    }

    private void ApplyInPlace(IRasterOp op, BgraImage buf, RectI area)
    {
        if (area.IsEmpty)
        {
            return;
        }

        // The op reads buf and writes _scratch, so the area is copied into _scratch first. Pixels outside area
        // that the op leaves alone then still match buf when the area is copied back.
        _scratch = EnsureSized(_scratch, buf.Bounds);
        _scratch.Blit(buf, area, area.X, area.Y);
        op.Apply(buf, _scratch, area);
        buf.Blit(_scratch, area, area.X, area.Y);
    }

    /// <summary>
    /// Reuses the buffer while its size still matches the bounds,
    /// otherwise allocates a new one.
    /// </summary>
    private static BgraImage EnsureSized(BgraImage? b, RectI bounds)
        => b is null || b.Width != bounds.Width || b.Height != bounds.Height
            ? new BgraImage(bounds.Width, bounds.Height)
            : b;

    /// <summary>
    /// Recomposes only <paramref name="e"/>: the below is brought up to
    /// entry <paramref name="f"/>, the entries from there apply over the
    /// region each must produce, and <paramref name="e"/> is blitted into
    /// the composite.
    /// </summary>
    private void Incremental(List<Entry> entries, BgraImage adjusted, RectI bounds, int f, RectI e)
    {
        int n = entries.Count;

        // _below density: progress a valid _below to the prefix boundary
        // (a few tightening Applies) rather than rebuild it wholesale.
        if (!AnyReal(entries, 0, f))
        {
            _belowAlias = true;
            _belowK = f;
        }
        else if (!_belowAlias && _below != null && _belowK >= 0 && _belowK <= f)
        {
            int from = _belowK;
            // Marked invalid while applying, so a throw partway through leaves no half-advanced
            // below looking usable.
            _belowK = -1;
            for (int i = from; i < f; i++)
            {
                // This advances the below from the old boundary to the new one without rebuilding
                // from the base. These entries are counted as below work, not as recomputed
                // entries.
                ApplyInPlaceEntry(entries[i], _below, countAsRecomputed: false);
            }

            _belowK = f;
        }
        else
        {
            BuildBelow(entries, adjusted, bounds, f, countAsRecomputed: false);
        }

        BgraImage b = BelowImage(adjusted);
        BgraImage ci = _final;

        int trailFrom = n;
        int trailCount = 0;
        for (int i = f; i < n; i++)
        {
            if (entries[i].Op != null && !entries[i].Affects.IsEmpty)
            {
                trailCount++;
                if (trailFrom == n)
                {
                    trailFrom = i;
                }
            }
        }

        // Nothing real lies above the below, so the dirty rect is simply the below.
        if (trailCount == 0)
        {
            ci.Blit(b, e, e.X, e.Y);
            return;
        }

        // With one real op it can write straight into the composite, and no widened work buffer is
        // needed.
        if (trailCount == 1)
        {
            ci.Blit(b, e, e.X, e.Y);
            Entry last = entries[trailFrom];
            RectI a = e.Intersect(last.Affects);
            if (!a.IsEmpty)
            {
                last.Op!.Apply(b, ci, a);
                LastRecomputed++;
            }

            return;
        }

        // stash[i] is the region entry i must produce; r ends as the
        // region the first recomposed entry reads.
        var stash = new RectI[n];
        RectI r = e;
        // Walking down from the top, each op's read region grows the area the ops under it must
        // produce. For example, a blur of radius 2 over a 10×10 dirty rect needs 14×14 from
        // beneath.
        for (int i = n - 1; i >= f; i--)
        {
            stash[i] = r;
            Entry en = entries[i];
            if (en.Op != null && !en.Affects.IsEmpty)
            {
                RectI rr = en.Op.ReadRegion(r);
                // The union keeps each area at least as large as the region the op produces.
                rr = rr.Union(r); // ReadRegion must contain its output
                r = rr.Intersect(bounds);
            }
        }

        // _work carries the progression over the widened region; only the
        // dirty rect is blitted back into the composite.
        _work = EnsureSized(_work, bounds);
        // Only the widened read region of b is copied; pixels outside it are never read by the ops
        // that follow.
        _work.Blit(b, r, r.X, r.Y);
        bool first = true;
        for (int i = f; i < n; i++)
        {
            Entry en = entries[i];
            if (en.Op != null && !en.Affects.IsEmpty)
            {
                // Each op writes only where its output is needed above and where it draws at all.
                RectI a = stash[i].Intersect(en.Affects);
                if (!a.IsEmpty)
                {
                    if (first)
                    {
                        en.Op.Apply(b, _work, a);
                    }
                    else
                    {
                        ApplyInPlace(en.Op, _work, a);
                    }

                    first = false;
                    LastRecomputed++;
                }
            }
        }

        // Only the dirty rect goes back into the composite. The extra margin in _work was input only
        // and may be incomplete.
        ci.Blit(_work, e, e.X, e.Y);
    }

    /// <summary>
    /// The adjusted base. Brightness/contrast build one lookup table and
    /// one pixel pass; sharpness runs on the raw base and its result is
    /// kept per base and sharpness (a brightness tick reuses the sharpened
    /// base). Returns <paramref name="changed"/> true when the image was
    /// replaced, which forces a full rebuild: every op composed over the
    /// old base.
    /// </summary>
    private BgraImage Adjusted(DocumentState state, out bool changed)
    {
        changed = false;
        AdjustmentValues v = state.Adjust;
        BgraImage? b = state.Base;

        if (_adjusted is not null && ReferenceEquals(_base, b) && v.Equals(_values))
        {
            // Same base and values: reuse, unless a pending sharpen has
            // since been prepared for this pair.
            if (_adjustedComplete || !SharpenedReady(b, v.Sharpness))
            {
                return _adjusted;
            }
        }

        // The pair changed: a prepared sharpen of the old pair is dead.
        if (_sharpBase is var old && old is not null
            && (!ReferenceEquals(old.Value.Base, b) || old.Value.Sharpness != v.Sharpness))
        {
            _sharpBase = null;
        }

        // The sharpen always runs on the raw base; a pair whose sharpen
        // failed before stays unsharpened.
        BgraImage sharpBase = b;
        bool complete = true;
        if (v.Sharpness > 0)
        {
            if (SharpenedReady(b, v.Sharpness))
            {
                sharpBase = _sharpBase!.Value.Adjusted;
            }
            else if (!SharpenFailed(b, v.Sharpness))
            {
                if (DeferSharpness)
                {
                    // Sharpness-deferred: adjustments lut on the raw
                    // base, the sharpen is left pending.
                    complete = false;
                }
                else
                {
                    try
                    {
                        sharpBase = SharpenBase(v.Sharpness, b);
                    }
                    catch
                    {
                        _sharpFailed = (b, v.Sharpness);
                        throw;
                    }

                    _sharpBase = (b, v.Sharpness, sharpBase);
                }
            }
        }

        BgraImage adjusted;
        // With no brightness or contrast change the LUT pass is skipped, and the adjusted image
        // may be the base itself or the shared sharpened image.
        if (v.Brightness == 0 && v.Contrast == 0)
        {
            // Sharpness-only adjustment: the sharpened base IS the
            // final image.
            adjusted = sharpBase;
            _lut = null;
        }
        else
        {
            // The LUT buffer is reused across ticks while the size stays the same.
            _lut = EnsureSized(_lut, b.Bounds); // retained stage buffer
            Adjuster.LutInto(v, sharpBase, _lut);
            adjusted = _lut;
        }

        _base = b;
        _values = v;
        _adjusted = adjusted;
        _adjustedComplete = complete;
        _adjStamp = ++_stampCounter; // new adjusted content → new chain head
        // Emptying the stack makes every entry rebuild over the new base, since their outputs were
        // composed over the old one.
        _ops = new List<Entry>(); // force rebuild; nobody reads it past here
        changed = true;
        return adjusted;
    }

    /// <summary>
    /// Drops every cached tier and the stack so the next Compose
    /// re-adjusts and rebuilds from scratch.
    /// </summary>
    private void Invalidate()
    {
        _ops = new List<Entry>();
        _valid = false;
        _base = null;
        _values = null;
        _adjusted = null;
        _adjustedComplete = true;
        _sharpBase = null;
        _lut = null;
        _final = _composite = null;
        _below = null;
        _belowAlias = false;
        _belowK = -1;
        _work = _scratch = null;
        _dirty = RectI.Empty;
        _fullDirty = true;
        // The failed-sharpen record is kept here, so a thrown op does not lead to retrying a
        // sharpen known to fail.
        _staleIds.Clear();
        Caches?.Clear();
    }

    /// <summary>
    /// Full reset — releases every buffer this composer retains and
    /// forgets failed sharpens.
    /// </summary>
    public void Clear()
    {
        Invalidate();
        _sharpFailed = null;
    }
    /// <summary>
    /// The default gives every object no op, so the composite is the adjusted base until a factory
    /// is set.
    /// </summary>
    public System.Func<EditorObject, OpContext, IRasterOp?> OpFor { get; set; } = (_, _) => null;
    internal System.Func<int, BgraImage, BgraImage> SharpenBase { get; set; }
        = Adjuster.Sharpen;
}
