/*
 * DTF film layout: each mode's settings as DtfRunner builds them (free, frame, sheet, nesting),
 * checked by moving the real geometry with each placement: inside the film's margins and its
 * batch, no two copies closer than the gap, quantities honoured, the length reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    /// <summary>
    /// Mode, Box and Circle build the inputs; Check moves each design's real points by its
    /// placement and tests them against film, batch and box, and NoOverlap compares placed boxes
    /// pairwise.
    /// </summary>
    public class DtfLayoutTests
    {
        /// <summary>
        /// The rotation set DtfRunner makes for a 90° step, shared by the tests that allow turning.
        /// </summary>
        static readonly double[] Quarter = DtfRunner.Angles(90).ToArray();

        // DtfRunner.ArrangeAsync's settings: sheet mode halves the film; frame and sheet use 10 mm.
        static DtfMultiSettings Mode(string mode, double film, double gap, double margin, bool nest, double[] angles) => new DtfMultiSettings
        {
            FilmWidthMm = mode == "sheet" ? film / 2 : film, GapMm = gap, EdgeMarginMm = mode == "free" ? margin : DtfRunner.CutMarginMm, Nest = nest,
            Interleave = true, RotationsDeg = angles, CellMm = 0.5, TimeBudgetMsPerChunk = 1500,
            MaxBatchLengthMm = mode == "frame" ? DtfRunner.FrameMaxMm : mode == "sheet" ? DtfRunner.SheetMaxMm : 0,
            SingleBatchUpToMm = mode == "frame" ? DtfRunner.FrameSingleMm : 0,
        };

        /// <summary>
        /// The rectangle starts at (x, y); placements move it from there, so tests can give designs
        /// different starting places.
        /// </summary>
        static DtfMultiItem Box(double w, double h, int qty, double x = 30, double y = 200)
        {
            var it = new DtfMultiItem { Label = w + "x" + h, Quantity = qty };
            it.Regions.Add(DtfMultiLayoutEngine.Rectangle(x, y, w, h));
            return it;
        }

        static DtfMultiItem Circle(double d, int qty)
        {
            var it = new DtfMultiItem { Label = "daire", Quantity = qty };
            var r = new NestRegion();
            // A 72-gon in 5° steps, centred at (400, 300) with radius d / 2.
            r.Rings.Add(Enumerable.Range(0, 72).Select(k => new NestPoint(400 + d / 2 * Math.Cos(k * Math.PI / 36), 300 + d / 2 * Math.Sin(k * Math.PI / 36))).ToList());
            it.Regions.Add(r);
            return it;
        }

        /// <summary>Every placed copy's moved points, checked against the film, its batch and its box.</summary>
        static List<List<double[]>> Check(IList<DtfMultiItem> items, DtfMultiSettings s, DtfMultiResult r)
        {
            var moved = new List<List<double[]>>();
            double m = s.EdgeMarginMm;
            // Batches follow one another without gaps: the first starts at 0 and each later one
            // starts where the previous one ends.
            for (int b = 0; b < r.Batches.Count; b++)
                Assert.Equal(b == 0 ? 0 : r.Batches[b - 1].BottomMm + r.Batches[b - 1].LengthMm, r.Batches[b].BottomMm, 6);
            Assert.Equal(r.Batches.Last().BottomMm + r.Batches.Last().LengthMm, r.LengthMm, 6);
            foreach (var p in r.Placements)
            {
                // Each point is turned by the placement angle about (CenterX, CenterY) and then
                // shifted by (DeltaX, DeltaY); at 90°, (cx + 10, cy) goes to (cx + DeltaX, cy + 10
                // + DeltaY).
                double a = p.AngleDeg * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
                var pts = items[p.ItemIndex].Regions.SelectMany(g => g.Rings.SelectMany(x => x)).Select(q => new[]
                {
                    cos * (q.X - p.CenterX) - sin * (q.Y - p.CenterY) + p.CenterX + p.DeltaX,
                    sin * (q.X - p.CenterX) + cos * (q.Y - p.CenterY) + p.CenterY + p.DeltaY,
                }).ToList();
                var band = r.Batches[p.BatchIndex];
                // Only the box's left edge and top edge are matched to the moved points, to 3
                // decimals.
                Assert.Equal(p.BoxMinX, pts.Min(q => q[0]), 3);
                Assert.Equal(p.BoxMinY + p.BoxHeight, pts.Max(q => q[1]), 3);
                // Every point stays within the edge margin on both sides of the film width, with
                // 0.001 mm slack.
                Assert.True(pts.All(q => q[0] >= m - 1e-3 && q[0] <= s.FilmWidthMm - m + 1e-3), "film eni dışında");
                // The margin also applies at the bottom and top of the copy's own batch.
                Assert.True(pts.All(q => q[1] >= band.BottomMm + m - 1e-3 && q[1] <= band.BottomMm + band.LengthMm - m + 1e-3), "parti dışında");
                moved.Add(pts);
            }
            return moved;
        }

        static void NoOverlap(DtfMultiResult r, double gap)
        {
            for (int i = 0; i < r.Placements.Count; i++)
                for (int j = i + 1; j < r.Placements.Count; j++)
                {
                    DtfMultiPlacement a = r.Placements[i], b = r.Placements[j];
                    // Two boxes are apart when they are separated by at least the gap along x or
                    // along y; for example 0..100 and 105..160 with gap 5 pass because 100 + 5 ≤
                    // 105.
                    bool apart = a.BoxMinX + a.BoxWidth + gap <= b.BoxMinX + 1e-6 || b.BoxMinX + b.BoxWidth + gap <= a.BoxMinX + 1e-6
                        || a.BoxMinY + a.BoxHeight + gap <= b.BoxMinY + 1e-6 || b.BoxMinY + b.BoxHeight + gap <= a.BoxMinY + 1e-6;
                    Assert.True(apart, "çakışma " + i + "/" + j);
                }
        }

        [Fact]
        public void FreeModePlacesEveryCopyOnOneBand()
        {
            var items = new List<DtfMultiItem> { Box(100, 50, 6), Box(60, 40, 4, 200, 100) };
            // Free mode with margin 0, no nesting, and quarter turns allowed.
            var s = Mode("free", 580, 5, 0, false, Quarter);
            var r = DtfMultiLayoutEngine.Layout(items, s);
            Assert.Equal(10, r.Placements.Count);
            Assert.Empty(r.Unplaced);
            Assert.Single(r.Batches);
            Assert.Equal(6, r.Placements.Count(p => p.ItemIndex == 0));
            Check(items, s, r);
            NoOverlap(r, 5);
            // With margin 0, the length is the top of the highest box.
            Assert.Equal(r.Placements.Max(p => p.BoxMinY + p.BoxHeight), r.LengthMm, 6);
        }

        [Fact]
        public void FrameAndSheetCutIntoBatchesWithinTheirLimits()
        {
            // 60 copies of 100×50 on 560 mm: 11 rows of 50 + gaps, about 620 mm: one frame batch.
            var small = new List<DtfMultiItem> { Box(100, 50, 60) };
            // Frame mode gives a 10 mm margin, so 560 mm of the 580 mm film is usable; no rotation
            // is allowed here.
            var one = DtfMultiLayoutEngine.Layout(small, Mode("frame", 580, 5, 0, false, new double[] { 0 }));
            Assert.Single(one.Batches);
            // 150 copies are past 1300 mm, so batches of at most 1000 mm each.
            var items = new List<DtfMultiItem> { Box(100, 50, 150), Box(60, 40, 30) };
            var s = Mode("frame", 580, 5, 0, false, Quarter);
            var r = DtfMultiLayoutEngine.Layout(items, s);
            Assert.Equal(180, r.Placements.Count);
            Assert.True(r.Batches.Count >= 2 && r.Batches.All(b => b.LengthMm <= DtfRunner.FrameMaxMm + 1e-6));
            Check(items, s, r);
            NoOverlap(r, 5);
            // Sheet mode works on half the film, 290 mm, and has its own batch limit.
            var sheet = Mode("sheet", 580, 5, 0, false, Quarter);
            var q = DtfMultiLayoutEngine.Layout(items, sheet);
            Assert.Equal(180, q.Placements.Count);
            Assert.True(q.Batches.Count >= 2 && q.Batches.All(b => b.LengthMm <= DtfRunner.SheetMaxMm + 1e-6));
            Check(items, sheet, q);
        }

        [Fact]
        public void NestingBeatsRowsForCirclesAndKeepsTheGap()
        {
            // Test_H_Dtf's shape case: 12 circles of 60 mm, no rotation; rows would take 145 mm.
            var items = new List<DtfMultiItem> { Circle(60, 12) };
            // Built directly rather than through Mode: 10 mm margin, nesting on, no rotation.
            var s = new DtfMultiSettings { FilmWidthMm = 580, GapMm = 5, EdgeMarginMm = 10, Nest = true, RotationsDeg = new double[] { 0 } };
            var r = DtfMultiLayoutEngine.Layout(items, s);
            Assert.Equal(12, r.Placements.Count);
            // False means the nested layout was kept rather than replaced by rows.
            Assert.False(r.UsedRowFallback);
            // The length must beat rows by more than one gap: below 140 mm.
            Assert.True(r.LengthMm < 145 - 5, r.LengthMm.ToString());
            var moved = Check(items, s, r);
            // The average of the 72 evenly spaced points is the circle's centre.
            var centres = moved.Select(p => new[] { p.Average(q => q[0]), p.Average(q => q[1]) }).ToList();
            for (int i = 0; i < centres.Count; i++)
                for (int j = i + 1; j < centres.Count; j++)
                    Assert.True(Math.Sqrt(Math.Pow(centres[i][0] - centres[j][0], 2) + Math.Pow(centres[i][1] - centres[j][1], 2)) >= 65 - 0.05);
            // Rectangles cannot nest better than rows: the row layout is used and said so.
            var boxes = new List<DtfMultiItem> { Box(100, 50, 8) };
            var f = DtfMultiLayoutEngine.Layout(boxes, new DtfMultiSettings { FilmWidthMm = 580, GapMm = 5, EdgeMarginMm = 10, Nest = true });
            Assert.True(f.UsedRowFallback);
            Assert.Equal(8, f.Placements.Count);
            // Sheet mode nests per batch too.
            var sheet = Mode("sheet", 580, 5, 0, true, Quarter);
            // A shorter time budget per chunk than the 1500 ms Mode sets.
            sheet.TimeBudgetMsPerChunk = 200;
            var many = new List<DtfMultiItem> { Circle(60, 40) };
            var q = DtfMultiLayoutEngine.Layout(many, sheet);
            Assert.Equal(40, q.Placements.Count);
            Assert.True(q.Batches.Count >= 2 && q.Batches.All(b => b.LengthMm <= DtfRunner.SheetMaxMm + 1e-6));
            Check(many, sheet, q);
        }

        [Fact]
        public void TooWideDesignIsUnplacedAndOthersStillGo()
        {
            // The 700 × 650 design is wider than the 580 mm film in both orientations.
            var items = new List<DtfMultiItem> { Box(700, 650, 3), Box(100, 50, 4) };
            foreach (var nest in new[] { false, true })
            {
                var r = DtfMultiLayoutEngine.Layout(items, Mode("free", 580, 5, 10, nest, Quarter));
                // The single Unplaced entry gives 3, the copies of the first design left out.
                Assert.Equal(3, r.Unplaced[0]);
                Assert.Single(r.Unplaced);
                Assert.Equal(4, r.Placements.Count);
                // Every placed copy belongs to the second design.
                Assert.All(r.Placements, p => Assert.Equal(1, p.ItemIndex));
            }
        }

        [Fact]
        public void WithoutInterleaveEachRowHoldsOneDesign()
        {
            var items = new List<DtfMultiItem> { Box(100, 50, 3), Box(100, 50, 3, 0, 0) };
            var s = Mode("free", 580, 5, 0, false, new double[] { 0 });
            s.Interleave = false;
            var r = DtfMultiLayoutEngine.Layout(items, s);
            // Placements are grouped into rows by their rounded bottom edge, and each row holds
            // only one design.
            Assert.All(r.Placements.GroupBy(p => Math.Round(p.BoxMinY, 3)), row => Assert.Single(row.Select(p => p.ItemIndex).Distinct()));
            // Two rows, one for each design: 50 + 5 + 50 = 105 mm (3 × 100 + 2 × 5 = 310 fits the
            // 580 mm width).
            Assert.Equal(105, r.LengthMm, 6);
        }

        [Fact]
        public void FiftyMetresOfASmallDesignFillFullRows()
        {
            // The quantity dialog's count for 50 m of 20×20 in free mode: 22 a row on 560 mm
            // (22×25 − 5 = 545), and 1999 rows take 10 + 1999×25 − 5 + 10 = 49 990 mm; one copy
            // more opens row 2000 and passes 50 m.
            var s = Mode("free", 580, 5, 10, false, Quarter);
            var r = DtfMultiLayoutEngine.Layout(new List<DtfMultiItem> { Box(20, 20, 22 * 1999) }, s);
            Assert.Equal(22 * 1999, r.Placements.Count);
            Assert.Equal(49990, r.LengthMm, 6);
            // One more copy adds a full row of 25 mm: 49 990 + 25 = 50 015.
            Assert.Equal(50015, DtfMultiLayoutEngine.Layout(new List<DtfMultiItem> { Box(20, 20, 22 * 1999 + 1) }, s).LengthMm, 6);
        }
    }
}
