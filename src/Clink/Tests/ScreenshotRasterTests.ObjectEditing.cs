namespace Clink.Tests;

using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Services;
using Clink.UI.Screenshots;

/// <summary>
/// Tests for the screenshot editor's raster objects: moving, resizing and ordering them inside the
/// raster band, the magnifier and its placement, the tool options, the adjustments and inserted pictures.
/// </summary>
internal static partial class ScreenshotRasterTests
{
    // ---------------------------------------------------------------- the raster editing rules

    /// <summary>Raster objects move and resize by their handles, one undo step each; delete, duplicate
    /// and Z-order stay inside the raster band.</summary>
    [UnitTest]
    public static void Raster_objects_move_and_resize_by_their_handles_delete_duplicate_and_reorder_inside_the_raster_band()
    {
        EditorSession session = new(Doc(300, 200), loadedOptions: null);
        // The 1000x800 view over a 300x200 document gives a 3.33x view scale. Gestures are started
        // in document points and dragged to view points through DocToView, so the checks below
        // read in document pixels.
        EditorCanvas cv = CanvasOf(session, 1000, 800);          // 3.33x

        // A blur
        session.SetTool(EditorTool.Blur);
        Drag(cv, EditorTool.Blur, new Point(40, 30), new Point(120, 90));
        session.SetTool(EditorTool.Select);
        EditorObject blur = session.Selected;
        int depth = session.UndoDepth;

        // Resize it: grab its bottom-right handle and drag it out — one undo step
        cv.BeginSelect(new Point(120, 90), 1);                    // its bottom-right handle
        cv.DragTo(cv.DocToView(new Point(150, 110)), ModifierKeys.None);
        cv.EndGesture(cv.DocToView(new Point(150, 110)));
        RectI moved = ((BlurRegion)session.Selected!).R;
        Check.Equal(new RectI(40, 30, 110, 80), moved);
        Check.Equal(depth + 1, session.UndoDepth, "one undo step");

        // Move it: drag from a spot inside that has no handle near by
        cv.BeginSelect(new Point(80, 60), 1);                     // its centre, no handle under it
        cv.DragTo(cv.DocToView(new Point(90, 70)), ModifierKeys.None);
        cv.EndGesture(cv.DocToView(new Point(90, 70)));
        Check.Equal(new RectI(50, 40, 110, 80), ((BlurRegion)session.Selected!).R);
        Check.Equal(depth + 2, session.UndoDepth);

        // Z-order inside the band: two highlights and a vector outline; the blur is bottom-most at the moment
        session.Add(new HighlightRect(0, new RectI(10, 10, 20, 20), Colors.Yellow));
        session.Add(new RectOutline(0, new Rect(5, 5, 50, 50), Colors.Red, 2));
        EditorObject mag = session.Add(new HighlightRect(0, new RectI(60, 10, 20, 20), Colors.Cyan));
        Check.Equal(3, session.Committed.Raster.Count);
        Check.Equal(1, session.Committed.Vector.Count);

        // int.MinValue asks for the very back; the position is clamped to the start of the raster
        // band. The vector outline sits in its own list, so its count must stay 1 through every
        // step below.
        Check.True(session.Reorder(int.MinValue));                 // to the back …
        Check.Equal(mag.Id, session.Committed.Raster[0].Id, "to the back of the raster band");
        Check.Equal(1, session.Committed.Vector.Count);

        // Duplicate copies the selected cyan highlight into the raster band, and Delete then
        // removes the selected copy, so the count goes 3 -> 4 -> 3.
        Check.True(session.Duplicate());
        Check.Equal(4, session.Committed.Raster.Count, "the copy is in the raster band");
        Check.Equal(1, session.Committed.Vector.Count);

        Check.True(session.Delete());
        Check.Equal(3, session.Committed.Raster.Count);

        // Forward to the front, clamped at the end of the BAND (it never jumps over the vector object)
        session.Select(blur.Id);
        // +5 is more than the places available, so the move clamps at the last raster index. It
        // never crosses into the vector band.
        Check.True(session.Reorder(+5));
        int blurId = blur.Id;
        int last = session.Committed.Raster.Count - 1;
        Check.Equal(blurId, session.Committed.Raster[last].Id, "to the front of the raster band, never past a vector object");

        cv.Detach();
    }

    // ---------------------------------------------------------- the magnifier keeps its source ratio

