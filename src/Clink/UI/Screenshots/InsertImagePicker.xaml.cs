/*
 * Shows a picker dialog for the screenshot editor that offers recent screenshots as clickable
 * tiles, the clipboard picture, or a file browsed from disk. Once the window has loaded, LoadAsync
 * asks the model for recent entries and builds one tile per entry. It then fills the tile images
 * with thumbnails one after another. Each choice records either PickedPath or PasteChosen and then
 * sets DialogResult, which closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Microsoft.Win32;
using Clink.Services.Localization;
using Clink.Services;

namespace Clink.UI.Screenshots;

/// <summary>Picks an image to insert into the screenshot editor: one of the recently captured screenshots
/// (thumbnail grid), the picture on the clipboard, or a file.</summary>
public partial class InsertImagePicker
{
    /// <summary>
    /// Tile height is derived from this width: 160 * 5 / 8 gives 100 pixels, in integer arithmetic.
    /// </summary>
    internal const int ThumbnailWidth = 160;

    private readonly InsertPickerModel _model;
    /// <summary>
    /// Set by the Closed handler so that LoadAsync can stop after any await once the window has
    /// gone.
    /// </summary>
    private bool _closed;

    /// <summary>The file to insert when a recent screenshot or a file was chosen; null otherwise. Valid
    /// after ShowDialog() returns true.</summary>
    internal string? PickedPath { get; private set; }

    /// <summary>True when the clipboard's picture was chosen. Valid after ShowDialog() returns true.</summary>
    internal bool PasteChosen { get; private set; }

    internal InsertImagePicker(InsertPickerModel model, bool canPaste = false)
    {
        InitializeComponent();
        CloseButton.ToolTip = L.T("Close ({keys})", ("keys", L.Ltr("Esc")));
        PasteButton.ToolTip = L.T("Insert the picture that is on the clipboard ({keys} does it directly in the editor)", ("keys", L.Ltr("Ctrl+V")));
        CancelButton.ToolTip = L.T("Close without inserting ({keys})", ("keys", L.Ltr("Esc")));
        _model = model;
        // The caller decides whether a clipboard picture exists; with the default of false the
        // Paste button stays disabled.
        PasteButton.IsEnabled = canPaste;
        Closed += (_, _) => _closed = true;
        // The task is discarded because LoadAsync catches the model's failures itself and logs
        // them.
        Loaded += (_, _) => _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        List<ScreenshotEntry> entries;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which is required because the code
            // that follows creates and edits controls.
            entries = await _model.LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warn("screenshot editor: recent screenshots: " + ex.Message);
            // On failure the picker shows the empty-state text instead of an error and still
            // offers paste and browse.
            entries = [];
        }
        // The user may have closed the dialog while the entries were loading, so no controls are
        // built then.
        if (_closed) return;
        EmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var fills = new List<(Image Image, string Path)>();
        foreach (var entry in entries)
        {
            var image = new Image
            {
                Width = ThumbnailWidth,
                Height = ThumbnailWidth * 5 / 8,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true,
                FlowDirection = FlowDirection.LeftToRight, // a right-to-left layout must not mirror it.
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var caption = new TextBlock
            {
                Style = (Style)FindResource("MutedText"),
                Text = L.T(
                    "{when}  ·  {size}",
                    ("when", L.Isolate(entry.Created.ToString("MMM d, HH:mm", L.FormatCulture))),
                    ("size", L.Ltr(Clink.Screenshots.Geometry.SelectionMath.SizeLabel(entry.Width, entry.Height)))),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Width = ThumbnailWidth,
                Margin = new Thickness(0, 4, 0, 0),
            };
            var stack = new StackPanel();
            stack.Children.Add(new Border
            {
                Background = (Brush)FindResource("Panel2"),
                CornerRadius = new CornerRadius(4),
                Child = image,
            });
            stack.Children.Add(caption);
            // This copy is what the click handler captures, so each tile returns its own path.
            var path = entry.Path;
            var button = new Button
            {
                Content = stack,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(6),
                Tag = path,
                ToolTip = Path.GetFileName(path),
            };
            System.Windows.Automation.AutomationProperties.SetName(button, L.T("Insert {name}", ("name", L.Ltr(Path.GetFileName(path)))));
            // Setting DialogResult to true closes the window and makes ShowDialog return true.
            button.Click += (_, _) => { PickedPath = path; DialogResult = true; };
            Tiles.Children.Add(button);
            fills.Add((image, path));
        }
        // Fill thumbnails one at a time. Stop if closed.
        foreach (var (image, path) in fills)
        {
            if (_closed) break;
            BitmapSource? thumb = null;
            try { thumb = await _model.ThumbnailAsync(path).ConfigureAwait(true); }
            catch (Exception ex) { Log.Warn("screenshot editor: thumbnail: " + ex.Message); }
            // The window can close while a thumbnail is being awaited, so the flag is checked
            // again before touching the image.
            if (_closed) break;
            if (thumb is not null) image.Source = thumb;
        }
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        PasteChosen = true;
        DialogResult = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L.T("Insert image"),
            Filter = L.T("Pictures (PNG, JPG, BMP)") + "|*.png;*.jpg;*.jpeg;*.bmp|"
                + L.T("All files") + "|*.*",
            CheckFileExists = true,
        };
        TestGuard.CheckLaunch("the insert-image file dialog");
        // Cancelling the file dialog leaves the picker open so the user can choose again.
        if (dialog.ShowDialog(this) != true) return;
        PickedPath = dialog.FileName;
        DialogResult = true;
    }

    /// <summary>
    /// The dialog closes with PickedPath null and PasteChosen false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, so pressing on the header drags the
        // window.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is caught in the preview phase, before a focused control can consume it.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }
}
