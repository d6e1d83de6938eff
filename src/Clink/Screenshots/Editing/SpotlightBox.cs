/*
 * Immutable editor object holding a Box with Dim, Radius, Gradient and FalloffPx settings, all
 * compared by value in record equality.
 */
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

internal sealed record SpotlightBox(int Id,
                                    RectI Box,
                                    double Dim,
                                    int Radius,
                                    bool Gradient,
                                    int FalloffPx) : EditorObject(Id);
