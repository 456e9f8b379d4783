/*
 * Araçlar tab: "Temas Edenleri Grupla ve Diz" clusters touching boxes, puts the clusters in reading
 * order and gives them grid targets (ClusterArrangeEngine, as ToolsTab.PlanClusters joins it).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel2BrisaRa.Addin;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class ToolsTests
    {
        static ArrangeBox Box(double l, double b, double r, double t) => new ArrangeBox { Left = l, Bottom = b, Right = r, Top = t };

        [Fact]
        public void TouchingPairsBecomeClustersLaidOutInTwoColumns()
        {
            // Six 10 mm squares in three touching pairs (as in the self-test), gaps 5/5, 2 columns.
            var boxes = new[] { 10, 20, 100, 110, 200, 210 }.Select(x => Box(x, 180, x + 10, 190)).ToList();
            var comps = ClusterArrangeEngine.Cluster(boxes, 0.1);
            Assert.Equal(new[] { "0,1", "2,3", "4,5" }, comps.Select(c => string.Join(",", c)));
            var cb = comps.Select(c => ClusterArrangeEngine.Bounds(boxes, c)).ToList();
            var order = ClusterArrangeEngine.ReadingOrder(cb);
            var targets = ClusterArrangeEngine.GridTargets(order.Select(i => cb[i]).ToList(), 2, 5, 5, 10, 190);
            Assert.Equal(new[] { 0, 1, 2 }, order);
            Assert.Equal(new[] { Tuple.Create(10d, 190d), Tuple.Create(35d, 190d), Tuple.Create(10d, 175d) }, targets);
        }

        [Fact]
        public void ToleranceDecidesTouchingAndRowsReadTopDownLeftToRight()
        {
            // 0.1 mm apart touches at tolerance 0.1, 0.2 mm apart does not.
            var pair = new List<ArrangeBox> { Box(0, 0, 10, 10), Box(10.1, 0, 20, 10), Box(20.2, 0, 30, 10) };
            Assert.Equal(2, ClusterArrangeEngine.Cluster(pair, 0.1).Count);
            // The right box is a little higher but overlaps the left one vertically: one row, read
            // left to right; the lower box starts the next row.
            var boxes = new List<ArrangeBox> { Box(50, 90, 60, 100), Box(0, 88, 10, 98), Box(30, 60, 40, 80) };
            Assert.Equal(new[] { 1, 0, 2 }, ClusterArrangeEngine.ReadingOrder(boxes));
            // Column width = widest box of the column, row height = tallest box of the row.
            var t = ClusterArrangeEngine.GridTargets(new[] { Box(0, 0, 30, 10), Box(0, 0, 10, 20), Box(0, 0, 5, 5) }, 2, 1, 2, 0, 100);
            Assert.Equal(new[] { Tuple.Create(0d, 100d), Tuple.Create(31d, 100d), Tuple.Create(0d, 78d) }, t);
        }
    }
}
