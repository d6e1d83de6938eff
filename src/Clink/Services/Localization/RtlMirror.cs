using System.Windows;
using System.Windows.Media;

namespace Clink.Services.Localization;

/// <summary>
/// Marks a glyph as directional (a chevron, Undo, Redo): under a right-to-left language it is
/// flipped horizontally around its middle, so it points the way the text reads. In XAML,
/// <c>l:RtlMirror.Glyph="True"</c>; the flip is made when set and again when the element loads.
/// Under a left-to-right language nothing is touched.
/// </summary>
internal static class RtlMirror
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.RegisterAttached(
        "Glyph", typeof(bool), typeof(RtlMirror), new PropertyMetadata(false, OnGlyphChanged));

    // The transform this class put on an element, so switching off removes only its own.
    private static readonly DependencyProperty AppliedProperty = DependencyProperty.RegisterAttached(
        "Applied", typeof(Transform), typeof(RtlMirror), new PropertyMetadata(null));

    public static bool GetGlyph(DependencyObject element) => (bool)element.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject element, bool value) => element.SetValue(GlyphProperty, value);

    private static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        if (element is FrameworkElement fe)
        {
            fe.Loaded -= OnLoaded;
            if ((bool)e.NewValue) fe.Loaded += OnLoaded;
        }
        Apply(element, (bool)e.NewValue);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is UIElement element) Apply(element, GetGlyph(element));
    }

    private static void Apply(UIElement element, bool on)
    {
        var applied = (Transform?)element.GetValue(AppliedProperty);
        if (on && L.IsRtl)
        {
            if (applied is not null && ReferenceEquals(element.RenderTransform, applied)) return;
            var flip = new ScaleTransform(-1, 1);
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = flip;
            element.SetValue(AppliedProperty, flip);
        }
        else if (applied is not null)
        {
            if (ReferenceEquals(element.RenderTransform, applied))
            {
                element.ClearValue(UIElement.RenderTransformProperty);
                element.ClearValue(UIElement.RenderTransformOriginProperty);
            }
            element.ClearValue(AppliedProperty);
        }
    }
}
