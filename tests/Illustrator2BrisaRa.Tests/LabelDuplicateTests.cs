/*
 * Etiket Çoğalt: the board and sheet counts of each recalculation mode, the costs and the quote
 * text of the self-test's label, the copy-step, head and rounding rules, and the refusals.
 */
using System;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class LabelDuplicateTests
    {
        /// <summary>
        /// A small board for the Counts, Rows and refusal tests; with no Quantity set, no sheets or
        /// costs result.
        /// </summary>
        static LabelDuplicateSettings Small() => new LabelDuplicateSettings
        {
            Width = 20, Height = 10, Gap = 2, Margin = 3, FilmWidth = 200, PrintLength = 100, Heads = 6,
            Columns = 3, Rows = 2, Thickness = 1.7, MaterialPrice = 0.19, PrintPrice = 60
        };

        [Fact]
        public void AutomaticPicksTheBestHeadBoardAndPricesIt()
        {
            var s = new LabelDuplicateSettings
            {
                Width = 50, Height = 30, Gap = 2, Margin = 10, FilmWidth = 980, PrintLength = 595,
                Heads = 12, Quantity = 1000, Thickness = 1.7, MaterialPrice = 0.19, PrintPrice = 60
            };
            // Recalculate writes the layout it chooses back into s.
            var r = LabelRunner.Recalculate(s, LabelRunner.Mode.Automatic);
            // 3×4 and 4×3 both give 240; 3×4 uses less film (870×584 mm).
            Assert.Equal((3, 4, 174d, 146d, 5, 4), (s.Columns, s.Rows, s.SheetWidth, s.SheetHeight, s.SheetsX, s.SheetsY));
            // 12 labels per board × 5 × 4 boards = 240 per sheet, and 1000 / 240 rounds up to 5
            // sheets.
            Assert.Equal((240, 12, 6, 5), (r.SheetLabels, r.BoardLabels, r.HalfBoardLabels, r.SheetsNeeded));
            Assert.Equal(2.55, r.GramsPerLabel, 9);
            // 1000 × 2.55 g × 0.19 = 484.5.
            Assert.Equal(484.5, r.MaterialCost, 6);
            // 5 sheets × 0.870 × 0.584 m = 2.5404 m², and × 60 gives the 152.424 print cost.
            Assert.Equal(2.5404, r.PrintArea, 6);
            Assert.Equal(484.5 + 152.424, r.TotalCost, 6);
            string quote = LabelRunner.QuoteText(s, r);
            Assert.Contains("Dizilim: 3 × 4 (tabaka 174 × 146 mm)", quote);
            Assert.Contains("5 tam tabaka", quote);
            Assert.Contains("Toplam maliyet", quote);
        }

        [Fact]
        public void CountsSetsThePitchAndRowsOnlyTheBoardsDown()
        {
            var s = Small();
            var r = LabelRunner.Recalculate(s, LabelRunner.Mode.Counts);
            // 3·20 + 2·2 + 2·3 = 70 and 2·10 + 2 + 6 = 28: 2 boards across 200, 3 down 100.
            Assert.Equal((70d, 28d, 2, 3), (s.SheetWidth, s.SheetHeight, s.SheetsX, s.SheetsY));
            // 3 × 2 labels × 2 × 3 boards = 36.
            Assert.Equal((36, 0, 0d), (r.SheetLabels, r.SheetsNeeded, r.TotalCost));
            s.SheetsX = 1; s.PrintLength = 60;
            // Rows mode keeps SheetsX at 1 and refits only the rows: 2 × 28 = 56 fits 60, while 3
            // × 28 does not.
            LabelRunner.Recalculate(s, LabelRunner.Mode.Rows);
            Assert.Equal((1, 2), (s.SheetsX, s.SheetsY));
        }

        [Fact]
        public void StepHeadsAndRounding()
        {
            // The step is the label size plus the gap.
            Assert.Equal(22, LabelDuplicateEngine.CopyStep(20, 2));
            Assert.Equal(22.1, LabelDuplicateEngine.CopyStep(20.1, 2));
            // Halves go to the even neighbour: 172.5 → 172 and 173.5 → 174.
            Assert.Equal((172, 174), (LabelDuplicateEngine.VbaInteger(172.5), LabelDuplicateEngine.VbaInteger(173.5)));
            Assert.True(LabelDuplicateEngine.NeedleCompatible(12, 5, 6));
            Assert.False(LabelDuplicateEngine.NeedleCompatible(12, 5, 7));
        }

        [Fact]
        public void RefusesLabelsThatDoNotFitAndRunsOver100000()
        {
            var s = Small();
            s.Columns = 0;
            Assert.Throws<InvalidOperationException>(() => LabelRunner.Recalculate(s, LabelRunner.Mode.Counts));
            // A 300 mm label cannot fit the 200 mm film.
            s.Width = 300;
            Assert.Throws<InvalidOperationException>(() => LabelRunner.Recalculate(s, LabelRunner.Mode.Automatic));
            s = Small();
            // 20 × 50 × 10 × 11 = 110 000 labels, over the 100 000 limit.
            s.Columns = 20; s.Rows = 50; s.SheetsX = 10; s.SheetsY = 11;
            // Refused before the bridge is used, so no Illustrator is needed.
            var e = Assert.Throws<InvalidOperationException>(() => LabelRunner.Layout(null, s, false, false, null));
            Assert.Contains("100.000", e.Message);
        }
    }
}
