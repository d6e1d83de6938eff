/*
 * Immutable editor object whose record equality compares Id and every setting field by value.
 */
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

internal sealed record BlurRegion(int Id,
                                  RectI R,
                                  int Radius,
                                  bool Pixelate,
                                  int Block) : EditorObject(Id);
