/*
 * Builds the per-object raster operations that a RasterComposer runs, and owns the caches those
 * operations share. Create maps each editor object to an IRasterOp. Ops whose output depends on
 * pixels outside their own rectangle also supply AffectedBy and ReadRegion, so the compositor can
 * widen dirty and read areas. Highlight strokes draw through rasterized alpha masks, which are
 * kept in a byte-capped cache and evicted oldest-inserted first. Spotlights use SpotlightCache.
 * BeginCompose and EndCompose bracket one composite, and EndCompose drops cached data for strokes
 * and spotlights no longer in the raster list.
 */
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Read-margin-aware raster ROPs for the editor's objects. Each consumes only its dirty input
/// rect, tells the compositor what output it changed, and how much input it needs to read.
/// </summary>
internal sealed class RasterOps : IComposeCaches
{
    public int MaskCount => _masks.Count;
    public long MaskBytes => _maskBytes;

    /// <summary>
    /// EraseRing inflates a smart-erase rectangle into the ring box that SmartEraseOp reads. Both
    /// constants are passed unchanged to SmartErase.Fill.
    /// </summary>
    public const int EraseRing = 3, EraseTolerance = 12;
    /// <summary>
    /// The cap is 32 MiB, or 33,554,432 bytes. Each mask is charged at its Coverage array length.
    /// </summary>
    public const long DefaultMaskCacheBytes = 32L * 1024 * 1024;

    /// <summary>
    /// The composer calls ops.Create for each object and reports compose start and end to ops
    /// through Caches. The out parameter lets the caller read the cache counters.
    /// </summary>
    public static RasterComposer NewComposer(out RasterOps ops)
    {
        ops = new RasterOps();
        return new RasterComposer { OpFor = ops.Create, Caches = ops };
    }

    private readonly Dictionary<HighlightStroke, AlphaMask> _masks = new();
    private readonly LinkedList<HighlightStroke> _maskOrder = new();
    internal long MaskCacheBytes { get; set; } = DefaultMaskCacheBytes;
    private long _maskBytes, _maskPeak;
    public SpotlightCache SpotCache { get; } = new();

    public void BeginCompose(bool interactive) => SpotCache.BeginCompose(interactive);
    /// <summary>
    /// Builds keep-sets from the final raster list. Any cached mask or spotlight entry whose object
    /// is absent from it is released.
    /// </summary>
    public void EndCompose(IReadOnlyList<EditorObject> raster)
    {
        var keepStrokes = new HashSet<HighlightStroke>();
        var keepSpots = new HashSet<int>();
        foreach (var o in raster)
        {
            if (o is HighlightStroke hs) keepStrokes.Add(hs);
            else if (o is SpotlightBox sb) keepSpots.Add(sb.Id);
        }
        for (var n = _maskOrder.First; n != null;)
        {
            // Next is captured first because RemoveMask unlinks n from the list.
            var next = n.Next;
            if (!keepStrokes.Contains(n.Value)) RemoveMask(n);
            n = next;
        }
        SpotCache.EndCompose(keepSpots);
    }

    public IReadOnlyCollection<int> StaleIds => SpotCache.StaleIds;
    public IReadOnlyCollection<int> FreshIds => SpotCache.FreshIds;
    public long Bytes => _maskBytes + SpotCache.Bytes;
    /// <summary>
    /// This is the sum of each cache's own high-water mark, not one measured peak.
    /// </summary>
    public long PeakBytes => _maskPeak + SpotCache.PeakBytes;

    /// <summary>
    /// Resets current usage only. _maskPeak and the spotlight peak are left as they are.
    /// </summary>
    public void Clear()
    {
        _masks.Clear();
        _maskOrder.Clear();
        _maskBytes = 0;
        SpotCache.Clear();
    }

    private void RemoveMask(LinkedListNode<HighlightStroke> node)
    {
        // Bytes are subtracted only when the stroke actually had a cached mask.
        if (_masks.Remove(node.Value, out var mask)) _maskBytes -= mask.Coverage.Length;
        _maskOrder.Remove(node);
    }

    public static RasterComposer NewComposer() => NewComposer(out _);

    /// <summary>
    /// Unknown object types yield null. A negative blur radius is clamped to 0 before it becomes
    /// sigma.
    /// </summary>
    public IRasterOp? Create(EditorObject o, OpContext ctx) => o switch
    {
        BlurRegion b => b.Pixelate
            ? new PixelateOp(b.R, b.Block)
            : new BlurOp(b.R, Math.Max(0, b.Radius)),
        HighlightRect h => new HighlightRectOp(h.R, h.Color),
        HighlightStroke s => new HighlightStrokeOp(s, ctx.Bounds, this),
        SpotlightBox sl => new SpotlightOp(sl, ctx, SpotCache),
        MagnifyBox m => new MagnifyOp(m, ctx.Bounds),
        SmartEraseRect e => new SmartEraseOp(e.R),
        InsertedImage im => new InsertedImageOp(im),
        _ => null,
    };

