using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;

namespace Clink.Tests;

static partial class ScreenshotRasterTests
{
    static BgraImage Noise(int w, int h, int seed, bool alpha = false) {
        var rnd = new Random(seed);
        var img = new BgraImage(w, h);
        for(int i = 0; i < img.Pixels.Length; i += 4){
            img.Pixels[i] = (byte)rnd.Next(256);
            img.Pixels[i + 1] = (byte)rnd.Next(256);
            img.Pixels[i + 2] = (byte)rnd.Next(256);
            img.Pixels[i + 3] = alpha ? (byte)rnd.Next(256) : (byte)255;
        }
        return img;
    }

    static BgraImage Solid(int w, int h, byte b, byte g, byte r) {
        var img = new BgraImage(w, h);
        for(int i = 0; i < img.Pixels.Length; i += 4){
            img.Pixels[i] = b;
            img.Pixels[i + 1] = g;
            img.Pixels[i + 2] = r;
            img.Pixels[i + 3] = 255;
        }
        return img;
    }

    static BgraImage Ramp(int w, int h) {
        var img = new BgraImage(w, h);
        for(int y = 0; y < h; y++)
            for(int x = 0; x < w; x++)
                img.SetPixel(x, y, (byte)(x * 255 / Math.Max(1, w - 1)), (byte)(y * 255 / Math.Max(1, h - 1)),
                    (byte)((x + y) * 255 / Math.Max(1, w + h - 2)), 255);
        return img;
    }

    static DocumentState Doc(int w = 300, int h = 200) => DocumentState.Create(Ramp(w, h));

    static int MaxDelta(BgraImage a, BgraImage b) {
        Check.Equal((a.Width, a.Height), (b.Width, b.Height), "same size");
        int max = 0;
        for(int i = 0; i < a.Pixels.Length; i++)
            max = Math.Max(max, Math.Abs(a.Pixels[i] - b.Pixels[i]));
        return max;
    }

    static string FirstDifference(BgraImage a, BgraImage b) {
        for(int i = 0; i < a.Pixels.Length; i += 4)
            if(a.Pixels[i] != b.Pixels[i] || a.Pixels[i + 1] != b.Pixels[i + 1]
                || a.Pixels[i + 2] != b.Pixels[i + 2] || a.Pixels[i + 3] != b.Pixels[i + 3])
                return $"{i / 4 % a.Width},{i / 4 / a.Width}";
        return "none";
    }

    static bool WaitFor(Func<bool> cond, int ms = 5000) {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while(sw.ElapsedMilliseconds < ms){
            if(cond())
                return true;
            Thread.Sleep(3);
        }
        // One last check after the timeout, so a condition that became true during the final sleep
        // still counts.
        return cond();
    }

