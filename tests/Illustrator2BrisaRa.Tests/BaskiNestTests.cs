/*
 * Baskı Birleştir: BaskiRunner.Plan on rows (orientation per design, shared grids, pages, notes),
 * with SelfTest Test_T_BaskiNest's numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class BaskiNestTests
    {
        /// <summary>
        /// Wraps a design's label, size in millimetres and copy count into a BaskiRow.
        /// </summary>
        private static BaskiRow Row(string label, double w, double h, int q) => new BaskiRow { Label = label, WidthMm = w, HeightMm = h, Quantity = q };

        /// <summary>
        /// W and H give a placement's footprint, swapping width and height when it is rotated.
        /// </summary>
        private static double W(BaskiNestPlacement p) => p.Rotated ? p.Item.Height : p.Item.Width;
        private static double H(BaskiNestPlacement p) => p.Rotated ? p.Item.Width : p.Item.Height;

        /// <summary>Every cell inside its page, no two cells overlapping.</summary>
        private static void AssertLaidOut(List<BaskiNestPage> pages, double sheetWidth, double? sheetHeight)
        {
            foreach (BaskiNestPage page in pages)
            {
                Assert.True(page.Width <= sheetWidth + 1e-6 && (sheetHeight == null || page.Height <= sheetHeight + 1e-6));
                var ps = page.Placements;
                // Small tolerances allow for floating-point rounding in placement positions.
                Assert.All(ps, p => Assert.True(p.X >= -1e-9 && p.Y >= -1e-9 && p.X + W(p) <= page.Width + 1e-6 && p.Y + H(p) <= page.Height + 1e-6));
                // Two boxes overlap only if they intersect on both axes by more than the
                // tolerance, so cells that merely touch at an edge pass.
                for (int i = 0; i < ps.Count; i++) for (int j = i + 1; j < ps.Count; j++)
                    Assert.False(ps[i].X < ps[j].X + W(ps[j]) - 1e-6 && ps[j].X < ps[i].X + W(ps[i]) - 1e-6 && ps[i].Y < ps[j].Y + H(ps[j]) - 1e-6 && ps[j].Y < ps[i].Y + H(ps[i]) - 1e-6);
            }
        }

        [Fact]
        public void PlanHonoursQuantitiesAndPicksTheShorterOrientation()
        {
            BaskiRow cut = Row("kesim", 30, 20, 5), plain = Row("düz", 40, 25, 3);
            // Five unturned 30 mm copies cannot share one 130 mm row, so they would need two 20 mm
            // rows plus a gap. Turned, they fit one row 30 mm high, the shorter choice, and a note
            // reports the 90° turn.
            var pages = BaskiRunner.Plan(new[] { cut, plain }, 130, null, 3, out var notes);
            var all = Assert.Single(pages).Placements;
            Assert.Equal(5, all.Count(p => p.Item.Tag == cut));
            Assert.Equal(3, all.Count(p => p.Item.Tag == plain));
            Assert.True(all.Where(p => p.Item.Tag == cut).All(p => p.Rotated) && all.Where(p => p.Item.Tag == plain).All(p => !p.Rotated));
            Assert.Contains(notes, n => n.StartsWith("kesim") && n.Contains("90"));
            Assert.Equal(120, pages[0].Width, 6);
            Assert.Equal(58, pages[0].Height, 6); // 30 + gap 3 + 25
            AssertLaidOut(pages, 130, null);
        }

        [Fact]
        public void SameFootprintsShareAGridAndFullPagesOverflow()
        {
            // Two 30×20 designs share one grid, 4 a row on 130 mm; the 50×50 copies go 2 a page of 80 mm.
            var rows = new[] { Row("a", 30, 20, 3), Row("b", 30, 20, 3), Row("c", 50, 50, 7) };
            var pages = BaskiRunner.Plan(rows, 130, 80, 3, out _);
            Assert.Equal(13, pages.Sum(p => p.Placements.Count));
            Assert.Equal(new[] { 4, 2 }, pages[0].Placements.GroupBy(p => p.Y).Select(g => g.Count()));
            // The 6 small copies use two rows, 20 + 3 + 20 = 43 mm, leaving too little height for
            // a 50 mm row on an 80 mm page. Two 50 mm rows would need 103 mm, so each later page
            // takes one row of two copies, since three would need 156 mm > 130. The 7 copies
            // therefore fill pages of 2, 2, 2 and 1.
            Assert.Equal(new[] { 6, 2, 2, 2, 1 }, pages.Select(p => p.Placements.Count));
            AssertLaidOut(pages, 130, 80);
        }

        [Fact]
        public void PlanTurnsOrRefusesWhatIsTooWide()
        {
            // 140 mm is wider than the 130 mm sheet, but turned the copy is 20 mm wide, and with
            // no height limit its length fits.
            var pages = BaskiRunner.Plan(new[] { Row("uzun", 140, 20, 2) }, 130, null, 3, out var notes);
            Assert.True(pages.SelectMany(p => p.Placements).All(p => p.Rotated) && notes.Any(n => n.Contains("90")));
            // A 300 × 200 copy is wider than 130 mm in either orientation.
            Assert.Contains("sığmıyor", Assert.Throws<InvalidOperationException>(() => BaskiRunner.Plan(new[] { Row("dev", 300, 200, 1) }, 130, null, 3, out _)).Message);
            // A 100 × 90 copy is 90 mm tall unturned, over the 80 mm limit, and 100 mm tall
            // turned, so neither orientation fits.
            Assert.Contains("sığmıyor", Assert.Throws<InvalidOperationException>(() => BaskiRunner.Plan(new[] { Row("boy", 100, 90, 1) }, 130, 80, 3, out _)).Message);
        }
    }
}
