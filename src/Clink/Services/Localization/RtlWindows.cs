using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Clink.Services.Localization;

/// <summary>
/// Puts windows into the reading direction of a right-to-left language: each
/// window's content flows right-to-left once loaded, and tooltips get an
/// application style that does the same. Pinned windows stay left-to-right.
/// Does nothing under a left-to-right language.
/// </summary>
internal static class RtlWindows
{
    /// <summary>
    /// Guards s_registered so two concurrent Register calls install the class handler once only.
    /// </summary>
    private static readonly object s_lock = new();
    private static bool s_registered;

    /// <summary>Windows that stay left-to-right in every language.</summary>
    public static readonly IReadOnlyList<Type> PinnedLtr =
        [typeof(Clink.UI.Screenshots.RegionOverlayWindow), typeof(Clink.UI.StatusDotWindow)];

    /// <summary>
    /// IsAssignableFrom makes subclasses of a pinned window pinned too.
    /// </summary>
    public static bool IsPinned(Type t) => PinnedLtr.Any(p => p.IsAssignableFrom(t));

    /// <summary>
    /// Which window types the adaptation touches: concrete windows, without
    /// test-only and pinned ones.
    /// </summary>
    /// <param name="types">The candidate types.</param>
    public static IReadOnlyList<Type> TypesToOverride(IEnumerable<Type> types)
    {
        // Window itself is excluded, so only concrete types deriving from it qualify.
        return types
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition
                && !IsTestOnly(t)
                && t != typeof(Window) && typeof(Window).IsAssignableFrom(t) && !IsPinned(t))
            .Distinct()
            // Base before derived.
            .OrderBy(Depth).ThenBy(t => t.FullName, StringComparer.Ordinal)
            .ToList();
    }

    public static IReadOnlyList<Type> TypesToOverride()
        => TypesToOverride(SafeTypes(typeof(RtlWindows).Assembly));

    /// <summary>A type that only exists to serve the tests.</summary>
    public static bool IsTestOnly(Type t)
        => t.Namespace is { } ns && (ns == "Clink.Tests" || ns.StartsWith("Clink.Tests.", StringComparison.Ordinal));

    /// <summary>
    /// Counts base types up to object; ordering by it puts a base window before the windows that
    /// derive from it.
    /// </summary>
    private static int Depth(Type t)
    {
        var d = 0;
        for (var b = t.BaseType; b != null; b = b.BaseType) d++;
        return d;
    }

    /// <summary>The assembly's types, or those that could be loaded when some could not.</summary>
    private static IEnumerable<Type> SafeTypes(Assembly asm)
    {
        try
        {
            return asm.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Entries for types that failed to load are null in ex.Types, so they are dropped and
            // the rest still go through.
            return ex.Types.Where(t => t != null)!;
        }
    }

    /// <summary>Installs the correction; safe to call more than once. No-op under a left-to-right language.</summary>
    public static bool Register()
    {
        // This check comes before the lock, so under a left-to-right language nothing is ever
        // marked registered.
        if (!L.IsRtl) return false;
        lock (s_lock)
        {
            if (s_registered) return false;
            s_registered = true;
        }

        // Every window is put into this language's direction once loaded.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));

        // Left alone under the test runner.
        if (!TestGuard.Active) ApplyAppStyles();
        return true;
    }

    /// <summary>Gives tooltips a right-to-left style, based on any existing one.</summary>
    internal static void ApplyAppStyles()
    {
        var app = Application.Current;
        if (app is null || !L.IsRtl) return;
        var existing = app.TryFindResource(typeof(ToolTip)) as Style;
        // An existing style that already flows right-to-left, itself or through BasedOn, is kept
        // as it is.
        if (existing != null && SetsRightToLeft(existing)) return;
        // Basing on the existing style keeps its other setters; replacing it outright would drop
        // them.
        var style = new Style(typeof(ToolTip), existing);
        style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.RightToLeft));
        app.Resources[typeof(ToolTip)] = style;
    }

    /// <summary>Removes the tooltip style again, if it is the right-to-left one.</summary>
    internal static void RemoveAppStyles()
    {
        var app = Application.Current;
        if (app is null) return;
        if (app.Resources[typeof(ToolTip)] is Style style && SetsRightToLeft(style))
            app.Resources.Remove(typeof(ToolTip));
    }

    /// <summary>Whether the style or one it is based on sets a right-to-left flow.</summary>
    internal static bool SetsRightToLeft(Style style)
    {
        // Walks the BasedOn chain, so a right-to-left setter inherited from a base style counts.
        for (Style? s = style; s != null; s = s.BasedOn)
        {
            foreach (var setterBase in s.Setters)
            {
                if (setterBase is Setter { Property: { } property, Value: FlowDirection.RightToLeft }
                    && property == FrameworkElement.FlowDirectionProperty)
                    return true;
            }
        }
        return false;
    }

    internal static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded also routes up from child elements; only the window's own event is acted on, so
        // each window is flipped once.
        if (sender is not Window w || !ReferenceEquals(e.OriginalSource, w)) return;
        try
        {
            ApplyTo(w);
        }
        catch (Exception ex)
        {
            Log.Error("[l10n] could not make " + w.GetType().Name + " right-to-left, it stays left-to-right", ex);
        }
    }

    /// <summary>Flips the window's content to right-to-left; false when there is nothing to do.</summary>
    public static bool ApplyTo(Window w)
    {
        // Only the content is flipped, not the Window; content that is not a FrameworkElement is
        // left alone.
        if (!L.IsRtl || IsPinned(w.GetType()) || w.Content is not FrameworkElement content) return false;
        content.FlowDirection = FlowDirection.RightToLeft;
        return true;
    }
}
