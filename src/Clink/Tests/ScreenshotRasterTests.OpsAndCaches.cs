using System.Collections.Immutable;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;

namespace Clink.Tests;

/// <summary>
/// Guards that each per-object raster pass is the library routine for it -- the editor does not<br/>
/// keep its own second implementation of a blur, a magnifier or a brush -- and that the three things<br/>
/// the composer's speed compares for equality, which dirty region an object produces, what pixels a<br/>
/// pixel of a cached destination reads, and when its caches are rebuilt, say exactly what the code<br/>
/// does.
/// </summary>
internal static partial class ScreenshotRasterTests
{
    [UnitTest]
    public static void Each_raster_record_gives_the_pixels_of_the_library_call()
    {
        var src = Noise(70, 50, seed: 11, alpha: true);
        var r = new RectI(8, 6, 40, 30);
        var dims = new (string, EditorObject, Action<BgraImage, BgraImage, RectI>)[]
        {
            ("blur", new BlurRegion(0, r, 4, false, 12), new Action<BgraImage, BgraImage, RectI>((s, d, ra) => BoxBlur.Blur(s, d, src.Bounds, ra, 4))),
            ("pixelate", new BlurRegion(0, r, 4, true, 9), new Action<BgraImage, BgraImage, RectI>((s, d, ra) => Pixelate.Apply(s, d, src.Bounds, ra, 9))),
            ("highlight rect", new HighlightRect(0, r, Colors.Yellow), new Action<BgraImage, BgraImage, RectI>((s, d, ra) => Highlight.Rect(s, d, src.Bounds, ra, Colors.Yellow))),
        };
        foreach (var (name, op, shot) in dims)
        {
            var expected = src.Clone();
            // Each library routine writes into a clone of the source, so pixels outside the region
            // stay as in the source, which is what the composer leaves there too.
            shot(src, expected, r);
            Check.Equal(expected.Pixels, Through(op, src).Pixels, name);
        }

        var pts = ImmutableArray.Create(new Point(5, 5), new Point(50, 30), new Point(30, 44));
        var mask = StrokeMask.Rasterize(pts, 11, src.Bounds);
        var expectedStroke = src.Clone();
        Highlight.Multiply(src, expectedStroke, src.Bounds, mask, Colors.LimeGreen);
        Check.Equal(expectedStroke.Pixels, Through(new HighlightStroke(0, pts, 11, Colors.LimeGreen), src).Pixels, "highlight stroke (the StrokeMask through Highlight.Multiply)");

        // The levels are built from the whole source with radius 5 and the gradient flag, matching
        // the SpotlightBox settings below.
        var levels = Spotlight.Build(src, 5, true);
        var expectedSpot = src.Clone();
        Spotlight.Blend(src, expectedSpot, src.Bounds, levels, r, 0.6, 20);
        Check.Equal(expectedSpot.Pixels, Through(new SpotlightBox(0, r, 0.6, 5, true, 20), src).Pixels, "spotlight (gradient)");

        var expectedZoom = src.Clone();
        Magnifier.Render(src, expectedZoom, src.Bounds, new RectI(3, 3, 16, 10), new RectI(30, 25, 32, 20), true, Colors.White, 3);
        Check.Equal(expectedZoom.Pixels, Through(new MagnifyBox(0, new RectI(3, 3, 16, 10), new RectI(30, 25, 32, 20), Colors.White, 3, true), src).Pixels, "magnify");

        var expectedErase = src.Clone();
        SmartErase.Fill(src, expectedErase, src.Bounds, r, 3, 12);
        Check.Equal(expectedErase.Pixels, Through(new SmartEraseRect(0, r), src).Pixels, "smart erase");

        var brush = Noise(9, 7, seed: 2, alpha: true);
        var expectedInsert = src.Clone();
        Resample.Over(brush, expectedInsert, expectedInsert.Bounds, new RectI(12, 9, 27, 21), 0.55);
        Check.Equal(expectedInsert.Pixels, Through(new InsertedImage(0, brush, new RectI(12, 9, 27, 21), 0.55), src).Pixels, "inserted image: Resample.Over with the opacity");
    }

