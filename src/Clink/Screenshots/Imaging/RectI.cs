namespace Clink.Screenshots.Imaging;

/// <summary>
/// An integer rectangle. Right/bottom are exclusive; width and height are never negative;
/// <see cref="Empty"/> is what every operation that finds nothing returns.
/// </summary>
internal readonly record struct RectI(int X, int Y, int Width, int Height)
{
    public static readonly RectI Empty = new(0, 0, 0, 0);

    /// <summary>
    /// Negative sizes throw at construction, so every RectI has a width and height of zero or more.
    /// </summary>
    public int Width { get; } = Width >= 0
        ? Width
        : throw new ArgumentOutOfRangeException(nameof(Width), Width, "a rectangle has no negative width");

    public int Height { get; } = Height >= 0
        ? Height
        : throw new ArgumentOutOfRangeException(nameof(Height), Height, "a rectangle has no negative height");

    public int Right => X + Width;
    public int Bottom => Y + Height;
    /// <summary>
    /// Zero width or zero height makes a rectangle empty whatever its position.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Pixel count; <see cref="long"/> so a full 8K frame is well inside range.</summary>
    public long Area => IsEmpty ? 0L : (long)Width * Height;

    /// <summary>Normalised rectangle from two corners in any order. The right/bottom are
    /// exclusive, so a two-pixel drag gives Width 2 -- the marquee/region semantics.</summary>
    public static RectI FromCorners(int x1, int y1, int x2, int y2)
        => FromLtrb(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

    /// <summary>Like <see cref="FromCorners"/> but corners are inclusive *pixels*, not a
    /// mathematical region: dragging from A to B covers both pixels, so the result is one
    /// wider and taller than <c>FromCorners(x1, y1, x2, y2)</c>. That is the right thing for a
    /// selection, which is a set of whole pixels.</summary>
    public static RectI FromCornerPixels(int x1, int y1, int x2, int y2)
        => FromLtrb(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2) + 1, Math.Max(y1, y2) + 1);

    /// <summary>
    /// Inverted or zero-size bounds collapse to Empty at the origin, so results never carry a stray
    /// position.
    /// </summary>
    public static RectI FromLtrb(int left, int top, int right, int bottom)
        => right <= left || bottom <= top ? Empty : new RectI(left, top, right - left, bottom - top);

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
    /// <summary>
    /// An empty rectangle is never reported as contained, even when it lies inside.
    /// </summary>
    public bool Contains(RectI other) => !other.IsEmpty && other.X >= X && other.Y >= Y
                                         && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>Overlap; <see cref="Empty"/> when disjoint *or merely touching*.</summary>
    public RectI Intersect(RectI other)
        => FromLtrb(Math.Max(X, other.X), Math.Max(Y, other.Y),
                    Math.Min(Right, other.Right), Math.Min(Bottom, other.Bottom));

    /// <summary>
    /// Rectangles that only touch do not count as intersecting, since their overlap is empty.
    /// </summary>
    public bool Intersects(RectI other) => !Intersect(other).IsEmpty;

    /// <summary>Smallest rectangle covering both; empty operands are ignored, not unioned in --
    /// that is what stops <c>Union(Empty)</c> collapsing a dirty rect to a corner.</summary>
    public RectI Union(RectI other)
    {
        // An empty this gives other unchanged; two empty operands give Empty.
        if (IsEmpty) return other.IsEmpty ? Empty : other;
        if (other.IsEmpty) return this;
        return FromLtrb(Math.Min(X, other.X), Math.Min(Y, other.Y),
                        Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
    }

    /// <summary>
    /// Only the position moves; the size stays the same.
    /// </summary>
    public RectI Offset(int dx, int dy) => new(X + dx, Y + dy, Width, Height);

    /// <summary>Grow (positive <paramref name="amount"/>) or shrink (negative) on every side.
    /// Shrinking past the middle yields <see cref="Empty"/>, never inverted coordinates; the
    /// Magnifier's ring walk-in relies on exactly that.</summary>
    public RectI Inflate(int amount) => Inflate(amount, amount);

    /// <summary>
    /// Negative amounts shrink; e.g. a 10x10 inflated by -5 is Empty, and by -4 is a 2x2.
    /// </summary>
    public RectI Inflate(int dx, int dy) => FromLtrb(X - dx, Y - dy, Right + dx, Bottom + dy);

    public override string ToString() => $"{X},{Y} {Width}x{Height}";
}