    /// <summary>The magnifier's copy keeps its source's proportions under every handle and leaves the
    /// source alone; dragging inside the source frame moves the source and leaves the copy in place.</summary>
    [UnitTest]
    public static void The_magnifier_keeps_the_proportions_of_its_source_and_its_source_frame_can_move()
    {
        EditorSession session = new(Doc(300, 200), loadedOptions: null);
        EditorCanvas cv = CanvasOf(session, 1000, 800);

        Drag(cv, EditorTool.Magnify, new Point(30, 20), new Point(90, 60));
        session.SetTool(EditorTool.Select);
        MagnifyBox first = (MagnifyBox)session.Selected!;
        // Magnify's default zoom of 2 turns the 60x40 source from (30,20)-(90,60) into a 120x80
        // copy.
        Check.Equal((120, 80), (first.Dest.Width, first.Dest.Height));         // x2 of the 60x40

        // Every handle: the copy changes, its source does not, and its proportions follow its source
        Handle[] handles = [Handle.BottomRight, Handle.Right, Handle.Bottom, Handle.TopLeft, Handle.Left, Handle.Top];
        // Each handle is dragged by the same (+14, +9) document offset. Whatever edge it moves,
        // the copy must stay near 3:2, the source's 60:40, and the source rectangle must not
        // change.
        foreach (Handle h in handles)
        {
            MagnifyBox before = (MagnifyBox)session.Selected!;
            // Handle positions are read from HitTest each time because the previous resize moved
            // them.
            Point p = HitTest.HandlesOf(before).First(x => x.Handle == h).At;
            cv.BeginSelect(p, 1);
            cv.DragTo(cv.DocToView(new Point(p.X + 14, p.Y + 9)), ModifierKeys.None);
            cv.EndGesture(cv.DocToView(new Point(p.X + 14, p.Y + 9)));

            MagnifyBox after = (MagnifyBox)session.Selected!;
            double ratio = (double)after.Dest.Width / after.Dest.Height;
            Check.Near(1.5, ratio, 0.05, $"{h}: the copy keeps 3:2 ({after.Dest.Width}x{after.Dest.Height})");
            Check.True(after.Dest.Width != before.Dest.Width, $"{h}: it changed size");
            Check.Equal(first.Source, after.Source, "the source is not touched by resizing the copy");
        }

        // Inside the source frame: moves the SOURCE (the copy stays put)
        MagnifyBox now = (MagnifyBox)session.Selected!;
        int movedDepth = session.UndoDepth;
        // (40, 30) lies inside the source frame, not on the copy, so the drag moves the source by
        // (+10, +6) and leaves Dest alone. It costs one undo step.
        cv.BeginSelect(new Point(40, 30), 1);                                  // inside the source frame
        cv.DragTo(cv.DocToView(new Point(50, 36)), ModifierKeys.None);
        cv.EndGesture(cv.DocToView(new Point(50, 36)));
        MagnifyBox after2 = (MagnifyBox)session.Selected!;
        Check.Equal(new RectI(now.Source.X + 10, now.Source.Y + 6, now.Source.Width, now.Source.Height), after2.Source);
        Check.Equal(now.Dest, after2.Dest, "the copy stays");
        Check.Equal(movedDepth + 1, session.UndoDepth);

        // The toolbox zoom choice sizes the copy to the source times the zoom
        session.SetMagnifyZoom(3.0, remember: true);
        MagnifyBox zoomed = (MagnifyBox)session.Selected!;
        Check.Equal((after2.Source.Width * 3, after2.Source.Height * 3), (zoomed.Dest.Width, zoomed.Dest.Height));
        cv.Detach();
    }

    // ------------------------------------------------ the magnifier: without room it goes below/above