    /// <summary>
    /// Spans -536,870,912 to 536,870,912 on each axis, so X + Width stays within int range.
    /// </summary>
    internal static readonly RectI All = new(int.MinValue / 4, int.MinValue / 4, 1 << 30, 1 << 30);

    // ----- blur -----------------------------------------------------------
    private sealed class BlurOp(RectI r, double sigma) : IRasterOp
    {
        public RectI Affects { get; } = r;
        public int ReadMargin { get; } = BoxBlur.ReadMargin(sigma);
        public void Apply(BgraImage src, BgraImage dst, RectI area) => BoxBlur.Blur(src, dst, area, r, sigma);
    }

    private sealed class PixelateOp(RectI r, int block) : IRasterOp
    {
        private readonly int _block = Math.Max(1, block);
        public RectI Affects { get; } = r;
        public int ReadMargin => 0;
        public void Apply(BgraImage src, BgraImage dst, RectI area) => Pixelate.Apply(src, dst, area, r, _block);
        /// <summary>
        /// Expands the intersection with r outward to whole blocks measured from r's origin. For
        /// example, with r.X = 10, block = 8 and a span of 21..30, left = 10 + 1*8 = 18 and right =
        /// 10 + 3*8 = 34. The result is then clipped back to r, so one changed pixel dirties its
        /// whole block.
        /// </summary>
        private RectI Snap(RectI x)
        {
            var i = x.Intersect(r);
            if (i.IsEmpty || _block <= 1) return i;
            long left = r.X + (long)((i.X - r.X) / _block) * _block, top = r.Y + (long)((i.Y - r.Y) / _block) * _block;
            long right = r.X + (long)((i.Right - r.X + _block - 1) / _block) * _block, bottom = r.Y + (long)((i.Bottom - r.Y + _block - 1) / _block) * _block;
            return RectI.FromLtrb((int)left, (int)top, (int)Math.Min(right, int.MaxValue / 2), (int)Math.Min(bottom, int.MaxValue / 2)).Intersect(r);
        }
        /// <summary>
        /// The union keeps any part of the change outside r, which Snap's clipping would drop.
        /// </summary>
        public RectI AffectedBy(RectI changedInput) => changedInput.IsEmpty ? RectI.Empty : changedInput.Union(Snap(changedInput));
        public RectI ReadRegion(RectI neededOutput) => neededOutput.IsEmpty ? RectI.Empty : neededOutput.Union(Snap(neededOutput));
    }

    // ----- highlight rectangle -------------------------------------------
    private sealed class HighlightRectOp(RectI r, System.Windows.Media.Color c) : IRasterOp
    {
        public RectI Affects { get; } = r;
        public int ReadMargin => 0;
        public void Apply(BgraImage src, BgraImage dst, RectI area) => Highlight.Rect(src, dst, area, r, c);
    }

    // ----- highlight stroke -----------------------------------------------
    private sealed class HighlightStrokeOp : IRasterOp
    {
        private readonly HighlightStroke _s;
        private readonly RectI _bounds;
        private readonly RasterOps _ops;
        public HighlightStrokeOp(HighlightStroke s, RectI bounds, RasterOps ops)
        {
            _s = s; _bounds = bounds; _ops = ops;
            // Computed once from the points and width. An empty result makes Apply a no-op.
            Affects = StrokeMask.BoundsOf(s.Pts, s.Width, bounds);
        }
        public RectI Affects { get; }
        public int ReadMargin => 0;
        public void Apply(BgraImage src, BgraImage dst, RectI area)
        {
            if (Affects.IsEmpty) return;
            Highlight.Multiply(src, dst, area, _ops.Mask(_s, _bounds), _s.Color);
        }
    }

    /// <summary>
    /// A hit returns the cached mask without moving it in _maskOrder. A miss rasterizes the mask,
    /// then evicts from the front until the new cost fits. For example, with 30 MiB held under a 32
    /// MiB cap, a 4 MiB mask forces evictions until at most 28 MiB remain. A mask larger than the
    /// whole cap is returned but not stored.
    /// </summary>
    private AlphaMask Mask(HighlightStroke hs, RectI bounds)
    {
        if (_masks.TryGetValue(hs, out var hit)) return hit;
        var built = StrokeMask.Rasterize(hs.Pts, hs.Width, bounds);
        long cost = built.Coverage.Length;
        while (_maskOrder.First != null && _maskBytes + cost > MaskCacheBytes) RemoveMask(_maskOrder.First);
        if (cost <= MaskCacheBytes)
        {
            _masks[hs] = built;
            _maskOrder.AddLast(hs);
            _maskBytes += cost;
            if (_maskBytes > _maskPeak) _maskPeak = _maskBytes;
        }
        return built;
    }

