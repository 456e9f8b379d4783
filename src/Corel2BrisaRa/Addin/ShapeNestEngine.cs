/*
 * Shape nesting (Yuvalama): copies of parts are placed inside a container region on a raster of
 * CellMm cells. The container's free cells lie wholly inside it (less the margin, plus half the
 * spacing); each part at each rotation is widened by half the spacing and covers every cell it
 * touches, so copies keep the spacing apart and stay inside. Copies go bottom-left first; further
 * runs with shuffled orders run until the time budget is spent and the best run is kept (none
 * when there is one copy only, or after a run that placed nothing).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Clipper2Lib;

namespace Corel2BrisaRa.Addin;

/// <summary>A part to nest: its outline (one or more regions, united) and how many copies.</summary>
internal sealed class NestPart
{
    public string Label { get; set; }
    public int Quantity { get; set; } = 1;
    public List<NestRegion> Regions { get; } = new List<NestRegion>();
}

internal sealed class NestSettings
{
    /// <summary>Raster cell in mm; finer is tighter but slower.</summary>
    public double CellMm { get; set; } = 0.5;
    /// <summary>Least distance between two copies.</summary>
    public double SpacingMm { get; set; } = 1;
    /// <summary>Least distance between a copy and the container's edge (0: they may touch).</summary>
    public double MarginMm { get; set; }
    public double[] RotationsDeg { get; set; } = { 0 };
    /// <summary>Small parts may go into the holes of other parts.</summary>
    public bool AllowInside { get; set; } = true;
    /// <summary>Ignore quantities and place copies of the parts in turn while any fits.</summary>
    public bool FillToCapacity { get; set; }
    public int TimeBudgetMs { get; set; } = 5000;
    public int Seed { get; set; } = 1;
}

/// <summary>
/// One copy: p' = R(AngleDeg)·(p − Center) + Center + Delta, angles counter-clockwise, in mm.
/// </summary>
internal sealed class NestPlacement
{
    public int PartIndex { get; set; }
    public double AngleDeg { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double DeltaX { get; set; }
    public double DeltaY { get; set; }
}

internal sealed class NestResult
{
    public List<NestPlacement> Placements { get; } = new List<NestPlacement>();
    /// <summary>Part index → copies that did not fit; only parts with some left out.</summary>
    public Dictionary<int, int> Unplaced { get; } = new Dictionary<int, int>();
    /// <summary>Placed parts' area over the container's area, 0..1.</summary>
    public double UsedFraction { get; set; }
    /// <summary>Runs made within the time budget (at least one).</summary>
    public int Runs { get; set; }
}

internal static class ShapeNestEngine
{
    private const int Precision = 4;

    /// <summary>A part at one rotation: its covered cells as runs per row, and where its cell (0,0) lies.</summary>
    private sealed class Mask
    {
        public int Part, W, H;
        public double Angle, OriginX, OriginY;
        public int[][] Runs; // per row: x0, x1, x0, x1 ... (x1 exclusive)
    }

    private struct Spot { public Mask Mask; public int X, Y; }

    public static NestResult Nest(IList<NestRegion> container, IList<NestPart> parts, NestSettings s)
    {
        var watch = Stopwatch.StartNew();
        var result = new NestResult();
        double cell = Math.Max(0.01, s.CellMm), half = Math.Max(0, s.SpacingMm) / 2;
        var rotations = s.RotationsDeg == null || s.RotationsDeg.Length == 0 ? new double[] { 0 } : s.RotationsDeg;

        PathsD cont = Solid(container, true, false);
        double contArea = Math.Abs(Clipper.Area(cont));
        double grow = half - Math.Max(0, s.MarginMm);
        PathsD room = grow == 0 ? cont : Clipper.InflatePaths(cont, grow, JoinType.Miter, EndType.Polygon, 4, Precision);
        Bounds(room, out double gx, out double gy, out double gx1, out double gy1);
        int gw = room.Count == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(Snap((gx1 - gx) / cell)));
        int gh = room.Count == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(Snap((gy1 - gy) / cell)));
        var free = new bool[gw * gh];
        if (gw > 0) Raster(room, gx, gy, cell, gw, gh, new bool[gw * gh], free);
        int words = (gw >> 6) + 1;
        var blocked = new ulong[words * gh];
        for (int y = 0; y < gh; y++)
            for (int x = 0; x < gw; x++)
                if (!free[y * gw + x]) blocked[y * words + (x >> 6)] |= 1UL << (x & 63);

        // Each part at each rotation, turned about the centre of its own bounds. Past half the
        // budget no further rotations are made (the first one always is).
        var masks = new List<Mask>[parts.Count];
        var shapes = new PathsD[parts.Count];
        var area = new double[parts.Count];
        var centers = new double[parts.Count, 2];
        for (int i = 0; i < parts.Count; i++)
        {
            masks[i] = new List<Mask>();
            shapes[i] = Solid(parts[i].Regions, s.AllowInside, true);
            area[i] = Math.Abs(Clipper.Area(shapes[i]));
            Bounds(ToPaths(parts[i].Regions.SelectMany(r => r.Rings.Concat(r.OpenPaths))), out double bx, out double by, out double bx1, out double by1);
            centers[i, 0] = (bx + bx1) / 2; centers[i, 1] = (by + by1) / 2;
        }
        for (int k = 0; k < rotations.Length && (k == 0 || watch.ElapsedMilliseconds < s.TimeBudgetMs / 2); k++)
            for (int i = 0; i < parts.Count; i++)
            {
                if (shapes[i].Count == 0) continue;
                PathsD turned = Rotate(shapes[i], rotations[k], centers[i, 0], centers[i, 1]);
                if (half > 0) turned = Clipper.InflatePaths(turned, half, JoinType.Round, EndType.Polygon, 2, Precision);
                Bounds(turned, out double ox, out double oy, out double ox1, out double oy1);
                int w = Math.Max(1, (int)Math.Ceiling(Snap((ox1 - ox) / cell))), h = Math.Max(1, (int)Math.Ceiling(Snap((oy1 - oy) / cell)));
                var cover = new bool[w * h];
                Raster(turned, ox, oy, cell, w, h, cover, null);
                masks[i].Add(new Mask { Part = i, W = w, H = h, Angle = rotations[k], OriginX = ox, OriginY = oy, Runs = ToRuns(cover, w, h) });
            }

        var random = new Random(s.Seed);
        List<Spot> best = null;
        int totalCopies = s.FillToCapacity ? int.MaxValue : parts.Sum(p => Math.Max(0, p.Quantity));
        do
        {
            var run = RunOnce(parts, masks, area, s.FillToCapacity, result.Runs == 0 ? null : random, result.Runs % 3, blocked, words, gw, gh,
                result.Runs == 0 ? -1 : s.TimeBudgetMs, watch);
            if (run == null) break; // ran out of time midway
            result.Runs++;
            if (best == null || Better(run, best, area)) best = run;
            // One copy has nothing to gain from reordering, nor has a run that placed nothing:
            // every part then failed on the empty container, as it does in any order.
            if (totalCopies <= 1 || run.Count == 0) break;
        } while (watch.ElapsedMilliseconds < s.TimeBudgetMs);

        var placedPerPart = new int[parts.Count];
        double used = 0;
        foreach (Spot spot in best)
        {
            Mask m = spot.Mask;
            placedPerPart[m.Part]++;
            used += area[m.Part];
            result.Placements.Add(new NestPlacement
            {
                PartIndex = m.Part, AngleDeg = m.Angle, CenterX = centers[m.Part, 0], CenterY = centers[m.Part, 1],
                DeltaX = gx + spot.X * cell - m.OriginX, DeltaY = gy + spot.Y * cell - m.OriginY,
            });
        }
        if (!s.FillToCapacity)
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].Quantity - placedPerPart[i] > 0) result.Unplaced[i] = parts[i].Quantity - placedPerPart[i];
        result.UsedFraction = contArea > 0 ? Math.Min(1, used / contArea) : 0;
        return result;
    }

    /// <summary>
    /// One greedy pass; the first (random null) goes largest first, later ones shuffle the order.
    /// rule picks between rotations (see Score). Returns null when the budget ends midway.
    /// </summary>
    private static List<Spot> RunOnce(IList<NestPart> parts, List<Mask>[] masks, double[] area, bool fill, Random random, int rule,
        ulong[] blocked, int words, int gw, int gh, int budgetMs, Stopwatch watch)
    {
        var grid = (ulong[])blocked.Clone();
        var hints = new Dictionary<Mask, int>(); // where each mask's bottom-left search goes on
        var spots = new List<Spot>();

        List<int> order;
        if (fill)
        {
            order = Enumerable.Range(0, parts.Count).OrderByDescending(i => area[i] * (random == null ? 1 : 0.5 + random.NextDouble())).ToList();
        }
        else
        {
            order = new List<int>();
            for (int i = 0; i < parts.Count; i++) for (int k = 0; k < parts[i].Quantity; k++) order.Add(i);
            var keys = order.Select(i => area[i] * (random == null ? 1 : 0.5 + random.NextDouble())).ToArray();
            order = order.Select((p, k) => new { p, k }).OrderByDescending(t => keys[t.k]).ThenBy(t => t.p).Select(t => t.p).ToList();
        }

        var done = new bool[parts.Count];
        for (int step = 0; ; step++)
        {
            if (fill ? order.All(i => done[i]) : step >= order.Count) break;
            int part = order[step % order.Count];
            if (done[part]) continue; // a part that found no room once finds none later
            if (budgetMs >= 0 && watch.ElapsedMilliseconds > budgetMs) return null;

            Spot chosen = default(Spot);
            foreach (Mask m in masks[part])
            {
                if (!Find(grid, words, gw, gh, m, hints, out int x, out int y)) continue;
                if (chosen.Mask == null || Score(rule, m, x, y) < Score(rule, chosen.Mask, chosen.X, chosen.Y))
                    chosen = new Spot { Mask = m, X = x, Y = y };
            }
            if (chosen.Mask == null) { done[part] = true; continue; }
            Mark(grid, words, chosen);
            spots.Add(chosen);
        }
        return spots;
    }

    /// <summary>Lower is better: 0 lowest top edge, 1 lowest bottom edge, 2 leftmost right edge.</summary>
    private static double Score(int rule, Mask m, int x, int y)
    {
        if (rule == 1) return y * 1e6 + x;
        if (rule == 2) return (x + m.W) * 1e6 + y;
        return (y + m.H) * 1e6 + x;
    }

    /// <summary>More copies, then more area, then the lower and narrower layout.</summary>
    private static bool Better(List<Spot> a, List<Spot> b, double[] area)
    {
        if (a.Count != b.Count) return a.Count > b.Count;
        double areaA = a.Sum(t => area[t.Mask.Part]), areaB = b.Sum(t => area[t.Mask.Part]);
        if (Math.Abs(areaA - areaB) > 1e-6) return areaA > areaB;
        long extentA = a.Count == 0 ? 0 : a.Max(t => (long)(t.Y + t.Mask.H) * 100000 + t.X + t.Mask.W);
        long extentB = b.Count == 0 ? 0 : b.Max(t => (long)(t.Y + t.Mask.H) * 100000 + t.X + t.Mask.W);
        return extentA < extentB;
    }

    /// <summary>
    /// First free spot for the mask, rows from the bottom and cells from the left. The grid only
    /// fills up during a run, so a spot that failed once fails again: the search goes on where the
    /// last one for this mask stopped.
    /// </summary>
    private static bool Find(ulong[] grid, int words, int gw, int gh, Mask m, Dictionary<Mask, int> hints, out int fx, out int fy)
    {
        hints.TryGetValue(m, out int start);
        for (int y = start / Math.Max(gw, 1); y <= gh - m.H; y++)
        {
            int x = y == start / Math.Max(gw, 1) ? start % Math.Max(gw, 1) : 0;
            while (x <= gw - m.W)
            {
                int next = Fit(grid, words, m, x, y);
                if (next < 0) { hints[m] = y * gw + x; fx = x; fy = y; return true; }
                x = next;
            }
        }
        hints[m] = gh * Math.Max(gw, 1);
        fx = fy = -1;
        return false;
    }

    /// <summary>-1 when the mask fits at (x, y); else the next x worth trying in that row.</summary>
    private static int Fit(ulong[] grid, int words, Mask m, int x, int y)
    {
        for (int r = 0; r < m.H; r++)
        {
            int[] runs = m.Runs[r];
            int rowBase = (y + r) * words;
            for (int k = 0; k < runs.Length; k += 2)
            {
                int last = LastSet(grid, rowBase, x + runs[k], x + runs[k + 1]);
                if (last >= 0) return last - runs[k] + 1;
            }
        }
        return -1;
    }

    /// <summary>The highest set cell in [a, b) of a row, or -1.</summary>
    private static int LastSet(ulong[] grid, int rowBase, int a, int b)
    {
        for (int x = b - 1; x >= a;)
        {
            int w = x >> 6, top = x & 63, low = Math.Max(a - (w << 6), 0);
            ulong mask = (top == 63 ? ulong.MaxValue : (1UL << (top + 1)) - 1) & ~((1UL << low) - 1);
            ulong hit = grid[rowBase + w] & mask;
            if (hit != 0)
            {
                int bit = 63;
                while ((hit >> bit) == 0) bit--;
                return (w << 6) + bit;
            }
            x = (w << 6) - 1;
        }
        return -1;
    }

    private static void Mark(ulong[] grid, int words, Spot s)
    {
        for (int r = 0; r < s.Mask.H; r++)
        {
            int[] runs = s.Mask.Runs[r];
            for (int k = 0; k < runs.Length; k += 2)
                for (int x = s.X + runs[k]; x < s.X + runs[k + 1]; x++)
                    grid[(s.Y + r) * words + (x >> 6)] |= 1UL << (x & 63);
        }
    }

    private static int[][] ToRuns(bool[] cover, int w, int h)
    {
        var rows = new int[h][];
        var list = new List<int>();
        for (int y = 0; y < h; y++)
        {
            list.Clear();
            for (int x = 0; x < w; x++)
            {
                if (!cover[y * w + x]) continue;
                int x0 = x;
                while (x < w && cover[y * w + x]) x++;
                list.Add(x0); list.Add(x);
            }
            rows[y] = list.ToArray();
        }
        return rows;
    }

    /// <summary>
    /// Marks the cells of a w × h grid (cell (0,0) at x0, y0) that the shape (even-odd) covers:
    /// cover gets every cell whose open inside meets the shape, free (when given) every cell wholly
    /// inside it (edges may touch).
    /// </summary>
    internal static void Raster(PathsD shape, double x0, double y0, double cell, int w, int h, bool[] cover, bool[] free)
    {
        var crossings = new List<double>[h];
        var edgeCells = new bool[w * h];
        foreach (PathD path in shape)
        {
            for (int k = 0; k < path.Count; k++)
            {
                PointD p = path[k], q = path[(k + 1) % path.Count];
                double ua = Snap((p.x - x0) / cell), va = Snap((p.y - y0) / cell), ub = Snap((q.x - x0) / cell), vb = Snap((q.y - y0) / cell);
                // Row centres this edge crosses, for the inside test.
                double vlo = Math.Min(va, vb), vhi = Math.Max(va, vb);
                for (int r = Math.Max(0, (int)Math.Floor(vlo - 0.5)); r <= Math.Min(h - 1, (int)Math.Ceiling(vhi - 0.5)); r++)
                {
                    double vc = r + 0.5;
                    if ((va <= vc) == (vb <= vc)) continue;
                    (crossings[r] ??= new List<double>()).Add(ua + (vc - va) / (vb - va) * (ub - ua));
                }
                // Cells whose open inside the edge passes through.
                int rFirst = vlo == vhi ? (vlo == Math.Floor(vlo) ? 1 : 0) + (int)Math.Floor(vlo) : (int)Math.Floor(vlo);
                int rLast = vlo == vhi ? (int)Math.Floor(vlo) : (int)Math.Ceiling(vhi) - 1;
                for (int r = Math.Max(0, rFirst); r <= Math.Min(h - 1, rLast); r++)
                {
                    double ta = vb == va ? 0 : (Math.Max(vlo, r) - va) / (vb - va), tb = vb == va ? 1 : (Math.Min(vhi, r + 1) - va) / (vb - va);
                    double u1 = ua + ta * (ub - ua), u2 = ua + tb * (ub - ua);
                    double ulo = Math.Min(u1, u2), uhi = Math.Max(u1, u2);
                    int cFirst = ulo == uhi && ulo == Math.Floor(ulo) ? int.MaxValue : (int)Math.Floor(ulo);
                    int cLast = ulo == uhi ? (int)Math.Floor(ulo) : (int)Math.Ceiling(uhi) - 1;
                    for (int c = Math.Max(0, cFirst); c <= Math.Min(w - 1, cLast); c++) edgeCells[r * w + c] = true;
                }
            }
        }
        for (int r = 0; r < h; r++)
        {
            List<double> xs = crossings[r];
            if (xs != null)
            {
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    int c0 = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5)), c1 = Math.Min(w, (int)Math.Ceiling(xs[k + 1] - 0.5));
                    for (int c = c0; c < c1; c++)
                    {
                        cover[r * w + c] = true;
                        if (free != null && !edgeCells[r * w + c]) free[r * w + c] = true;
                    }
                }
            }
            for (int c = 0; c < w; c++) if (edgeCells[r * w + c]) cover[r * w + c] = true;
        }
    }

    /// <summary>Grid positions within a thousandth of a cell of a grid line are on it (Clipper rounds).</summary>
    private static double Snap(double v)
    {
        double r = Math.Round(v);
        return Math.Abs(v - r) < 1e-3 ? r : v;
    }

    /// <summary>
    /// The area of regions as Clipper paths, outlines positive: each region's rings nonzero (a ring
    /// wound against the others cuts a hole), the regions united; holes dropped unless keepHoles;
    /// open paths widened to 0.5 mm when withOpen.
    /// </summary>
    internal static PathsD Solid(IEnumerable<NestRegion> regions, bool keepHoles, bool withOpen)
    {
        var all = new PathsD();
        foreach (NestRegion region in regions)
        {
            PathsD rings = Unite(ToPaths(region.Rings.Where(r => r.Count >= 3)), FillRule.NonZero);
            foreach (PathD ring in rings) if (keepHoles || Clipper.Area(ring) > 0) all.Add(ring);
            if (withOpen)
            {
                PathsD open = ToPaths(region.OpenPaths.Where(r => r.Count >= 2));
                if (open.Count > 0) all.AddRange(Clipper.InflatePaths(open, 0.25, JoinType.Round, EndType.Round, 2, Precision));
            }
        }
        return Unite(all, FillRule.NonZero);
    }

    internal static PathsD Unite(PathsD paths, FillRule rule)
    {
        var clipper = new ClipperD(Precision);
        clipper.AddSubject(paths);
        var solution = new PathsD();
        clipper.Execute(ClipType.Union, rule, solution);
        return solution;
    }

    internal static PathsD ToPaths(IEnumerable<List<NestPoint>> rings)
    {
        var paths = new PathsD();
        foreach (List<NestPoint> ring in rings)
        {
            var path = new PathD(ring.Count);
            foreach (NestPoint p in ring) path.Add(new PointD(p.X, p.Y));
            paths.Add(path);
        }
        return paths;
    }

    private static PathsD Rotate(PathsD shape, double angleDeg, double cx, double cy)
    {
        double a = angleDeg * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        var turned = new PathsD();
        foreach (PathD path in shape)
        {
            var t = new PathD(path.Count);
            foreach (PointD p in path) t.Add(new PointD(cx + (p.x - cx) * cos - (p.y - cy) * sin, cy + (p.x - cx) * sin + (p.y - cy) * cos));
            turned.Add(t);
        }
        return turned;
    }

    private static void Bounds(IEnumerable<PathD> paths, out double x0, out double y0, out double x1, out double y1)
    {
        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
        foreach (PathD path in paths)
            foreach (PointD p in path)
            {
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
        if (x0 > x1) x0 = y0 = x1 = y1 = 0;
    }
}
