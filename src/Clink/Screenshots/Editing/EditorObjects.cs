/*
 * Immutable records for the drawing kinds of a screenshot editor, each passing its Id to
 * EditorObject, so changing one means building a modified copy, for example with a
 * with-expression.
 */
using System.Collections.Immutable;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Record equality compares Pts by its underlying array, so two strokes holding equal points in
/// separate arrays are not equal.
/// </summary>
internal sealed record PenStroke(
    int Id,
    ImmutableArray<System.Windows.Point> Pts,
    System.Windows.Media.Color Color,
    double Width) : EditorObject(Id);

internal sealed record LineShape(
    int Id,
    System.Windows.Point A,
    System.Windows.Point B,
    System.Windows.Media.Color Color,
    double Width,
    bool Arrow) : EditorObject(Id);

internal sealed record FreehandArrow(
    int Id,
    ImmutableArray<System.Windows.Point> Pts,
    System.Windows.Media.Color Color,
    double Width) : EditorObject(Id);

internal sealed record RectOutline(
    int Id,
    System.Windows.Rect R,
    System.Windows.Media.Color Color,
    double Width) : EditorObject(Id);

internal sealed record TextNote(
    int Id,
    System.Windows.Point Origin,
    string Text,
    double Size,
    System.Windows.Media.Color Fill,
    bool Bold,
    TextBackdrop Backdrop,
    System.Windows.Media.Color BackdropColor) : EditorObject(Id);