    // ----- spotlight (multi-round live cache) ----------------------------
    private sealed class SpotlightOp(SpotlightBox s, OpContext ctx, SpotlightCache cache) : IRasterOp
    {
        /// <summary>
        /// Every pixel of the screenshot may change, because the dim applies outside the box.
        /// </summary>
        public RectI Affects => ctx.Bounds;
        public int ReadMargin => 0;
        public void Apply(BgraImage src, BgraImage dst, RectI area)
        {
            // Levels are keyed by id, input stamp, clamped radius and gradient, and may be a
            // recent stale set during an interactive drag.
            var levels = cache.Get(s.Id, ctx.InputStamp, Math.Max(0, s.Radius), s.Gradient, src);
            Spotlight.Blend(src, dst, area, levels, s.Box, s.Dim, s.FalloffPx);
        }
        public RectI AffectedBy(RectI changedInput) => changedInput.IsEmpty ? RectI.Empty : ctx.Bounds;
        public RectI ReadRegion(RectI neededOutput)
        {
            if (neededOutput.IsEmpty) return RectI.Empty;
            // Without fresh levels, Get rebuilds them from all of src, so the full bounds must be
            // read. Has also marks the entry as recently used.
            if (!cache.Has(s.Id, ctx.InputStamp, Math.Max(0, s.Radius), s.Gradient)) return ctx.Bounds;
            return neededOutput;
        }
    }

    // ----- magnifier (always popped out, screenshot-relative) ------------
    private sealed class MagnifyOp : IRasterOp
    {
        private readonly MagnifyBox _m;
        private readonly RectI _sourceRead;
        public MagnifyOp(MagnifyBox m, RectI bounds)
        {
            _m = m;
            // An empty source, destination or bounds leaves _sourceRead empty, which makes Affects
            // empty.
            if (m.Source.IsEmpty || m.Dest.IsEmpty || bounds.IsEmpty) { _sourceRead = RectI.Empty; return; }
            // _sourceRead is the source grown by one pixel on every side, clamped into bounds. For
            // example, source (10,10,20,20) in a 100×100 shot gives (9,9)-(31,31).
            int x1 = Math.Clamp(m.Source.X - 1, 0, bounds.Width - 1);
            int y1 = Math.Clamp(m.Source.Y - 1, 0, bounds.Height - 1);
            int x2 = Math.Clamp(m.Source.Right, 0, bounds.Width - 1);
            int y2 = Math.Clamp(m.Source.Bottom, 0, bounds.Height - 1);
            _sourceRead = RectI.FromLtrb(x1, y1, x2 + 1, y2 + 1);
        }
        public RectI Affects => _sourceRead.IsEmpty ? RectI.Empty : _m.Dest;
        public int ReadMargin => 0;
        public void Apply(BgraImage src, BgraImage dst, RectI area)
            => Magnifier.Render(src, dst, area, _m.Source, _m.Dest, _m.Smooth, _m.Outline, _m.OutlineWidth);
        /// <summary>
        /// A change touching the read area invalidates the whole destination. Other changes pass
        /// through as they are.
        /// </summary>
        public RectI AffectedBy(RectI changedInput) =>
            changedInput.IsEmpty ? RectI.Empty : changedInput.Intersects(_sourceRead) ? changedInput.Union(_m.Dest) : changedInput;
        /// <summary>
        /// Output overlapping the destination needs the source read area as well.
        /// </summary>
        public RectI ReadRegion(RectI neededOutput) =>
            neededOutput.IsEmpty ? RectI.Empty
            : !neededOutput.Intersects(_m.Dest) || _sourceRead.IsEmpty ? neededOutput
            : neededOutput.Union(_sourceRead);
    }

    // ----- smart erase (base-relative ROI) -------------------------------
    private sealed class SmartEraseOp : IRasterOp
    {
        private readonly RectI _r, _ringBox;
        /// <summary>
        /// _ringBox is the erase rectangle grown by EraseRing on each side, the area whose pixels
        /// feed the fill.
        /// </summary>
        public SmartEraseOp(RectI r) { _r = r; _ringBox = r.Inflate(EraseRing); }
        public RectI Affects => _r;
        public int ReadMargin => 0;
        public void Apply(BgraImage src, BgraImage dst, RectI area) => SmartErase.Fill(src, dst, area, _r, EraseRing, EraseTolerance);
        /// <summary>
        /// A change inside the ring box re-dirties the erased rectangle.
        /// </summary>
        public RectI AffectedBy(RectI changedInput) =>
            changedInput.IsEmpty ? RectI.Empty : changedInput.Intersects(_ringBox) ? changedInput.Union(_r) : changedInput;
        public RectI ReadRegion(RectI neededOutput) =>
            neededOutput.IsEmpty ? RectI.Empty : !neededOutput.Intersects(_r) ? neededOutput : neededOutput.Union(_ringBox);
    }

    // ----- inserted image -------------------------------------------------
    private sealed class InsertedImageOp(InsertedImage i) : IRasterOp
    {
        /// <summary>
        /// An image with a zero dimension, or with opacity at or below 0, draws nothing.
        /// </summary>
        public RectI Affects => i.Image.Width == 0 || i.Image.Height == 0 || i.Opacity <= 0 ? RectI.Empty : i.Dest;
        public int ReadMargin => 0;
        /// <summary>
        /// Draws the image resampled into Dest over dst, without reading src.
        /// </summary>
        public void Apply(BgraImage src, BgraImage dst, RectI area) => Resample.Over(i.Image, dst, area, i.Dest, i.Opacity);
    }
}
