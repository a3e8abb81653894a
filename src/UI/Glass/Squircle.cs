/*
 * Produces frozen, cached rounded-rectangle geometries whose corners bend in with cubic curves
 * instead of circular arcs, plus uncached variants whose outline is warped by a wave. Get
 * quantizes size and radius, builds the path through Build on a cache miss and stores the result.
 * Outline skips the cache whenever the wave amplitude reaches 0.05. Build hands off to
 * BuildCapsule when the radius reaches half the shorter side, and the curved paths pass their
 * points through Warp.
 */
using System.Windows;
using System.Windows.Media;

namespace VoxLocal.UI.Glass;

/// <summary>
/// Smooth-corner outline on the squircle family: near-square sections extend
/// past the radius and bend back with cubic handles. Unlike a circular arc
/// (infinite curvature where it meets a straight edge), curvature varies
/// continuously around the whole outline, so shell, rim and body read as one
/// continuous surface instead of a box with rounded corners.
/// </summary>
internal static class Squircle
{
    /// <summary>Straight-section extension in units of the corner radius.</summary>
    private const double Extension = 1.5;
    /// <summary>Handle length as a fraction of the extension.</summary>
    private const double ControlRatio = 0.909;
    private const int MaxCacheEntries = 192;

    private static readonly Dictionary<(int W, int H, int R), Geometry> Cache = new();

    internal static Geometry Get(double width, double height, double radius)
    {
        // Returns Empty for nonpositive sizes, and a negative radius quantizes to 0 and gives
        // square corners. Example: a width of 100.13 becomes 400.52, rounds to 401 and is built at
        // 100.25, so the returned path can differ from the request by up to 1/8 pixel.
        if (width <= 0 || height <= 0) return Geometry.Empty;
        // Quantize to quarter pixels: resize jitter reuses one frozen geometry.
        var key = (Quantize(width), Quantize(height), Quantize(radius));
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var geometry = Build(key.Item1 / 4.0, key.Item2 / 4.0, key.Item3 / 4.0);
        geometry.Freeze();
        // When full, the whole cache is dropped rather than single entries, so sizes cached before
        // the clear are rebuilt on their next request.
        if (Cache.Count >= MaxCacheEntries) Cache.Clear();
        Cache[key] = geometry;
        return geometry;
    }

    /// <summary>
    /// Organic outline: the same squircle with its boundary warped by a
    /// slow-rolling radial wave. A negligible amplitude yields the cached
    /// path of <see cref="Get"/> — callers own the amplitude easing.
    /// </summary>
    internal static Geometry Outline(double width, double height, double radius, double phase, double amplitude)
    {
        // From amplitude 0.05 up, each call builds a new path from the exact, unquantized size,
        // and that path is neither cached nor frozen.
        if (amplitude < 0.05 || width <= 0 || height <= 0) return Get(width, height, radius);
        return Build(width, height, radius, phase, amplitude);
    }

    private static int Quantize(double value) => (int)Math.Round(Math.Max(0.0, value) * 4);

    private static StreamGeometry Build(double w, double h, double r, double phase = 0, double amplitude = 0)
    {
        // The radius is clamped to half the shorter side, and within 0.01 of that limit the shape
        // becomes a full capsule. Example: 200×100 with radius 60 clamps to 50 and takes the
        // capsule path.
        var cap = Math.Min(w, h) / 2;
        r = Math.Clamp(r, 0, cap);
        var geometry = new StreamGeometry();
        using StreamGeometryContext context = geometry.Open();

        if (r >= cap - 0.01)
        {
            // Full capsule: keep circular arcs so pills match dialog strips,
            // stepper tracks and history scrollers exactly.
            BuildCapsule(context, w, h, cap, phase, amplitude);
            return geometry;
        }

        // e is how far each corner curve reaches along the edges: 1.5 radii, but no more than half
        // a side. k is the handle inset, 9.1% of e. Example: 200×100 with radius 20 gives e = 30
        // and k = 2.73, so the top edge is straight from x 30 to 170, and the corner runs from
        // (170, 0) with handles at (197.27, 0) and (200, 2.73) to (200, 30).
        var e = Math.Min(Extension * r, Math.Min(w / 2, h / 2));
        var k = (1 - ControlRatio) * e;
        var ease = new Warp(w, h, phase, amplitude);

        context.BeginFigure(ease[e, 0], isFilled: true, isClosed: true);
        context.LineTo(ease[w - e, 0], true, false);
        context.BezierTo(ease[w - k, 0], ease[w, k], ease[w, e], true, true);
        context.LineTo(ease[w, h - e], true, false);
        context.BezierTo(ease[w, h - k], ease[w - k, h], ease[w - e, h], true, true);
        context.LineTo(ease[e, h], true, false);
        context.BezierTo(ease[k, h], ease[0, h - k], ease[0, h - e], true, true);
        context.LineTo(ease[0, e], true, false);
        context.BezierTo(ease[0, k], ease[k, 0], ease[e, 0], true, true);

        return geometry;
    }

