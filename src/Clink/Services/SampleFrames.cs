/*
 * Renders one frame of a procedural sample scene onto a SampleCanvas, picked by the scene value
 * and animated by the time t. Each scene paints its background with a per-pixel Fill callback
 * first, then layers lines, discs, glows and polygons in call order, so later calls sit on top of
 * earlier ones. Scenes that take a seed build a new Random from it on every call, so each frame
 * repeats the same draws and only t moves things. Changing the order or number of draws therefore
 * reshuffles every element drawn after that point.
 */
using Clink.Models;

namespace Clink.Services;

/// <summary>
/// Procedural scenes drawn into the frames of generated sample clips.
/// </summary>
internal static class SampleFrames
{
    /// <summary>
    /// Dispatches on scene. There is no default case, so a value not listed leaves the canvas
    /// content as it was and only the vignette pass runs over it.
    /// </summary>
    public static void Draw(SampleCanvas c, SampleScene scene, double t, int seed)
    {
        switch (scene)
        {
            case SampleScene.SynthwaveDrive:
                Synthwave(c, t);
                break;
            case SampleScene.Cells:
                Cells(c, t, seed);
                break;
            case SampleScene.Spire:
                Spire(c, t, seed);
                break;
            case SampleScene.Warp:
                Warp(c, t, seed);
                break;
            case SampleScene.Shards:
                Shards(c, t, seed);
                break;
            case SampleScene.Plasma:
                Plasma(c, t);
                break;
            case SampleScene.Orbits:
                Orbits(c, t, seed);
                break;
        }
        c.Vignette(0.45);
    }

    /// <summary>
    /// Fractional part in [0, 1), also for negatives because Floor rounds down: Frac(2.3) = 0.3,
    /// Frac(-0.25) = 0.75. Used to wrap time-driven positions into a repeating cycle.
    /// </summary>
    private static double Frac(double v)
    {
        return v - Math.Floor(v);
    }