    [UnitTest]
    public static void AffectedBy_and_ReadRegion_follow_each_ops_dependencies()
    {
        var image = new RectI(0, 0, 200, 150);
        var ops = new RasterOps();
        var context = new OpContext(image, 1);

        // A magnifier's destination dirties when its SOURCE changes.
        var magnifier = ops.Create(new MagnifyBox(1, new RectI(10, 10, 20, 20), new RectI(100, 60, 40, 40), Colors.White, 3, false), context);
        var at = new RectI(15, 15, 2, 2);
        // The magnifier's source is (10,10,20,20); a change at (15,15) lies inside it, so the
        // whole destination must redraw.
        Check.True(magnifier.AffectedBy(at).Contains(new RectI(100, 60, 40, 40)), "source -> the whole dest");
        Check.True(magnifier.AffectedBy(at).Contains(at), "and the change itself");
        var far = new RectI(150, 120, 3, 3);
        Check.Equal(far, magnifier.AffectedBy(far), "a change far from the source dirties only itself");
        Check.True(magnifier.ReadRegion(new RectI(105, 65, 2, 2)).Contains(new RectI(10, 10, 20, 20)), "a dest pixel reads the source");
        Check.Equal(new RectI(5, 5, 2, 2), magnifier.ReadRegion(new RectI(5, 5, 2, 2)), "elsewhere only itself");

        // A smart erase dirties everything its ring can see.
        var box = new RectI(60, 40, 30, 20);
        var erase = ops.Create(new SmartEraseRect(1, box), context);
        var ring = new RectI(59, 45, 1, 1);
        Check.True(erase.AffectedBy(ring).Contains(box), "a ring pixel dirties the whole rectangle");
        Check.Equal(new RectI(10, 10, 2, 2), erase.AffectedBy(new RectI(10, 10, 2, 2)), "outside the ring: nothing more");
        // Smart erase fills the rectangle from a ring of 3 pixels around it, matching the 3 passed
        // to SmartErase.Fill above.
        Check.True(erase.ReadRegion(new RectI(70, 50, 1, 1)).Contains(box.Inflate(3)), "a pixel of the rectangle needs the ring");

        // A blur dirties the blocks a change falls on; each of them is rewritten whole, so that makes<br/>
        // the dependency closed -- without it two passes of the run meeting at a block corner would be<br/>
        // two writes of the same pixel.
        var blurBox = new RectI(5, 7, 60, 40);
        var blur = ops.Create(new BlurRegion(1, blurBox, 0, true, 12), context);
        var hit = blur.AffectedBy(new RectI(18, 12, 1, 1));
        Check.True(hit.Contains(new RectI(17, 7, 12, 12)), "the block that holds the pixel");
        // The probe pixel (18,12) falls in the 12-pixel block whose origin is the rectangle's
        // corner plus 12 in x: x 17..28, y 7..18, so only that block is rewritten.
        Check.Equal(new RectI(17, 7, 12, 12), hit, "exactly that block (the pixel is inside it)");
        var corner = blur.AffectedBy(new RectI(16, 18, 2, 2));
        // Pixels (16..17, 18..19) straddle the block lines at x 17 and y 19, so the four blocks
        // from (5,7) to (29,31) are dirtied, a 24 by 24 square.
        Check.Equal(new RectI(5, 7, 24, 24), corner, "a change on a block corner: the four blocks");
        var edge = blur.AffectedBy(new RectI(63, 45, 1, 1));
        // The rectangle ends at x 65 and y 47; blocks start at 53 and 43, so the last block is cut
        // to 12 by 4 rather than running past the footprint.
        Check.Equal(new RectI(53, 43, 12, 4), edge, "the last, cut, block stays inside the rectangle");

        // The spotlight is global: any change anywhere dirties the image, because the whole picture is<br/>
        // dimmed (this is the cost the design chose).
        var spot = ops.Create(new SpotlightBox(1, new RectI(20, 20, 40, 30), 0.5, 4, false, 10), context);
        var any = spot.AffectedBy(new RectI(1, 1, 1, 1));
        // The result may extend past the image, so it is clipped before comparing with the image
        // bounds.
        Check.Equal(image, any.Intersect(image), "any change dirties everything");
        Check.True(spot.AffectedBy(RectI.Empty).IsEmpty, "no change, nothing");

        // A blur's reads are a margin around its own change, clipped to its rectangle.
        var blur2 = ops.Create(new BlurRegion(1, new RectI(50, 50, 40, 40), 5, false, 0), context);
        var m = BoxBlur.ReadMargin(5);
        var ch = new RectI(70, 70, 2, 2);
        // The blur at radius 5 reads a margin around each pixel; the dirty region is the change
        // plus that margin, clipped to the blur rectangle (50,50,40,40).
        Check.Equal(ch.Union(ch.Inflate(m).Intersect(new RectI(50, 50, 40, 40))), blur2.AffectedBy(ch), "input plus margin, inside the footprint");
        Check.True(blur2.AffectedBy(ch).Contains(ch));
        var reads = blur2.ReadRegion(ch).Intersect(new RectI(50, 50, 40, 40));
        Check.Equal(ch.Inflate(m).Intersect(new RectI(50, 50, 40, 40)), reads.Intersect(ch.Inflate(m)), "reads the margin around it");

        // A highlight is purely per-pixel: its destination dirties only where it paints.
        var highlight = ops.Create(new HighlightRect(1, new RectI(50, 50, 40, 40), Colors.Yellow), context);
        var touched = new RectI(60, 60, 3, 3);
        Check.Equal(touched, highlight.AffectedBy(touched), "a per-pixel op: just the pixels");
    }

