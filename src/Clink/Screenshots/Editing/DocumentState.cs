namespace Clink.Screenshots.Editing;

using System.Collections.Immutable;
using System.Windows;
using Clink.Screenshots.Imaging;

/// <summary>An image pasted onto the canvas as a raster object. <see cref="Dest"/> is its
/// on-canvas rect.</summary>
internal sealed record InsertedImage(int Id, BgraImage Image, RectI Dest, double Opacity)
    : EditorObject(Id);

/// <summary>One immutable point in the editing model. Raster objects hold actual pixels
/// and live in <see cref="Raster"/>; <see cref="Vector"/> objects are analytic.</summary>
internal sealed record DocumentState(
    BgraImage Base,
    ImmutableList<EditorObject> Raster,
    ImmutableList<EditorObject> Vector,
    RectI Crop,
    AdjustmentValues Adjust,
    int NextId = 1)
{
    public static DocumentState Create(BgraImage baseImage) => new(
        baseImage, ImmutableList<EditorObject>.Empty, ImmutableList<EditorObject>.Empty,
        baseImage.Bounds, AdjustmentValues.Identity);

    /// <summary>
    /// The set of types here decides which list Add puts an object in; a raster type left out would
    /// be stored and stacked with vector objects.
    /// </summary>
    public static bool IsRaster(EditorObject o) => o is BlurRegion or HighlightRect
        or HighlightStroke or SpotlightBox or MagnifyBox or SmartEraseRect or InsertedImage;

    /// <summary>True when the state holds any raster or vector object; a crop or the
    /// adjustments alone don't count.</summary>
    public bool HasObjects => !Raster.IsEmpty || !Vector.IsEmpty;

    /// <summary>
    /// Vector is searched first, matching Replace, Remove and Reorder.
    /// </summary>
    public EditorObject? Find(int id) =>
        Vector.FirstOrDefault(o => o.Id == id) ?? Raster.FirstOrDefault(o => o.Id == id);

    /// <summary>Assigns the next id and appends. The caller keeps <paramref name="proto"/>'s
    /// type and geometry; the stored <paramref name="added"/> object carries its new id.</summary>
    public DocumentState Add(EditorObject proto, out EditorObject added)
    {
        // Ids come only from NextId, which rises on every Add and never goes back, so ids stay
        // unique even after removals.
        added = proto with { Id = NextId };
        var s = this with { NextId = NextId + 1 };
        return IsRaster(added) ? s with { Raster = Raster.Add(added) } : s with { Vector = Vector.Add(added) };
    }

    public DocumentState Replace(EditorObject replacement)
    {
        int i = Vector.FindIndex(o => o.Id == replacement.Id);
        // Returning the same instance when nothing changed lets callers detect a no-op by
        // reference.
        if (i >= 0) return replacement.Equals(Vector[i]) ? this : this with { Vector = Vector.SetItem(i, replacement) };
        i = Raster.FindIndex(o => o.Id == replacement.Id);
        return i < 0 || replacement.Equals(Raster[i])
            ? this : this with { Raster = Raster.SetItem(i, replacement) };
    }

    public DocumentState Remove(int id)
    {
        int i = Vector.FindIndex(o => o.Id == id);
        if (i >= 0) return this with { Vector = Vector.RemoveAt(i) };
        i = Raster.FindIndex(o => o.Id == id);
        return i < 0 ? this : this with { Raster = Raster.RemoveAt(i) };
    }

    /// <summary>Shifts an object within its own z-order list; no-op at the ends.</summary>
    public DocumentState Reorder(int id, int delta)
    {
        int i = Vector.FindIndex(o => o.Id == id);
        if (i >= 0)
        {
            // The long sum keeps a delta of int.MinValue or int.MaxValue from overflowing before
            // the clamp; the result fits in int because it lies within the list bounds.
            int j = (int)Math.Clamp((long)i + delta, 0, Vector.Count - 1);
            // Vector[i] reads the list before the removal, so the moved object is the original one
            // even though the index shifts.
            return j == i ? this : this with { Vector = Vector.RemoveAt(i).Insert(j, Vector[i]) };
        }

        i = Raster.FindIndex(o => o.Id == id);
        if (i < 0) return this;
        int k = (int)Math.Clamp((long)i + delta, 0, Raster.Count - 1);
        return k == i ? this : this with { Raster = Raster.RemoveAt(i).Insert(k, Raster[i]) };
    }

    /// <summary>Bakes the crop into the base: base ← base cropped with the adjustments
    /// applied, crop ← the new base bounds, every object shifted by the crop origin.</summary>
    public DocumentState Rebase(RectI crop)
    {
        // Cropping beyond the image is clipped; a crop that misses the image entirely leaves the
        // state unchanged.
        var cut = crop.Intersect(Base.Bounds);
        if (cut.IsEmpty) return this;

        // Objects shift by the negated crop origin, e.g. a cut at (40, 25) moves a point at (50,
        // 30) to (10, 5) in the new base.
        int dx = -cut.X, dy = -cut.Y;
        // The pixels are the plain crop; the adjustments stay in Adjust and are applied as before.
        var baked = Base.Crop(cut);

        return this with
        {
            Base = baked,
            Raster = ImmutableList.CreateRange(Raster.Select(o => Move(o, dx, dy))),
            Vector = ImmutableList.CreateRange(Vector.Select(o => Move(o, dx, dy))),
            Crop = baked.Bounds,
        };
    }

    private static EditorObject Move(EditorObject o, int dx, int dy)
    {
        static Point P(Point p, int dx, int dy) => new(p.X + dx, p.Y + dy);
        static ImmutableArray<Point> Pts(ImmutableArray<Point> pts, int dx, int dy) =>
            pts.Select(p => P(p, dx, dy)).ToImmutableArray();

        return o switch
        {
            PenStroke s => s with { Pts = Pts(s.Pts, dx, dy) },
            LineShape s => s with { A = P(s.A, dx, dy), B = P(s.B, dx, dy) },
            FreehandArrow s => s with { Pts = Pts(s.Pts, dx, dy) },
            RectOutline s => s with { R = new Rect(s.R.X + dx, s.R.Y + dy, s.R.Width, s.R.Height) },
            TextNote s => s with { Origin = P(s.Origin, dx, dy) },
            BlurRegion s => s with { R = s.R.Offset(dx, dy) },
            HighlightRect s => s with { R = s.R.Offset(dx, dy) },
            HighlightStroke s => s with { Pts = Pts(s.Pts, dx, dy) },
            SpotlightBox s => s with { Box = s.Box.Offset(dx, dy) },
            MagnifyBox s => s with { Source = s.Source.Offset(dx, dy), Dest = s.Dest.Offset(dx, dy) },
            SmartEraseRect s => s with { R = s.R.Offset(dx, dy) },
            InsertedImage s => s with { Dest = s.Dest.Offset(dx, dy) },
            _ => o,
        };
    }

    public DocumentState WithCrop(RectI crop)
    {
        var r = crop.Intersect(Base.Bounds);
        // An empty result is ignored rather than stored, so Crop never becomes empty.
        return r.IsEmpty || r == Crop ? this : this with { Crop = r };
    }
}