    /// <summary>The enlargement goes beside its source; without room there, below it — within the
    /// picture, without covering the source frame. A copy bigger than the picture is fitted and keeps
    /// its proportions; a new zoom sizes the copy and keeps it inside the picture.</summary>
    [UnitTest]
    public static void Magnify_placement_goes_beside_the_source_inside_the_picture()
    {
        RectI ws = new(0, 0, 300, 200);

        // Room on the right: the natural look, a 12-pixel gap at the source's height
        Check.Equal(new RectI(92, 20, 120, 80), MagnifyLayout.PlaceDest(new RectI(20, 20, 60, 40), 2, ws), "right of the source, 12 px away, level with its top");

        // No room there (the source in the right strip): below it
        RectI placed = MagnifyLayout.PlaceDest(new RectI(230, 20, 60, 40), 2, ws);
        Check.True(ws.Contains(placed) && !placed.Intersects(new RectI(230, 20, 60, 40)), $"no room on the right: below it, {placed}");
        Check.Equal(72, placed.Y);                                             // 20 + 40 + 12

        // Bigger than the picture: fitted inside, proportions kept
        RectI fitted = MagnifyLayout.PlaceDest(new RectI(10, 10, 280, 180), 4, ws);
        Check.True(ws.Contains(fitted), "never bigger than the picture");
        Check.Near((280.0 * 4) / (180.0 * 4), (double)fitted.Width / fitted.Height, 0.02, "and the proportions are kept");

        // The toolbox zoom choice: the size follows the zoom, it settles in the picture
        RectI zoomed = MagnifyLayout.WithZoom(new RectI(92, 20, 120, 80), new RectI(20, 20, 60, 40), 3, ws);
        Check.Equal((180, 120), (zoomed.Width, zoomed.Height));
        Check.True(ws.Contains(zoomed));
    }

    // ------------------------------------ options + styling of the selected raster object

