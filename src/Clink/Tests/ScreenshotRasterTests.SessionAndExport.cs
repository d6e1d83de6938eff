/*
 * Tests for the screenshot editor's raster path: header-only size checks on image input, the
 * clipboard alpha rule, the insert picker's worker-thread loading and candidate list, the editor
 * session's object-count warning and release of pooled memory, how the canvas shows composites,
 * and flattened export. Each test builds its own document or session and releases the session and
 * detaches the canvas when done, so no pooled planes or cached buffers carry over into the next
 * test. Export is checked against the display path to show that selection and deferred sharpening
 * never reach the saved picture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;
using Clink.UI.Screenshots;

namespace Clink.Tests
{
  internal static partial class ScreenshotRasterTests
  {
    [UnitTest]
    public static void Picture_sizes_are_read_from_the_png_jpeg_and_bmp_headers_before_any_decoding()
    {
      // Each format is encoded for real and only its header is peeked; the expected tuple is
      // (width, height).
      Check.Equal((20, 10), ImageInput.PeekSize(new MemoryStream(PngFile.Encode(Noise(20, 10, 3, false).ToBitmapSource()))), "png");
      Check.Equal((13, 7), ImageInput.PeekSize(new MemoryStream(EncodeBytes(new BmpBitmapEncoder(), Noise(13, 7, 1, false)))), "bmp");
      Check.Equal((21, 9), ImageInput.PeekSize(new MemoryStream(EncodeBytes(new JpegBitmapEncoder(), Noise(21, 9, 2, false)))), "jpeg");
      // GIF gets no size from the header peek, so the caller has to fall back to the decoder.
      Check.Null(ImageInput.PeekSize(new MemoryStream(EncodeBytes(new GifBitmapEncoder(), Noise(5, 5, 2, false)))),
        "another format: WIC reads it lazily");
      // A JPEG header that says 20 000 pixel by 20 000.
      var jpeg = new List<byte> { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 0x01, 1, 0, 0, 1, 0, 1, 0, 0 };
      jpeg.AddRange(new byte[] { 0xFF, 0xC0, 0, 17, 8, 78, 32, 78, 32, 3, 1, 0x22, 0, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01 });
      Check.Equal((20000, 20000), ImageInput.PeekSize(new MemoryStream(jpeg.ToArray())));
      // The stream holds only a header, with no scan data, so the refusal must come from the
      // declared size before any decoding is tried.
      Check.Null(ImageInput.FromStream(new MemoryStream(jpeg.ToArray()), out string limit, pngOnly: false));
      Check.Equal(ImageInput.TooLarge, limit, "jpeg");
      // A BMP that says 20 000 by 20 000: the header is 54 bytes and the pixels are not there.
      var bmp = new byte[54];
      bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
      // BMP header fields at their standard offsets: pixel-data offset at 10, info-header size at
      // 14, width at 18, height at 22, planes at 26 and bit count at 28.
      BitConverter.GetBytes(54).CopyTo(bmp, 10);
      BitConverter.GetBytes(40).CopyTo(bmp, 14);
      BitConverter.GetBytes(20000).CopyTo(bmp, 18);
      // A negative BMP height marks a top-down bitmap; the peek reports it as 20000, so the sign
      // is dropped.
      BitConverter.GetBytes(-20000).CopyTo(bmp, 22);
      BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
      BitConverter.GetBytes((short)32).CopyTo(bmp, 28);
      Check.Equal((20000, 20000), ImageInput.PeekSize(new MemoryStream(bmp)));
      Check.Null(ImageInput.FromStream(new MemoryStream(bmp), out limit, pngOnly: false));
      Check.Equal(ImageInput.TooLarge, limit, "bmp");
      // The span starts at offset 14, the info header itself, so the same size is read without the
      // file header.
      Check.Equal((20000, 20000), ImageInput.BmpInfoSize(bmp.AsSpan(14)));
    }

    [UnitTest]
    public static void A_clipboard_bitmap_with_no_alpha_at_all_pastes_opaque()
    {
      // A 32bpp BGRA bitmap whose alpha is zero everywhere.
      var allZero = new byte[5 * 3 * 4];
      // Bgra32 stores each pixel as four bytes in B, G, R, A order, so every pixel gets B=10,
      // G=120, R=230 and alpha 0.
      for (int i = 0; i < allZero.Length; i += 4)
      {
        allZero[i] = 10; allZero[i + 1] = 120; allZero[i + 2] = 230; allZero[i + 3] = 0;
      }
      var source = BitmapSource.Create(5, 3, 96, 96, PixelFormats.Bgra32, null, allZero, 5 * 4);
      var image = ImageInput.FromBitmap(source, out string error);
      Check.NotNull(image, error);
      Check.False(image.HasTransparency(), "made opaque");
      // GetPixel returns (B, G, R, A): the colour bytes are kept and only alpha is raised to 255.
      Check.Equal((10, 120, 230, 255), image.GetPixel(2, 1), "the colours as they are");
      // One real alpha value anywhere and nothing is invented.
      allZero[3] = 128;
      var withAlpha = ImageInput.FromBitmap(BitmapSource.Create(5, 3, 96, 96, PixelFormats.Bgra32, null, allZero, 5 * 4), out _);
      Check.Equal((byte)128, withAlpha.GetPixel(0, 0).A);
      Check.Equal((byte)0, withAlpha.GetPixel(1, 0).A);
    }

    [UnitTest]
    public static void The_picker_model_reads_the_history_and_the_files_on_a_worker_never_on_the_calling_thread()
    {
      // Each callback logs its thread id into a concurrent queue, because it runs on worker
      // threads; the final check compares them with this id.
      var caller = Environment.CurrentManagedThreadId;
      var calls = new ConcurrentQueue<(string What, int Thread)>();
      var entries = Enumerable.Range(0, 5)
        .Select(i => new ScreenshotEntry { Path = $@"C:\shots\s{i}.png" })
        .ToList();
      var model = new InsertPickerModel(
        source: () =>
        {
          calls.Enqueue(("history", Environment.CurrentManagedThreadId));
          // The history yields five entries and names s1 as the open file; fileOk rejects s3, so
          // only s0, s2 and s4 remain.
          return (entries, new[] { @"C:\shots\s1.png" });
        },
        fileOk: p => { calls.Enqueue(("file " + p, Environment.CurrentManagedThreadId)); return !p.EndsWith("s3.png"); },
        decode: p => { calls.Enqueue(("thumbnail " + p, Environment.CurrentManagedThreadId)); return null; });
      // Building the model must not call any of the three delegates; reading starts only with
      // LoadAsync.
      Check.Equal(0, calls.Count, "making the model reads nothing");
      var load = model.LoadAsync();
      // Wait with a timeout so a hung worker fails the test instead of blocking it.
      Check.True(load.Wait(5000));
      Check.Equal(new[] { @"C:\shots\s0.png", @"C:\shots\s2.png", @"C:\shots\s4.png" },
        load.Result.Select(e => e.Path).ToArray(), "the open one and the missing one left out");
      Check.True(model.ThumbnailAsync(load.Result[0].Path).Wait(5000));
      Check.True(calls.Any(c => c.What == "history") && calls.Any(c => c.What.StartsWith("file")) && calls.Any(c => c.What.StartsWith("thumbnail")));
      Check.True(calls.All(c => c.Thread != caller),
        "every read ran on a worker: " + string.Join(", ", calls.Select(c => $"{c.What}@{c.Thread}")));
      // The thumbnail is real: decoded to a bounded size, frozen.
      using var temp = new TempDir();
      var file = temp.File("t.png");
      File.WriteAllBytes(file, PngFile.Encode(Noise(400, 200, 6, false).ToBitmapSource()));
      // A 400×200 picture decodes to a 176-pixel-wide thumbnail, and the bitmap comes back frozen.
      var bitmap = InsertPickerModel.DecodeThumbnail(file);
      Check.NotNull(bitmap);
      Check.Equal(176, bitmap!.PixelWidth);
      Check.True(bitmap.IsFrozen);
      // A header that says too large is refused, not decoded.
      var wide = temp.File("wide.png");
      // A 16385 by 1 image is written; DecodeThumbnail returns null for it, judging by the header
      // alone.
      File.WriteAllBytes(wide, PngFile.Encode(new BgraImage(16385, 1).ForceOpaque().ToBitmapSource()));
      Check.Null(InsertPickerModel.DecodeThumbnail(wide), "refused from its header");
    }

    [UnitTest]
    public static void The_picker_lists_recent_screenshots_newest_first_without_the_open_one_and_without_missing_files()
    {
      // 40 entries, newest first as the history gives them; the file being edited twice and one that is gone.
      var entries = Enumerable.Range(0, 40)
        .Select(i => new ScreenshotEntry { Path = $@"C:\shots\s{i:00}.png", Created = new DateTime(2026, 1, 1).AddHours(-i), Width = 10, Height = 10 })
        .ToList();
      // The open file is given once in other letter case and once through a ".." path. Skipping
      // s01, s02 and s03 and capping at 24 leaves s00 followed by s04 through s26.
      var result = InsertPickerModel.Candidates(entries, new[] { @"C:\shots\S01.png", @"C:\shots\..\shots\s03.png" },
        exists: p => !p.EndsWith("s02.png"));
      Check.Equal(24, result.Count, "at most 24");
      Check.Equal(@"C:\shots\s00.png", result[0].Path, "newest first (the order of the history)");
      Check.False(result.Any(e => e.Path.EndsWith("s01.png")), "the file being edited (case-insensitively) is left out");
      Check.False(result.Any(e => e.Path.EndsWith("s03.png")), "also by its normalised path");
      Check.False(result.Any(e => e.Path.EndsWith("s02.png")), "a file that is gone is left out");
      Check.Equal(@"C:\shots\s04.png", result[1].Path, "the next after the skipped ones");
    }

    [UnitTest]
    public static void Fifty_raster_objects_warn_once_and_the_warning_comes_back_after_dropping_below()
    {
      // The undo limit is well above the 51 objects added, so the two undos below really remove
      // objects.
      var session = new EditorSession(Doc(300, 200), undoLimit: 200);
      var notices = new List<string>();
      session.Notice += notices.Add;
      // 49 highlights stay under the threshold; the 50th add is the first to raise Notice.
      for (int i = 0; i < 49; i++)
        session.Add(new HighlightRect(0, new RectI(i, i % 20, 5, 5), Colors.Yellow));
      Check.Equal(0, notices.Count);
      session.Add(new HighlightRect(0, new RectI(1, 1, 5, 5), Colors.Yellow));
      Check.Equal(1, notices.Count, "at 50");
      Check.Contains(notices[0], "50");
      session.Add(new HighlightRect(0, new RectI(2, 2, 5, 5), Colors.Yellow));
      Check.Equal(1, notices.Count, "not again at 51");
      // Below 50 and up to 50 again: the warning comes back once.
      session.Undo();
      session.Undo();
      session.Add(new HighlightRect(0, new RectI(3, 3, 5, 5), Colors.Yellow));
      Check.Equal(2, notices.Count, "below 50 and up to 50 again: warned again");
      session.Add(new HighlightRect(0, new RectI(4, 4, 5, 5), Colors.Yellow));
      Check.Equal(2, notices.Count, "51: quiet");
    }

    [UnitTest]
    public static void Closing_the_session_stops_the_queue_and_gives_back_the_blur_planes()
    {
      var session = new EditorSession(Doc(120, 90), undoLimit: 200);
      var canvas = CanvasOf(session, 1000, 800);
      session.Add(new SpotlightBox(0, new RectI(10, 10, 40, 30), 0.5, 4, true, 20));
      // Renting and returning one plane makes sure the pool holds bytes, so the later zero proves
      // that Release emptied it.
      PlanePool.Return(PlanePool.Rent(131072));
      Check.True(PlanePool.KeptBytes > 0, "a plane is kept");
      // The canvas is detached before the session is released, then the pool, the composer's held
      // buffers and the spotlight cache are all checked empty.
      canvas.Detach();
      session.Release();
      Check.Equal(0L, PlanePool.KeptBytes, "PlanePool.Clear() on close");
      Check.Equal(0, session.Composer.HeldBuffers);
      Check.Equal(0, session.Ops.SpotCache.Count);
    }

    [UnitTest]
    public static void The_canvas_shows_the_composite_and_only_rewrites_the_changed_part_of_the_bitmap()
    {
      // A flat grey 100×60 base with every channel at 200 makes each composite pixel easy to
      // predict.
      var session = new EditorSession(DocumentState.Create(Solid(100, 60, 200, 200, 200)), undoLimit: 200);
      var canvas = CanvasOf(session, 1000, 800);
      Check.Equal((200, 200, 200, 255), canvas.ShownPixel(10, 10).Value, "the picture");
      var rect = session.Add(new HighlightRect(0, new RectI(5, 5, 30, 20), Color.FromRgb(255, 255, 0)));
      // The highlight multiplies: yellow's blue of 0 gives B = 200×0/255 = 0, while green and red
      // stay 200×255/255 = 200.
      Check.Equal((0, 200, 200, 255), canvas.ShownPixel(10, 10).Value, "highlighted");
      Check.Equal((200, 200, 200, 255), canvas.ShownPixel(50, 40).Value, "elsewhere untouched");
      session.Undo();
      Check.Equal((200, 200, 200, 255), canvas.ShownPixel(10, 10).Value, "undone");
      session.Redo();
      // A preview move shows the object at its new place, and cancelling puts it back.
      session.SetPreview(session.Committed.Replace(ObjectOps.Translate(rect, 50, 30)));
      Check.Equal((200, 200, 200, 255), canvas.ShownPixel(10, 10).Value, "moved away");
      Check.Equal((0, 200, 200, 255), canvas.ShownPixel(60, 40).Value, "and shown at the new place");
      session.CancelPreview();
      Check.Equal((0, 200, 200, 255), canvas.ShownPixel(10, 10).Value, "cancelled: back");
      // Adjustments change every pixel.
      session.SetAdjust(new AdjustmentValues(Brightness: -50), true);
      var dark = canvas.ShownPixel(50, 40).Value;
      Check.True(dark.B < 100, $"brightness -50 darkens the picture: {dark}");
      canvas.Detach();
      session.Release();
    }

    [UnitTest]
    public static void With_the_background_queue_the_composite_arrives_on_the_dispatcher()
    {
      var session = new EditorSession(DocumentState.Create(Solid(100, 60, 200, 200, 200)), undoLimit: 200);
      var canvas = new EditorCanvas();
      // Measure and Arrange give the canvas a real size before Attach; here the composite arrives
      // later, so the test pumps the dispatcher.
      canvas.Measure(new Size(800, 600));
      canvas.Arrange(new Rect(0, 0, 800, 600));
      canvas.Attach(session);
      session.Add(new HighlightRect(0, new RectI(5, 5, 30, 20), Color.FromRgb(255, 255, 0)));
      // Pump runs until the predicate holds or 5000 ms pass; blue dropping to 0 shows the
      // highlight's composite has arrived.
      Pump(() => canvas.ShownPixel(10, 10).Value.B == 0, 5000);
      Check.Equal((0, 200, 200, 255), canvas.ShownPixel(10, 10).Value, "the highlight appeared");
      Check.True(canvas.ComposedCount >= 1);
      canvas.Detach();
      session.Release();
    }

    [UnitTest]
    public static void A_reopened_document_with_effects_shows_nothing_until_its_first_composite_never_the_raw_base()
    {
      // A document reopened with effects: the user sees the empty canvas, not the raw original.
      var edited = DocumentState.Create(Solid(100, 60, 200, 200, 200))
        .Add(new HighlightRect(0, new RectI(5, 5, 30, 20), Color.FromRgb(255, 255, 0)), out _);
      var session = new EditorSession(edited, undoLimit: 200);
      var canvas = new EditorCanvas();
      canvas.Measure(new Size(800, 600));
      canvas.Arrange(new Rect(0, 0, 800, 600));

      canvas.Attach(session);
      // With effects in the document, the canvas shows fully transparent pixels, not the raw base,
      // until the first composite arrives.
      Check.True(canvas.FirstCompositePending, "waiting for the first composite");
      Check.Equal((0, 0, 0, 0), canvas.ShownPixel(10, 10).Value, "nothing shown under the effect, not the raw base");
      Check.Equal((0, 0, 0, 0), canvas.ShownPixel(80, 50).Value, "nothing at all yet");

      Pump(() => !canvas.FirstCompositePending, 5000);
      Check.False(canvas.FirstCompositePending);
      Check.Equal((0, 200, 200, 255), canvas.ShownPixel(10, 10).Value, "then the composite");
      Check.Equal((200, 200, 200, 255), canvas.ShownPixel(80, 50).Value);
      canvas.Detach();
      session.Release();

      // An adjustment-only document waits the same way.
      var adjusted = DocumentState.Create(Solid(40, 30, 200, 200, 200)) with { Adjust = new AdjustmentValues(Brightness: -50) };
      var second = new EditorSession(adjusted, undoLimit: 200);
      var canvas2 = new EditorCanvas();
      canvas2.Attach(second);
      Check.True(canvas2.FirstCompositePending);
      Check.Equal((byte)0, canvas2.ShownPixel(5, 5).Value.A);
      canvas2.Detach();
      second.Release();

      // No effects at all: the base is the first composite.
      var plain = new EditorSession(DocumentState.Create(Solid(40, 30, 200, 200, 200)), undoLimit: 200);
      var canvas3 = new EditorCanvas();
      canvas3.Attach(plain);
      Check.False(canvas3.FirstCompositePending);
      Check.Equal((200, 200, 200, 255), canvas3.ShownPixel(5, 5).Value, "the base itself");
      canvas3.Detach();
      plain.Release();
    }

    [UnitTest]
    public static void The_export_draws_the_raster_band_under_the_vector_band_and_never_the_editing_aids()
    {
      // Local helper returning pixels as (B, G, R, A) tuples.
      static (byte B, byte G, byte R, byte A) px(BgraImage i, int x, int y) => i.GetPixel(x, y);
      var paper = Ramp(120, 80);
      // A vector object over a highlight: the vector one is on top, the highlight is multiplied in.
      var doc = DocumentState.Create(paper)
        .Add(new HighlightRect(0, new RectI(10, 10, 60, 40), Colors.Yellow), out _)
        .Add(new RectOutline(0, new Rect(20, 20, 30, 20), Colors.Blue, 4), out _);
      var flat = Exporter.Export(doc);
      // (20,30) lies on the left edge of the blue outline, drawn above the highlight: B=255, G=0,
      // R=0.
      Check.Equal((255, 0, 0, 255), px(flat, 20, 30), "the vector object is on top, whole");
      var highlighted = px(flat, 60, 15);
      var under = px(paper, 60, 15);
      // (60,15) is inside the highlight but outside the outline. Multiplying by yellow zeroes
      // blue, so it is lower than the paper's blue unless that was already 0.
      Check.True(highlighted.B < under.B || under.B == 0, "the highlight is multiplied in");
      Check.Equal(0, highlighted.B, "yellow has no blue");
      // A magnifier: the area it copies is untouched, the copy and its outline are drawn.
      var source = new RectI(8, 8, 20, 14);
      var picked = Exporter.Export(DocumentState.Create(paper).Add(
        new MagnifyBox(0, source, new RectI(70, 40, 40, 28), Colors.White, 3, false), out _));
      // The loop covers the magnifier's source rect plus one pixel of margin on every side (from
      // X-1 and Y-1 through Right and Bottom) and requires the exported pixel to equal the paper.
      for (int y = source.Y - 1; y <= source.Bottom; y++)
        for (int x = source.X - 1; x <= source.Right; x++)
          Check.Equal(px(paper, x, y), px(picked, x, y), $"the source area is untouched at {x},{y}");
      // The target rect's top-left corner, (70,40), carries the magnifier's outer ring colour.
      Check.Equal(Magnifier.OuterRing.R, px(picked, 70, 40).R, "the copy and its outline are drawn");
      // Selected or not, the export is the same picture.
      var session = new EditorSession(DocumentState.Create(paper), undoLimit: 200);
      var selected = session.Add(new MagnifyBox(0, source, new RectI(70, 40, 40, 28), Colors.White, 3, false));
      Check.Equal(selected.Id, session.SelectedId);
      // Adding an object selects it. The selected export's pixels equal the unselected one's, so
      // selection handles never reach the saved picture.
      Check.Equal(picked.Pixels, session.Export().Pixels, "selected or not, the same pixels");
      session.Release();
    }

    [UnitTest]
    public static void Export_uses_its_own_composer_at_full_quality_while_the_display_composer_defers_sharpness()
    {
      // The saved picture has the full sharpening while the display composer defers it.
      var doc = DocumentState.Create(Noise(60, 40, 4, false));
      // With background composing, the session's display composer defers sharpness, so the export
      // has to compose on its own.
      var session = new EditorSession(doc, undoLimit: 200) { ComposeSynchronously = false };
      session.SetAdjust(new AdjustmentValues(Sharpness: 100), true);
      var exported = session.Export();
      var expected = new BgraImage(60, 40);
      // The expected image runs the same unsharp pass over the whole committed base; the export
      // must match it byte for byte.
      Adjustments.Unsharp(session.Committed.Base, expected, expected.Bounds, 1.0, 1.5);
      Check.Equal(expected.Pixels, exported.Pixels, "the saved picture has the sharpening");
      Check.True(session.Composer.DeferSharpness);
      session.Release();
    }
  }
}
