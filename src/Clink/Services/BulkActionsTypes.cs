namespace Clink.Services;

/// <summary>one file the share window offers - where it is, whether it's archived, its size and its length</summary>
internal sealed record ShareFileItem(string Path, bool IsArchived, long Size, double Duration);

/// <summary>one action in the Share split button's menu</summary>
internal sealed record BulkActionItem(BulkAction Action, string Header, string ToolTip, bool Enabled = true);

/// <summary>one button the library's bulk bar is shown with - what it is and its label</summary>
internal readonly record struct BulkBarButton(BulkBarButtonKind Kind, string Label);
