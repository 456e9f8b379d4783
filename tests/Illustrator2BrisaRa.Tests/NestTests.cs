/*
 * Shape nesting (ShapeNestEngine) on rectangles made here: containment, spacing, the unplaced
 * count, holes, margin and filling to capacity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Corel2BrisaRa.Addin;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class NestTests
    {
        internal static List<NestPoint> Rect(double x, double y, double w, double h)
        {
            return new List<NestPoint> { new NestPoint(x, y), new NestPoint(x + w, y), new NestPoint(x + w, y + h), new NestPoint(x, y + h) };
        }

        private static NestRegion Region(params List<NestPoint>[] rings)
        {
            var region = new NestRegion();
            region.Rings.AddRange(rings);
            return region;
        }

        private static NestPart Part(int quantity, params List<NestPoint>[] rings)
        {
            var part = new NestPart { Label = "P", Quantity = quantity };
            part.Regions.Add(Region(rings));
            return part;
        }

        /// <summary>Bounds [l, b, r, t] of a part's first ring moved as the placement says.</summary>
        private static double[] Placed(NestPart part, NestPlacement p)
        {
            double a = p.AngleDeg * Math.PI / 180;
            var pts = part.Regions[0].Rings[0].Select(q => new NestPoint(
                Math.Cos(a) * (q.X - p.CenterX) - Math.Sin(a) * (q.Y - p.CenterY) + p.CenterX + p.DeltaX,
                Math.Sin(a) * (q.X - p.CenterX) + Math.Cos(a) * (q.Y - p.CenterY) + p.CenterY + p.DeltaY)).ToList();
            return new[] { pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y) };
        }

        [Fact]
        public void AllCopiesFitInsideWithSpacingWithinBudget()
        {
            // The self-test's case: 100×60 container at x 20..120, y 190..250; 4 × 25×15 and 4 × 14×28.
            var parts = new List<NestPart> { Part(4, Rect(200, 85, 25, 15)), Part(4, Rect(250, 72, 14, 28)) };
            var settings = new NestSettings { CellMm = 0.5, SpacingMm = 1, RotationsDeg = new double[] { 0, 90, 180, 270 }, TimeBudgetMs = 150, Seed = 1 };
            var watch = Stopwatch.StartNew();
            NestResult r = ShapeNestEngine.Nest(new List<NestRegion> { Region(Rect(20, 190, 100, 60)) }, parts, settings);
            Assert.True(watch.ElapsedMilliseconds < 3000, watch.ElapsedMilliseconds + " ms");
            Assert.True(r.Runs >= 1);
            Assert.Equal(8, r.Placements.Count);
            Assert.Empty(r.Unplaced);
            Assert.InRange(r.UsedFraction, 3068 / 6000.0 - 0.001, 3068 / 6000.0 + 0.001);
            var boxes = r.Placements.Select(p => Placed(parts[p.PartIndex], p)).ToList();
            Assert.All(boxes, b => Assert.True(b[0] >= 20 - 1e-6 && b[1] >= 190 - 1e-6 && b[2] <= 120 + 1e-6 && b[3] <= 250 + 1e-6));
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    double gap = Math.Max(Math.Max(boxes[j][0] - boxes[i][2], boxes[i][0] - boxes[j][2]), Math.Max(boxes[j][1] - boxes[i][3], boxes[i][1] - boxes[j][3]));
                    Assert.True(gap >= 1 - 1e-3, "gap " + gap);
                }
            // Originals are not moved: the parts' rings still hold their first corner.
            Assert.Equal(200, parts[0].Regions[0].Rings[0][0].X);
        }

        [Fact]
        public void CopiesThatDoNotFitAreCountedPerPart()
        {
            var parts = new List<NestPart> { Part(3, Rect(0, 0, 30, 30)), Part(1, Rect(0, 0, 5, 5)) };
            NestResult r = ShapeNestEngine.Nest(new List<NestRegion> { Region(Rect(0, 0, 50, 50)) }, parts, new NestSettings { TimeBudgetMs = 50 });
            Assert.Equal(2, r.Placements.Count);
            Assert.Equal(new Dictionary<int, int> { { 0, 2 } }, r.Unplaced);
        }

        [Fact]
        public void SmallPartGoesIntoAHoleOnlyWhenAllowed()
        {
            // A 40 mm frame with a 30 mm hole (wound the other way, as a compound path gives it) fills a
            // 42 mm container; the 10 mm part fits only in the hole.
            Func<bool, NestResult> run = inside => ShapeNestEngine.Nest(new List<NestRegion> { Region(Rect(0, 0, 42, 42)) },
                new List<NestPart> { Part(1, Rect(0, 0, 40, 40), Enumerable.Reverse(Rect(5, 5, 30, 30)).ToList()), Part(1, Rect(0, 0, 10, 10)) },
                new NestSettings { AllowInside = inside, TimeBudgetMs = 50 });
            Assert.Equal(2, run(true).Placements.Count);
            Assert.Equal(new Dictionary<int, int> { { 1, 1 } }, run(false).Unplaced);
        }

        [Fact]
        public void OverlappingRingsWoundAlikeAddUp()
        {
            // A group's 24 mm logo on its 40 mm background: no hole, so the 8 mm part finds no room.
            NestResult r = ShapeNestEngine.Nest(new List<NestRegion> { Region(Rect(0, 0, 42, 42)) },
                new List<NestPart> { Part(1, Rect(0, 0, 40, 40), Rect(8, 8, 24, 24)), Part(1, Rect(0, 0, 8, 8)) }, new NestSettings { TimeBudgetMs = 50 });
            Assert.Equal(new Dictionary<int, int> { { 1, 1 } }, r.Unplaced);
        }

        [Fact]
        public void ExactFitTouchesTheEdgeUnlessAMarginIsAsked()
        {
            // Two 14.5 mm squares 1 mm apart fill 30 mm exactly; when nothing fits, one run is made.
            Func<double, NestResult> run = margin => ShapeNestEngine.Nest(new List<NestRegion> { Region(Rect(3, 7, 30, 14.5)) },
                new List<NestPart> { Part(2, Rect(0, 0, 14.5, 14.5)) }, new NestSettings { MarginMm = margin, TimeBudgetMs = 20 });
            Assert.Equal(2, run(0).Placements.Count);
            NestResult none = run(0.1);
            Assert.Empty(none.Placements);
            Assert.Equal(1, none.Runs);
        }

        [Fact]
        public void FillToCapacityIgnoresQuantity()
        {
            NestResult r = ShapeNestEngine.Nest(new List<NestRegion> { Region(Rect(0, 0, 105, 105)) },
                new List<NestPart> { Part(1, Rect(0, 0, 20, 20)) }, new NestSettings { SpacingMm = 0, FillToCapacity = true, TimeBudgetMs = 50 });
            Assert.Equal(25, r.Placements.Count);
            Assert.Empty(r.Unplaced);
        }
    }
}