    /// <summary>The tool options are clamped, have documented defaults, are written when the editor
    /// closes and survive the settings file; editing the selected raster object in the toolbox
    /// restyles it (one undo step; a live preview while dragging).</summary>
    [UnitTest]
    public static void Raster_options_are_clamped_remembered_in_the_settings_and_restyle_the_selected_object()
    {
        // --- the clamps (defence in depth for files edited by hand)
        ScreenshotEditorOptions raw = new()
        {
            BlurRadius = 999, PixelateBlock = 0, HighlightColor = "yellow", HighlightWidth = double.NaN,
            SpotDim = 5, SpotRadius = -3, SpotFalloffPercent = 1, MagnifyZoom = 100,
            MagnifyOutlineColor = "#12", MagnifyOutlineWidth = 99, ImageOpacity = 0,
        };
        // Normalize clamps each field to its range. From the expected values: BlurRadius to 40,
        // PixelateBlock to 2, SpotDim to 0.95, SpotRadius to 0, SpotFalloffPercent to 5,
        // MagnifyZoom to 8 and MagnifyOutlineWidth to 12. A non-colour string is replaced, and NaN
        // is replaced by the default width of 18.
        raw.Normalize();
        Check.Equal((40, 2, "#FFEB3B", 18.0), (raw.BlurRadius, raw.PixelateBlock, raw.HighlightColor, raw.HighlightWidth));
        Check.Equal((0.95, 0, 5, 8.0), (raw.SpotDim, raw.SpotRadius, raw.SpotFalloffPercent, raw.MagnifyZoom));
        Check.Equal(("#FFFFFF", 12.0, 0.1), (raw.MagnifyOutlineColor, raw.MagnifyOutlineWidth, raw.ImageOpacity));

        ScreenshotEditorOptions defaults = new();
        Check.Equal((8, 12, 0.55, 12, false, 35, 2.0, (true, "#FFFFFF", 18.0, 1.0)),
            (defaults.BlurRadius, defaults.PixelateBlock, defaults.SpotDim, defaults.SpotRadius, defaults.SpotGradient, defaults.SpotFalloffPercent, defaults.MagnifyZoom,
             (defaults.MagnifyOutline, defaults.MagnifyOutlineColor, defaults.HighlightWidth, defaults.ImageOpacity)), "the documented defaults");

        // --- the setters clamp and remember the options; they are written when the editor closes
        ScreenshotEditorOptions? persisted = null;
        // The save callback only captures what would be written, so the check can see when the
        // options are persisted.
        EditorSession session = new(Doc(300, 200), new ScreenshotEditorOptions(), save: p => persisted = p);
        session.SetBlurRadius(500, remember: true);
        Check.Equal(40, session.Options.BlurRadius, "clamped");
        session.SetPixelateBlock(20, remember: true);
        session.SetHighlightColor(Colors.LimeGreen);
        session.SetHighlightWidth(30, remember: true);
        session.SetHighlightFreehand(true);
        session.SetSpotDim(0.7, remember: true);
        session.SetSpotRadius(20, remember: true);
        session.SetSpotGradient(true);
        session.SetSpotFalloff(50, remember: true);
        session.SetMagnifyZoom(3.0, remember: true);
        session.SetMagnifyOutline(false);
        session.SetMagnifyOutlineColor(Colors.Red);
        session.SetMagnifySmooth(true);
        session.SetImageOpacity(0.5, remember: true);
        // Setters only change the in-memory options; nothing is saved until FlushOptions.
        Check.Null(persisted, "written when the editor closes");
        session.FlushOptions();
        Check.Equal((40, 20, 30.0, true), (persisted!.BlurRadius, persisted.PixelateBlock, persisted.HighlightWidth, persisted.HighlightFreehand));
        Check.Equal((0.7, 20, true, 50, 3.0, false, "#FF0000", (true, 0.5)),
            (persisted.SpotDim, persisted.SpotRadius, persisted.SpotGradient, persisted.SpotFalloffPercent, persisted.MagnifyZoom,
             persisted.MagnifyOutline, persisted.MagnifyOutlineColor, (persisted.MagnifySmooth, persisted.ImageOpacity)));

        // --- persisted in the settings file: one JSON object
        using TempDir tmp = new();
        // The settings directory points at a temporary folder so the real settings file is never
        // touched.
        Settings.DirOverride = tmp.Path;
        Settings saved = new() { ScreenshotEditor = persisted! };
        Settings restored = Settings.FromJson(saved.ToJson());
        // LimeGreen is stored as the hex string #32CD32.
        Check.Equal((40, 20, "#32CD32", 3.0, 50), (restored.ScreenshotEditor.BlurRadius, restored.ScreenshotEditor.PixelateBlock, restored.ScreenshotEditor.HighlightColor, restored.ScreenshotEditor.MagnifyZoom, restored.ScreenshotEditor.SpotFalloffPercent));
        // A hand-edited file with out-of-range values is clamped as it loads. A zoom of 0 becomes
        // 1.25, which is the lower bound of the zoom range.
        Settings broken = Settings.FromJson("{ \"ScreenshotEditor\": { \"BlurRadius\": 9000, \"SpotDim\": -4, \"MagnifyZoom\": 0 } }");
        Check.Equal((40, 0.0, 1.25), (broken.ScreenshotEditor.BlurRadius, broken.ScreenshotEditor.SpotDim, broken.ScreenshotEditor.MagnifyZoom), "clamped on load");

        // --- restyling the selected object: a live preview while dragging, one undo step at the release
        EditorSession s2 = new(Doc(300, 200), null);
        s2.Add(new BlurRegion(0, new RectI(10, 10, 50, 40), 8, false, 12));
        int depth = s2.UndoDepth;
        // remember: false is the slider-drag path: State shows the new radius at once, Committed
        // keeps 8 and no undo step is added until CommitPreview.
        s2.SetBlurRadius(20, remember: false);                                  // a live preview
        Check.Equal(20, ((BlurRegion)s2.State.Raster[0]).Radius, "shown at once");
        Check.Equal(8, ((BlurRegion)s2.Committed.Raster[0]).Radius, "but a preview");
        s2.SetBlurRadius(22, remember: false);
        s2.CommitPreview();
        Check.Equal(depth + 1, s2.UndoDepth);
        Check.Equal(22, ((BlurRegion)s2.Selected!).Radius);

        // The spotlight's falloff is a percentage of the picture's shorter side; the gradient is a
        // yes / no setting
        s2.Add(new SpotlightBox(0, new RectI(5, 5, 50, 40), 0.55, 12, false, 70));
        s2.SetSpotGradient(true);
        // The falloff percentage is taken of the picture's shorter side: 10% of 200 = 20 pixels.
        s2.SetSpotFalloff(10, remember: true);
        SpotlightBox spot = (SpotlightBox)s2.Selected!;
        Check.Equal((true, 20), (spot.Gradient, spot.FalloffPx), "10% of the shorter side (200)");

        // A newly added object becomes the selection, so the colour change applies to this
        // highlight.
        s2.Add(new HighlightRect(0, new RectI(5, 5, 10, 10), Colors.Yellow));
        s2.SetHighlightColor(Colors.Cyan);
        Check.Equal(Colors.Cyan, ((HighlightRect)s2.Selected!).Color);
    }

    // ---------------------------------------------------------- adjustments: one undo step, reset

