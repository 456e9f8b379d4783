/*
 * DTF film layout: lays copies of several designs along a film roll of fixed width, either in rows
 * of rotated bounding boxes (first fit by decreasing height) or nested by their real shapes (each
 * copy is rasterised into column spans and dropped onto a skyline of the copies already placed,
 * repeated in shuffled orders within a time budget). Both can be cut into batches of limited
 * length. Placements are in film millimetres (origin at the film's bottom-left, y up) and say how
 * to move the original document geometry: rotate by AngleDeg about (CenterX, CenterY), then shift.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Corel2BrisaRa.Addin;

/// <summary>One design and how many copies of it go on the film (geometry in document mm).</summary>
internal sealed class DtfMultiItem
{
    public string Label;
    public int Quantity;
    public List<NestRegion> Regions { get; } = new List<NestRegion>();
}

internal sealed class DtfMultiSettings
{
    public double FilmWidthMm, GapMm, EdgeMarginMm;
    /// <summary>Nest by the real shapes; false lays bounding boxes in rows.</summary>
    public bool Nest;
    /// <summary>Different designs may share rows; false keeps each design's copies together, in list order.</summary>
    public bool Interleave = true;
    public double[] RotationsDeg = { 0 };
    public double CellMm = 0.5;
    public int TimeBudgetMsPerChunk = 1500;
    /// <summary>Longest batch (a band across the film, margins included); 0 keeps one batch.</summary>
    public double MaxBatchLengthMm;
    /// <summary>A layout no longer than this stays one batch even past MaxBatchLengthMm; 0 = no exception.</summary>
    public double SingleBatchUpToMm;
}

/// <summary>
/// One copy: p' = R(AngleDeg)·(p − c) + c + (DeltaX, DeltaY). The box is the placed copy's bounding
/// box on the film, without the gap.
/// </summary>
internal sealed class DtfMultiPlacement
{
    public int ItemIndex, BatchIndex;
    public double AngleDeg, CenterX, CenterY, DeltaX, DeltaY;
    public double BoxMinX, BoxMinY, BoxWidth, BoxHeight;
}

/// <summary>A band of the film from BottomMm up, LengthMm long, edge margins included.</summary>
internal sealed class DtfMultiBatch
{
    public double BottomMm, LengthMm;
}

internal sealed class DtfMultiResult
{
    public List<DtfMultiPlacement> Placements { get; } = new List<DtfMultiPlacement>();
    /// <summary>Item index → copies that fit the film width in no rotation; only counts above zero.</summary>
    public Dictionary<int, int> Unplaced { get; } = new Dictionary<int, int>();
    /// <summary>Film used: the top of the last batch.</summary>
    public double LengthMm;
    /// <summary>Nesting was asked for, but the row layout was no longer and was used instead.</summary>
    public bool UsedRowFallback;
    public List<DtfMultiBatch> Batches { get; } = new List<DtfMultiBatch>();
}

internal static class DtfMultiLayoutEngine
{
    const double Eps = 1e-6;

    /// <summary>A region with one closed ring: the box [x, y, w, h] with (x, y) its bottom-left.</summary>
    public static NestRegion Rectangle(double x, double y, double w, double h)
    {
        var r = new NestRegion();
        r.Rings.Add(new List<NestPoint> { new NestPoint(x, y), new NestPoint(x + w, y), new NestPoint(x + w, y + h), new NestPoint(x, y + h) });
        return r;
    }

    /// <summary>
    /// Lays out every item's copies. Runs on a worker thread: progress (0..1) and status are called
    /// there. Nesting spends up to TimeBudgetMsPerChunk on each batch (after one full pass).
    /// </summary>
    public static DtfMultiResult Layout(IList<DtfMultiItem> items, DtfMultiSettings s,
        IProgress<double> progress = null, Action<string> status = null)
    {
        double m = s.EdgeMarginMm, width = s.FilmWidthMm - 2 * m;
        var angles = (s.RotationsDeg ?? new double[0]).Select(a => (a % 360 + 360) % 360).Distinct().ToList();
        if (angles.Count == 0) angles.Add(0);
        var res = new DtfMultiResult();
        var geos = new List<Geo>();
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Quantity <= 0) continue;
            var g = Prepare(i, items[i], angles, width);
            if (g == null || g.Poses.Count == 0) res.Unplaced[i] = items[i].Quantity;
            else geos.Add(g);
        }
        var plan = Rows(geos, s, width);
        if (s.Nest && geos.Count > 0)
        {
            var nest = Nested(geos, s, width, progress, status);
            if (plan.Count > nest.Count || plan.Length <= nest.Length + Eps) res.UsedRowFallback = true;
            else plan = nest;
        }
        foreach (var kv in plan.Unplaced) res.Unplaced[kv.Key] = kv.Value;
        double bottom = 0;
        for (int b = 0; b < plan.Batches.Count; b++)
        {
            double len = 2 * m + plan.Heights[b];
            res.Batches.Add(new DtfMultiBatch { BottomMm = bottom, LengthMm = len });
            foreach (var sp in plan.Batches[b])
            {
                double x = m + sp.X, y = bottom + m + sp.Y;
                res.Placements.Add(new DtfMultiPlacement
                {
                    ItemIndex = sp.Geo.Item, BatchIndex = b, AngleDeg = sp.Pose.Angle, CenterX = sp.Geo.Cx, CenterY = sp.Geo.Cy,
                    DeltaX = x - sp.Geo.Cx - sp.Pose.MinX, DeltaY = y - sp.Geo.Cy - sp.Pose.MinY,
                    BoxMinX = x, BoxMinY = y, BoxWidth = sp.Pose.W, BoxHeight = sp.Pose.H,
                });
            }
            bottom += len;
        }
        res.LengthMm = bottom;
        progress?.Report(1);
        return res;
    }

    /// <summary>One allowed rotation: the rotated bounding box relative to the item's centre.</summary>
    sealed class Pose { public double Angle, Cos, Sin, MinX, MinY, W, H; public Foot Foot; }

    /// <summary>
    /// A rasterised pose: Hi, the highest cell of the shape per column (-1 where none), and LowB,
    /// the lowest cell per column of the shape grown by the gap (int.MaxValue where none),
    /// starting Off columns left of the shape; Order lists LowB's columns lowest first (the likely
    /// contacts, so a hopeless column is dropped soon).
    /// </summary>
    sealed class Foot { public int Cols, Rows, Off; public int[] Hi, LowB, Order; }

    sealed class Geo
    {
        public int Item, Qty;
        /// <summary>Centre and area of the unrotated bounding box (the area ranks copies and passes).</summary>
        public double Cx, Cy, Area;
        public List<double[]> Paths = new List<double[]>();
        public List<bool> Closed = new List<bool>();
        public List<Pose> Poses = new List<Pose>();
    }

    /// <summary>A copy on a batch: bounding-box corner from the left margin and the batch's content bottom.</summary>
    struct Spot { public Geo Geo; public Pose Pose; public double X, Y; }

    sealed class Plan
    {
        public List<List<Spot>> Batches = new List<List<Spot>>();
        public List<double> Heights = new List<double>();
        public Dictionary<int, int> Unplaced = new Dictionary<int, int>();
        public int Count;
        public double Length;
        public void Add(List<Spot> spots, double height, double margin)
        {
            Batches.Add(spots); Heights.Add(height); Count += spots.Count; Length += 2 * margin + height;
        }
    }

    /// <summary>Collects the item's paths, its centre and the rotations whose box fits the usable width.</summary>
    static Geo Prepare(int index, DtfMultiItem item, List<double> angles, double width)
    {
        var g = new Geo { Item = index, Qty = item.Quantity };
        foreach (var region in item.Regions)
        {
            foreach (var ring in region.Rings) if (ring.Count > 0) { g.Paths.Add(Flat(ring)); g.Closed.Add(true); }
            foreach (var open in region.OpenPaths) if (open.Count > 0) { g.Paths.Add(Flat(open)); g.Closed.Add(false); }
        }
        if (g.Paths.Count == 0) return null;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in g.Paths)
            for (int k = 0; k < p.Length; k += 2) { x0 = Math.Min(x0, p[k]); x1 = Math.Max(x1, p[k]); y0 = Math.Min(y0, p[k + 1]); y1 = Math.Max(y1, p[k + 1]); }
        g.Cx = (x0 + x1) / 2; g.Cy = (y0 + y1) / 2; g.Area = (x1 - x0) * (y1 - y0);
        foreach (var a in angles)
        {
            double rad = a * Math.PI / 180;
            var pose = new Pose { Angle = a, Cos = Math.Round(Math.Cos(rad), 15), Sin = Math.Round(Math.Sin(rad), 15) };
            double ax = double.MaxValue, ay = double.MaxValue, bx = double.MinValue, by = double.MinValue;
            foreach (var p in g.Paths)
                for (int k = 0; k < p.Length; k += 2)
                {
                    double dx = p[k] - g.Cx, dy = p[k + 1] - g.Cy, rx = pose.Cos * dx - pose.Sin * dy, ry = pose.Sin * dx + pose.Cos * dy;
                    ax = Math.Min(ax, rx); bx = Math.Max(bx, rx); ay = Math.Min(ay, ry); by = Math.Max(by, ry);
                }
            pose.MinX = ax; pose.MinY = ay; pose.W = bx - ax; pose.H = by - ay;
            if (pose.W <= width + Eps) g.Poses.Add(pose);
        }
        return g;
    }

    static double[] Flat(List<NestPoint> pts)
    {
        var f = new double[pts.Count * 2];
        for (int k = 0; k < pts.Count; k++) { f[2 * k] = pts[k].X; f[2 * k + 1] = pts[k].Y; }
        return f;
    }

    // ---- Rows of bounding boxes ----

    sealed class Shelf { public int Owner; public double H, Used; public List<Spot> Spots = new List<Spot>(); }

    /// <summary>
    /// Tries up to three ways of choosing each item's main rotation (shortest on its own, flattest,
    /// narrowest) and keeps the shortest layout.
    /// </summary>
    static Plan Rows(List<Geo> geos, DtfMultiSettings s, double width)
    {
        Plan best = null;
        int ways = geos.Any(g => g.Poses.Count > 1) ? 3 : 1;
        for (int k = 0; k < ways; k++)
        {
            var pref = geos.Select(g =>
                k == 0 ? g.Poses.OrderBy(p => AloneLength(p, g.Qty, width, s.GapMm)).ThenBy(p => p.H).First()
                : k == 1 ? g.Poses.OrderBy(p => p.H).ThenBy(p => p.W).First()
                : g.Poses.OrderBy(p => p.W).ThenBy(p => p.H).First()).ToList();
            var plan = Shelves(geos, pref, s, width);
            if (best == null || plan.Length < best.Length - Eps) best = plan;
        }
        return best;
    }

    /// <summary>Length of the item's copies alone in full rows of this rotation.</summary>
    static double AloneLength(Pose p, int qty, double width, double gap)
    {
        int perRow = Math.Max(1, (int)Math.Floor((width + gap + Eps) / (p.W + gap)));
        return Math.Ceiling((double)qty / perRow) * (p.H + gap);
    }

    /// <summary>
    /// Shelf packing: each copy goes on the first shelf where one of its rotations fits (its main
    /// rotation first), else opens a shelf of its main rotation's height. Shelves then fill the
    /// batches in order.
    /// </summary>
    static Plan Shelves(List<Geo> geos, List<Pose> pref, DtfMultiSettings s, double width)
    {
        double gap = s.GapMm, m = s.EdgeMarginMm;
        var order = Enumerable.Range(0, geos.Count).ToList();
        if (s.Interleave) order = order.OrderByDescending(i => pref[i].H).ToList();
        var shelves = new List<Shelf>();
        foreach (int i in order)
        {
            var poses = new[] { pref[i] }.Concat(geos[i].Poses.Where(p => p != pref[i]).OrderBy(p => p.W)).ToList();
            // Shelves only fill up, so a shelf that a copy of this design passed over takes no later
            // copy of it: each search starts at the shelf the copy before went on.
            int from = s.Interleave ? 0 : Math.Max(0, shelves.Count - 1);
            for (int n = 0; n < geos[i].Qty; n++)
            {
                Shelf target = null; Pose pose = null;
                for (int k = from; k < shelves.Count && target == null; k++)
                {
                    var sh = shelves[k];
                    if (!s.Interleave && sh.Owner != i) break;
                    double x = sh.Used > 0 ? sh.Used + gap : 0;
                    foreach (var p in poses)
                        if (p.H <= sh.H + Eps && x + p.W <= width + Eps) { target = sh; pose = p; from = k; break; }
                }
                if (target == null) { target = new Shelf { Owner = i, H = pref[i].H }; pose = pref[i]; from = shelves.Count; shelves.Add(target); }
                double at = target.Used > 0 ? target.Used + gap : 0;
                target.Spots.Add(new Spot { Geo = geos[i], Pose = pose, X = at });
                target.Used = at + pose.W;
            }
        }
        var plan = new Plan();
        double total = shelves.Sum(x => x.H) + gap * Math.Max(0, shelves.Count - 1);
        bool one = s.MaxBatchLengthMm <= 0 || (s.SingleBatchUpToMm > 0 && 2 * m + total <= s.SingleBatchUpToMm + Eps);
        double limit = s.MaxBatchLengthMm - 2 * m, h = 0;
        List<Spot> cur = null;
        foreach (var sh in shelves)
        {
            if (cur == null || (!one && cur.Count > 0 && h + gap + sh.H > limit + Eps))
            {
                if (cur != null) plan.Add(cur, h, m);
                cur = new List<Spot>(); h = -gap;
            }
            double y = h + gap;
            foreach (var sp in sh.Spots) cur.Add(new Spot { Geo = sp.Geo, Pose = sp.Pose, X = sp.X, Y = y });
            h = y + sh.H;
        }
        if (cur != null) plan.Add(cur, h, m);
        return plan;
    }

    // ---- Nesting by shape ----

    /// <summary>One pass of dropping copies: where each placed copy went (cells) and what is left.</summary>
    sealed class Run
    {
        public List<(int copy, Pose pose, int x, int y)> Spots = new List<(int, Pose, int, int)>();
        public double Area, Top;
    }

    static Plan Nested(List<Geo> geos, DtfMultiSettings s, double width, IProgress<double> progress, Action<string> status)
    {
        double c = s.CellMm > 0 ? s.CellMm : 0.5, m = s.EdgeMarginMm;
        int cols = (int)Math.Floor(width / c + 1e-9);
        var plan = new Plan();
        var usable = new List<Geo>();
        foreach (var g in geos)
        {
            var poses = g.Poses.Where(p => (p.Foot = MakeFoot(g, p, c, s.GapMm)).Cols <= cols).ToList();
            if (poses.Count == 0) plan.Unplaced[g.Item] = g.Qty;
            else usable.Add(new Geo { Item = g.Item, Qty = g.Qty, Cx = g.Cx, Cy = g.Cy, Area = g.Area, Poses = poses });
        }
        // Copies in the first pass's order: largest first when designs may mix, else list order.
        var src = s.Interleave ? usable.OrderByDescending(g => g.Area).ToList() : usable;
        var copies = src.SelectMany(g => Enumerable.Repeat(g, g.Qty)).ToList();
        int total = copies.Count, done = 0;
        var rnd = new Random(1);
        var pending = Enumerable.Range(0, copies.Count).ToList();
        Action<Run> take = r =>
        {
            plan.Add(r.Spots.Select(t => new Spot { Geo = copies[t.copy], Pose = t.pose, X = t.x * c, Y = t.y * c }).ToList(), r.Top, m);
            var placed = new HashSet<int>(r.Spots.Select(t => t.copy));
            pending = pending.Where(k => !placed.Contains(k)).ToList();
            done += placed.Count;
            progress?.Report(total == 0 ? 1 : (double)done / total);
        };
        if (s.MaxBatchLengthMm <= 0) { take(Chunk(copies, pending, cols, 0, c, s, rnd, status, 1)); return plan; }
        // One batch up to SingleBatchUpToMm when a first pass gets every copy in.
        int single = (int)Math.Floor((s.SingleBatchUpToMm - 2 * m) / c + 1e-9);
        if (single > 0 && Drop(copies, pending, cols, single, c, false, s.Interleave).Spots.Count == total)
        {
            var one = Chunk(copies, pending, cols, single, c, s, rnd, status, 1);
            if (one.Spots.Count == total) { take(one); return plan; }
        }
        int limit = (int)Math.Floor((s.MaxBatchLengthMm - 2 * m) / c + 1e-9);
        while (pending.Count > 0)
        {
            var r = limit > 0 ? Chunk(copies, pending, cols, limit, c, s, rnd, status, plan.Batches.Count + 1) : new Run();
            // Nothing fits an empty batch: the first copy left is taller than a batch and gets
            // an over-long batch of its own.
            if (r.Spots.Count == 0) r = Drop(copies, new List<int> { pending[0] }, cols, 0, c, false, true);
            take(r);
        }
        return plan;
    }

    /// <summary>
    /// One batch: a full pass in the given order, then passes in shuffled orders (largest first,
    /// loosely) until the time budget is spent or 30 passes in a row bring nothing better; without
    /// interleave, one more pass choosing spots bottom-left.
    /// </summary>
    static Run Chunk(List<Geo> copies, List<int> order, int cols, int limit, double c, DtfMultiSettings s, Random rnd, Action<string> status, int batch)
    {
        var sw = Stopwatch.StartNew();
        var best = Drop(copies, order, cols, limit, c, false, s.Interleave);
        int runs = 1, stale = 0;
        while (sw.ElapsedMilliseconds < s.TimeBudgetMsPerChunk && stale < 30)
        {
            var next = order;
            if (s.Interleave)
            {
                var keys = order.ToDictionary(k => k, k => copies[k].Area * (0.75 + 0.5 * rnd.NextDouble()));
                next = order.OrderByDescending(k => keys[k]).ToList();
            }
            var r = Drop(copies, next, cols, limit, c, !s.Interleave || rnd.Next(2) == 0, s.Interleave);
            runs++;
            if (r.Area > best.Area + Eps || (r.Area > best.Area - Eps && r.Top < best.Top - Eps)) { best = r; stale = 0; }
            else stale++;
            if (runs % 10 == 0) status?.Invoke("Yuvalanıyor… parti " + batch + ": " + best.Spots.Count + " adet, " + runs + " deneme");
            // Kept in list order, only the other way of choosing a spot is left to try.
            if (!s.Interleave) break;
        }
        return best;
    }

    /// <summary>
    /// Drops each copy, in order, at the column and rotation where it rests lowest on the skyline
    /// of the copies before it: lowest top edge, or with bottomLeft lowest bottom edge, then
    /// leftmost. limit (rows) caps the top edge; 0 leaves it open. Without interleave, a new
    /// design starts above everything placed before it.
    /// </summary>
    static Run Drop(List<Geo> copies, List<int> order, int cols, int limit, double c, bool bottomLeft, bool interleave)
    {
        var run = new Run();
        var top = new int[cols];
        int floor = 0; Geo last = null;
        var full = new HashSet<Geo>();
        foreach (int k in order)
        {
            var g = copies[k];
            // The skyline only rises, so a design that found no room once finds none later.
            if (full.Contains(g)) continue;
            if (!interleave && g != last) { floor = top.Length == 0 ? 0 : top.Max(); last = g; }
            Pose bestPose = null; int bestKey = int.MaxValue, bx = 0, by = 0;
            foreach (var p in g.Poses)
            {
                var f = p.Foot;
                int extra = bottomLeft ? 0 : f.Rows;
                for (int x = 0; x + f.Cols <= cols; x++)
                {
                    int bound = Math.Min(bestKey == int.MaxValue ? int.MaxValue : bestKey - extra, limit > 0 ? limit - f.Rows + 1 : int.MaxValue), y = floor;
                    if (y >= bound) break;
                    for (int q = 0; q < f.Order.Length && y < bound; q++)
                    {
                        int j = f.Order[q], lb = f.LowB[j], col = x + j + f.Off;
                        if (col < 0 || col >= cols || top[col] == 0) continue;
                        if (top[col] - lb > y) y = top[col] - lb;
                    }
                    if (y >= bound) continue;
                    bestKey = y + extra; bestPose = p; bx = x; by = y;
                }
            }
            if (bestPose == null) { full.Add(g); continue; }
            var ft = bestPose.Foot;
            for (int u = 0; u < ft.Cols; u++)
                if (ft.Hi[u] >= 0) top[bx + u] = Math.Max(top[bx + u], by + ft.Hi[u] + 1);
            run.Spots.Add((k, bestPose, bx, by));
            run.Area += g.Area;
            run.Top = Math.Max(run.Top, by * c + bestPose.H);
        }
        return run;
    }

    /// <summary>
    /// Rasterises a pose on cells of c mm from its box corner: every cell an edge touches, filled
    /// between the lowest and highest per column. LowB grows it by the gap: a cell is blocked when
    /// its nearest distance to a shape cell is under the gap.
    /// </summary>
    static Foot MakeFoot(Geo g, Pose p, double c, double gap)
    {
        int cols = Math.Max(1, (int)Math.Ceiling(p.W / c - 1e-9)), rows = Math.Max(1, (int)Math.Ceiling(p.H / c - 1e-9));
        var lo = Enumerable.Repeat(int.MaxValue, cols).ToArray();
        var hi = Enumerable.Repeat(-1, cols).ToArray();
        for (int k = 0; k < g.Paths.Count; k++)
        {
            var pts = g.Paths[k];
            int n = pts.Length / 2, edges = n == 1 ? 1 : g.Closed[k] ? n : n - 1;
            for (int e = 0; e < edges; e++)
            {
                int a = e, b = (e + 1) % n;
                double ax = pts[2 * a] - g.Cx, ay = pts[2 * a + 1] - g.Cy, bx = pts[2 * b] - g.Cx, by = pts[2 * b + 1] - g.Cy;
                double x1 = p.Cos * ax - p.Sin * ay - p.MinX, y1 = p.Sin * ax + p.Cos * ay - p.MinY;
                double x2 = p.Cos * bx - p.Sin * by - p.MinX, y2 = p.Sin * bx + p.Cos * by - p.MinY;
                double xa = Math.Min(x1, x2), xb = Math.Max(x1, x2);
                int u0 = Clamp((int)Math.Floor(xa / c), cols), u1 = Clamp((int)Math.Floor(xb / c), cols);
                for (int u = u0; u <= u1; u++)
                {
                    double ya = Math.Min(y1, y2), yb = Math.Max(y1, y2);
                    if (xb - xa > 1e-12)
                    {
                        double t0 = Math.Max(0, Math.Min(1, (Math.Max(u * c, xa) - x1) / (x2 - x1)));
                        double t1 = Math.Max(0, Math.Min(1, (Math.Min((u + 1) * c, xb) - x1) / (x2 - x1)));
                        double ys = y1 + (y2 - y1) * t0, ye = y1 + (y2 - y1) * t1;
                        ya = Math.Min(ys, ye); yb = Math.Max(ys, ye);
                    }
                    lo[u] = Math.Min(lo[u], Clamp((int)Math.Floor(ya / c), rows));
                    hi[u] = Math.Max(hi[u], Clamp((int)Math.Floor(yb / c), rows));
                }
            }
        }
        int r = gap > 0 ? (int)Math.Ceiling(gap / c - 1e-9) : 0;
        var ey = new int[r + 1];
        for (int d = 1; d <= r; d++)
        {
            double t = (d - 1) * c;
            ey[d] = (int)Math.Ceiling(Math.Sqrt(Math.Max(gap * gap - t * t, 0)) / c - 1e-9);
        }
        if (gap > 0) ey[0] = (int)Math.Ceiling(gap / c - 1e-9);
        var lowB = Enumerable.Repeat(int.MaxValue, cols + 2 * r).ToArray();
        for (int u = 0; u < cols; u++)
        {
            if (lo[u] == int.MaxValue) continue;
            for (int d = -r; d <= r; d++) lowB[u + d + r] = Math.Min(lowB[u + d + r], lo[u] - ey[Math.Abs(d)]);
        }
        var order = Enumerable.Range(0, lowB.Length).Where(j => lowB[j] != int.MaxValue).OrderBy(j => lowB[j]).ToArray();
        return new Foot { Cols = cols, Rows = rows, Off = -r, Hi = hi, LowB = lowB, Order = order };
    }

    static int Clamp(int v, int n) => v < 0 ? 0 : v >= n ? n - 1 : v;
}