    [UnitTest]
    public static void Spotlight_levels_are_cached_per_object_and_only_a_change_of_their_input_or_settings_rebuilds_them()
    {
        var composer = RasterOps.NewComposer(out var ops);
        var doc = DocumentState.Create(Noise(120, 90, seed: 4));
        doc = doc.Add(new HighlightRect(0, new RectI(5, 5, 30, 20), Colors.Yellow), out _);
        doc = doc.Add(new SpotlightBox(0, new RectI(30, 20, 40, 30), 0.5, 4, true, 30), out var first);
        composer.Compose(doc);
        Check.Equal(1, ops.SpotCache.Builds, "built once");

        // Moving the spotlight and changing its dim recomposes the dirty region; the levels are built<br/>
        // once and reused.
        var spot = (SpotlightBox)first;
        for (var i = 0; i < 6; i++)
        {
            // Only position and dim change, neither of which is an input of the levels, so each
            // compose must reuse the single build and still match a fresh composer.
            doc = doc.Replace(spot with { Box = new RectI(30 + i * 3, 20 + i, 40 + i, 30), Dim = 0.3 + i * 0.05 });
            var fresh = RasterOps.NewComposer().Compose(doc);
            Check.Equal(fresh.Pixels, composer.Compose(doc).Pixels, $"move {i}");
        }

        Check.Equal(1, ops.SpotCache.Builds, "six moves: no new levels");

        // Radius is an input of the levels, so a changed radius forces a new build.
        doc = doc.Replace(spot with { Radius = spot.Radius + 2 });
        composer.Compose(doc);
        Check.Equal(2, ops.SpotCache.Builds, "radius");
        doc = doc.Replace(spot with { Radius = spot.Radius + 2, Gradient = !spot.Gradient });
        composer.Compose(doc);
        Check.Equal(3, ops.SpotCache.Builds, "gradient flag");

        // A replacement that changes nothing rebuilds nothing.
        doc = doc.Replace(doc.Raster[0] with { });
        composer.Compose(doc);
        Check.Equal(3, ops.SpotCache.Builds, "an equal object changes nothing");

        // And the levels are of the backdrop below, so changing it rebuilds them.
        doc = doc.Replace(((HighlightRect)doc.Raster[0]) with { Color = Colors.Cyan });
        var below = composer.Compose(doc);
        Check.Equal(4, ops.SpotCache.Builds, "the pixels below changed");
        Check.Equal(RasterOps.NewComposer().Compose(doc).Pixels, below.Pixels);

        // At most two level sets are held, whatever the objects.
        Check.True(ops.SpotCache.Count <= 2);
    }

