/*
 * Traces the outlines of a rendered image (tightly packed BGRA, row 0 on top) into rings in
 * document mm (Y up): a pixel is inside by its alpha, holes are filled on request, the edges are
 * followed with marching squares between pixel centres, then the rings are offset outwards,
 * simplified and small ones dropped. Outlines are counter-clockwise and come first, largest first;
 * holes (kept only without FillHoles) are clockwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Corel2BrisaRa.Addin;

internal sealed class ContourOptions
{
    /// <summary>Alpha, the mode every caller asks for, is the one traced; any other gives an empty result.</summary>
    public ContourMode Mode { get; set; } = ContourMode.Alpha;
    /// <summary>Outward offset of the contour in mm.</summary>
    public double OffsetMm { get; set; }
    /// <summary>Largest deviation allowed when points are dropped, in mm.</summary>
    public double SimplifyMm { get; set; } = 0.1;
    /// <summary>Rings with a smaller area (mm²) are dropped.</summary>
    public double MinAreaMm2 { get; set; } = 1;
    /// <summary>Keep only outer outlines (holes and what lies in them are filled).</summary>
    public bool FillHoles { get; set; } = true;
    /// <summary>Offset with mitred (sharp) corners instead of round ones.</summary>
    public bool SharpenCorners { get; set; }
}

internal sealed class ContourResult
{
    public List<List<NestPoint>> Rings { get; } = new List<List<NestPoint>>();
    public bool Empty { get { return Rings.Count == 0; } }
}

internal static class AlphaContourTracer
{
    private const double Iso = 127.5;

    /// <summary>
    /// Pixel (x, y) is at bgra[(y·width + x)·4]; (leftMm, topMm) is the image's top-left corner and
    /// mmPerPx the size of a pixel on each axis.
    /// </summary>
    public static ContourResult Trace(byte[] bgra, int width, int height, double leftMm, double topMm,
        double mmPerPxX, double mmPerPxY, ContourOptions options)
    {
        var result = new ContourResult();
        if (options.Mode != ContourMode.Alpha || width <= 0 || height <= 0) return result;

        // The field has a one-pixel empty border so that every outline closes.
        int w = width + 2, h = height + 2;
        var field = new byte[w * h];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                field[(y + 1) * w + x + 1] = bgra[(y * width + x) * 4 + 3];
        if (options.FillHoles) FillHoles(field, w, h);

        // Marching squares; field point (u, v) is the centre of pixel (u − 1, v − 1).
        double px = Math.Min(Math.Abs(mmPerPxX), Math.Abs(mmPerPxY));
        PathsD rings = new PathsD();
        foreach (List<double> loop in Loops(field, w, h))
        {
            var path = new PathD(loop.Count / 2);
            for (int k = 0; k + 1 < loop.Count; k += 2)
                path.Add(new PointD(leftMm + (loop[k] - 0.5) * mmPerPxX, topMm - (loop[k + 1] - 0.5) * mmPerPxY));
            // Straight runs first; then the corners; then the half-pixel steps of slanted edges.
            path = Clipper.SimplifyPath(path, px * 0.1, true);
            rings.Add(Clipper.SimplifyPath(Sharpen(path, px), px * 0.5, true));
        }
        rings = ShapeNestEngine.Unite(rings, FillRule.EvenOdd);
        if (options.OffsetMm > 0)
            rings = Clipper.InflatePaths(rings, options.OffsetMm, options.SharpenCorners ? JoinType.Miter : JoinType.Round,
                EndType.Polygon, 3, 4, Math.Max(0.01, options.SimplifyMm / 4));
        if (options.SimplifyMm > 0) rings = Clipper.RamerDouglasPeucker(rings, options.SimplifyMm);

        foreach (PathD ring in rings
                     .Where(r => r.Count >= 3 && Math.Abs(Clipper.Area(r)) >= options.MinAreaMm2)
                     .OrderByDescending(r => Clipper.Area(r) > 0).ThenByDescending(r => Math.Abs(Clipper.Area(r))))
            result.Rings.Add(ring.Select(p => new NestPoint(p.x, p.y)).ToList());
        return result;
    }

    /// <summary>
    /// Tracing cuts every corner by half a pixel; a short edge between two much longer ones that
    /// turn by 50° or more together gives way to the point where those two meet.
    /// </summary>
    private static PathD Sharpen(PathD ring, double px)
    {
        int n = ring.Count;
        if (n < 5) return ring;
        var corner = new PointD?[n];
        var dropped = new bool[n];
        for (int i = 0; i < n; i++)
        {
            PointD p = ring[(i + n - 1) % n], a = ring[i], b = ring[(i + 1) % n], q = ring[(i + 2) % n];
            double edge = Dist(a, b);
            if (edge > 1.5 * px || Dist(p, a) < 2 * edge || Dist(b, q) < 2 * edge) continue;
            double d1x = a.x - p.x, d1y = a.y - p.y, d2x = q.x - b.x, d2y = q.y - b.y, cross = d1x * d2y - d1y * d2x;
            if (Math.Abs(Math.Atan2(cross, d1x * d2x + d1y * d2y)) < 50 * Math.PI / 180) continue;
            double t = ((b.x - a.x) * d2y - (b.y - a.y) * d2x) / cross;
            var meet = new PointD(a.x + t * d1x, a.y + t * d1y);
            if (Dist(meet, a) > 1.5 * px || Dist(meet, b) > 1.5 * px) continue;
            corner[i] = meet;
            dropped[(i + 1) % n] = true;
        }
        var sharp = new PathD(n);
        for (int i = 0; i < n; i++) if (!dropped[i]) sharp.Add(corner[i] ?? ring[i]);
        return sharp;
    }

    private static double Dist(PointD a, PointD b) { return Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y)); }

    /// <summary>Outside pixels that the border cannot reach (holes) become inside.</summary>
    private static void FillHoles(byte[] field, int w, int h)
    {
        var reached = new bool[w * h];
        var stack = new Stack<int>();
        stack.Push(0);
        reached[0] = true;
        while (stack.Count > 0)
        {
            int i = stack.Pop(), x = i % w, y = i / w;
            if (x > 0) Visit(i - 1); if (x < w - 1) Visit(i + 1);
            if (y > 0) Visit(i - w); if (y < h - 1) Visit(i + w);
        }
        for (int i = 0; i < field.Length; i++) if (!reached[i]) field[i] = 255;

        void Visit(int j)
        {
            if (reached[j] || field[j] > Iso) return;
            reached[j] = true;
            stack.Push(j);
        }
    }

    /// <summary>
    /// Closed iso-lines at 127.5 between pixel centres, as flat u, v lists in field pixels. Each
    /// cell's sides are walked clockwise; a crossing into the inside starts a segment and one out of
    /// it ends one, so every crossing starts one segment and ends another and the segments chain.
    /// </summary>
    private static IEnumerable<List<double>> Loops(byte[] f, int w, int h)
    {
        var next = new Dictionary<long, long>();
        var crossings = new long[4];
        var starts = new bool[4];
        for (int y = 0; y < h - 1; y++)
            for (int x = 0; x < w - 1; x++)
            {
                bool tl = f[y * w + x] > Iso, tr = f[y * w + x + 1] > Iso, br = f[(y + 1) * w + x + 1] > Iso, bl = f[(y + 1) * w + x] > Iso;
                if (tl == tr && tr == br && br == bl) continue;
                int n = 0;
                // Sides top (tl→tr), right (tr→br), bottom (br→bl), left (bl→tl); edge ids: 2·index for the
                // horizontal edge right of a point, 2·index + 1 for the vertical edge below it.
                if (tl != tr) { crossings[n] = 2L * (y * w + x); starts[n++] = tr; }
                if (tr != br) { crossings[n] = 2L * (y * w + x + 1) + 1; starts[n++] = br; }
                if (br != bl) { crossings[n] = 2L * ((y + 1) * w + x); starts[n++] = bl; }
                if (bl != tl) { crossings[n] = 2L * (y * w + x) + 1; starts[n++] = tl; }
                // With four crossings the centre decides whether the inside corners join.
                bool joined = n == 4 && (f[y * w + x] + f[y * w + x + 1] + f[(y + 1) * w + x + 1] + f[(y + 1) * w + x]) / 4.0 > Iso;
                for (int k = 0; k < n; k++)
                    if (starts[k]) next[crossings[k]] = crossings[joined ? (k + n - 1) % n : (k + 1) % n];
            }

        var done = new HashSet<long>();
        foreach (long first in next.Keys)
        {
            if (done.Contains(first)) continue;
            var loop = new List<double>();
            for (long e = first; done.Add(e); e = next[e])
            {
                int i = (int)(e >> 1), x = i % w, y = i / w;
                int j = (e & 1) == 0 ? i + 1 : i + w;
                double t = (Iso - f[i]) / (f[j] - f[i]);
                loop.Add((e & 1) == 0 ? x + t : x);
                loop.Add((e & 1) == 0 ? y : y + t);
            }
            yield return loop;
        }
    }
}