    /// <summary>Capsule with circular-quadrant handles: tangency is preserved, so the sampled/warped path is exact at its corners.</summary>
    private static void BuildCapsule(StreamGeometryContext ctx, double w, double h, double r, double phase, double amplitude)
    {
        if (amplitude < 0.05)
        {
            var rr = new Size(r, r);
            ctx.BeginFigure(new Point(r, 0), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(w - r, 0), true, false);
            ctx.ArcTo(new Point(w, r), rr, 0, false, SweepDirection.Clockwise, true, true);
            ctx.LineTo(new Point(w, h - r), true, false);
            ctx.ArcTo(new Point(w - r, h), rr, 0, false, SweepDirection.Clockwise, true, true);
            ctx.LineTo(new Point(r, h), true, false);
            ctx.ArcTo(new Point(0, h - r), rr, 0, false, SweepDirection.Clockwise, true, true);
            ctx.LineTo(new Point(0, r), true, false);
            ctx.ArcTo(new Point(r, 0), rr, 0, false, SweepDirection.Clockwise, true, true);
            return;
        }

        // 0.5523 is the standard cubic-Bezier factor for a quarter circle, (4/3)(√2 − 1), so the
        // warped capsule stays close to the arc-built one used below amplitude 0.05.
        var k = 0.5523 * r;
        var ease = new Warp(w, h, phase, amplitude);
        ctx.BeginFigure(ease[r, 0], isFilled: true, isClosed: true);
        ctx.LineTo(ease[w - r, 0], true, false);
        ctx.BezierTo(ease[w - r + k, 0], ease[w, r - k], ease[w, r], true, true);
        ctx.LineTo(ease[w, h - r], true, false);
        ctx.BezierTo(ease[w, h - r + k], ease[w - r + k, h], ease[w - r, h], true, true);
        ctx.LineTo(ease[r, h], true, false);
        ctx.BezierTo(ease[r - k, h], ease[0, h - r + k], ease[0, h - r], true, true);
        ctx.LineTo(ease[0, r], true, false);
        ctx.BezierTo(ease[0, r - k], ease[r - k, 0], ease[r, 0], true, true);
    }

    /// <summary>
    /// Radial outline warp: every point is pushed along its center ray by a
    /// two-harmonic wave in angle. Because displacement is a function of
    /// direction from the center only, adjacent rays diverge steadily, so
    /// wavelengths longer than the portion's thickness cannot self-intersect
    /// and the outline stays a valid filled ring to the very center.
    /// </summary>
    private readonly struct Warp
    {
        private readonly double _cx, _cy, _phase, _amplitude;

        internal Warp(double w, double h, double phase, double amplitude)
        {
            _cx = w / 2;
            _cy = h / 2;
            _phase = phase;
            _amplitude = amplitude;
        }

        internal Point this[double x, double y]
        {
            get
            {
                // Points within 0.001 of the center are returned unmoved because the direction
                // dx/d, dy/d would divide by nearly zero.
                if (_amplitude < 0.05) return new Point(x, y);
                var dx = x - _cx;
                var dy = y - _cy;
                var d = Math.Sqrt(dx * dx + dy * dy);
                if (d < 1e-3) return new Point(x, y);
                var a = Math.Atan2(dy, dx);
                // The two sine weights sum to 1, so the radial shift never exceeds the amplitude,
                // and a negative n pulls a point inward. Example: with amplitude 2 and phase 0, a
                // point straight right of center (angle 0) gets n = 2·(0 + 0.38·sin 1.1) ≈ 0.68,
                // so it moves 0.68 px outward.
                var n = _amplitude * (0.62 * Math.Sin(3 * a + _phase) + 0.38 * Math.Sin(2 * a - 0.7 * _phase + 1.1));
                return new Point(x + (dx / d) * n, y + (dy / d) * n);
            }
        }
    }
}
