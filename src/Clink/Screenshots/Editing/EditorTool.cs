namespace Clink.Screenshots.Editing;

/// <summary>The editor's tools, in the order of the toolbar.</summary>
internal enum EditorTool
{
    Select,
    Crop,
    Pen,
    Arrow,
    StraightArrow,
    Line,
    Rectangle,
    Text,
    Highlight,
    Blur,
    Pixelate,
    Spotlight,
    Magnify,
    Erase,
}
