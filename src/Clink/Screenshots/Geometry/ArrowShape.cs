using System.Windows;

namespace Clink.Screenshots.Geometry;

/// <summary>
/// An arrow ready to draw: the shaft's points and, when it is long enough to have one, the
/// triangle of its head (the tip and the two corners of its base).
/// </summary>
internal sealed record ArrowShape(Point[] Shaft, bool HasHead, Point Tip, Point BaseLeft, Point BaseRight);
