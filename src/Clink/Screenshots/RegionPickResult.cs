using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots;

/// <summary>
/// A finished pick: the area in virtual-desktop pixels, the monitor it is on (-1 for none), how it
/// was chosen, the document when it was edited on the screen, and whether it spans monitors.
/// </summary>
internal sealed record RegionPickResult(RectI Rect, int MonitorIndex, PickOutcome Outcome, DocumentState? Document, bool SpansMonitors = false);