    /// <summary>Sliders: a preview while dragging, one undo step at the release; values are clamped,
    /// the same values add no step, and the reset is one undoable step.</summary>
    [UnitTest]
    public static void Adjustments_are_a_preview_while_dragging_one_undo_step_at_the_release_and_reset()
    {
        EditorSession session = new(Doc(300, 200), loadedOptions: null);
        int depth = session.UndoDepth;

        // A live preview while dragging: the state changes, Committed does not, the undo stack neither
        session.SetAdjust(new AdjustmentValues(10, 0, 0), remember: false);
        session.SetAdjust(new AdjustmentValues(40, 0, 0), remember: false);
        Check.Equal(40, session.State.Adjust.Brightness);
        Check.Equal(0, session.Committed.Adjust.Brightness, "only a preview");
        Check.Equal(depth, session.UndoDepth);

        // One undo step at the slider release
        session.CommitPreview();
        Check.Equal(depth + 1, session.UndoDepth, "one step per slider release");
        Check.Equal(40, session.Committed.Adjust.Brightness);

        // Immediate values (keyboard / typed number): one step too, clamped to the ranges
        session.SetAdjust(new AdjustmentValues(400, -400, 900), remember: true);
        Check.Equal(new AdjustmentValues(100, -100, 200), session.Committed.Adjust, "clamped to the slider ranges");

        // No change, no step
        session.SetAdjust(session.Committed.Adjust, remember: true);
        Check.Equal(depth + 2, session.UndoDepth, "the same values again: no step");

        // Reset: one step, back to the neutral values; undoable
        Check.True(session.ResetAdjust());
        Check.True(session.Committed.Adjust.IsIdentity);
        // Undoing the reset brings back the clamped brightness of 100.
        session.Undo();
        Check.Equal(100, session.Committed.Adjust.Brightness, "reset is undoable");

        // Nothing to reset, no step, not dirty
        EditorSession clean = new(Doc(300, 200), loadedOptions: null);
        int cleanDepth = clean.UndoDepth;
        Check.False(clean.ResetAdjust(), "nothing to reset");
        Check.Equal(cleanDepth, clean.UndoDepth, "no undo step");
        Check.False(clean.IsDirty, "not dirty");
    }

    // -------------------------------------------- sizing the inserted copy (pure, the edge cases)

    /// <summary>An inserted picture lands centred on the pasted / chosen point, up to at most half of
    /// the screenshot in each direction with its proportions kept; the object scales with the handles.</summary>
    [UnitTest]
    public static void An_inserted_image_is_fitted_to_at_most_half_the_picture_centred_and_keeps_its_proportions()
    {
        // A picture smaller than the limit lands at its real size, centred on the point
        Check.Equal(new RectI(130, 90, 40, 20), InsertPlacement.Fit(40, 20, 300, 200, new Point(150, 100)));

        // A wider one is limited by the WIDTH: 150 wide and 60 tall (the 5:2 proportions are kept)
        RectI wide = InsertPlacement.Fit(1000, 400, 300, 200, new Point(150, 100));
        Check.Equal((150, 60), (wide.Width, wide.Height), "half the width (the limiting side)");
        Check.Equal(new RectI(75, 70, 150, 60), wide);

        // A taller one is limited by the HEIGHT
        RectI tall = InsertPlacement.Fit(200, 800, 300, 200, new Point(150, 100));
        // 200x800 against 150x100: height limits, so 100 tall and 200*100/800 = 25 wide.
        Check.Equal((25, 100), (tall.Width, tall.Height));

        // Near the picture's edge / corner the copy slides to stay fully in the picture
        RectI corner = InsertPlacement.Fit(100, 100, 300, 200, new Point(299, 199));
        Check.True(new RectI(0, 0, 300, 200).Contains(corner), corner.ToString());

        // Outside the picture: the point is clamped into it, the copy fits
        RectI outside = InsertPlacement.Fit(100, 100, 300, 200, new Point(-50, -50));
        Check.Equal(new RectI(0, 0, 100, 100), outside);

        // Degenerate sizes still give a real rectangle
        Check.Equal((1, 1), (InsertPlacement.Fit(1, 1, 300, 200, new Point(0, 0)).Width, InsertPlacement.Fit(1, 1, 300, 200, new Point(0, 0)).Height));

        // The object resizes from its handles and keeps its proportions
        BgraImage pic = Noise(80, 40, 1, true);
        InsertedImage inserted = new(1, pic, new RectI(10, 10, 80, 40), 1.0);
        // A bottom-right drag to (130,100) would make 120x90 freely. With proportions kept the
        // result must stay 2:1 like the 80x40 picture.
        InsertedImage resized = (InsertedImage)ObjectOps.Resize(inserted, Handle.BottomRight, new Point(130, 100), false);
        Check.Near(2.0, (double)resized.Dest.Width / resized.Dest.Height, 0.05, $"2:1 kept ({resized.Dest})");
    }

