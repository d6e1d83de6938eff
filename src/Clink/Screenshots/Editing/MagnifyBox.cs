/*
 * Immutable editor object pairing Source and Dest RectI areas with an outline color, outline width
 * and a Smooth flag, all compared by value.
 */
using System.Windows.Media;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

internal sealed record MagnifyBox(int Id,
                                  RectI Source,
                                  RectI Dest,
                                  Color Outline,
                                  double OutlineWidth,
                                  bool Smooth) : EditorObject(Id);
