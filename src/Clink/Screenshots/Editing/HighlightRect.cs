/*
 * Immutable editor object holding a RectI and a Color, with value-based record equality.
 */
using System.Windows.Media;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

internal sealed record HighlightRect(int Id,
                                     RectI R,
                                     Color Color) : EditorObject(Id);
