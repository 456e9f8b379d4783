/*
 * Contour tracing (AlphaContourTracer) on BGRA images made here: the offset ring's size and place,
 * holes and the minimum area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel2BrisaRa.Addin;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class ContourTests
    {
        /// <summary>A transparent image with opaque pixel boxes [x, y, w, h].</summary>
        internal static byte[] Image(int width, int height, params int[][] boxes)
        {
            var bgra = new byte[width * height * 4];
            foreach (int[] b in boxes)
                for (int y = b[1]; y < b[1] + b[3]; y++)
                    for (int x = b[0]; x < b[0] + b[2]; x++)
                    {
                        int i = (y * width + x) * 4;
                        bgra[i] = 200; bgra[i + 1] = bgra[i + 2] = 0; bgra[i + 3] = 255;
                    }
            return bgra;
        }

        private static double Area(List<NestPoint> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++) { NestPoint p = ring[i], q = ring[(i + 1) % ring.Count]; a += p.X * q.Y - q.X * p.Y; }
            return a / 2;
        }

        [Fact]
        public void OffsetRingHasTheSizeAndPlaceOfTheSelfTest()
        {
            // 50×20 mm at x 20..70, y 60..80 on an image whose top-left is (17, 83), 8 px/mm.
            byte[] img = Image(448, 208, new[] { 24, 24, 400, 160 });
            ContourResult r = AlphaContourTracer.Trace(img, 448, 208, 17, 83, 0.125, 0.125,
                new ContourOptions { Mode = ContourMode.Alpha, OffsetMm = 2, SimplifyMm = 0.1, SharpenCorners = true });
            List<NestPoint> ring = Assert.Single(r.Rings);
            Assert.InRange(ring.Min(p => p.X), 17.9, 18.1);
            Assert.InRange(ring.Max(p => p.X), 71.9, 72.1);
            Assert.InRange(ring.Min(p => p.Y), 57.9, 58.1);
            Assert.InRange(ring.Max(p => p.Y), 81.9, 82.1);
            Assert.InRange(Area(ring), 54 * 24 - 2, 54 * 24 + 2); // counter-clockwise, corners kept sharp
        }

        [Fact]
        public void HolesAreKeptOnlyWithoutFillHoles()
        {
            // A 20 mm square with a 10 mm hole at 4 px/mm (frame 80 px, hole 40 px).
            byte[] img = Image(100, 100, new[] { 10, 10, 80, 20 }, new[] { 10, 70, 80, 20 }, new[] { 10, 30, 20, 40 }, new[] { 70, 30, 20, 40 });
            Func<bool, ContourResult> trace = fill => AlphaContourTracer.Trace(img, 100, 100, 0, 100, 0.25, 0.25, new ContourOptions { FillHoles = fill });
            ContourResult open = trace(false);
            Assert.Equal(2, open.Rings.Count);
            Assert.InRange(Area(open.Rings[0]), 399, 401);
            Assert.InRange(Area(open.Rings[1]), -101, -99);
            Assert.InRange(Area(Assert.Single(trace(true).Rings)), 399, 401);
        }

        [Fact]
        public void RingsBelowTheMinimumAreaAreDropped()
        {
            // A 10 mm square and a 0.5 mm dot at 10 px/mm.
            byte[] img = Image(200, 200, new[] { 10, 10, 100, 100 }, new[] { 150, 150, 5, 5 });
            Func<double, int> rings = min => AlphaContourTracer.Trace(img, 200, 200, 0, 20, 0.1, 0.1, new ContourOptions { MinAreaMm2 = min }).Rings.Count;
            Assert.Equal(1, rings(1));
            Assert.Equal(2, rings(0.1));
        }
    }
}
