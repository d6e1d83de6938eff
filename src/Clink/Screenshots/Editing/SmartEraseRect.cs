/*
 * Immutable editor object holding only its Id and one RectI.
 */
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

internal sealed record SmartEraseRect(int Id,
                                      RectI R) : EditorObject(Id);
