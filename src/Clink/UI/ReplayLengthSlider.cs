using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>
/// The replay buffer's length in seconds (5 s to an hour), with the length written beside it.
/// A drag reports every step through <see cref="ValueChanged"/> and the final length once,
/// on release, through <see cref="ValueCommitted"/>; a click or a key commits at once.
/// </summary>
internal sealed class ReplayLengthSlider : DockPanel
{
    private const int Min = 5, Max = 3600;
    private readonly Slider _slider = new() { Minimum = Min, Maximum = Max, IsSnapToTickEnabled = true, TickFrequency = 5,
        SmallChange = 5, LargeChange = 60, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _label = new() { Width = 56, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private bool _dragging;

    public ReplayLengthSlider()
    {
        // A length scale reads left to right in every language.
        FlowDirection = FlowDirection.LeftToRight;
        SetDock(_label, Dock.Right);
        Children.Add(_label);
        Children.Add(_slider);
        _label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        _slider.ValueChanged += (_, _) =>
        {
            _label.Text = L.Duration(Value);
            ValueChanged?.Invoke(Value);
            if (!_dragging) ValueCommitted?.Invoke(Value);
        };
        _slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));
        _slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            _dragging = false;
            ValueCommitted?.Invoke(Value);
        }));
        _label.Text = L.Duration(Value);
    }

    /// <summary>Every change, a drag's steps included.</summary>
    public event Action<int>? ValueChanged;
    /// <summary>A length the user settled on.</summary>
    public event Action<int>? ValueCommitted;

    public int Value
    {
        get => (int)Math.Round(_slider.Value);
        set => _slider.Value = Math.Clamp(value, Min, (int)_slider.Maximum);
    }

    /// <summary>The longest buffer the memory can hold at the chosen bitrate; the slider stops there.</summary>
    public int Limit
    {
        get => (int)_slider.Maximum;
        set => _slider.Maximum = Math.Clamp(value, Min, Max);
    }
}