    // ------------------------------------------------ the session: insert file / paste image

    /// <summary>PasteImageAsync + InsertImageFileAsync + the limits: one undo step, the copy lands
    /// centred on the point, the stored image keeps its pixels, half the picture at most, an
    /// over-limit file gives the user-facing failure (toast / status line).</summary>
    [UnitTest]
    public static void Inserting_and_pasting_pictures_goes_through_the_session_with_the_limits()
    {
        EditorSession session = new(Doc(300, 200), loadedOptions: null);
        // 1000x400 is larger than the 300x200 shot. It is placed at half size (150x60) and stored
        // at picture size: 300 wide, 400*300/1000 = 120 tall.
        FakeClipboard clip = new() { Image = Noise(1000, 400, 2, true) };
        session.Clipboard = clip;
        string? note = null;
        session.Notice += m => note = m;
        int depth = session.UndoDepth;

        var (ok, error) = Await(session.PasteImageAsync(new Point(150, 100)));
        Check.True(ok, error);
        // Exactly one clipboard read per paste.
        Check.Equal(1, clip.Reads);
        Check.Equal(depth + 1, session.UndoDepth, "one undo step");
        InsertedImage first = (InsertedImage)session.Selected!;
        Check.Equal(new RectI(75, 70, 150, 60), first.Dest);
        Check.Equal((300, 120), (first.Image.Width, first.Image.Height), "stored reduced to the picture's size (1000 x 400 -> 300 x 120)");
        Check.Equal(1.0, first.Opacity);
        // After an insert the tool switches to Select so the new picture can be moved at once.
        Check.Equal(EditorTool.Select, session.Tool);
        Check.Equal(1, session.Committed.Raster.Count, "in the raster band");

        // The opacity of the selected one, and the last one is reused for the next insert
        session.SetImageOpacity(0.4, remember: true);
        Check.Equal(0.4, ((InsertedImage)session.Selected!).Opacity);
        Check.True(Await(session.PasteImageAsync(new Point(10, 10))).Ok);
        Check.Equal(0.4, ((InsertedImage)session.Selected!).Opacity, "the next one starts at the last opacity");

        // No picture on the clipboard: the failure goes to the user and changes nothing
        clip.Image = null;
        clip.Error = "There is no picture on the clipboard";
        int depth2 = session.UndoDepth;
        var (ok2, error2) = Await(session.PasteImageAsync(new Point(0, 0)));
        Check.False(ok2);
        Check.Equal("There is no picture on the clipboard", error2);
        Check.Equal(error2, note, "the user is told");
        Check.Equal(depth2, session.UndoDepth);

        // The decode limits
        Check.True(ImageInput.WithinLimits(16384, 6103));
        Check.False(ImageInput.WithinLimits(16385, 1));                        // a single side over 16384
        Check.False(ImageInput.WithinLimits(10001, 10000));                    // total pixels over 100,000,000
        Check.True(ImageInput.WithinLimits(10000, 10000));                     // exactly 100,000,000
        Check.False(ImageInput.WithinLimits(0, 5));

        // A PNG file decodes to the same pixels
        using TempDir tmp = new();
        string small = tmp.File("ok.png");
        // Opaque noise survives the PNG round trip exactly, so the decoded Bgra32 bytes must match
        // the original.
        File.WriteAllBytes(small, PngFile.Encode(Noise(20, 10, 3, false).ToBitmapSource(96)));
        var (okFile, errFile) = Await(session.InsertImageFileAsync(small, new Point(100, 100)));
        Check.True(okFile, errFile);
        InsertedImage fromFile = (InsertedImage)session.Selected!;
        Check.Equal((20, 10), (fromFile.Image.Width, fromFile.Image.Height));
        Check.Equal(Noise(20, 10, 3, false).Pixels, fromFile.Image.Pixels, "decoded as Bgra32, exactly");

        // Bigger than the picture: a 900 x 450 file is STORED at most at the picture's size (300 x 150,
        // 2:1 kept); one that the decode itself refuses (a side over 16384): the user-facing failure,
        // nothing changes.
        string big = tmp.File("large.png");
        // 900x450 against 300x200: width limits, 300 x 450*300/900 = 150.
        File.WriteAllBytes(big, PngFile.Encode(Noise(900, 450, 4, false).ToBitmapSource(96)));
        Check.True(Await(session.InsertImageFileAsync(big, new Point(100, 100))).Ok);
        InsertedImage fromBig = (InsertedImage)session.Selected!;
        Check.Equal((300, 150), (fromBig.Image.Width, fromBig.Image.Height), "stored at most at the picture's size, proportions kept");

        string giant = tmp.File("wide.png");
        // 16385x1 has tiny total pixels but one side over 16384, so it checks the per-side limit
        // on its own.
        var giantPixels = new BgraImage(16385, 1);
        File.WriteAllBytes(giant, PngFile.Encode(giantPixels.ForceOpaque().ToBitmapSource(96)));
        int countBefore = session.Committed.Raster.Count;
        var (okGiant, errGiant) = Await(session.InsertImageFileAsync(giant, new Point(100, 100)));
        Check.False(okGiant);
        Check.Equal(ImageInput.TooLarge, errGiant);
        Check.Equal(countBefore, session.Committed.Raster.Count, "nothing was inserted");
        Check.Equal(ImageInput.TooLarge, note, "the refusal toast / status line");

        // A file that is not a picture: the unreadable failure
        string junk = tmp.File("junk.png");
        // Text saved with a .png name must give the Unreadable failure rather than an exception.
        File.WriteAllText(junk, "this is not a picture");
        var (okJunk, errJunk) = Await(session.InsertImageFileAsync(junk, new Point(1, 1)));
        Check.False(okJunk);
        Check.Equal(ImageInput.Unreadable, errJunk);

        // A missing file: the usual file error
        Check.False(Await(session.InsertImageFileAsync(tmp.File("missing.png"), new Point(1, 1))).Ok);
    }