    [UnitTest]
    public static void The_composer_holds_a_fixed_number_of_pictures_whatever_the_number_of_objects()
    {
        var random = new Random(77);
        var doc = DocumentState.Create(Noise(200, 150, seed: 5));
        for (var i = 0; i < 60; i++) doc = doc.Add(Gen(random, 200, 150, true), out _);
        Check.Equal(60, doc.Raster.Count);

        var composer = RasterOps.NewComposer(out var ops);
        composer.Compose(doc);
        // A 200 by 150 BGRA picture is 4 bytes per pixel: 200 * 150 * 4 = 120 000 bytes.
        const long picture = 200L * 150 * 4; // 120 000 bytes
        // A few pictures -- at most five -- and not a picture per object.
        Check.True(composer.HeldBuffers <= 5, $"after 60 objects: {composer.HeldBuffers} buffers");
        foreach (var index in new[] { 30, 0, 59, 12 })
        {
            doc = doc.Replace(doc.Raster[index].Translate(4, 3));
            composer.Compose(doc);
            Check.True(composer.HeldBuffers <= 5, $"after an edit of object {index}: {composer.HeldBuffers} buffers");
        }

        var memory = composer.Memory;
        Check.True(memory.Pictures <= 5L * picture, $"{memory.Pictures} bytes of pictures for {picture}-byte pictures");
        // The op caches are counted, and the level sets are bounded.
        Check.Equal(ops.SpotCache.Bytes + ops.MaskBytes, memory.Caches, "the op caches are counted");
        Check.True(ops.SpotCache.Count <= 2 && memory.PeakCaches >= ops.SpotCache.Bytes, "the level sets are bounded and the peak of a rebuild is recorded");
        // Several objects may share one bitmap; Distinct counts each shared bitmap once, as the
        // composer is expected to.
        var inserted = doc.Raster.OfType<InsertedImage>().Select(image => image.Image).Distinct().Sum(image => (long)image.Pixels.Length);
        Check.Equal(inserted, memory.Inserted, "the inserted images are counted");
        Check.Equal(memory.Pictures + memory.Caches + memory.Inserted, composer.HeldBytes, "HeldBytes is all of it");
        Log.Info($"composer memory with 60 objects at 200x150: {memory}");

        // With adjustments the sharpened pictures are held as well, still a fixed number of pictures<br/>
        // whatever the number of objects.
        var adjusting = doc with { Adjust = new AdjustmentValues(10, 10, 80) };
        composer.DeferSharpness = true;
        composer.Compose(adjusting);
        // With sharpness deferred, the sharpened pictures exist only after PrepareSharpened, so
        // the second compose is the one that holds them, raising the bound from five to seven.
        composer.PrepareSharpened();
        composer.Compose(adjusting);
        Check.True(composer.HeldBuffers <= 7, $"with adjustments: {composer.HeldBuffers} buffers");
        Check.True(composer.Memory.Pictures <= 7L * picture);

        // And nothing is held past what the document needs: without objects or adjustments nothing is held.
        composer.Compose(DocumentState.Create(doc.Base));
        Check.Equal(0, composer.HeldBuffers, "no objects, no adjustment: nothing held");
        // What the op cache holds is bounded and dropped when the edits leave the list: no spotlight in<br/>
        // the list, no spotlight level; no stroke, no stroke mask.
        Check.Equal(0, ops.SpotCache.Count, "no spotlight in the list: no levels");
        Check.Equal(0, ops.MaskCount, "no stroke in the list: no masks");

        // A document of three objects is held within the same bound.
        var bare = DocumentState.Create(doc.Base);
        for (var i = 0; i < 3; i++) bare = bare.Add(doc.Raster[i] with { }, out _);
        var bareComposer = RasterOps.NewComposer();
        bareComposer.Compose(bare);
        bareComposer.Compose(bare.Replace(bare.Raster[0].Translate(2, 2)));
        Check.True(bareComposer.HeldBuffers <= 5 && bareComposer.HeldBuffers >= 1);
        composer.Clear();
        Check.Equal(0, composer.HeldBuffers, "Clear drops everything");
    }

