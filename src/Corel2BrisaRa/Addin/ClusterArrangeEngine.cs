/*
 * "Temas Edenleri Grupla ve Diz": boxes in document millimetres (Y up) are joined into clusters of
 * boxes that touch or overlap (within a tolerance); the clusters are put in reading order (rows
 * from the top, left to right inside a row) and given grid targets (the top-left corner of each
 * cell). ToolsTab.PlanClusters turns the result into the plan that applyClusters carries out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel2BrisaRa.Addin;

/// <summary>A box in document mm, Y up: Bottom below Top.</summary>
internal sealed class ArrangeBox
{
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Right { get; set; }
    public double Top { get; set; }
    public double Width => Right - Left;
    public double Height => Top - Bottom;
}

internal static class ClusterArrangeEngine
{
    /// <summary>
    /// Groups of touching boxes as lists of box indices: two boxes touch when their gap is at most
    /// tolerance on both axes, and touching is transitive. Groups are ordered by their first index,
    /// indices ascend inside a group.
    /// </summary>
    public static List<List<int>> Cluster(IList<ArrangeBox> boxes, double tolerance)
    {
        int n = boxes.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        Func<int, int> find = null;
        find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                ArrangeBox a = boxes[i], b = boxes[j];
                if (a.Left <= b.Right + tolerance && b.Left <= a.Right + tolerance && a.Bottom <= b.Top + tolerance && b.Bottom <= a.Top + tolerance)
                {
                    int ra = find(i), rb = find(j);
                    if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
                }
            }
        var groups = new List<List<int>>();
        var byRoot = new Dictionary<int, List<int>>();
        for (int i = 0; i < n; i++)
        {
            int r = find(i);
            if (!byRoot.TryGetValue(r, out var g)) { g = new List<int>(); byRoot[r] = g; groups.Add(g); }
            g.Add(i);
        }
        return groups;
    }

    /// <summary>The box around the boxes whose indices are in component.</summary>
    public static ArrangeBox Bounds(IList<ArrangeBox> boxes, IList<int> component)
    {
        var parts = component.Select(i => boxes[i]).ToList();
        return new ArrangeBox { Left = parts.Min(b => b.Left), Bottom = parts.Min(b => b.Bottom), Right = parts.Max(b => b.Right), Top = parts.Max(b => b.Top) };
    }

    /// <summary>
    /// Indices of the boxes in reading order: rows from the top down (a box joins the current row
    /// when its vertical range overlaps the row's), left to right inside a row.
    /// </summary>
    public static List<int> ReadingOrder(IList<ArrangeBox> clusterBoxes)
    {
        var order = new List<int>();
        var rest = Enumerable.Range(0, clusterBoxes.Count).OrderByDescending(i => clusterBoxes[i].Top).ThenBy(i => clusterBoxes[i].Left).ToList();
        while (rest.Count > 0)
        {
            double bottom = clusterBoxes[rest[0]].Bottom;
            var row = new List<int>();
            foreach (int i in rest)
            {
                // rest is sorted by top, so a box overlaps the row when its top is above the row's bottom.
                if (row.Count > 0 && clusterBoxes[i].Top <= bottom) break;
                row.Add(i);
                bottom = Math.Min(bottom, clusterBoxes[i].Bottom);
            }
            rest.RemoveRange(0, row.Count);
            order.AddRange(row.OrderBy(i => clusterBoxes[i].Left));
        }
        return order;
    }

    /// <summary>
    /// The (left, top) target of each box, filled row by row into columns columns: a column is as
    /// wide as its widest box, a row as tall as its tallest; the first cell's top-left is
    /// (startLeft, startTop) and rows go downwards (Y up).
    /// </summary>
    public static List<Tuple<double, double>> GridTargets(IList<ArrangeBox> orderedBoxes, int columns,
                                                          double gapX, double gapY, double startLeft, double startTop)
    {
        int n = orderedBoxes.Count, rows = (n + columns - 1) / columns;
        var colW = new double[columns];
        var rowH = new double[rows];
        for (int i = 0; i < n; i++)
        {
            colW[i % columns] = Math.Max(colW[i % columns], orderedBoxes[i].Width);
            rowH[i / columns] = Math.Max(rowH[i / columns], orderedBoxes[i].Height);
        }
        var targets = new List<Tuple<double, double>>();
        for (int i = 0; i < n; i++)
        {
            double x = startLeft, y = startTop;
            for (int c = 0; c < i % columns; c++) x += colW[c] + gapX;
            for (int r = 0; r < i / columns; r++) y -= rowH[r] + gapY;
            targets.Add(Tuple.Create(x, y));
        }
        return targets;
    }
}
