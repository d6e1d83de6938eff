namespace Clink.Screenshots.Geometry;

/// <summary>How a region was chosen: a mouse drag, the keyboard band, or a whole monitor.</summary>
internal enum PickOutcome
{
    Drag,
    Keyboard,
    WholeMonitor,
}
