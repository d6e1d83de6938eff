/*
 * Draws each monitor as a bordered tile on a canvas scaled from desktop coordinates to fit the box
 * around all monitors. SetMonitors stores the list and the picked device name. SetMonitors, a
 * resize and a click all rebuild every tile from those two fields instead of updating tiles in
 * place. A click stores the new pick, rebuilds, then raises Selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clink.Native;

namespace Clink.UI;

/// <summary>
/// The monitors laid out as Windows arranges them, scaled to fit; a click picks the one to record.
/// The picked monitor is drawn in the accent colour.
/// </summary>
internal sealed class MonitorMap : Canvas
{
    private const double MapHeight = 110, MapWidth = 380, Gap = 4;
    private List<MonitorInfo> _monitors = [];
    private string? _selected;

    public MonitorMap()
    {
        // The map mirrors the desk, not the reading direction.
        FlowDirection = FlowDirection.LeftToRight;
        Height = MapHeight;
        Width = MapWidth;
        HorizontalAlignment = HorizontalAlignment.Left;
        SizeChanged += (_, _) => Build();
    }

    /// <summary>A monitor was clicked.</summary>
    public event Action<MonitorInfo>? Selected;

    public void SetMonitors(List<MonitorInfo> monitors, string? selectedDeviceName)
    {
        _monitors = monitors;
        _selected = selectedDeviceName;
        Build();
    }

    private void Build()
    {
        Children.Clear();
        if (_monitors.Count == 0) return;
        int left = _monitors.Min(m => m.Left), top = _monitors.Min(m => m.Top);
        int right = _monitors.Max(m => m.Left + m.Width), bottom = _monitors.Max(m => m.Top + m.Height);
        // Before layout ActualWidth is 0, so the fixed Width and Height are used. The smaller
        // ratio keeps the whole desk inside without stretching. For two 1920×1080 monitors side by
        // side the span is 3840×1080, so scale is min(380/3840, 110/1080) ≈ 0.099 and each tile is
        // about 186 wide after the gap.
        double w = ActualWidth > 0 ? ActualWidth : Width, h = ActualHeight > 0 ? ActualHeight : Height;
        double scale = Math.Min(w / Math.Max(1, right - left), h / Math.Max(1, bottom - top));
        foreach (var m in _monitors)
        {
            // The device name match ignores case; a null pick highlights no tile.
            bool picked = string.Equals(m.DeviceName, _selected, StringComparison.OrdinalIgnoreCase);
            var text = new TextBlock { Text = m.ShortName, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var tile = new Border
            {
                Width = Math.Max(1, m.Width * scale - Gap), Height = Math.Max(1, m.Height * scale - Gap),
                BorderThickness = new Thickness(picked ? 2 : 1), CornerRadius = new CornerRadius(3),
                Cursor = Cursors.Hand, ToolTip = m.Label, Child = text,
            };
            tile.SetResourceReference(Border.BackgroundProperty, picked ? "Panel3" : "Panel2");
            tile.SetResourceReference(Border.BorderBrushProperty, picked ? "Accent" : "Border");
            text.SetResourceReference(TextBlock.ForegroundProperty, picked ? "Fg" : "Muted");
            System.Windows.Automation.AutomationProperties.SetName(tile, m.Label);
            tile.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // The pick is stored and the map rebuilt before Selected fires, so handlers
                // already see the highlight moved.
                _selected = m.DeviceName;
                Build();
                Selected?.Invoke(m);
            };
            // Offsets are taken from the box's top-left, so monitors at negative desktop
            // coordinates still land at 0 or more.
            SetLeft(tile, (m.Left - left) * scale);
            SetTop(tile, (m.Top - top) * scale);
            Children.Add(tile);
        }
    }
}