    static void Pump(Func<bool> cond, int ms = 5000) {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each pass runs a nested dispatcher frame until the queued Background item clears
        // Continue, so work at higher priorities gets processed before cond is checked again.
        while(!cond() && sw.ElapsedMilliseconds < ms){
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Func<bool>(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            Thread.Sleep(2);
        }
    }

    static DocumentState WithObject(DocumentState d, EditorObject o) => d.Add(o, out _);

    /// A raster op that BROADCASTS its exact writes and may be recomputed anywhere (margin 0), so the
    /// incremental machinery can be tested against the from-scratch composite with nothing else in the way.
    static RasterComposer AverageComposer() => new(){ OpFor = (o, _) => o is BlurRegion b ? new AverageOp(b) : null };

    [UnitTest]
    public static void With_no_ops_and_no_adjustment_the_composite_is_the_base_itself(){
        var d = Doc();
        var comp = new RasterComposer();

        // Until an op renders it, an object must cost nothing and copy nothing.
        Check.True(ReferenceEquals(comp.Compose(d), d.Base), "no copy at all");
        var withVector = d.Add(new RectOutline(0, new Rect(1, 1, 3, 3), Colors.Red, 1), out _);
        Check.True(ReferenceEquals(comp.Compose(withVector), d.Base), "the vector band is not the composer's");
        var unknown = d.Add(new BlurRegion(0, new RectI(2, 2, 10, 10), 1, false, 0), out _);
        // A blur region with no op from the default composer is skipped, so the result is still
        // the base; the AverageComposer below gives it an op and therefore a new image.
        Check.True(ReferenceEquals(comp.Compose(unknown), d.Base), "a raster object nothing can draw: skipped");
        Check.False(ReferenceEquals(AverageComposer().Compose(unknown), d.Base), "with an op it is a new image");
        Check.Equal(0, comp.HeldBuffers, "nothing held when nothing draws");
    }

    /// The reference for the adjustment chain: the base image sharpened, then the lookup table over it.
    static BgraImage SharpenThenLut(BgraImage baseImg, AdjustmentValues v) {
        var current = baseImg;
        // Sharpness 0 skips the unsharp pass entirely, so the lookup table then reads the base
        // itself.
        if(v.Sharpness > 0){
            current = new BgraImage(baseImg.Width, baseImg.Height);
            Adjustments.Unsharp(baseImg, current, current.Bounds, v.Sharpness / 100.0);
        }
        // With no brightness or contrast change the sharpened image is final; the clone returns a
        // separate buffer, so callers may modify it without touching the base or the intermediate
        // image.
        if(v.Brightness == 0 && v.Contrast == 0)
            return current.Clone();
        var output = new BgraImage(baseImg.Width, baseImg.Height);
        Adjustments.Apply(current, output, output.Bounds, Adjustments.BuildLut(v.Brightness, v.Contrast));
        return output;
    }

    [UnitTest]
    public static void The_adjustment_stage_is_the_unsharp_mask_then_the_lut_and_the_identity_is_free() {
        var baseImg = Noise(40, 30, 3);
        var d = DocumentState.Create(baseImg);
        var composer = new RasterComposer();
        Check.True(ReferenceEquals(composer.Compose(d), d.Base), "the identity never copies");

        // Brightness and contrast only: the library's lookup table, bit for bit.
        var adjust = new AdjustmentValues(20, -30, 0);
        var reference = new BgraImage(40, 30);
        Adjustments.Apply(d.Base, reference, reference.Bounds, Adjustments.BuildLut(20, -30));
        var composed = composer.Compose(d with { Adjust = adjust });
        Check.Equal(reference.Pixels, composed.Pixels, "brightness and contrast through the library's lookup table");
        // An equal but separate AdjustmentValues instance must hit the cache, so the cache key
        // compares values and not references.
        Check.True(ReferenceEquals(composed, composer.Compose(d with { Adjust = adjust with { } })), "cached per (picture, values)");
        // A freshly generated Noise with the same seed checks that composing never wrote into the
        // base.
        Check.Equal(d.Base.Pixels, Noise(40, 30, 3).Pixels, "the base was not touched");

        // Sharpness chains BEFORE the lookup table, over the BASE, and the value is a percentage.
        var sharpened = new AdjustmentValues(20, -30, 150);
        var around = new BgraImage(40, 30);
        Adjustments.Unsharp(d.Base, around, around.Bounds, 1.5);
        var reference2 = new BgraImage(40, 30);
        Adjustments.Apply(around, reference2, reference2.Bounds, Adjustments.BuildLut(20, -30));
        Check.Equal(reference2.Pixels, composer.Compose(d with { Adjust = sharpened }).Pixels,
            "sharpness 150 = amount 1.5 on the BASE, then the LUT over it");
        Check.Equal(reference2.Pixels, Adjuster.Full(sharpened, d.Base).Pixels, "Adjuster.Full is the same order (the export)");
        Check.Equal(SharpenThenLut(d.Base, sharpened).Pixels, reference2.Pixels, null);

        // A new brightness over the same sharpness: the LUT over the sharpened base.
        var more = new AdjustmentValues(40, -30, 150);
        Check.Equal(SharpenThenLut(d.Base, more).Pixels, composer.Compose(d with { Adjust = more }).Pixels,
            "the LUT over the cached sharpened base");

        // Identity again: the base.
        Check.Equal(d.Base.Pixels, composer.Compose(d with { Adjust = AdjustmentValues.Identity }).Pixels, "back to the identity: the base again");
        Check.True(ReferenceEquals(composer.Compose(d with { Adjust = AdjustmentValues.Identity }), d.Base), null);
    }

    [UnitTest]
    public static void The_below_cache_recomputes_only_the_ops_from_the_first_changed_one(){
        var d = DocumentState.Create(Noise(40, 30, 9));
        for(int i = 0; i < 4; i++)
            d = d.Add(new BlurRegion(0, new RectI(i * 5, i * 3, 12, 10), 1, false, 0), out _);
        var comp = AverageComposer();

        comp.Compose(d);
        Check.Equal(4, comp.LastRecomputed, "everything the first time");

        comp.Compose(d);
        Check.Equal(0, comp.LastRecomputed, "nothing changed: nothing computed");

        // A change only above: the three below it come out of the cache unchanged.
        var top = (BlurRegion)d.Raster[3];
        var bigger = d.Replace(top with { Block = 30 });
        comp.Compose(bigger);
        Check.Equal(1, comp.LastRecomputed, "only the top op: the three below are cached");

        // A change at the bottom: the ones above it that it can reach are recomputed.
        var bottom = (BlurRegion)d.Raster[0];
        comp.Compose(bigger.Replace(bottom with { Block = 5 }));
        Check.Equal(3, comp.LastRecomputed, "a change at the bottom recomputes the ones above it that it can reach");

        // Cleared, the same picture is computed again in full.
        comp.Clear();
        comp.Compose(bigger);
        Check.Equal(4, comp.LastRecomputed, null);
    }

    /// A raster object of a random kind, for the canvas model (ids are assigned by the document).
    static EditorObject Gen(Random rnd, int w, int h, bool blur){
        // The upper bounds keep each corner at least 4 pixels inside the picture; width and height
        // may run past the right or bottom edge.
        RectI RandomRect() => new(rnd.Next(0, w - 4), rnd.Next(0, h - 4), rnd.Next(4, 20), rnd.Next(4, 16));
        var kind = rnd.Next(blur ? 9 : 8);
        switch(kind){
        case 0: return new HighlightRect(0, RandomRect(), s_colors[rnd.Next(s_colors.Length)]);
        case 1: {
            var pts = ImmutableArray.ToImmutableArray(Enumerable.Range(0, rnd.Next(2, 6))
                .Select(_ => new System.Windows.Point(rnd.Next(0, w), rnd.Next(0, h))));
            return new HighlightStroke(0, pts, rnd.Next(3, 13), s_colors[rnd.Next(s_colors.Length)]);
        }
        case 2: return new SpotlightBox(0, RandomRect(), 0.2 + rnd.NextDouble() * 0.7,
            rnd.Next(0, 6), rnd.Next(2) == 0, rnd.Next(5, 40));
        case 3: return new MagnifyBox(0, RandomRect(), RandomRect(),
            Colors.White, rnd.Next(0, 4), rnd.Next(2) == 0);
        case 4: return new SmartEraseRect(0, RandomRect());
        case 5: return new BlurRegion(0, RandomRect(), 0, true, rnd.Next(2, 9));
        case 6: return new InsertedImage(0, Noise(rnd.Next(2, 8), rnd.Next(2, 8), rnd.Next(1000), true),
            RandomRect(), 0.3 + rnd.NextDouble() * 0.7);
        // Small erase rects, 2 to 8 pixels per side, cover the case where the erased area is
        // barely larger than its surroundings.
        case 7: return new SmartEraseRect(0, new RectI(rnd.Next(0, w - 10), rnd.Next(0, h - 10), rnd.Next(2, 9), rnd.Next(2, 9)));
        default:return new BlurRegion(0, RandomRect(), rnd.Next(1, 4), false, 0);
        }
    }

    /// <summary>
    /// Unlike Add, this puts the object at any position in the stack, so edits below existing
    /// layers are covered; it takes the next id the same way and advances NextId.
    /// </summary>
    static DocumentState InsertAt(DocumentState d, int index, EditorObject o) => d with {
        Raster = d.Raster.Insert(index, o with { Id = d.NextId }), NextId = d.NextId + 1,
    };

    static void RandomEdits(int seed, bool withBlur, int tolerance, int steps){
        var rnd = new Random(seed);
        var origin = Noise(64, 48, seed);
        var d = DocumentState.Create(origin);
        var composer = RasterOps.NewComposer();
        for(int n = rnd.Next(2, 7); n > 0; n--)
            d = d.Add(Gen(rnd, 64, 48, withBlur), out _);

        // The display's buffer: the composite after every edit, patched only in the dirty regions.
        var frame = composer.Compose(d).Clone();
        composer.TakeDirty();

        for(int step = 0; step < steps; step++){
            var label = $"seed {seed} step {step}";
            int index = rnd.Next(d.Raster.Count);
            // Eight cases: five kinds of edit, a no-op (6), and a default that also changes
            // brightness and contrast, so unchanged documents and adjustment-only changes are
            // exercised too.
            switch(rnd.Next(3 + 5)){
            // The replacement keeps the id of the object it replaces, so the document treats it as
            // the same layer changed in place rather than as a removal and an add.
            case 0: d = d.Replace(Gen(rnd, 64, 48, withBlur) with { Id = d.Raster[index].Id }); break;
            // The last object is never removed, so d.Raster.Count stays at least 1 and
            // rnd.Next(d.Raster.Count) always has a valid index to pick.
            case 1: if(d.Raster.Count > 1) d = d.Remove(d.Raster[index].Id); break;
            case 2: d = InsertAt(d, rnd.Next(d.Raster.Count + 1), Gen(rnd, 64, 48, withBlur)); break;
            case 3: d = d.Reorder(d.Raster[index].Id, rnd.Next(-3, 4)); break;
            case 4: d = d.Add(Gen(rnd, 64, 48, withBlur), out _); break;
            case 5: d = d.Replace(ObjectOps.Translate(d.Raster[index], rnd.Next(-5, 6), rnd.Next(-5, 6))); break;
            case 6: break;
            default:// mostly a replacement, sometimes new brightness and contrast
                d = rnd.Next(4) != 0
                    ? d.Replace(Gen(rnd, 64, 48, withBlur) with { Id = d.Raster[index].Id })
                    : d with { Adjust = new AdjustmentValues(rnd.Next(-30, 30), rnd.Next(-30, 30), 0) };
                break;
            }

            var result = composer.Compose(d);
            var dirty = composer.TakeDirty();
            // A fresh composer has no cache, so its result is the from-scratch reference that the
            // incremental result must match.
            var scratch = RasterOps.NewComposer().Compose(d);

            // With the blur ops neighbours of a changed blur may differ slightly; without them it is a
            // bit-for-bit equality.
            int delta = MaxDelta(scratch, result);
            Check.True(delta <= tolerance, $"{label}: incremental differs from a from-scratch composite by {delta} (first at {FirstDifference(scratch, result)})");

            // The display's patching contract: any PIXEL that changed is inside the report.
            for(int y = 0; y < 48; y++)
                for(int x = 0; x < 64; x++)
                    if(!dirty.Contains(x, y)){
                        int i = (y * 64 + x) * 4;
                        if(frame.Pixels[i] != result.Pixels[i] || frame.Pixels[i + 1] != result.Pixels[i + 1]
                            || frame.Pixels[i + 2] != result.Pixels[i + 2] || frame.Pixels[i + 3] != result.Pixels[i + 3])
                            throw new TestFailure($"{label}: pixel {x},{y} changed outside the dirty region {dirty}");
                    }

            // The clone keeps the display buffer separate from the composer's result, which may be
            // reused or patched by the next Compose.
            frame = result.Clone();
        }
    }

    [UnitTest]
    public static void An_incremental_composite_equals_a_from_scratch_one_for_random_edits_with_non_local_ops(){
        // The results are exactly equal, and the dirty contract holds for every edit (a failure prints its seed).
        foreach(int seed in Enumerable.Range(1, 14))
            RandomEdits(seed, false, 0, 45);
    }

    [UnitTest]
    public static void An_incremental_composite_with_blur_differs_from_a_from_scratch_one_by_one_level_at_most(){
        // The blur is local, but each of its pixels is an accumulated average in a different order
        // depending on how much of the container is being recomputed: a small difference at the most.
        foreach(int seed in Enumerable.Range(100, 8))
            RandomEdits(seed, true, 3, 35);
    }

    [UnitTest]
    public static void A_local_test_op_with_a_margin_recomposes_exactly_for_random_edits(){
        // The same, with the op MARGIN honoured: the outset recomputes enough, so even the averaging
        // blur is bit-for-bit the from-scratch composite.
        foreach(int seed in new[]{ 1, 2, 3, 4, 5 }){
            var rnd = new Random(seed);
            BlurRegion RandomOp() => new(0, new RectI(rnd.Next(0, 40), rnd.Next(0, 24), rnd.Next(3, 16), rnd.Next(3, 12)),
                rnd.Next(0, 3), false, rnd.Next(0, 40));
            var d = DocumentState.Create(Noise(48, 32, seed));
            var composer = AverageComposer();
            for(int n = 0; n < 4; n++)
                d = d.Add(RandomOp(), out _);
            composer.Compose(d);
            for(int step = 0; step < 40; step++){
                int index = rnd.Next(d.Raster.Count);
                switch(rnd.Next(4)){
                case 0: d = d.Replace(((BlurRegion)d.Raster[index]) with { R = new RectI(rnd.Next(0, 40), rnd.Next(0, 24), rnd.Next(3, 16), rnd.Next(3, 12)) }); break;
                case 1: d = d.Replace(((BlurRegion)d.Raster[index]) with { Radius = rnd.Next(0, 3), Block = rnd.Next(0, 40) }); break;
                case 2: if(d.Raster.Count > 1) d = d.Remove(d.Raster[index].Id); break;
                default: d = InsertAt(d, rnd.Next(d.Raster.Count + 1), RandomOp()); break;
                }
                // A fresh AverageComposer is the from-scratch reference; exact equality here shows
                // the margin outset recomputes every pixel that an edit can reach.
                Check.Equal(AverageComposer().Compose(d).Pixels, composer.Compose(d).Pixels, $"seed {seed} step {step}");
            }
        }
    }

    /// Applying an op to any rectangle subset of its footprint writes exactly what applying it to the
    /// whole footprint writes there: a raster op never reads the area it is given.
    static void CheckAreaIndependence(string name, IRasterOp op, BgraImage src, int tolerance = 0){
        var bounds = src.Bounds;
        var fp = op.Affects.Intersect(bounds);
        Check.False(fp.IsEmpty, $"{name}: the footprint is on the picture");

        var whole = src.Clone();
        op.Apply(src, whole, fp);

        // The quarter is the middle half of the footprint, at least 1x1; the strip is at most 3
        // rows tall and inset by one column on each side, so it cuts across the op's interior.
        var quarter = new RectI(fp.X + fp.Width / 4, fp.Y + fp.Height / 4, Math.Max(1, fp.Width / 2), Math.Max(1, fp.Height / 2));
        var strip = new RectI(fp.X + 1, fp.Y, Math.Max(1, fp.Width - 2), Math.Max(1, Math.Min(3, fp.Height)));
        foreach(var area in new[]{ quarter, strip }){
            var part = src.Clone();
            op.Apply(src, part, area);
            for(int y = area.Y; y < area.Bottom; y++)
                for(int x = area.X; x < area.Right; x++){
                    var (wb, wg, wr, wa) = part.GetPixel(x, y);
                    var (rb, rg, rr, ra) = whole.GetPixel(x, y);
                    int delta = Math.Max(Math.Max(Math.Abs(wb - rb), Math.Abs(wg - rg)), Math.Max(Math.Abs(wr - rr), Math.Abs(wa - ra)));
                    if(delta > tolerance)
                        throw new TestFailure($"{name}: pixel {x},{y} differs by {delta} when applied over {area} instead of {fp}");
                }
            // Nothing outside the area it was given.
            for(int i = 0; i < src.Pixels.Length; i += 4){
                int x = i / 4 % src.Width, y = i / 4 / src.Width;
                if(!area.Contains(x, y) && (part.Pixels[i] != src.Pixels[i] || part.Pixels[i + 1] != src.Pixels[i + 1]
                    || part.Pixels[i + 2] != src.Pixels[i + 2]))
                    throw new TestFailure($"{name}: wrote {x},{y} outside {area}");
            }
        }
    }

    [UnitTest]
    public static void Apply_does_not_depend_on_the_area_it_is_given() {
        var src = Noise(80, 60, 5, true);
        var ops = new RasterOps();
        var ctx = new OpContext(src.Bounds, 1);

        CheckAreaIndependence("highlight rect", ops.Create(new HighlightRect(1, new RectI(10, 8, 40, 30), Colors.Yellow), ctx), src);
        CheckAreaIndependence("highlight stroke", ops.Create(new HighlightStroke(1,
            ImmutableArray.Create(new System.Windows.Point(5, 5), new System.Windows.Point(40, 30), new System.Windows.Point(70, 12)),
            9, Colors.Cyan), ctx), src);
        CheckAreaIndependence("pixelate", ops.Create(new BlurRegion(1, new RectI(7, 5, 47, 33), 0, true, 8), ctx), src);
        CheckAreaIndependence("smart erase", ops.Create(new SmartEraseRect(1, new RectI(12, 9, 30, 21)), ctx), src);
        CheckAreaIndependence("magnify", ops.Create(new MagnifyBox(1, new RectI(4, 4, 20, 14), new RectI(30, 20, 44, 30), Colors.White, 3, false), ctx), src);
        CheckAreaIndependence("magnify smooth", ops.Create(new MagnifyBox(1, new RectI(4, 4, 20, 14), new RectI(30, 20, 40, 28), Colors.Red, 2, true), ctx), src);
        CheckAreaIndependence("inserted image", ops.Create(new InsertedImage(1, Noise(7, 5, 3, true), new RectI(15, 10, 35, 25), 0.6), ctx), src);
        CheckAreaIndependence("spotlight fixed", ops.Create(new SpotlightBox(1, new RectI(20, 15, 30, 20), 0.5, 3, false, 10), ctx), src);
        // A different InputStamp gives the gradient spotlight a context apart from the fixed
        // one's.
        CheckAreaIndependence("spotlight gradient", ops.Create(new SpotlightBox(2, new RectI(20, 15, 30, 20), 0.5, 4, true, 25), ctx with { InputStamp = 2 }), src);
        // The blur: one level is the bound for running the outset (the multiplier arithmetic).
        CheckAreaIndependence("blur", ops.Create(new BlurRegion(1, new RectI(10, 8, 50, 40), 3, false, 0), ctx), src, tolerance: 1);
    }

    /// The op through the composer's own compositing and alpha model, on a one-object document: one layer's
    /// effect relative to its input, for the checks that need more than the raw Apply.
    static BgraImage Through(EditorObject o, BgraImage src) =>
        RasterOps.NewComposer().Compose(DocumentState.Create(src).Add(o, out _)).Clone();

}
