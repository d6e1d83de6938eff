/*
 * Stores points, width and color immutably; equal points held in separate arrays still make
 * strokes unequal, because ImmutableArray equality compares array references.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;

namespace Clink.Screenshots.Editing;

internal sealed record HighlightStroke(int Id,
                                       ImmutableArray<Point> Pts,
                                       double Width,
                                       Color Color) : EditorObject(Id);
