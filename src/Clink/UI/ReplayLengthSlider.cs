using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>
/// The replay buffer's length, 5 s to an hour, on a scale that gives the short lengths room: the tick
/// captions (15 s … 1 h) sit at even steps. The chosen length is written at the right. A drag reports
/// every step through <see cref="ValueChanged"/> and the length it ends on, once, through
/// <see cref="ValueCommitted"/>; a click or an arrow key commits at once. Lengths beyond
/// <see cref="Limit"/> (what the memory holds at this bitrate) are greyed and cannot be picked.
/// </summary>
internal sealed class ReplayLengthSlider : FrameworkElement
{
    private const int Min = 5, Max = 3600;
    private const double EnglishLabelWidth = 50, Gap = 8, TrackY = 10, CaptionY = 20, FontSize = 11;
    // Where each caption sits; the scale is linear between neighbours.
    private static readonly int[] s_ticks = [Min, 15, 30, 60, 120, 300, 600, 1800, Max];
    private int _value = 30, _limit = Max;
    private bool _dragging;
    private readonly List<(double X, double Width)> _drawn = [];

    public ReplayLengthSlider()
    {
        // A length scale reads left to right in every language.
        FlowDirection = FlowDirection.LeftToRight;
        Focusable = true;
        Height = 36;
        LabelWidthPx = Math.Max(EnglishLabelWidth,
            Math.Ceiling(new[] { L.Duration(45), L.Duration(3599), L.Duration(Max) }.Max(TextWidth)) + 4);
    }

    /// <summary>Every change, a drag's steps included.</summary>
    public event Action<int>? ValueChanged;
    /// <summary>A length the user settled on.</summary>
    public event Action<int>? ValueCommitted;

    /// <summary>The room for the written length: 50 pixels, more where the language's units run longer.</summary>
    internal double LabelWidthPx { get; }

    /// <summary>The tick captions the last render drew, left edge and width: a caption that would run
    /// into the one before is left out, the first and the last never are.</summary>
    internal IReadOnlyList<(double X, double Width)> DrawnCaptions => _drawn;

    public int Value
    {
        get => _value;
        set { _value = Math.Clamp(value, Min, Max); InvalidateVisual(); }
    }

    public int Limit
    {
        get => _limit;
        set { _limit = Math.Clamp(value, Min, Max); InvalidateVisual(); }
    }

    private double TrackWidth => Math.Max(1, ActualWidth - LabelWidthPx - Gap);

    private double XOf(int seconds)
    {
        seconds = Math.Clamp(seconds, Min, Max);
        int i = 1;
        while (i < s_ticks.Length - 1 && seconds > s_ticks[i]) i++;
        double within = (double)(seconds - s_ticks[i - 1]) / (s_ticks[i] - s_ticks[i - 1]);
        return (i - 1 + within) / (s_ticks.Length - 1) * TrackWidth;
    }

    private int SecondsAt(double x)
    {
        double steps = Math.Clamp(x / TrackWidth, 0, 1) * (s_ticks.Length - 1);
        int i = Math.Min((int)steps, s_ticks.Length - 2);
        double seconds = s_ticks[i] + (steps - i) * (s_ticks[i + 1] - s_ticks[i]);
        return Math.Min(Snap(seconds), _limit);
    }

    // 5 s steps up to two minutes, half minutes up to ten, whole minutes above.
    private static int Snap(double seconds)
    {
        int step = seconds < 120 ? 5 : seconds < 600 ? 30 : 60;
        return Math.Clamp((int)Math.Round(seconds / step) * step, Min, Max);
    }

    private static string Caption(int seconds) =>
        seconds >= 3600 ? L.T("unit|{n} h", ("n", (seconds / 3600).ToString(L.FormatCulture)))
        : seconds >= 60 ? L.T("unit|{n} m", ("n", (seconds / 60).ToString(L.FormatCulture)))
        : L.T("unit|{n} s", ("n", seconds.ToString(L.FormatCulture)));

    private FormattedText Text(string text, Brush brush) => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), FontSize, brush,
        96);

    private double TextWidth(string text) => Text(text, Brushes.Black).WidthIncludingTrailingWhitespace;

    private Brush Brush(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        var muted = Brush("Muted", Brushes.Gray);
        var accent = Brush("Accent", Brushes.DodgerBlue);
        var fg = Brush("Fg", Brushes.White);
        double w = TrackWidth;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        dc.DrawRectangle(muted, null, new Rect(0, TrackY - 2, w, 4));
        double limitX = XOf(_limit), x = XOf(_value);
        if (_limit < Max)
        {
            dc.PushOpacity(0.35);
            dc.DrawRectangle(Brush("Danger", Brushes.IndianRed), null, new Rect(limitX, TrackY - 2, w - limitX, 4));
            dc.Pop();
        }
        dc.DrawRectangle(accent, null, new Rect(0, TrackY - 2, x, 4));
        dc.DrawEllipse(accent, IsKeyboardFocused ? new Pen(fg, 1.5) : null, new Point(x, TrackY), 6, 6);

        // Captions centred under their ticks, kept inside the track; one that would touch the
        // previous caption is skipped, and the last one pushes out whatever it would overlap.
        _drawn.Clear();
        var captions = s_ticks.Skip(1).Select(t => (Text: Text(Caption(t), muted), Tick: t)).ToList();
        var placed = new List<(FormattedText Text, double X)>();
        for (int i = 0; i < captions.Count; i++)
        {
            var text = captions[i].Text;
            double left = Math.Clamp(XOf(captions[i].Tick) - text.Width / 2, 0, Math.Max(0, w - text.Width));
            if (i == captions.Count - 1)
            {
                while (placed.Count > 1 && placed[^1].X + placed[^1].Text.Width > left) placed.RemoveAt(placed.Count - 1);
            }
            else if (placed.Count > 0 && placed[^1].X + placed[^1].Text.Width > left) continue;
            placed.Add((text, left));
        }
        foreach (var (text, left) in placed)
        {
            dc.DrawText(text, new Point(left, CaptionY));
            _drawn.Add((left, text.Width));
        }
        var label = Text(L.Duration(_value), fg);
        dc.DrawText(label, new Point(w + Gap, TrackY - label.Height / 2));
    }

    private void MoveTo(double x)
    {
        int seconds = SecondsAt(x);
        if (seconds == _value) return;
        Value = seconds;
        ValueChanged?.Invoke(_value);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        _dragging = CaptureMouse();
        MoveTo(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging) MoveTo(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ValueCommitted?.Invoke(_value);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        int to = e.Key switch
        {
            Key.Left or Key.Down => Snap(_value - (_value <= 120 ? 5 : _value <= 600 ? 30 : 60)),
            Key.Right or Key.Up => Snap(_value + (_value < 120 ? 5 : _value < 600 ? 30 : 60)),
            Key.Home => Min,
            Key.End => _limit,
            _ => -1,
        };
        if (to < 0) return;
        e.Handled = true;
        to = Math.Min(to, _limit);
        if (to == _value) return;
        Value = to;
        ValueChanged?.Invoke(_value);
        ValueCommitted?.Invoke(_value);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) => InvalidateVisual();
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) => InvalidateVisual();
}