    [UnitTest]
    public static void A_stale_result_is_never_delivered_and_only_one_compose_is_in_flight()
    {
        // Completed is raised inline; the first compose is held at a gate inside the op, so the later<br/>
        // requests arrive while it runs.
        var gate = new ManualResetEventSlim(false);
        var started = new ManualResetEventSlim(false);
        // The op factory blocks on the gate so the first compose stays in flight while the later
        // requests are queued.
        var queue = new ComposeQueue(new RasterComposer { OpFor = (o, context) =>
        {
            started.Set();
            gate.Wait();
            return new RasterOps().Create(o, context);
        }},
        action =>
        {
            action();
        });
        var delivered = new List<(long Version, BgraImage Image)>();
        queue.Completed += r => delivered.Add((r.Version, r.Image));

        var d = DocumentState.Create(Solid(30, 20, 9, 9, 9));
        DocumentState request(int value) => d.Add(new InsertedImage(0, Solid(30, 20, (byte)value, (byte)value, (byte)value), new RectI(0, 0, 30, 20), 1), out _);

        queue.Request(request(10), false, false);
        Check.True(started.Wait(5000), "the first compose started");
        // While it runs, three more requests arrive; only the newest of them is composed.
        queue.Request(request(20), false, false);
        queue.Request(request(30), false, false);
        queue.Request(request(40), false, false);
        Check.True(queue.Busy);
        gate.Set();
        Check.True(queue.WaitIdle(5000), "idle at the end");

        // The first compose cannot be cancelled once started, so it runs to completion; the
        // requests for 20 and 30 are replaced by 40 before the gate opens and never start.
        Check.Equal(2, queue.Started, "the first (stale) one and the newest; the two in between never ran");
        // The first result belongs to version 1 while version 4 is already requested, so it is
        // discarded instead of delivered.
        Check.Equal(1, queue.Dropped, "the stale result was dropped");
        Check.Equal(1, delivered.Count, "and only the newest was delivered");
        // Versions count requests from 1, so the fourth request carries version 4.
        Check.Equal(4, delivered[0].Version);
        // Item3 of the pixel is expected to be 40, the grey level of the inserted image in the
        // newest request.
        Check.Equal(40, delivered[0].Image.GetPixel(3, 3).Item3, "its pixels are those of the newest state");
        Check.Equal(1, queue.MaxInFlight, "never two composes at once");
        queue.Shutdown();
    }

