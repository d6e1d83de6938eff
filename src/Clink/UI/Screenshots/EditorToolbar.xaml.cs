/*
 * Builds the screenshot editor's toolbar for one attached editing session and keeps it in step
 * with that session. Buttons, sliders and swatches write into the session. The session's
 * StateChanged event runs Refresh, which reads the session back into every control. Most option
 * controls are built in code, and each registers a refresher closure that Refresh runs; the
 * selected object's own values are then written over them by panel position. Slider drags send
 * previews that are committed when mouse capture ends or the adjustment popup closes. Copying,
 * saving, zooming and focusing the canvas are only raised as events.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Clink.Screenshots.Editing;
using Clink.Services.Localization;

namespace Clink.UI.Screenshots;

/// <summary>
/// The screenshot editor's toolbar: the drawing and effect tools, undo/redo,
/// either the overlay's Cancel/Done or the view panel's Fit, zoom, Copy and
/// Save, the per-tool option panels (colours, line width, text, effect
/// settings) and the picture adjustment popup.
/// </summary>
public partial class EditorToolbar : UserControl
{
    /// <summary>
    /// The session the controls read from and write to. It is null until Attach, and every handler
    /// returns or does nothing while it is null.
    /// </summary>
    EditorSession? _session;
    /// <summary>
    /// Set for the whole of Refresh. Every change handler checks it and returns, so values that
    /// Refresh writes into controls are not sent back to the session as edits.
    /// </summary>
    bool _updating;
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, taken when the adjustment popup last closed.
    /// Adjust_Click compares against it.
    /// </summary>
    long _popupClosedAt;

    /// <summary>
    /// Slider rows kept so Refresh can show or hide them. _hlWidth is the freehand highlighter
    /// width row and _spotFalloff is the spotlight falloff row.
    /// </summary>
    FrameworkElement? _hlWidth, _spotFalloff;
    /// <summary>
    /// The three adjustment popup sliders, created by BuildAdjustPopup. The null-forgiving uses
    /// elsewhere depend on the constructor having called it.
    /// </summary>
    Slider? _brightness, _contrast, _sharpness;
    TextBlock? _brightnessText, _contrastText, _sharpnessText;

    /// <summary>
    /// The main colour swatches with their parsed colours. Refresh checks the one whose colour
    /// equals the current drawing or text colour.
    /// </summary>
    readonly List<(RadioButton Button, Color Color)> _swatches = new();
    /// <summary>
    /// One closure per control built by AddSlider, AddCheck or AddSwatches. Each closure reads the
    /// session's current option into its control, and Refresh runs them all.
    /// </summary>
    readonly List<Action> _refreshers = new();

    /// <summary>
    /// Main drawing palette. Each name must match a case in ColourName and ColourLabel to get its
    /// own tooltip and screen-reader name; otherwise the fallbacks are used.
    /// </summary>
    static readonly (string Name, string Hex)[] s_swatches =
    {
        ("Red", "#E53935"), ("Orange", "#FB8C00"), ("Yellow", "#FDD835"), ("Green", "#43A047"),
        ("Blue", "#1E88E5"), ("Purple", "#8E24AA"), ("White", "#FFFFFF"), ("Black", "#263238")
    };

    /// <summary>
    /// Palette for the highlighter swatches, built by AddSwatches in their own radio group.
    /// </summary>
    static readonly (string Name, string Hex)[] s_highlightSwatches =
    {
        ("Yellow", "#FFEB3B"), ("Green", "#76FF03"), ("Pink", "#FF4081"),
        ("Orange", "#FFA726"), ("Cyan", "#40C4FF"), ("Purple", "#E040FB")
    };

    /// <summary>
    /// Palette for the magnifier outline colour swatches.
    /// </summary>
    static readonly (string Name, string Hex)[] s_outlineSwatches =
    {
        ("White", "#FFFFFF"), ("Black", "#000000"), ("Red", "#E53935"), ("Yellow", "#FFEB3B"), ("Blue", "#1E88E5")
    };

    /// <summary>
    /// Which option panel Refresh shows. KindFor chooses it from the current tool or the selected
    /// object.
    /// </summary>
    enum Kind
    {
        /// <summary>
        /// Colour swatches plus line width, for the drawing tools that have no panel of their own.
        /// </summary>
        Style,
        /// <summary>
        /// Colour swatches plus the font size, bold and backdrop controls.
        /// </summary>
        Text,
        /// <summary>
        /// Shows only the reset crop button.
        /// </summary>
        Crop,
        Blur,
        Pixelate,
        Highlight,
        Spotlight,
        Magnify,
        Erase,
        /// <summary>
        /// Opacity of an inserted image. It is chosen only when such an image is selected with the
        /// select tool.
        /// </summary>
        Image
    }

    /// <summary>
    /// Writes the three adjustment values as text. Brightness and contrast carry a sign, for
    /// example 25 gives "+25", and sharpness shows as a percentage.
    /// </summary>
    void ShowAdjustText()
    {
        _brightnessText!.Text = Signed(_brightness!.Value);
        _contrastText!.Text = Signed(_contrast!.Value);
        _sharpnessText!.Text = Pct(_sharpness!.Value);
    }

    /// <summary>
    /// Runs on every value change of an adjustment slider, including those Refresh makes.
    /// </summary>
    void AdjustSliderChanged(Slider changed)
    {
        // The readouts update even during Refresh, so they always match the sliders.
        ShowAdjustText();
        if (_updating || _session is null) return;
        // All three values are sent together, read from the sliders as they are now. The sliders
        // snap to whole ticks, so the int casts drop nothing.
        var values = new AdjustmentValues((int)_brightness!.Value,
            (int)_contrast!.Value, (int)_sharpness!.Value);
        // While the slider's thumb is being dragged, the mouse is captured inside it, so the
        // change is only a preview. Keyboard changes and track clicks are final. A dragged preview
        // is committed in Slider_LostCapture.
        var final = !changed.IsMouseCaptureWithin;
        _session.SetAdjust(values, final);
    }

    /// <summary>
    /// Requests that the parent window carries out; the toolbar only raises them.
    /// </summary>
    internal event Action? CopyRequested;
    /// <summary>
    /// Raised by the Save button.
    /// </summary>
    internal event Action? SaveRequested;
    /// <summary>
    /// Raised by Fit_Click; after it the canvas focus is requested.
    /// </summary>
    internal event Action? FitRequested;
    /// <summary>
    /// Raised by the button that shows one picture pixel per screen pixel.
    /// </summary>
    internal event Action? ActualRequested;
    /// <summary>
    /// Raised after nearly every toolbar action so that keyboard shortcuts go to the canvas again.
    /// </summary>
    internal event Action? FocusCanvasRequested;
    /// <summary>
    /// Raised by the insert image button.
    /// </summary>
    internal event Action? InsertRequested;
    /// <summary>
    /// Raised by the overlay's Done button.
    /// </summary>
    internal event Action? DoneRequested;
    /// <summary>
    /// Raised by the overlay's Cancel button.
    /// </summary>
    internal event Action? CancelRequested;

    /// <summary>
    /// Shows the overlay panel (Cancel, Done) instead of the view panel
    /// (Fit, zoom, Copy, Save).
    /// </summary>
    internal bool Compact
    {
        // Reads only the overlay panel, because the setter always gives the two panels opposite
        // visibility.
        get => OverlayPanel.Visibility == Visibility.Visible;
        set
        {
            OverlayPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            ViewPanel.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Builds the controls that are made in code and wires the popup. No session exists yet, so the
    /// controls keep these placeholder values until Attach calls Refresh.
    /// </summary>
    public EditorToolbar()
    {
        InitializeComponent();
        SetKeyTips();
        // Placeholder readouts; Refresh and SetZoom replace them.
        WidthText.Text = Px(4);
        ActualButton.Content = Pct(100);
        ZoomText.Text = Pct(100);

        // Builds one radio swatch per main palette colour in the shared "EditorColor" group.
        foreach (var (name, hex) in s_swatches)
        {
            // Parses the hex value. Its boolean result is not checked.
            ScreenshotEditorOptions.TryParseColor(hex, out var color);
            var swatch = MakeSwatch("EditorColor", name, color);
            // The lambda captures this swatch's own colour. With no session the click only returns
            // focus to the canvas.
            swatch.Click += (_, _) =>
            {
                _session?.SetColor(color);
                FocusCanvasRequested?.Invoke();
            };
            _swatches.Add((swatch, color));
            SwatchPanel.Children.Add(swatch);
        }

        // Order matters: the effect panels and the adjustment sliders must exist before Refresh,
        // ShowAdjustText or AddSlider's refreshers run.
        BuildEffectPanels();
        BuildAdjustPopup();

        // The popup has a window of its own, so it is kept out of captures
        // too whenever the window it belongs to is.
        AdjustPopup.Opened += (_, _) =>
        {
            // Checked at each opening, so it follows the owner window's current exclusion state.
            if (CaptureExclusion.IsExcluded(Window.GetWindow(this)))
            {
                // The popup's child lives in its own HwndSource, and that handle is the one to
                // exclude. If the cast fails, nothing is excluded.
                var adjustSource = PresentationSource.FromVisual(AdjustPopup.Child) as System.Windows.Interop.HwndSource;
                if (adjustSource is not null) ScreenPlacement.ExcludeFromCapture(adjustSource.Handle);
            }
        };
    }

    /// <summary>
    /// Makes one 24-by-24 radio swatch filled with the colour. Swatches with the same group name
    /// act as one choice.
    /// </summary>
    RadioButton MakeSwatch(string group, string name, Color color)
    {
        var swatch = new RadioButton
        {
            Style = (Style)FindResource("SwatchRadio"),
            GroupName = group,
            Background = new SolidColorBrush(color),
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 2, 0),
            // The swatch colours have no labels of their own, so the colour's
            // name is its tooltip and its screen-reader name.
            ToolTip = ColourName(name)
        };
        // The screen-reader name is the longer "… colour" label, and the tooltip is the bare
        // colour name.
        AutomationProperties.SetName(swatch, ColourLabel(name));
        return swatch;
    }

    /// <summary>
    /// Maps a palette name to its display text. Names without a case fall back to the name
    /// unchanged.
    /// </summary>
    static string ColourName(string name) => name switch
    {
        "Red" => L.T("Red", Array.Empty<(string Name, object? Value)>()),
        "Orange" => L.T("Orange", Array.Empty<(string Name, object? Value)>()),
        "Yellow" => L.T("Yellow", Array.Empty<(string Name, object? Value)>()),
        "Green" => L.T("Green", Array.Empty<(string Name, object? Value)>()),
        "Blue" => L.T("Blue", Array.Empty<(string Name, object? Value)>()),
        "Purple" => L.T("Purple", Array.Empty<(string Name, object? Value)>()),
        "White" => L.T("White", Array.Empty<(string Name, object? Value)>()),
        "Black" => L.T("Black", Array.Empty<(string Name, object? Value)>()),
        "Pink" => L.T("Pink", Array.Empty<(string Name, object? Value)>()),
        "Cyan" => L.T("Cyan", Array.Empty<(string Name, object? Value)>()),
        _ => name
    };

    /// <summary>
    /// Same mapping as ColourName, but giving the longer label. An unknown name gets " colour"
    /// appended, for example "Teal" gives "Teal colour".
    /// </summary>
    static string ColourLabel(string name) => name switch
    {
        "Red" => L.T("Red colour", Array.Empty<(string Name, object? Value)>()),
        "Orange" => L.T("Orange colour", Array.Empty<(string Name, object? Value)>()),
        "Yellow" => L.T("Yellow colour", Array.Empty<(string Name, object? Value)>()),
        "Green" => L.T("Green colour", Array.Empty<(string Name, object? Value)>()),
        "Blue" => L.T("Blue colour", Array.Empty<(string Name, object? Value)>()),
        "Purple" => L.T("Purple colour", Array.Empty<(string Name, object? Value)>()),
        "White" => L.T("White colour", Array.Empty<(string Name, object? Value)>()),
        "Black" => L.T("Black colour", Array.Empty<(string Name, object? Value)>()),
        "Pink" => L.T("Pink colour", Array.Empty<(string Name, object? Value)>()),
        "Cyan" => L.T("Cyan colour", Array.Empty<(string Name, object? Value)>()),
        _ => name + " colour"
    };

    /// <summary>
    /// Fills the "{keys}" placeholder in the text with the given key combination.
    /// </summary>
    internal static string Key(string text, string keys) => L.T(text, ("keys", L.Ltr(keys)));

    // The tools and buttons are keyboard-reachable, so each tooltip names its keys.
    void SetKeyTips()
    {
        // Each tooltip's key is the shortcut for that control.
        SelectTool.ToolTip = Key("Select, move and resize ({keys})", "V");
        PenTool.ToolTip = Key("Freehand pen ({keys})", "P");
        LineTool.ToolTip = Key("Straight line; Shift snaps to 45 degrees ({keys})", "L");
        StraightArrowTool.ToolTip = Key("Straight arrow; Shift snaps to 45 degrees ({keys})", "Shift+A");
        ArrowTool.ToolTip = Key("Draw a curve; the head points the way your hand was going ({keys})", "A");
        RectangleTool.ToolTip = Key("Rectangle outline; Shift makes a square ({keys})", "R");
        TextTool.ToolTip = Key("Add text: click, type, Enter to finish, Shift+Enter for a new line ({keys})", "T");
        CropTool.ToolTip = Key("Choose the part of the picture to keep; undoable ({keys})", "C");
        UndoButton.ToolTip = Key("Undo ({keys})", "Ctrl+Z");
        RedoButton.ToolTip = Key("Redo ({keys})", "Ctrl+Y");
        CancelCaptureButton.ToolTip = Key("Throw the screenshot away ({keys}, when there is nothing to deselect)", "Esc");
        DoneButton.ToolTip = Key("Save the picture and copy it ({keys})", "Enter");
        FitButton.ToolTip = Key("Fit the picture in the window ({keys})", "Ctrl+0");
        ActualButton.ToolTip = Key("One picture pixel per screen pixel ({keys})", "Ctrl+1");
        CopyButton.ToolTip = Key("Copy the picture to the clipboard ({keys})", "Ctrl+C");
        SaveButton.ToolTip = Key("Save the picture as a PNG ({keys})", "Ctrl+S");
        BlurTool.ToolTip = Key("Blur a region: drag a rectangle ({keys})", "B");
        PixelateTool.ToolTip = Key("Pixelate a region: drag a rectangle ({keys})", "X");
        HighlightTool.ToolTip = Key("Highlighter: drag a rectangle (Shift makes a square), or draw freehand (the Freehand option) ({keys})", "H");
        SpotlightTool.ToolTip = Key("Spotlight: keep a box sharp, blur and darken the rest ({keys})", "S");
        MagnifyTool.ToolTip = Key("Magnify: drag over what to enlarge; the enlarged copy appears beside it ({keys})", "M");
        EraseTool.ToolTip = Key("Smart erase: drag over what to remove; the background is continued into it ({keys})", "E");
        // Takes two placeholders, the insert key and the paste shortcut, so it calls L.T directly
        // instead of Key.
        InsertButton.ToolTip = L.T("Insert an image: a recent screenshot, a file or the clipboard ({keys}). {paste} pastes the clipboard picture",
            ("keys", L.Ltr("I")), ("paste", L.Ltr("Ctrl+V")));
    }

    /// <summary>
    /// Muted caption with a fixed 8-pixel gap to its right; left sets the gap before it.
    /// </summary>
    TextBlock Label(string text, double left = 0)
        => new() { Style = (Style)FindResource("MutedText"), Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 8, 0), TextWrapping = TextWrapping.NoWrap };

    /// <summary>
    /// Adds one labelled slider row to host and returns that row. The control reads its value
    /// through read and sends changes through apply, which also receives whether the change is
    /// final.
    /// </summary>
    FrameworkElement AddSlider(Panel host, string label, double min, double max, double step, string name, string tip,
        Func<double, string> format, Func<double> read, Action<double, bool> apply, double left = 12)
    {
        // left is the gap from the previous control in the panel. The first control of each effect
        // panel passes 0.
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 0, 0) };
        row.Children.Add(Label(label));
        // Snapping to ticks of step keeps the value on the step grid. LargeChange is four steps,
        // so Page Up with a step of 5 moves by 20.
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Width = 110,
            IsSnapToTickEnabled = true,
            TickFrequency = step,
            SmallChange = step,
            LargeChange = step * 4,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip
        };
        AutomationProperties.SetName(slider, name);
        // Left-to-right flow keeps a readout such as "12 px" in order in right-to-left layouts.
        var text = new TextBlock { Style = (Style)FindResource("MutedText"), Width = 44, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, FlowDirection = FlowDirection.LeftToRight };
        slider.ValueChanged += (_, e) =>
        {
            // The readout changes before the _updating check, so it follows Refresh as well.
            text.Text = format(e.NewValue);
            if (_updating || _session is null) return;
            // A change is final unless the thumb is being dragged, as in AdjustSliderChanged.
            apply(e.NewValue, !slider.IsMouseCaptureWithin);
        };
        // Ending a drag commits the previewed value.
        slider.LostMouseCapture += Slider_LostCapture;
        row.Children.Add(slider);
        row.Children.Add(text);
        host.Children.Add(row);
        // Refresher: the stored option is clamped into the slider's range before it is shown. For
        // example, a blur radius of 60 shows as 40.
        _refreshers.Add(() =>
        {
            slider.Value = Math.Clamp(read(), min, max);
            text.Text = format(slider.Value);
        });
        return row;
    }

    /// <summary>
    /// Adds one check box to host with the same read, apply and refresher pattern as AddSlider. A
    /// check applies at once, because it has no preview.
    /// </summary>
    void AddCheck(Panel host, string content, string name, string tip, Func<bool> read, Action<bool> apply, double left = 12)
    {
        var box = new CheckBox
        {
            Content = content,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(left, 0, 0, 0),
            ToolTip = tip
        };
        AutomationProperties.SetName(box, name);
        // One handler serves both Checked and Unchecked, and it reads the box's state rather than
        // the event.
        RoutedEventHandler changed = (_, _) =>
        {
            if (_updating || _session is null) return;
            apply(box.IsChecked == true);
            FocusCanvasRequested?.Invoke();
        };
        box.Checked += changed;
        box.Unchecked += changed;
        host.Children.Add(box);
        _refreshers.Add(() => box.IsChecked = read());
    }

    /// <summary>
    /// Adds a row of colour swatches in their own radio group. pick sets the chosen colour, and the
    /// refresher marks the swatch that matches current().
    /// </summary>
    void AddSwatches(Panel host, string group, (string Name, string Hex)[] palette, Func<Color> current, Action<Color> pick, double left = 0)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 0, 0) };
        var buttons = new List<(RadioButton Button, Color Color)>();
        foreach (var (name, hex) in palette)
        {
            ScreenshotEditorOptions.TryParseColor(hex, out var color);
            var swatch = MakeSwatch(group, name, color);
            swatch.Click += (_, _) =>
            {
                // With no session, the click does nothing, not even refocusing the canvas.
                if (_session is null) return;
                pick(color);
                FocusCanvasRequested?.Invoke();
            };
            buttons.Add((swatch, color));
            panel.Children.Add(swatch);
        }
        host.Children.Add(panel);
        _refreshers.Add(() =>
        {
            // Compares only red, green and blue, so an option colour that differs from a swatch
            // only in alpha still checks that swatch. If no swatch matches, none is checked.
            var now = current();
            foreach (var (button, color) in buttons)
                button.IsChecked = color.R == now.R && color.G == now.G && color.B == now.B;
        });
    }

    /// <summary>
    /// Both formatters round with Math.Round's default, which rounds halves to even: 2.5 gives 2
    /// and 3.5 gives 4.
    /// </summary>
    static string Px(double v) => L.T("unit|{n} px", ("n", Math.Round(v)));
    static string Pct(double v) => L.T("unit|{n}%", ("n", Math.Round(v)));

    /// <summary>
    /// Builds the effect option panels. In each panel, the order in which sliders and check boxes
    /// are added sets the positions that ApplySelectedValues writes with SetSliderIn and
    /// SetCheckIn. Reordering them here means changing those indexes too.
    /// </summary>
    void BuildEffectPanels()
    {
        AddSlider(BlurPanel, L.T("Radius"), 1, 40, 1, L.T("Blur radius"), L.T("How strong the blur is, in picture pixels"),
            v => Px(v), ReadBlurRadius, ApplyBlurRadius, 0);
        AddSlider(PixelatePanel, L.T("pixelate|Block"), 2, 64, 1, L.T("Pixelate block size"), L.T("Size of one square, in picture pixels"),
            v => Px(v), ReadPixelateBlock, ApplyPixelateBlock, 0);
        // In the highlight panel the swatches come first, but they are not a slider row or a check
        // box, so the width slider is still slider 0 and Freehand is check 0.
        AddSwatches(HighlightPanel, "EditorHighlight", s_highlightSwatches, ReadHighlightColor, ApplyHighlightColor, 0);
        AddCheck(HighlightPanel, L.T("Freehand"), L.T("Freehand highlight"),
            L.T("Draw the highlight with the mouse instead of a rectangle (with a rectangle, Shift keeps it square)"),
            ReadHighlightFreehand, ApplyHighlightFreehand);
        _hlWidth = AddSlider(HighlightPanel, L.T("Width"), 2, 80, 1, L.T("Highlighter width"), L.T("Width of the freehand highlighter, in picture pixels"),
            v => Px(v), ReadHighlightWidth, ApplyHighlightWidth);
        // The dim slider shows a percentage, while the option stores a fraction; ReadSpotDim and
        // ApplySpotDim convert between them.
        AddSlider(SpotlightPanel, L.T("spotlight|Dim"), 0, 95, 5, L.T("Spotlight darkness"), L.T("How dark the outside of the box is"),
            v => Pct(v), ReadSpotDim, ApplySpotDim, 0);
        AddSlider(SpotlightPanel, L.T("spotlight|Blur"), 0, 40, 1, L.T("Spotlight blur radius"), L.T("How blurred the outside of the box is, in picture pixels (the strongest, with a gradient)"),
            v => Px(v), ReadSpotRadius, ApplySpotRadius);
        AddCheck(SpotlightPanel, L.T("Gradient"), L.T("Spotlight gradient blur"), L.T("The blur grows with the distance from the box"),
            ReadSpotGradient, ApplySpotGradient);
        // The falloff is shown and set in percent of the picture's shorter side. For a selected
        // box, ApplySelectedValues converts its pixel falloff to that percentage.
        _spotFalloff = AddSlider(SpotlightPanel, L.T("Falloff"), 5, 100, 5, L.T("Spotlight falloff"),
            L.T("Distance over which the blur reaches full strength, in % of the picture's shorter side"),
            v => Pct(v), ReadSpotFalloff, ApplySpotFalloff);
        // The magnify zoom moves in quarters, so its readout keeps up to two decimals.
        AddSlider(MagnifyPanel, L.T("Zoom"), 1.25, 8, 0.25, L.T("Magnify zoom"), L.T("How much the copy is enlarged (the proportions of the source are kept)"),
            v => L.T("factor|{n}x", ("n", v.ToString("0.##", L.FormatCulture))), ReadMagnifyZoom, ApplyMagnifyZoom, 0);
        AddCheck(MagnifyPanel, L.T("magnify|Outline"), L.T("Magnify outline"), L.T("A frame around the enlarged copy"),
            ReadMagnifyOutline, ApplyMagnifyOutline);
        // These outline swatches sit between the Outline and Smooth check boxes, so Smooth is
        // check 1 of the magnify panel.
        AddSwatches(MagnifyPanel, "EditorOutline", s_outlineSwatches, ReadOutlineColor, ApplyOutlineColor, 8);
        AddCheck(MagnifyPanel, L.T("Smooth"), L.T("Magnify smoothing"), L.T("Smooth the enlarged copy instead of showing crisp pixels"),
            ReadMagnifySmooth, ApplyMagnifySmooth);
        AddSlider(ImagePanel, L.T("Opacity"), 10, 100, 5, L.T("Image opacity"), L.T("How opaque the inserted image is"),
            v => Pct(v), ReadImageOpacity, ApplyImageOpacity, 0);
    }

    /// <summary>
    /// Used only by the read and apply callbacks. Those run only from handlers or refreshers that
    /// have already checked _session, so it is not null there.
    /// </summary>
    EditorSession Session() => _session!;

    /// <summary>
    /// Read and apply pairs for the effect controls. Integer options are cast with (int), which
    /// truncates, but the sliders' whole-number steps leave nothing to cut.
    /// </summary>
    double ReadBlurRadius() => Session().Options.BlurRadius;
    void ApplyBlurRadius(double v, bool final) => Session().SetBlurRadius((int)v, final);
    double ReadPixelateBlock() => Session().Options.PixelateBlock;
    void ApplyPixelateBlock(double v, bool final) => Session().SetPixelateBlock((int)v, final);
    Color ReadHighlightColor() => Session().Options.HighlightColorValue;
    void ApplyHighlightColor(Color c) => Session().SetHighlightColor(c);
    bool ReadHighlightFreehand() => Session().Options.HighlightFreehand;
    void ApplyHighlightFreehand(bool v) => Session().SetHighlightFreehand(v);
    double ReadHighlightWidth() => Session().Options.HighlightWidth;
    void ApplyHighlightWidth(double v, bool final) => Session().SetHighlightWidth(v, final);
    /// <summary>
    /// Percentage options are stored as fractions. A slider at 40 is sent as 0.4, and a stored 0.4
    /// reads back as 40.
    /// </summary>
    double ReadSpotDim() => Session().Options.SpotDim * 100;
    void ApplySpotDim(double v, bool final) => Session().SetSpotDim(v / 100, final);
    double ReadSpotRadius() => Session().Options.SpotRadius;
    void ApplySpotRadius(double v, bool final) => Session().SetSpotRadius((int)v, final);
    bool ReadSpotGradient() => Session().Options.SpotGradient;
    void ApplySpotGradient(bool v) => Session().SetSpotGradient(v);
    double ReadSpotFalloff() => Session().Options.SpotFalloffPercent;
    void ApplySpotFalloff(double v, bool final) => Session().SetSpotFalloff((int)v, final);
    double ReadMagnifyZoom() => Session().Options.MagnifyZoom;
    void ApplyMagnifyZoom(double v, bool final) => Session().SetMagnifyZoom(v, final);
    bool ReadMagnifyOutline() => Session().Options.MagnifyOutline;
    void ApplyMagnifyOutline(bool v) => Session().SetMagnifyOutline(v);
    Color ReadOutlineColor() => Session().Options.MagnifyOutlineColorValue;
    void ApplyOutlineColor(Color c) => Session().SetMagnifyOutlineColor(c);
    bool ReadMagnifySmooth() => Session().Options.MagnifySmooth;
    void ApplyMagnifySmooth(bool v) => Session().SetMagnifySmooth(v);
    /// <summary>
    /// Opacity uses the same conversion: a slider at 75 is sent as 0.75.
    /// </summary>
    double ReadImageOpacity() => Session().Options.ImageOpacity * 100;
    void ApplyImageOpacity(double v, bool final) => Session().SetImageOpacity(v / 100, final);

    /// <summary>
    /// Lays the adjustment popup out as a grid of caption, stretching slider and right-aligned
    /// value, with one row per slider.
    /// </summary>
    void BuildAdjustPopup()
    {
        AdjustGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AdjustGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AdjustGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Row indexes 0 to 2 must follow the order of the calls, because each Adjust call adds the
        // next row definition.
        _brightness = Adjust(0, L.T("Brightness"), -100, 100, L.T("Brightness"), L.T("Brightness, -100 to 100"), out _brightnessText);
        _contrast = Adjust(1, L.T("Contrast"), -100, 100, L.T("Contrast"), L.T("Contrast, -100 to 100"), out _contrastText);
        _sharpness = Adjust(2, L.T("Sharpness"), 0, 200, L.T("Sharpness"), L.T("Sharpness (unsharp mask), 0 to 200 %"), out _sharpnessText);
    }

    /// <summary>
    /// Adds one grid row holding a caption, a slider stepping by 1 (10 per page) and its readout.
    /// It returns the slider and hands back the readout through text.
    /// </summary>
    Slider Adjust(int row, string label, double min, double max, string name, string tip, out TextBlock text)
    {
        AdjustGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var caption = Label(label);
        caption.MinWidth = 70;
        caption.Margin = new Thickness(0, 6, 8, 6);
        Grid.SetRow(caption, row);
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            IsSnapToTickEnabled = true,
            TickFrequency = 1,
            SmallChange = 1,
            LargeChange = 10,
            MinWidth = 160,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip
        };
        AutomationProperties.SetName(slider, name);
        Grid.SetRow(slider, row);
        Grid.SetColumn(slider, 1);
        text = new TextBlock { Style = (Style)FindResource("MutedText"), Width = 44, TextAlignment = TextAlignment.Right, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, FlowDirection = FlowDirection.LeftToRight };
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 2);
        AdjustGrid.Children.Add(caption);
        AdjustGrid.Children.Add(slider);
        AdjustGrid.Children.Add(text);
        // Same commit-on-release as AddSlider. Value changes go to AdjustSliderChanged, which
        // sends all three values together.
        slider.LostMouseCapture += Slider_LostCapture;
        slider.ValueChanged += (_, _) => AdjustSliderChanged(slider);
        return slider;
    }

    /// <summary>
    /// Adds a plus sign only to positive values, after rounding. 0 gives "0" and -7.6 gives "-8".
    /// </summary>
    static string Signed(double v) => v > 0 ? $"+{Math.Round(v)}" : $"{Math.Round(v)}";

    /// <summary>
    /// Connects the toolbar to a session. The previous session, if any, is unsubscribed first, so
    /// its StateChanged stops updating these controls. The immediate Refresh shows the new
    /// session's state without waiting for its first event.
    /// </summary>
    internal void Attach(EditorSession session)
    {
        if (_session is not null) _session.StateChanged -= Refresh;
        _session = session;
        session.StateChanged += Refresh;
        Refresh();
    }

    /// <summary>
    /// zoom is a scale factor: 1.5 shows as 150%.
    /// </summary>
    internal void SetZoom(double zoom) => ZoomText.Text = Pct(zoom * 100);

    // Which option panel applies: the tool's own, or, with the select tool,
    // the one belonging to the selected object.
    static Kind KindFor(EditorSession s)
    {
        // Tools with their own panel decide first, whatever is selected.
        switch (s.Tool)
        {
            case EditorTool.Crop: return Kind.Crop;
            case EditorTool.Text: return Kind.Text;
            case EditorTool.Blur: return Kind.Blur;
            case EditorTool.Pixelate: return Kind.Pixelate;
            case EditorTool.Highlight: return Kind.Highlight;
            case EditorTool.Spotlight: return Kind.Spotlight;
            case EditorTool.Magnify: return Kind.Magnify;
            case EditorTool.Erase: return Kind.Erase;
        }
        // Reached only by the select tool and the drawing tools. A selected text note gives the
        // text panel for either, for example with the pen tool.
        if (s.Selected is TextNote) return Kind.Text;
        // Other object types get their own panel only with the select tool. A pen tool with a blur
        // region selected still gets the style panel.
        if (s.Tool == EditorTool.Select)
        {
            switch (s.Selected)
            {
                // Blur and pixelate share one region type; its Pixelate flag picks the panel.
                case BlurRegion blur: return blur.Pixelate ? Kind.Pixelate : Kind.Blur;
                case HighlightRect or HighlightStroke: return Kind.Highlight;
                case SpotlightBox: return Kind.Spotlight;
                case MagnifyBox: return Kind.Magnify;
                case SmartEraseRect: return Kind.Erase;
                case InsertedImage: return Kind.Image;
            }
        }
        return Kind.Style;
    }

    static Visibility Show(bool v) => v ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Reads the whole session into the toolbar. It returns at once when no session is attached.
    /// The try/finally clears _updating even if a step throws, so later user changes are not
    /// ignored.
    /// </summary>
    void Refresh()
    {
        var s = _session;
        if (s is null) return;
        _updating = true;
        try
        {
            // A tool button is checked when its Tag string equals the session tool's enum name.
            // Tool_Click parses the same Tag, so the Tags must stay exact EditorTool names.
            foreach (var tool in new[] { SelectTool, PenTool, LineTool, StraightArrowTool, ArrowTool, RectangleTool, TextTool, CropTool,
                         BlurTool, PixelateTool, HighlightTool, SpotlightTool, MagnifyTool, EraseTool })
                tool.IsChecked = tool.Tag as string == s.Tool.ToString();
            UndoButton.IsEnabled = s.CanUndo;
            RedoButton.IsEnabled = s.CanRedo;

            var kind = KindFor(s);
            var text = kind == Kind.Text;
            var crop = kind == Kind.Crop;
            // The swatches show the text colour for the text panel and the drawing colour
            // otherwise. Here the match uses full Color equality, including alpha.
            var color = text ? s.Options.TextColorValue : s.Options.ColorValue;
            foreach (var (swatch, swatchColor) in _swatches)
                swatch.IsChecked = swatchColor == color;

            SwatchPanel.Visibility = Show(kind == Kind.Style || kind == Kind.Text);
            WidthPanel.Visibility = Show(kind == Kind.Style);
            TextPanel.Visibility = Show(text);
            ResetCropButton.Visibility = Show(crop);
            // Reset crop is available only when the crop differs from the full base picture
            // bounds.
            ResetCropButton.IsEnabled = s.State.Crop != s.State.Base.Bounds;
            BlurPanel.Visibility = Show(kind == Kind.Blur);
            PixelatePanel.Visibility = Show(kind == Kind.Pixelate);
            HighlightPanel.Visibility = Show(kind == Kind.Highlight);
            SpotlightPanel.Visibility = Show(kind == Kind.Spotlight);
            MagnifyPanel.Visibility = Show(kind == Kind.Magnify);
            ErasePanel.Visibility = Show(kind == Kind.Erase);
            ImagePanel.Visibility = Show(kind == Kind.Image);

            // The width row appears when the freehand option is on, or when a freehand stroke is
            // selected, even with the option off.
            _hlWidth!.Visibility = Show(s.Options.HighlightFreehand || s.Selected is HighlightStroke);
            // With the select tool and a spotlight selected, the falloff row follows that box's
            // own gradient flag; otherwise it follows the default option.
            var gradient = s.Selected is SpotlightBox spot && s.Tool == EditorTool.Select ? spot.Gradient : s.Options.SpotGradient;
            _spotFalloff!.Visibility = Show(gradient);

            WidthSlider.Value = s.Options.Width;
            WidthText.Text = Px(s.Options.Width);
            FontSlider.Value = s.Options.FontSize;
            FontText.Text = $"{Math.Round(s.Options.FontSize)}";
            BoldCheck.IsChecked = s.Options.Bold;
            BackdropNone.IsChecked = s.BackdropOption == TextBackdrop.None;
            BackdropBox.IsChecked = s.BackdropOption == TextBackdrop.Box;
            BackdropOutline.IsChecked = s.BackdropOption == TextBackdrop.Outline;

            // The option panels show the defaults, or the selected object's
            // own values when one is selected.
            var selected = SelectedAsOptions(s);
            // Order matters: the refreshers first write the default options into every panel, and
            // then a selected object's own values overwrite the controls they cover.
            foreach (var refresh in _refreshers) refresh();
            if (selected is not null) ApplySelectedValues(selected);

            // Shows the committed adjustment. Ending a drag or closing the popup commits any
            // preview.
            var a = s.State.Adjust;
            _brightness!.Value = a.Brightness;
            _contrast!.Value = a.Contrast;
            _sharpness!.Value = a.Sharpness;
            ShowAdjustText();
            // With no adjustment applied, reset is disabled and the popup button is drawn in
            // normal weight. Otherwise the button is semibold to show an adjustment is in effect.
            ResetAdjustButton.IsEnabled = !a.IsIdentity;
            AdjustButton.FontWeight = a.IsIdentity ? FontWeights.Normal : FontWeights.SemiBold;
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Objects supply the panel values only with the select tool. With any other tool the panels
    /// show the defaults.
    /// </summary>
    object? SelectedAsOptions(EditorSession s) => s.Tool != EditorTool.Select ? null : s.Selected;

    /// <summary>
    /// Writes a selected object's own settings into its panel by slider and check box position.
    /// These positions follow the order of the calls in BuildEffectPanels.
    /// </summary>
    void ApplySelectedValues(object selected)
    {
        switch (selected)
        {
            case SpotlightBox spot:
                SetSliderIn(SpotlightPanel, 0, spot.Dim * 100);
                SetSliderIn(SpotlightPanel, 1, spot.Radius);
                SetCheckIn(SpotlightPanel, 0, spot.Gradient);
                // Stored falloff is in pixels and the slider is in percent of the shorter base
                // side. For example, 108 px on a 1920×1080 picture gives 10. Math.Max(1, …) avoids
                // dividing by zero for an empty picture.
                SetSliderIn(SpotlightPanel, 2, 100.0 * spot.FalloffPx / Math.Max(1, Math.Min(_session!.State.Base.Width, _session.State.Base.Height)));
                break;
            // Non-pixelating regions fill the blur slider. The next case catches the rest, which
            // are the pixelating ones.
            case BlurRegion { Pixelate: false } blur:
                SetSliderIn(BlurPanel, 0, blur.Radius);
                break;
            case BlurRegion pixelate:
                SetSliderIn(PixelatePanel, 0, pixelate.Block);
                break;
            case HighlightStroke stroke:
                SetSliderIn(HighlightPanel, 0, stroke.Width);
                break;
            case MagnifyBox magnify:
                // With no source width there is no zoom to derive, so the panel keeps the default
                // values.
                if (magnify.Source.Width <= 0) break;
                // Zoom is the enlarged width over the source width, rounded to the nearest quarter
                // to match the slider steps. For example, 310 / 120 = 2.58, ×4 = 10.33, rounded to
                // 10, /4 = 2.5.
                SetSliderIn(MagnifyPanel, 0, Math.Round((double)magnify.Dest.Width / magnify.Source.Width * 4) / 4);
                // The outline box is checked when the outline has any width.
                SetCheckIn(MagnifyPanel, 0, magnify.OutlineWidth > 0);
                SetCheckIn(MagnifyPanel, 1, magnify.Smooth);
                break;
            case InsertedImage image:
                SetSliderIn(ImagePanel, 0, image.Opacity * 100);
                break;
        }
    }

    // The n-th slider row of a panel (rows without a slider are not counted).
    static void SetSliderIn(Panel panel, int n, double value)
    {
        // Counts only StackPanel children that contain a slider. An n past the last row changes
        // nothing.
        var i = 0;
        foreach (var child in panel.Children)
        {
            if (child is not StackPanel row) continue;
            var slider = row.Children.OfType<Slider>().FirstOrDefault();
            if (slider is null) continue;
            if (i++ == n)
            {
                // Clamped to the slider's range, like the refreshers in AddSlider.
                slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
                return;
            }
        }
    }

    /// <summary>
    /// Counts only direct CheckBox children; swatch rows and slider rows are skipped. An
    /// out-of-range n changes nothing.
    /// </summary>
    static void SetCheckIn(Panel panel, int n, bool value)
    {
        var i = 0;
        foreach (var child in panel.Children)
        {
            if (child is not CheckBox box) continue;
            if (i++ == n)
            {
                box.IsChecked = value;
                return;
            }
        }
    }

    void Tool_Click(object sender, RoutedEventArgs e)
    {
        // The tool comes from the button's Tag. If the Tag is not an EditorTool name, the tool
        // stays the same, but the canvas still gets focus.
        if (_session is not null && sender is RadioButton { Tag: string tag } && Enum.TryParse<EditorTool>(tag, out var tool))
            _session.SetTool(tool);
        FocusCanvasRequested?.Invoke();
    }

    void Undo_Click(object sender, RoutedEventArgs e)
    {
        _session?.Undo();
        FocusCanvasRequested?.Invoke();
    }

    void Redo_Click(object sender, RoutedEventArgs e)
    {
        _session?.Redo();
        FocusCanvasRequested?.Invoke();
    }

    void Fit_Click(object sender, RoutedEventArgs e)
    {
        FitRequested?.Invoke();
        FocusCanvasRequested?.Invoke();
    }

    void Actual_Click(object sender, RoutedEventArgs e)
    {
        ActualRequested?.Invoke();
        FocusCanvasRequested?.Invoke();
    }

    /// <summary>
    /// Done, Cancel, Copy, Save and Insert only raise their events, with no canvas refocus here.
    /// </summary>
    void Done_Click(object sender, RoutedEventArgs e) => DoneRequested?.Invoke();

    void CancelCapture_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();

    void Copy_Click(object sender, RoutedEventArgs e) => CopyRequested?.Invoke();

    void Save_Click(object sender, RoutedEventArgs e) => SaveRequested?.Invoke();

    void ResetCrop_Click(object sender, RoutedEventArgs e)
    {
        _session?.ResetCrop();
        FocusCanvasRequested?.Invoke();
    }

    void Insert_Click(object sender, RoutedEventArgs e) => InsertRequested?.Invoke();

    void Adjust_Click(object sender, RoutedEventArgs e)
    {
        // A click that has just closed the popup (by taking the focus from
        // it) must not open it again.
        if (Environment.TickCount64 - _popupClosedAt < 250) return;
        AdjustPopup.IsOpen = true;
    }

    /// <summary>
    /// Records the close time for Adjust_Click before committing.
    /// </summary>
    void AdjustPopup_Closed(object? sender, EventArgs e)
    {
        // However the popup closed, the previewed adjustment is committed.
        _popupClosedAt = Environment.TickCount64;
        _session?.CommitPreview();
        FocusCanvasRequested?.Invoke();
    }

    /// <summary>
    /// Resetting needs no commit or refocus here; the popup stays open.
    /// </summary>
    void ResetAdjust_Click(object sender, RoutedEventArgs e) => _session?.ResetAdjust();

    /// <summary>
    /// Handler for the XAML line width slider. Its drag previews are committed in
    /// Slider_LostCapture, if the XAML wires that handler.
    /// </summary>
    void Width_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || _session is null) return;
        _session.SetWidth(e.NewValue, !WidthSlider.IsMouseCaptureWithin);
    }

    /// <summary>
    /// Font size uses the same preview and final rule as the width.
    /// </summary>
    void Font_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || _session is null) return;
        _session.SetFontSize(e.NewValue, !FontSlider.IsMouseCaptureWithin);
    }

    /// <summary>
    /// Commits whatever a drag has previewed.
    /// </summary>
    void Slider_LostCapture(object sender, MouseEventArgs e)
    {
        _session?.CommitPreview();
        // The focus stays in the adjustment popup while it is open.
        if (!AdjustPopup.IsOpen) FocusCanvasRequested?.Invoke();
    }

    /// <summary>
    /// Bold applies at once; it has no preview.
    /// </summary>
    void Bold_Changed(object sender, RoutedEventArgs e)
    {
        if (_updating || _session is null) return;
        _session.SetBold(BoldCheck.IsChecked == true);
    }

    /// <summary>
    /// The backdrop comes from the radio button's Tag, which must be a TextBackdrop name; Refresh
    /// checks the buttons by the same values.
    /// </summary>
    void Backdrop_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tag } && Enum.TryParse<TextBackdrop>(tag, out var b))
            _session?.SetBackdrop(b);
        FocusCanvasRequested?.Invoke();
    }
}
