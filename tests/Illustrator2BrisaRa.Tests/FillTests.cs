/*
 * Damla doldur: the fill engine on label outlines made here (the numbers of SelfTest's
 * Test_J_Fill: coverage, objects inside the label, sharp corners) and the G-code of made paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class FillTests
    {
        /// <summary>Rounded rectangle from left, bottom, width, height, radius (0: sharp), arcs in 0.25 mm steps.</summary>
        private static NestRegion Label(double l, double b, double w, double h, double r)
        {
            var ring = new List<NestPoint>();
            double[,] c = { { l + w - r, b + r }, { l + w - r, b + h - r }, { l + r, b + h - r }, { l + r, b + r } };
            int steps = r > 0 ? Math.Max(2, (int)Math.Ceiling(r * Math.PI / 2 / 0.25)) : 0;
            for (int k = 0; k < 4; k++)
                for (int i = 0; i <= steps; i++)
                {
                    double a = (k - 1) * Math.PI / 2 + (steps == 0 ? 0 : i * Math.PI / 2 / steps);
                    ring.Add(new NestPoint(c[k, 0] + r * Math.Cos(a), c[k, 1] + r * Math.Sin(a)));
                }
            var region = new NestRegion();
            region.Rings.Add(ring);
            return region;
        }

        [Fact]
        public void MixedFillCoversTheLabelFromInside()
        {
            // 60 × 30 r6 at x 20..80, y 50..80, as SelfTest draws it.
            var s = new DamlaFillSettings { Mode = DamlaFillMode.Mixed, MinDiameter = 2, MaxDiameter = 8 };
            var res = DamlaFillEngine.Fill(new[] { Label(20, 50, 60, 30, 6) }, s);
            Assert.True(res.Lines.Count > 0 && res.Drops.Count > 0, res.Drops.Count + " damla, " + res.Lines.Count + " çizgi");
            Assert.True(res.CoveragePercent >= 40, res.CoveragePercent.ToString());
            // Every footprint stays EdgeMargin inside the rounded outline.
            double Room(double x, double y)
            {
                double qx = Math.Abs(x - 50) - 24, qy = Math.Abs(y - 65) - 9;
                return 6 - Math.Sqrt(Math.Pow(Math.Max(qx, 0), 2) + Math.Pow(Math.Max(qy, 0), 2)) - Math.Min(Math.Max(qx, qy), 0);
            }
            Assert.All(res.Drops, d => Assert.True(Room(d.X, d.Y) >= d.Diameter / 2 + 0.5 - 0.15 && d.Diameter >= 2 && d.Diameter <= 8));
            Assert.All(res.Lines, ln => Assert.All(ln.Points, p => Assert.True(Room(p.X, p.Y) >= ln.Width / 2 + 0.5 - 0.2)));
            double label = 60 * 30 - (4 - Math.PI) * 36, poured = res.Drops.Sum(d => d.PourArea) + res.Lines.Sum(l => l.PourArea);
            Assert.InRange(poured, label * 0.98, label * 1.02);
            Assert.True(res.Drops.All(d => d.PourArea > 0) && res.Lines.All(l => l.PourArea > 0));
            Assert.Equal(poured * 1.7 * 2 / 3 / 402.1238, res.StrokeHeight, 3);
        }

        [Fact]
        public void SharpCornersFoundAndRoundedOnesNot()
        {
            Assert.Equal(4, DamlaFillEngine.SharpCorners(new[] { Label(20, 60, 40, 20, 0) }, 0.3, 45).Count);
            Assert.Empty(DamlaFillEngine.SharpCorners(new[] { Label(20, 50, 60, 30, 6) }, 0.3, 45));
            Assert.Empty(DamlaFillEngine.SharpCorners(new[] { Label(20, 60, 40, 20, 2) }, 0.3, 45));
            // A 2 mm fillet of the sharp rectangle is fillable with drops only as well.
            var res = DamlaFillEngine.Fill(new[] { Label(20, 60, 40, 20, 2) }, new DamlaFillSettings { Mode = DamlaFillMode.DropsOnly, MaxDiameter = 5 });
            Assert.True(res.Drops.Count > 0 && res.Lines.Count == 0 && res.Drops.All(d => d.Diameter <= 5));
        }

        [Fact]
        public void GCodePoursDropsAndLinesWithTheirDose()
        {
            var drop = new DamlaPath { Id = "DV6 1", Closed = true, Area = 100, Coefficient = 0.01, CenterX = 25, CenterY = 55, OutlineWidth = 4 };
            drop.Points.Add(new DamlaPoint { X = 25, Y = 55, IsEnding = true });
            var line = new DamlaPath { Id = "DV6 2", Area = 200, Coefficient = 0.01, OutlineWidth = 3 };
            line.Points.Add(new DamlaPoint { X = 30, Y = 60 });
            line.Points.Add(new DamlaPoint { X = 33, Y = 64, DistanceFromPrevious = 5, IsEnding = true });
            string g = FillRunner.GenerateGCode(new[] { drop, line }, 1.7, 1000, 10, 50, "T");
            // X/Y from the bottom-left of the objects (drop edge 23, 53); A sums the doses.
            Assert.StartsWith("; DV6 G-Code: T\n", g);
            Assert.Contains("G0 X2 Y2\nG0 Z-10\nG1 A0.5 F1000\nG0 Z0\n", g);
            Assert.Contains("G0 X7 Y7\nG0 Z-10\nG1 X10 Y11 A1.5 F1000\nG0 Z0\n", g);
            Assert.EndsWith("M30\n", g);
            // Stroke 1 mm of the two Ø16 cylinders at density 1.1.
            Assert.Equal(0.44.ToString("0.00") + " g", FillRunner.GramsText(1, 1.1));
        }
    }
}