    [UnitTest]
    public static void Many_requests_from_many_threads_still_run_one_compose_at_a_time_and_end_on_the_newest()
    {
        var composer = RasterOps.NewComposer();
        var queue = new ComposeQueue(composer, action =>
        {
            action();
            return;
        });
        var composed = new List<long>();
        queue.Completed += r =>
        {
            lock (composed) composed.Add(r.Version);
            return;
        };
        var baseImage = Noise(160, 120, seed: 6);
        var states = Enumerable.Range(0, 40).Select(i =>
        {
            var state = DocumentState.Create(baseImage);
            return state.Add(new HighlightRect(0, new RectI(i, i, 30, 20), Colors.Yellow), out _);
        }).ToArray();

        var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
        {
            var random = new Random(1 + t);
            for (var i = 0; i < 10; i++)
            { queue.Request(states[t * 10 + i], false, false); Thread.Sleep(random.Next(0, 3)); }
            return;
        })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());

        // The composes finish in their own time; no pause or spinning.
        Check.True(queue.WaitIdle(10000));
        Check.Equal(1, queue.MaxInFlight);

        // Versions increase, and whatever finished last was delivered last. (Composes may be dropped,<br/>
        // so not every request gets one.)
        Check.True(composed.Count >= 1);
        var latest = queue.LatestVersion;
        // Whatever interleaving the four threads produce, the newest request must be the final
        // delivery, otherwise the screen would end on an older state.
        Check.Equal(latest, composed[composed.Count - 1], "the last delivery is the newest request");
        // A delivery with a lower version than one already delivered would show a stale picture
        // over a newer one.
        Check.True(composed.SequenceEqual(composed.OrderBy(v => v)), "versions only go forward");
        queue.Shutdown();
    }

    [UnitTest]
    public static void A_spotlight_radius_drag_is_debounced_and_a_box_move_is_not()
    {
        var composer = RasterOps.NewComposer(out var ops);
        var queue = new ComposeQueue(composer, action =>
        {
            action();
            return;
        })
        {
            LevelsDebounceMs = 1000
        };
        var delivered = 0;
        queue.Completed += _ =>
        {
            Interlocked.Increment(ref delivered);
            return;
        };

        var doc = DocumentState.Create(Noise(120, 90, seed: 8)).Add(new SpotlightBox(0, new RectI(30, 20, 40, 30), 0.5, 4, true, 30), out var object0);
        var spot = (SpotlightBox)object0;
        queue.Request(doc, false, false);
        Check.True(queue.WaitIdle(5000));
        var builtRadius = ops.SpotCache.Builds;
        var started = queue.Started;
        Check.Equal(1, builtRadius);

        // A box MOVE is not debounced: the compose starts at once.
        queue.Request(doc.Replace(spot with { Box = new RectI(35, 22, 40, 30) }), false, false);
        // A move reuses the cached levels, so it needs no debounce; 150 ms is far below the 1000
        // ms debounce, which makes a delayed start fail here.
        Check.True(WaitFor(() => queue.Started == started + 1, 150), "no delay for a move");
        Check.True(queue.WaitIdle(5000));
        Check.Equal(builtRadius, ops.SpotCache.Builds, "a move builds no levels");
        started = queue.Started;

        // A RADIUS drag is debounced: no compose while it moves, and only one after the last change.
        var watch = Stopwatch.StartNew();
        for (var r = 5; r <= 9; r++)
        {
            queue.Request(doc.Replace(spot with { Radius = r }), false, false);
            Thread.Sleep(20);
        }
        // Five changes 20 ms apart, well inside the debounce: nothing is composed and no levels are built yet.
        Thread.Sleep(80);
        Check.Equal(started, queue.Started, $"no compose while the slider moves (after {watch.ElapsedMilliseconds} ms)");
        Check.Equal(builtRadius, ops.SpotCache.Builds, "no level sets while it moves");
        Check.True(queue.WaitIdle(5000));
        Check.Equal(started + 1, queue.Started, "one compose after the last change");
        // Only the final radius, 9, is built; the intermediate radii 5 to 8 never reach the level
        // cache.
        Check.Equal(builtRadius + 1, ops.SpotCache.Builds, "one build, for the last radius");

        // And the final levels are right.
        var again = RasterOps.NewComposer().Compose(doc.Replace(spot with { Radius = 9 }));
        Check.Equal(again.Pixels, composer.Compose(doc.Replace(spot with { Radius = 9 })).Pixels);
        queue.Shutdown();
    }
}