    private static void Synthwave(SampleCanvas c, double t)
    {
        int w = c.W;
        int h = c.H;
        // Layout is in fractions of the height: horizon at 56%, sun centre 17% above it with
        // radius 25%, so the disc would reach 8% of h below the horizon.
        double horizon = h * 0.56;
        double sunX = w / 2d;
        double sunY = horizon - h * 0.17;
        double sunR = h * 0.25;
        c.Fill((x, y) =>
        {
            // Ground pixels return before any sun test, so the sun is cut off at the horizon.
            if (y >= horizon)
                return SampleCanvas.Mix(0x2A0A4Au, 0x07001Au, (y - horizon) / (h - horizon));
            double m = y / horizon;
            // The sky gradient has two segments that meet 60% of the way down to the horizon.
            uint sky = m < 0.6
                ? SampleCanvas.Mix(0x0B0030u, 0x6A0F86u, m / 0.6)
                : SampleCanvas.Mix(0x6A0F86u, 0xFF3D8Bu, (m - 0.6) / 0.4);
            double dx = x - sunX;
            double dy = y - sunY;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < sunR)
            {
                // s runs from 0 at the top of the sun to 1 at its bottom. Stripes begin at s 0.45,
                // and the cut share of each 17-pixel band grows with s: at s 0.8 it is 0.35 * 1.15
                // ≈ 0.40. Stripe pixels fall through to the sky and ridge tests.
                double s = (y - (sunY - sunR)) / (2d * sunR);
                bool stripe = s > 0.45 && Frac((y - sunY) / 17d) < (s - 0.45) * 1.15;
                if (!stripe)
                    return SampleCanvas.Mix(0xFFE45Cu, 0xFF2E93u, s);
            }
            // Halo band from sunR to 1.5 sunR, with weight 0.55 at the sun's rim fading to 0 at
            // its outer edge.
            if (dist < sunR * 1.5 && dist >= sunR)
                sky = SampleCanvas.Mix(sky, 0xFF7A3Du, (1d - (dist - sunR) / (sunR * 0.5)) * 0.55);
            double edge = Math.Abs(x - w / 2d) / (w / 2d);
            // edge is 0 at the centre column and 1 at either side. The clamp factor is 0 for edge
            // below about 0.14 and 1 from about 0.69, so the mountains flatten into the horizon
            // around the middle and reach full height toward the sides.
            double ridge = horizon - (h * 0.05 + h * 0.09 * Math.Abs(Math.Sin(x * 0.009 + 1.3)) + h * 0.05 * Math.Abs(Math.Sin(x * 0.023)))
                * Math.Clamp(edge * 1.8 - 0.25, 0d, 1d);
            if (y > ridge)
            {
                // A 2-pixel band at the top of the ridge forms its outline.
                if (y < ridge + 2d)
                    return 0xFF5CD8u;
                return SampleCanvas.Mix(0x14002Eu, 0x2A0A4Au, (y - ridge) / 90d);
            }
            return sky;
        });
        for (int i = 0; i < 16; i++)
        {
            // Frac(t * 1.1) shifts all 16 lines by one slot per cycle, so they scroll toward the
            // viewer. Squaring f crowds lines near the horizon, and width and opacity grow with f.
            // Each line is drawn twice: a wide magenta pass, then a thin cyan one on top.
            double f = (i + Frac(t * 1.1)) / 16d;
            double gy = horizon + (h - horizon) * f * f;
            c.Line(0d, gy, w, gy, 1d + 2.5 * f, 0xC23CFFu, 0.55 + 0.4 * f);
            c.Line(0d, gy, w, gy, 1d + 1.2 * f, 0x2EE6FFu, 0.35 * f);
        }
        for (int i = -14; i <= 14; i++)
        {
            // 29 road lines meet the horizon 12 px apart and fan out to 190 px apart at the bottom
            // edge.
            double bottomX = w / 2d + i * 190;
            c.Line(w / 2d + i * 12, horizon, bottomX, h, 2.5, 0xC23CFFu, 0.7);
            c.Line(w / 2d + i * 12, horizon, bottomX, h, 1.1, 0x2EE6FFu, 0.5);
        }
        c.Glow(sunX, horizon, w * 0.45, 0xFF2E93u, 0.22);
        // The car sways up to 60 px sideways and bobs 2 px. The body quad, cabin quad and trim
        // lines are all placed around this point.
        double carX = w / 2d + Math.Sin(t * 1.3) * 60d;
        double carY = h * 0.78 + Math.Sin(t * 7d) * 2d;
        c.Glow(carX, carY + 30d, 260d, 0xFF2E93u, 0.35);
        c.Quad(carX - 150d, carY + 40d, carX - 110d, carY - 10d, carX + 110d, carY - 10d, carX + 150d, carY + 40d, 0x0A0016u);
        c.Quad(carX - 80d, carY - 10d, carX - 55d, carY - 48d, carX + 55d, carY - 48d, carX + 80d, carY - 10d, 0x14002Au);
        c.Line(carX - 146d, carY + 38d, carX + 146d, carY + 38d, 3d, 0x2EE6FFu, 1d);
        c.Line(carX - 108d, carY - 9d, carX + 108d, carY - 9d, 2d, 0xFF5CD8u, 1d);
        // Tail lights sit 112 px to either side of the car centre.
        foreach (int side in new[] { -1, 1 })
        {
            c.Glow(carX + side * 112, carY + 12d, 70d, 0xFF1744u, 1.1);
            c.Disc(carX + side * 112, carY + 12d, 8d, 0xFFD0D8u, 1d);
        }
    }

    private static void Cells(SampleCanvas c, double t, int seed)
    {
        Random rng = new(seed);
        c.Fill((x, y) => SampleCanvas.Mix(0x04141Fu, 0x0B2A35u, (double)y / c.H + 0.1 * Math.Sin(x * 0.01 + t)));
        for (int x = 0; x < c.W; x += 80)
            c.Line(x, 0d, x, c.H, 1d, 0x1A4A55u, 0.35);
        for (int y = 0; y < c.H; y += 80)
            c.Line(0d, y, c.W, y, 1d, 0x1A4A55u, 0.35);
        for (int i = 0; i < 150; i++)
        {
            // Each particle takes four draws in a fixed order: start x, drift speed, start y and
            // size. x drifts right and wraps through Frac. Adding c.H before % keeps y positive
            // for any frame taller than 20 px, since the sine offset goes at most 20 below the
            // random start.
            double px = Frac(rng.NextDouble() + t * (0.01 + 0.03 * rng.NextDouble())) * c.W;
            double py = (rng.NextDouble() * c.H + Math.Sin(t * 0.8 + i) * 20d + c.H) % c.H;
            c.Disc(px, py, 1.5 + rng.NextDouble() * 2d, 0x66FFEEu, 0.55);
        }
        for (int i = 0; i < 26; i++)
        {
            // Even indices get the cyan-green colour and odd ones the pink.
            bool even = i % 2 == 0;
            double phaseX = rng.NextDouble();
            double phaseY = rng.NextDouble();
            double speed = 0.15 + rng.NextDouble() * 0.35;
            double offset = rng.NextDouble() * 6.28;
            // Centres swing between 6% and 94% of the width and between 8% and 92% of the height.
            // The y phase runs at 0.8 of the x speed, so each cell traces a Lissajous-like path.
            double cx = c.W * (0.06 + 0.88 * (0.5 + 0.5 * Math.Sin(phaseX * 6.28 + t * speed + offset)));
            double cy = c.H * (0.08 + 0.84 * (0.5 + 0.5 * Math.Cos(phaseY * 6.28 + t * speed * 0.8 + offset)));
            // Radius is 26 to 78 px plus a 4 px pulse.
            double r = 26d + rng.NextDouble() * 52d + 4d * Math.Sin(t * 3d + i);
            uint color = even ? 0x19F2C4u : 0xFF3EA5u;
            c.Glow(cx, cy, r * 2.6, color, 0.5);
            // A darkened body, a rim ring and two offset highlight discs are layered over the
            // glow.
            c.Disc(cx, cy, r, SampleCanvas.Mix(color, 0u, 0.55), 1d);
            c.Ring(cx, cy, r, 3d, color, 1d);
            c.Disc(cx - r * 0.25, cy - r * 0.25, r * 0.28, color, 0.55);
            c.Disc(cx + r * 0.2, cy + r * 0.15, r * 0.14, 0xFFFFFFu, 0.5);
        }
    }

    private static void Spire(SampleCanvas c, double t, int seed)
    {
        Random rng = new(seed);
        int w = c.W;
        int h = c.H;
        double horizon = h * 0.78;
        c.Fill((x, y) =>
        {
            // Sky shade depends on the distance from (0.5w, 0.55h), with each axis divided by its
            // own size, so the falloff stretches with the frame's aspect.
            double dist = Math.Sqrt(Math.Pow((x - w * 0.5) / w, 2d) + Math.Pow((y - h * 0.55) / h, 2d));
            uint sky = SampleCanvas.Mix(0x3B1175u, 0x03000Cu, dist * 1.7);
            if (y < horizon)
                return sky;
            return SampleCanvas.Mix(0x0B0620u, 0x020008u, (y - horizon) / (h - horizon));
        });
        c.Glow(w * 0.2, h * 0.3, w * 0.35, 0x4B2CC8u, 0.55);
        c.Glow(w * 0.82, h * 0.22, w * 0.3, 0xB520A8u, 0.45);
        // Stars stay above the horizon. Each one twinkles at its own rate factor, between 1 and 4.
        for (int i = 0; i < 260; i++)
        {
            double sx = rng.NextDouble() * w;
            double sy = rng.NextDouble() * horizon;
            double twinkle = 0.5 + 0.5 * Math.Sin(t * (1d + rng.NextDouble() * 3d) + i);
            c.Disc(sx, sy, 0.8 + rng.NextDouble() * 1.4, 0xDDE6FFu, 0.35 + 0.6 * twinkle);
        }
        double topX = w * 0.5;
        double topY = h * 0.1;
        double pulse = 0.75 + 0.25 * Math.Sin(t * 3d);
        // 40 faint rays run from the tip to points 40 px apart just above the top edge.
        for (int i = 0; i < 40; i++)
            c.Line(topX, topY, topX + (i - 20) * 40, -40d, 2d, 0x7A5CFFu, 0.07);
        c.Glow(topX, topY, 300d, 0x58E0FFu, 0.9 * pulse);
        c.Tri(topX - 70d, horizon, topX + 70d, horizon, topX, topY, 0x090418u);
        c.Tri(topX - 30d, horizon - 120d, topX + 30d, horizon - 120d, topX, topY + 30d, 0x120830u);
        c.Line(topX - 70d, horizon, topX, topY, 3d, 0x6A3CFFu, 0.8);
        c.Line(topX + 70d, horizon, topX, topY, 3d, 0x6A3CFFu, 0.8);
        for (int level = 1; level < 9; level++)
        {
            // Eight bands sit between horizon and tip, stepping up by 1/9.5 of that height. half
            // shrinks linearly toward the tip: level 1 gives 70 * (1 - 1/9.5) ≈ 62.6 and level 8
            // about 11, and each band is drawn at 75% of that.
            double ly = horizon - level * (horizon - topY) / 9.5;
            double half = 70d * (1d - (horizon - ly) / (horizon - topY));
            c.Line(topX - half * 0.75, ly, topX + half * 0.75, ly, 2d, 0x58E0FFu, 0.35 + 0.3 * Math.Sin(t * 2d + level));
        }
        c.Disc(topX, topY + 4d, 7d, 0xFFFFFFu, 1d);
        for (int ring = 0; ring < 3; ring++)
        {
            // Rings sit 28%, 48% and 68% of the way from horizon to tip, with radii 190, 155 and
            // 120 px. They are flattened to 22% vertically, and higher rings spin slower.
            double ringY = horizon - (horizon - topY) * (0.28 + 0.2 * ring);
            double radius = 190 - 35 * ring;
            double spin = t * (0.9 - 0.25 * ring) + ring;
            for (int s = 0; s < 90; s++)
            {
                double a0 = spin + s * 6.283 / 90d;
                double a1 = spin + (s + 1) * 6.283 / 90d;
                // Only the front half of each ring is drawn, except the middle one.
                if (Math.Sin(a0) >= 0d || ring == 1)
                {
                    c.Line(topX + Math.Cos(a0) * radius, ringY + Math.Sin(a0) * radius * 0.22,
                        topX + Math.Cos(a1) * radius, ringY + Math.Sin(a1) * radius * 0.22, 2.5, 0xB36BFFu, 0.85);
                }
            }
        }
        c.Glow(topX, horizon + 8d, 420d, 0x6A3CFFu, 0.25);
        // Ground lines lie 14, 18, 30, 50, 78 and 114 px below the horizon, with spacing widening
        // as i squared.
        for (int i = 0; i < 6; i++)
            c.Line(0d, horizon + 14d + i * i * 4, w, horizon + 14d + i * i * 4, 1d, 0x3A1C8Cu, 0.4);
    }

    private static void Warp(SampleCanvas c, double t, int seed)
    {
        Random rng = new(seed);
        int w = c.W;
        int h = c.H;
        // The vanishing point drifts up to 30 px sideways and 18 px vertically.
        double cx = w * 0.5 + Math.Sin(t * 0.7) * 30d;
        double cy = h * 0.5 + Math.Cos(t * 0.5) * 18d;
        // maxR is the distance from the centre to the top-left corner plus 60 px. It scales both
        // the background falloff and the streak length.
        double maxR = Math.Sqrt(cx * cx + cy * cy) + 60d;
        c.Fill((x, y) =>
        {
            double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / maxR;
            return SampleCanvas.Mix(0x0A4FB0u, 0x00010Au, Math.Pow(d, 0.6) * 1.2);
        });
        c.Glow(cx, cy, 520d, 0x39D8FFu, 0.8);
        for (int i = 0; i < 520; i++)
        {
            // Each streak takes four draws: angle, phase, speed and hue.
            double angle = rng.NextDouble() * 6.2832;
            double start = rng.NextDouble();
            double speed = 0.35 + rng.NextDouble() * 0.9;
            double hue = 0.5 + rng.NextDouble() * 0.14;
            // p is the streak's progress, wrapping from 0 to 1. outer grows with p squared, so
            // streaks speed up outward. inner trails it by 0.035 * speed in p, so faster streaks
            // are longer.
            double p = Frac(start + t * speed * 0.45);
            double outer = p * p * maxR;
            double inner = Math.Max(0d, (p - 0.035 * speed) * (p - 0.035 * speed)) * maxR;
            double dx = Math.Cos(angle);
            double dy = Math.Sin(angle);
            // Hue stays within 0.5 to 0.64. Saturation falls and width grows as p rises, and alpha
            // reaches 1 from p ≈ 0.63.
            var (red, green, blue) = SampleCanvas.Hsv(hue, 0.25 + 0.5 * (1d - p), 1d);
            double alpha = Math.Min(1d, 0.25 + p * 1.2);
            c.Line(cx + dx * inner, cy + dy * inner, cx + dx * outer, cy + dy * outer, 1d + p * 3.2, SampleCanvas.Rgb(red, green, blue), alpha);
        }
        c.Ring(cx, cy, 36d + 6d * Math.Sin(t * 4d), 2d, 0x9EF2FFu, 0.55);
        c.Ring(cx, cy, 62d, 1.5, 0x9EF2FFu, 0.3);
        c.Line(0d, h, w * 0.18, h * 0.78, 4d, 0x23608Au, 0.8);
        c.Line(w, h, w * 0.82, h * 0.78, 4d, 0x23608Au, 0.8);
    }

    private static void Shards(SampleCanvas c, double t, int seed)
    {
        Random rng = new(seed);
        int w = c.W;
        int h = c.H;
        c.Fill((x, y) => SampleCanvas.Mix(0x1A0206u, 0x7A1D12u, Math.Pow((double)y / h, 1.6)));
        c.Glow(w * 0.5, h * 1.05, w * 0.6, 0xFF8A1Fu, 0.75);
        c.Glow(w * 0.5, h * 0.1, w * 0.4, 0xFF3B30u, 0.18);
        for (int i = 0; i < 70; i++)
        {
            // depth, from 0.25 to 1, sets size, fall speed, saturation and brightness together, so
            // nearer shards are bigger, faster and brighter.
            double depth = 0.25 + rng.NextDouble() * 0.75;
            double size = 14d + 70d * depth * (0.4 + rng.NextDouble());
            double baseX = rng.NextDouble() * w;
            double fall = 60d + 220d * depth;
            double baseY = rng.NextDouble() * (h + 200);
            double sx = baseX + Math.Sin(t * 0.6 + i) * 30d;
            // Vertical position wraps over h + 200 and is shifted up by 100, so each shard enters
            // 100 px above the frame and leaves 100 px below it before reappearing.
            double sy = (baseY + t * fall) % (h + 200) - 100d;
            double spin = rng.NextDouble() * 6.28 + t * (rng.NextDouble() - 0.5) * 2.5;
            // The three vertices sit at spin, roughly 2.2 to 2.7 rad past it and 3.9 to 4.5 rad
            // past it, each with its own radius, so every shard is an irregular triangle.
            double[] angles = { spin, spin + 2.2 + rng.NextDouble() * 0.5, spin + 3.9 + rng.NextDouble() * 0.6 };
            double[] radii = { size, size * (0.5 + rng.NextDouble() * 0.4), size * (0.7 + rng.NextDouble() * 0.5) };
            var (red, green, blue) = SampleCanvas.Hsv(rng.NextDouble() * 0.12, 0.85 - 0.3 * depth, 0.35 + 0.65 * depth);
            uint fill = SampleCanvas.Rgb(red, green, blue);
            // The edge colour scales each channel by 1.5, adds 60 to red and green and 40 to blue,
            // and caps each at 255.
            uint edge = SampleCanvas.Rgb(Math.Min(255d, red * 1.5 + 60d), Math.Min(255d, green * 1.5 + 60d), Math.Min(255d, blue * 1.5 + 40d));
            double x0 = sx + Math.Cos(angles[0]) * radii[0];
            double y0 = sy + Math.Sin(angles[0]) * radii[0];
            double x1 = sx + Math.Cos(angles[1]) * radii[1];
            double y1 = sy + Math.Sin(angles[1]) * radii[1];
            double x2 = sx + Math.Cos(angles[2]) * radii[2];
            double y2 = sy + Math.Sin(angles[2]) * radii[2];
            c.Tri(x0, y0, x1, y1, x2, y2, fill);
            // A lighter facet fills the space between the first edge and the shard centre.
            c.Tri(x0, y0, x1, y1, sx, sy, SampleCanvas.Mix(fill, edge, 0.35));
            c.Line(x0, y0, x1, y1, 1.6, edge, 0.9);
            c.Line(x1, y1, x2, y2, 1.2, edge, 0.5);
            c.Line(x2, y2, x0, y0, 1.2, edge, 0.5);
        }
        c.Disc(w * 0.5, h * 0.94, 90d, 0xFFB347u, 0.9);
        c.Glow(w * 0.5, h * 0.94, 380d, 0xFFA030u, 0.9);
    }

    private static void Plasma(SampleCanvas c, double t)
    {
        c.Fill((x, y) =>
        {
            // v is a sum of four sines, so it stays within [-4, 4]. The last term ripples outward
            // from pixel (640, 360).
            double v = Math.Sin(x * 0.011 + t * 1.1)
                + Math.Sin(y * 0.016 - t * 1.4)
                + Math.Sin((x + y) * 0.007 + t * 0.8)
                + Math.Sin(Math.Sqrt((x - 640d) * (x - 640d) + (y - 360d) * (y - 360d)) * 0.02 - t * 2.2);
            // Hue drifts with both t and v. Value works out to 0.75 + 0.2 * sin(1.6 v), so it
            // stays between 0.55 and 0.95.
            var (red, green, blue) = SampleCanvas.Hsv(0.55 + v * 0.1 + t * 0.03, 0.8, 0.55 + 0.4 * Math.Sin(v * 1.6) * 0.5 + 0.2);
            return SampleCanvas.Rgb(red, green, blue);
        });
        for (int i = 0; i < 5; i++)
        {
            // Five blobs move on sine and cosine paths with per-index speeds and phases, within
            // 12% to 88% of the width and 16% to 84% of the height.
            double bx = c.W * (0.5 + 0.38 * Math.Sin(t * (0.7 + 0.2 * i) + i * 1.9));
            double by = c.H * (0.5 + 0.34 * Math.Cos(t * (0.6 + 0.17 * i) + i));
            c.Glow(bx, by, 190d, 0xFFFFFFu, 0.55);
            c.Disc(bx, by, 9d, 0xFFFFFFu, 1d);
        }
    }

    private static void Orbits(SampleCanvas c, double t, int seed)
    {
        // Star positions are drawn from rng before the planets' start angles, so changing the star
        // count moves every planet.
        Random rng = new(seed);
        int w = c.W;
        int h = c.H;
        double cx = w * 0.5;
        double cy = h * 0.52;
        c.Fill((x, y) => SampleCanvas.Mix(0x050A24u, 0x0D1F4Au, (double)y / h));
        for (int i = 0; i < 120; i++)
            c.Disc(rng.NextDouble() * w, rng.NextDouble() * h, 0.8 + rng.NextDouble() * 1.2, 0xC8D8FFu, 0.25 + 0.5 * rng.NextDouble());
        c.Glow(cx, cy, 380d, 0xFFB020u, 0.8);
        for (int orbit = 1; orbit <= 5; orbit++)
        {
            for (int s = 0; s < 120; s++)
            {
                double a0 = s * 6.2832 / 120d;
                double a1 = (s + 1) * 6.2832 / 120d;
                // Orbit radii are 132, 194, 256, 318 and 380 px, flattened to 62% vertically. Each
                // ellipse is drawn as 120 segments.
                double radius = 70 + orbit * 62;
                c.Line(cx + Math.Cos(a0) * radius, cy + Math.Sin(a0) * radius * 0.62,
                    cx + Math.Cos(a1) * radius, cy + Math.Sin(a1) * radius * 0.62, 1.4, 0x2B6FB0u, 0.5);
            }
        }
        c.Disc(cx, cy, 58d, 0xFFC13Au, 1d);
        c.Disc(cx + 10d, cy - 6d, 46d, 0xFFD96Au, 0.7);
        c.Disc(cx - 16d, cy + 12d, 14d, 0xE0961Cu, 0.7);
        for (int orbit = 1; orbit <= 5; orbit++)
        {
            double radius = 70 + orbit * 62;
            // Inner planets move faster: orbit 1 at 1.8 rad per unit of t, orbit 4 at 0.9.
            double speed = 1.8 / Math.Sqrt(orbit);
            double start = rng.NextDouble() * 6.28;
            uint color = orbit % 2 == 1 ? 0xFF7A3Du : 0x35E0D0u;
            // There are 25 trail discs, each 0.025 of t behind the next. They are drawn oldest
            // first so newer ones cover them. Along the trail, radius shrinks from 7 to 1.24 and
            // opacity from 0.5 to 0.02.
            for (int trail = 24; trail >= 0; trail--)
            {
                double a = start + (t - trail * 0.025) * speed;
                c.Disc(cx + Math.Cos(a) * radius, cy + Math.Sin(a) * radius * 0.62, 7d - trail * 0.24, color, 0.5 * (1d - trail / 25d));
            }
            double angle = start + t * speed;
            double px = cx + Math.Cos(angle) * radius;
            double py = cy + Math.Sin(angle) * radius * 0.62;
            c.Glow(px, py, 60d, color, 0.9);
            c.Disc(px, py, 10d, color, 1d);
            c.Disc(px - 3d, py - 3d, 4d, 0xFFFFFFu, 0.8);
        }
    }
}
