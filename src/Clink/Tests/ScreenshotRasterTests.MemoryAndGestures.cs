/*
 * Tests memory bounds, gesture timing and canvas gestures of the screenshot editor's raster layer.
 * Most tests build a DocumentState or EditorSession from noise pictures, drive a composer, queue,
 * session or canvas, and then assert with Check. Where a cache or shortcut is used, the picture is
 * compared with one from a fresh RasterOps.NewComposer(), so the cache or shortcut cannot change
 * pixels. The CanvasOf and Drag helpers give canvas tests a laid-out canvas that composes
 * synchronously, and run one begin, drag and end gesture.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;
using Clink.UI.Screenshots;

namespace Clink.Tests;

internal static partial class ScreenshotRasterTests
{
  /// <summary>
  /// Composes 150 frames of a growing freehand stroke, then ten canvas-wide strokes under a small
  /// mask budget. Mask count and bytes must stay bounded, and eviction must not change the result.
  /// </summary>
  [UnitTest]
  public static void The_highlight_mask_cache_is_bounded_and_a_long_freehand_drag_does_not_pile_up_masks()
  {
    // A freehand drag along a zigzag: each frame composes the stroke drawn so far.
    var composer = RasterOps.NewComposer(out var ops);
    var doc = DocumentState.Create(Noise(1200, 800, 18));
    var pts = new List<System.Windows.Point> { new(10, 10) };
    for(int i = 1; i <= 150; i++)
    {
      // The operators run left to right, so y is 10 + (i*37) % 760 and stays within 10..769 of the
      // 800-pixel height. For example, i = 21 gives 777 % 760 = 17, so y = 27. At i = 150, x
      // reaches 1135 of 1200.
      pts.Add(new(10 + i * 7.5, 10 + i * 37 % 760));
      // doc is never reassigned, so each frame's document is the base plus one stroke that gains a
      // point per frame, as a live preview would.
      composer.Compose(doc.Add(new HighlightStroke(0, pts.ToImmutableArray(), 18, Colors.Yellow), out _));
      // Each frame's stroke is a new object with its own mask; at most one mask is kept.
      Check.True(ops.MaskCount <= 1, $"frame {i}: {ops.MaskCount} masks kept");
      // 32L << 20 is 33,554,432 bytes.
      Check.True(ops.MaskBytes <= 32L << 20,
        $"frame {i}: {ops.MaskBytes} bytes of masks");
    }

    // 2L << 20 is 2,097,152 bytes. The ten strokes below cannot all keep their masks, so the
    // composer must evict while composing.
    ops.MaskCacheBytes = 2L << 20;                           // Below the use at hand
    // Starts from the base-only document, because the drag loop never reassigned doc.
    var held = doc;
    for(int k = 0; k < 10; k++)
    {
      // Shifting the endpoints by k pixels makes each stroke a distinct object with its own mask.
      // The colours cycle through s_colors.
      held = held.Add(new HighlightStroke(0, ImmutableArray.Create(
        new System.Windows.Point(5 + k, 5), new System.Windows.Point(1190 - k, 790), new System.Windows.Point(5, 790 - k)),
        12, s_colors[k % s_colors.Length]), out _);
    }

    var image = composer.Compose(held);
    Check.True(ops.MaskBytes <= ops.MaskCacheBytes,
      $"{ops.MaskBytes} bytes of masks for a {ops.MaskCacheBytes}-byte budget");
    // A reference composer with the default budget must give the same pixels, so evicted and
    // re-rasterized masks match.
    Check.Equal(RasterOps.NewComposer().Compose(held).Pixels, image.Pixels);
  }

  /// <summary>A stroke op holds no full-canvas mask of its own, so the cache cap bounds the
  /// bytes really held.</summary>
  [UnitTest]
  public static void Stroke_ops_hold_no_mask_so_the_cap_bounds_the_real_bytes_at_2000_square()
  {
    var original = Noise(2000, 2000, 31);
    var doc = DocumentState.Create(original);
    for(int i = 0; i < 6; i++)                               // Six long diagonals
    {
      doc = doc.Add(new HighlightStroke(0, ImmutableArray.Create(
        new System.Windows.Point(i * 3, 0), new System.Windows.Point(2000, 2000 - i * 3)),
        10, s_colors[i % s_colors.Length]), out _);
    }

    // BoundsOf must equal the rasterized mask's bounds. The cap below is computed from BoundsOf
    // without rasterizing.
    foreach(var s in doc.Raster.OfType<HighlightStroke>())
    {
      Check.Equal(StrokeMask.Rasterize(s.Pts, s.Width, original.Bounds).Bounds,
        StrokeMask.BoundsOf(s.Pts, s.Width, original.Bounds), "BoundsOf = the mask's bounds");
    }

    // The mask size is the bounds' width times height. A diagonal across the 2000 x 2000 canvas
    // has bounds close to the whole canvas, and the next line checks for more than 3,000,000.
    long oneMask = (long)StrokeMask.BoundsOf(((HighlightStroke)doc.Raster[0]).Pts, 10, original.Bounds).Width
      * StrokeMask.BoundsOf(((HighlightStroke)doc.Raster[0]).Pts, 10, original.Bounds).Height;
    Check.True(oneMask > 3_000_000, $"a large diagonal mask: {oneMask} bytes");
    // A cap of 1.25 masks fits one of these near-equal masks but not two.
    long cap = oneMask + oneMask / 4;                        // Room for exactly one mask
    // Full collections before the baseline keep earlier garbage out of the measured difference.
    GC.Collect();
    GC.WaitForPendingFinalizers();
    GC.Collect();
    long before = GC.GetTotalMemory(true);

    var composer = RasterOps.NewComposer(out var measureOps);
    measureOps.MaskCacheBytes = cap;
    composer.Compose(doc);
    Check.True(measureOps.MaskBytes <= cap, $"{measureOps.MaskBytes} bytes of masks for a cap of {cap}");
    // Brightness 10, 20, 30, 40 and 50 change only Adjust. Each compose reruns with unchanged
    // strokes, and the mask bytes must stay under the cap every time.
    for(int b = 10; b <= 50; b += 10)
    {
      composer.Compose(doc with { Adjust = new AdjustmentValues(b, 0, 0) });
      Check.True(measureOps.MaskBytes <= cap, $"after brightness {b}: {measureOps.MaskBytes} bytes of masks");
    }

    var memory = composer.Memory;
    long held = GC.GetTotalMemory(true) - before;
    // The allowance is the pictures the composer reports, plus the cap, plus 2 MiB of slack. The
    // message shows what five more masks would add, so a failure shows whether masks piled up.
    long limit = memory.Pictures + cap + (2L << 20);
    Check.True(held <= limit, $"{held / 1.048576e6:0.0} MB held, limit {limit / 1.048576e6:0.0} MB "
      + $"(pictures {memory.Pictures / 1.048576e6:0.0} MB, cap {cap / 1.048576e6:0.0} MB); "
      + $"six masks would add {5 * oneMask / 1.048576e6:0.0} MB");
    // The composer's reported cache bytes must equal the ops' mask bytes exactly.
    Check.Equal(measureOps.MaskBytes, memory.Caches, "the composer reports exactly the cached masks");

    var newDoc = doc;
    // The record copy keeps the points and changes only the colour, so Replace yields a document
    // whose stroke needs a new mask.
    var edited = ((HighlightStroke)doc.Raster[0]) with { Color = Colors.Red };
    newDoc = newDoc.Replace(edited);
    var image = composer.Compose(newDoc);
    Check.True(measureOps.MaskBytes <= cap);
    Check.Equal(RasterOps.NewComposer().Compose(newDoc).Pixels, image.Pixels, "re-rasterized masks give the same picture");
    // Keeps the original picture, which was counted in the baseline, alive until now. Freeing it
    // earlier would lower the measured difference.
    GC.KeepAlive(original);
  }

  [UnitTest]
  public static void An_image_that_finishes_inserting_during_a_drag_waits_for_the_gesture_and_both_are_kept()
  {
    // Runs the same scenario twice: once with the drag committed, once with it cancelled.
    foreach(bool cancel in new[] { false, true })            // The drag is committed, or cancelled
    {
      var session = new EditorSession(Doc(300, 200), null, null, 200);
      session.Clipboard = new FakeClipboard { Image = Noise(60, 40, 7, alpha: true) };
      var highlight = session.Add(new HighlightRect(0, new RectI(20, 20, 50, 30), Colors.Yellow));
      int depth = session.UndoDepth;
      var committed = session.Committed;
      // The preview moves the highlight by (40, 25), from (20, 20) to (60, 45), without committing
      // it.
      session.SetPreview(committed.Replace(ObjectOps.Translate(highlight, 40, 25)));   // A drag in progress

      // The paste completes while the preview is active, so the picture is queued instead of
      // inserted.
      var (ok, message) = Await(session.PasteImageAsync(new(150, 100)));
      Check.True(ok, message);
      Check.Equal(1, session.PendingInserts, "the picture waits for the gesture");
      Check.True(session.HasPreview, "the drag is not disturbed");
      Check.Equal(depth, session.UndoDepth);
      Check.Equal(1, session.State.Raster.Count, "nothing inserted yet");

      // Ending the gesture either way must flush the queued insert.
      if(cancel) session.CancelPreview(); else Check.True(session.CommitPreview());

      Check.Equal(0, session.PendingInserts);
      var raster = session.Committed.Raster;
      Check.Equal(2, raster.Count, "the dragged object and the picture");
      Check.Equal(2, raster.Select(o => o.Id).Distinct().Count(), "unique ids");
      var image = raster.OfType<InsertedImage>().Single();
      // The id must be new and at least the committed document's NextId, so it cannot collide with
      // the dragged object.
      Check.True(image.Id != highlight.Id && image.Id >= committed.NextId, "a fresh id from the document it lands in");
      var moved = raster.OfType<HighlightRect>().Single();
      Check.Equal(cancel ? new RectI(20, 20, 50, 30) : new RectI(60, 45, 50, 30), moved.R, cancel ? "the cancelled drag changed nothing" : "the drag was kept");
      // A commit adds two steps (the drag, then the insert); a cancel adds only the insert.
      Check.Equal(depth + (cancel ? 1 : 2), session.UndoDepth, "one undo step each");
      Check.Equal(image.Id, session.SelectedId, "the picture is selected");

      // The first undo removes the picture, so the insert was applied after the drag step.
      Check.True(session.Undo());
      Check.Equal(1, session.Committed.Raster.Count, "undo takes the picture away");
      if(!cancel) Check.Equal(new RectI(60, 45, 50, 30), session.Committed.Raster.OfType<HighlightRect>().Single().R, "and leaves the drag");
      session.Release();
    }
  }

  [UnitTest]
  public static void A_pasted_clipboard_bitmap_is_converted_scanned_and_reduced_after_the_clipboard_read()
  {
    // Large enough to be reduced (600 x 400 -> 300 x 200).
    var session = new EditorSession(Doc(300, 200), null, null, 200);
    // 600 x 400 pixels at 4 bytes each. The stride 2400 passed below is 600 * 4.
    var pixels = new byte[600 * 400 * 4];                    // Bgra, a colour with zero alpha
    for(int i = 0; i < pixels.Length; i += 4)
    {
      pixels[i] = 10; pixels[i + 1] = 120; pixels[i + 2] = 230; pixels[i + 3] = 0;   // BGR colour, zero alpha
    }

    var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(600, 400, 96, 96,
      System.Windows.Media.PixelFormats.Bgra32, null, pixels, 2400);
    // Freezes the bitmap before handing it to the fake clipboard.
    bitmap.Freeze();
    session.Clipboard = new BitmapClipboard { Bitmap = bitmap };

    var (ok, message) = Await(session.PasteImageAsync(new(150, 100)));
    Check.True(ok, message);
    var image = (InsertedImage)session.Selected!;
    // 600 x 400 is halved to fit the 300 x 200 document.
    Check.Equal((300, 200), (image.Image.Width, image.Image.Height), "reduced to the picture's size");
    Check.False(image.Image.HasTransparency(), "made opaque, as before");
    // Every source pixel is the same, so the reduced pixel keeps the 230 written at offset 2 of
    // each source pixel.
    Check.Equal((byte)230, image.Image.GetPixel(10, 10).Item3);

    session.Release();
  }

  [UnitTest]
  public static void The_memory_text_counts_the_base_the_canvas_bitmap_and_every_inserted_image_of_the_undo_stack()
  {
    // 1.048576e6 is 2^20. The invariant culture fixes the decimal point that MemoryText is
    // compared against.
    static string Mb(long v) => (v / 1.048576e6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    var session = new EditorSession(Doc(300, 200), null, null, 200);
    var imageA = Noise(40, 30, 1); var imageB = Noise(50, 20, 2);
    session.InsertImage(imageA, new(100, 100));
    session.InsertImage(imageB, new(150, 100));
    session.Duplicate();                                     // A second copy of an image
    // After the three undos, the states holding A, B and the duplicate stay on the stack. The
    // duplicate's image must not be counted again.
    session.Undo(); session.Undo(); session.Undo();          // Undone ones count too — every state is a stack item
    session.Delete();

    var m = session.Memory();
    Check.Equal(session.Committed.Base.Pixels.Length, m.Bases, "the base picture, once (every state shares it)");
    // 300 * 200 * 4 = 240,000 bytes, four bytes per canvas pixel.
    Check.Equal(300L * 200 * 4, m.Bitmap, "the WriteableBitmap");
    Check.Equal((long)imageA.Pixels.Length + imageB.Pixels.Length, m.Inserted, "each distinct inserted image once, undone states included");
    Check.True(m.Total >= m.Bases + m.Bitmap + m.Inserted);
    var text = session.MemoryText();
    Check.True(text.StartsWith(Mb(m.Total) + " MB held"), text);
    Check.True(text.Contains($"base picture(s) {Mb(m.Bases)}") && text.Contains($"canvas bitmap {Mb(m.Bitmap)}")
      && text.Contains($"inserted images (all undo states) {Mb(m.Inserted)}"), text);
    // Two redos bring states back, but the images they hold are the same, so the total does not
    // grow.
    session.Redo(); session.Redo();                          // Redone: the images are still counted once
    Check.Equal((long)imageA.Pixels.Length + imageB.Pixels.Length, session.Memory().Inserted);
    session.Release();
  }

  /// <summary>
  /// Drags a highlight under a spotlight with the composer in interactive mode. Level rebuilds are
  /// throttled, stale levels are reused, and a non-interactive compose rebuilds them and matches a
  /// fresh composite. The same is then checked through a synchronous ComposeQueue.
  /// </summary>
  [UnitTest]
  public static void Below_a_spotlight_a_gesture_rebuilds_its_levels_at_most_every_120_ms_and_its_end_rebuilds_them()
  {
    var composer = RasterOps.NewComposer(out var ops);
    var image = Noise(400, 300, 19);
    var doc = DocumentState.Create(image);
    doc = doc.Add(new HighlightRect(0, new RectI(20, 20, 60, 40), Colors.Yellow), out var drag);
    doc = doc.Add(new SpotlightBox(0, new RectI(100, 80, 150, 100), .5, 6, true, 60), out _);

    composer.Compose(doc);                                   // The levels are built on the first frame
    int builds = ops.SpotCache.Builds;
    Check.Equal(1, builds);
    var rect = (HighlightRect)drag!;
    // Interactive marks the following composes as gesture frames, which may reuse stale spotlight
    // levels.
    composer.Interactive = true;
    var clock = Stopwatch.StartNew();
    for(int i = 1; i <= 40; i++)
    {
      doc = doc.Replace(rect with { R = rect.R.Offset(i * 3, i) });
      composer.Compose(doc);
      // The 4 ms sleep makes the 40 frames span at least 160 ms, so the 120 ms throttle comes into
      // play.
      Thread.Sleep(4);
    }

    double ms = clock.Elapsed.TotalMilliseconds;
    int rebuilds = ops.SpotCache.Builds - builds;
    // One build is allowed per started 120 ms plus one. For example, 250 ms gives ceil(2.08) + 1 =
    // 4.
    int limit = (int)Math.Ceiling(ms / 120) + 1;
    Check.True(rebuilds <= limit, $"{rebuilds} level builds for {40} frames in {ms:0} ms (at most {limit})");
    Check.True(rebuilds < 40, "not one per frame");
    Check.True(ops.SpotCache.StaleReuses > 0, "re-blended with the previous levels meanwhile");

    // Moves to new offsets for up to two frames until a frame ends with stale levels, so the
    // end-of-gesture rebuild below is observable.
    for(int i = 1; !composer.HasStaleOutput && i <= 2; i++)  // With the time budget spent, the build is skipped
    {
      doc = doc.Replace(rect with { R = rect.R.Offset(120 + i, 40) });
      composer.Compose(doc);
    }

    Check.True(composer.HasStaleOutput, "the composite holds stale levels at the end of the drag");
    // Leaving interactive mode makes the next compose rebuild the levels even though the document
    // is unchanged.
    composer.Interactive = false;
    int before = ops.SpotCache.Builds;
    var rebuilt = composer.Compose(doc);
    Check.Equal(before + 1, ops.SpotCache.Builds, "rebuilt at the end of the gesture");
    Check.False(composer.HasStaleOutput);
    Check.Equal(RasterOps.NewComposer().Compose(doc).Pixels, rebuilt.Pixels, "equal to a from-scratch composite");

    // The session's queue: freshness is requested by the gesture's end, and a done picture's
    // levels are re-blended (not rebuilt) while the gesture continues.
    var queue = new ComposeQueue(RasterOps.NewComposer(out var ops2), action => action()) { Synchronous = true };
    byte[]? last = null;
    // Clones the pixels when a compose completes, so the final check sees exactly the picture
    // delivered then.
    queue.Completed += r => last = (byte[])r.Image.Pixels.Clone();
    var baseState = doc.Replace(rect);                       // The frame's base state
    queue.Request(baseState, false, false);
    var moved = baseState.Replace(rect with { R = rect.R.Offset(40, 20) });
    // The third argument marks a gesture frame. Only one build has happened, so this frame
    // re-blended with the levels from the first request.
    queue.Request(moved, false, true);                       // A gesture frame
    Check.Equal(1, ops2.SpotCache.Builds, "during the gesture: re-blended with the previous levels");
    int started = queue.Started;
    // The same state with the gesture flag cleared must still be composed again, this time with
    // freshly built levels.
    queue.Request(moved, false, false);                      // The end of the gesture
    Check.Equal(started + 1, queue.Started, "composed again although the state is the same");
    Check.Equal(2, ops2.SpotCache.Builds, "with fresh levels");
    Check.Equal(RasterOps.NewComposer().Compose(moved).Pixels, last, "the picture shown is exact");
    queue.Shutdown();
  }

  private static EditorCanvas CanvasOf(EditorSession session, double w = 1000, double h = 800)
  {
    // Synchronous composing lets the tests check session and canvas state right after each gesture
    // call.
    session.ComposeSynchronously = true;
    var canvas = new EditorCanvas();
    // Measuring and arranging gives the canvas a size before it is attached, so DocToView maps
    // points within it.
    canvas.Measure(new(w, h));
    canvas.Arrange(new(0, 0, w, h));
    canvas.Attach(session);
    return canvas;
  }

  private static void Drag(EditorCanvas c, EditorTool tool, System.Windows.Point from, System.Windows.Point to,
    System.Windows.Input.ModifierKeys mods = System.Windows.Input.ModifierKeys.None)
  {
    // The gesture starts from a document point, while DragTo and EndGesture take view points
    // converted with DocToView.
    c.BeginRasterRect(tool, from);
    c.DragTo(c.DocToView(to), mods);
    c.EndGesture(c.DocToView(to));
  }

  /// <summary>The raster tools through the canvas gestures: a drag makes one object with the
  /// tool's defaults, one undo step, and the tool's options.</summary>
  [UnitTest]
  public static void Dragging_with_a_raster_tool_makes_one_object_in_one_undo_step_with_the_tool_options()
  {
    // Blur and Pixelate both produce a BlurRegion and differ only in its Pixelate flag, which is
    // checked below.
    var kinds = new Dictionary<EditorTool, Type>
    {
      [EditorTool.Blur] = typeof(BlurRegion),
      [EditorTool.Pixelate] = typeof(BlurRegion),
      [EditorTool.Highlight] = typeof(HighlightRect),
      [EditorTool.Spotlight] = typeof(SpotlightBox),
      [EditorTool.Magnify] = typeof(MagnifyBox),
      [EditorTool.Erase] = typeof(SmartEraseRect),
    };
    foreach(var (tool, kind) in kinds)
    {
      var session = new EditorSession(Doc(300, 200), null, null, 200);
      var canvas = CanvasOf(session);
      session.SetTool(tool);
      int depth = session.UndoDepth;
      canvas.BeginRasterRect(tool, new(40, 30));
      canvas.DragTo(canvas.DocToView(new(120, 90)));
      Check.True(session.HasPreview, tool + ": a preview while dragging");
      Check.Equal(depth, session.UndoDepth, tool + ": not an undo step yet");
      Check.Equal(0, session.Committed.Raster.Count);
      // Ending the gesture commits the preview as one undo step and selects the new object.
      canvas.EndGesture(canvas.DocToView(new(120, 90)));
      Check.Equal(depth + 1, session.UndoDepth, tool + ": one undo step");
      Check.Equal(1, session.Committed.Raster.Count);
      var obj = session.Committed.Raster[0];
      Check.Equal(kind, obj.GetType(), tool.ToString());
      Check.Equal(obj.Id, session.SelectedId, tool + ": selected");
      switch(obj)
      {
        case BlurRegion blur:
          // Dragging from (40, 30) to (120, 90) gives an 80 x 60 rectangle at (40, 30).
          Check.Equal(new RectI(40, 30, 80, 60), blur.R);
          Check.Equal((tool == EditorTool.Pixelate, 8, 12), (blur.Pixelate, blur.Radius, blur.Block), "defaults: blur 8, block 12");
          break;
        case HighlightRect rect:
          Check.Equal((new RectI(40, 30, 80, 60), Color.FromRgb(0xFF, 0xEB, 0x3B)), (rect.R, rect.Color)); break;
        case SpotlightBox spot:
          Check.Equal(new RectI(40, 30, 80, 60), spot.Box);
          Check.Equal((0.55, 12, false, 70), (spot.Dim, spot.Radius, spot.Gradient, spot.FalloffPx),
            "dim 0.55, radius 12, falloff 35% of the shorter side (200)");
          break;
        case MagnifyBox mag:
          Check.Equal(new RectI(40, 30, 80, 60), mag.Source);
          // The destination is the 80 x 60 source doubled to 160 x 120.
          Check.Equal((160, 120), (mag.Dest.Width, mag.Dest.Height), "2x");
          Check.True(!mag.Dest.Intersects(mag.Source), "the copy appears beside the source");
          Check.True(session.Committed.Base.Bounds.Contains(mag.Dest), "inside the picture");
          Check.Equal((Colors.White, 3.0, false), (mag.Outline, mag.OutlineWidth, mag.Smooth), "white 3 px outline, crisp");
          break;
        case SmartEraseRect erase: Check.Equal(new RectI(40, 30, 80, 60), erase.R); break;
      }

      Check.True(session.Undo());
      Check.Equal(0, session.Committed.Raster.Count, tool + ": undo removes it");
      canvas.Detach();
    }
  }

  /// <summary>A click with a raster tool (no movement) makes no object, and the freehand
  /// highlight is a stroke with the freehand width.</summary>
  [UnitTest]
  public static void A_click_without_a_drag_makes_no_raster_object_and_a_freehand_highlight_is_a_stroke()
  {
    var session = new EditorSession(Doc(300, 200), null, null, 200);
    var canvas = CanvasOf(session);
    session.SetTool(EditorTool.Blur);
    canvas.BeginRasterRect(EditorTool.Blur, new(40, 30));
    // A gesture ending where it began makes no object, adds no undo step and leaves the session
    // clean.
    canvas.EndGesture(canvas.DocToView(new(40, 30)));
    Check.Equal(0, session.Committed.Raster.Count);
    Check.False(session.IsDirty);

    session.SetTool(EditorTool.Highlight);
    canvas.BeginHighlightStroke(new(20, 20));
    foreach(var p in new System.Windows.Point[] { new(40, 25), new(70, 40), new(100, 38) })
    {
      canvas.DragTo(canvas.DocToView(p));
    }

    // The freehand stroke takes the freehand width 18 rather than a rectangle, with at least the
    // start and end points.
    canvas.EndGesture(canvas.DocToView(new(100, 38)));
    Check.Equal(1, session.Committed.Raster.Count);
    var stroke = (HighlightStroke)session.Committed.Raster[0];
    Check.Equal((18.0, Color.FromRgb(0xFF, 0xEB, 0x3B)), (stroke.Width, stroke.Color), "freehand width 18, #FFEB3B");
    Check.True(stroke.Pts.Length >= 2);
    Check.Equal(2, session.UndoDepth);

    // The option and the modifier: the same gesture switches to the drag and the square
    session.SetHighlightFreehand(true);
    Check.True(session.Options.HighlightFreehand);
    session.SetHighlightFreehand(false);
    Drag(canvas, EditorTool.Highlight, new(150, 20), new(190, 90), System.Windows.Input.ModifierKeys.Shift);
    // The last raster object is the one just made by the Shift drag.
    var rect = (HighlightRect)session.Committed.Raster[^1]!;
    Check.Equal(rect.R.Width, rect.R.Height, $"Shift keeps the highlight square ({rect.R})");
    canvas.Detach();
  }
}
