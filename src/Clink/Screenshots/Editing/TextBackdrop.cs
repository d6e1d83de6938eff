namespace Clink.Screenshots.Editing;

/// <summary>What sits behind a text note so it stays readable: nothing, a box, or an outline.</summary>
internal enum TextBackdrop
{
    None,
    Box,
    Outline,
}