    /// <summary>Pumps the Dispatcher until an async session operation has finished and returns its result.</summary>
    private static T Await<T>(Task<T> task)
    {
        Pump(() => task.IsCompleted, 20_000);
        Check.True(task.IsCompleted, "the task finished");
        return task.Result;
    }

    // ------------------------------------------------------------ the insert preserves the memory guarantee

    /// <summary>A picture bigger than the shot is stored DOWNSCALED by the <see cref="ImageInput.FitWithin"/>
    /// rule, and the memory diagnostic counts the downscaled copy; a picture within the shot is used as is.</summary>
    [UnitTest]
    public static void An_inserted_picture_bigger_than_the_screenshot_is_stored_at_most_at_its_size()
    {
        EditorSession session = new(Doc(300, 200), loadedOptions: null);
        // 8000x6000 into 300x200: height limits, 8000*200/6000 = 266.67, rounded to 267.
        BgraImage huge = new BgraImage(8000, 6000).ForceOpaque();
        session.Clipboard = new FakeClipboard { Image = huge };

        var (ok, error) = Await(session.PasteImageAsync(new Point(150, 100)));
        Check.True(ok, error);
        InsertedImage inserted = (InsertedImage)session.Selected!;
        // The stored image must be a new, smaller copy, so memory does not hold the full decoded
        // picture.
        Check.False(ReferenceEquals(huge, inserted.Image), "not the full decoded picture");
        Check.True(inserted.Image.Width <= 300 && inserted.Image.Height <= 200, $"stored at {inserted.Image.Width} x {inserted.Image.Height}");
        Check.Equal((267, 200), (inserted.Image.Width, inserted.Image.Height), "4:3 kept");

        // The memory diagnostic counts the downscaled copy
        RasterComposer composer = RasterOps.NewComposer();
        composer.Compose(session.Committed);
        // The composer's inserted-memory figure must equal the stored copy's pixel length,
        // counting the downscaled copy.
        Check.Equal(inserted.Image.Pixels.Length, composer.Memory.Inserted, "the memory diagnostic counts the inserted picture");

        // A picture already within the shot is used as is
        BgraImage small = Noise(40, 30, 5, false);
        // A picture already within the limit is returned as the same instance, with no copy made.
        Check.True(ReferenceEquals(small, ImageInput.FitWithin(small, 300, 200)));
        // Release is called explicitly because this session holds a large inserted image.
        session.Release();
    }
}
