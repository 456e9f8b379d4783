/*
 * Baskı Birleştir's packer. ComputeFit lays the copies of one design edge to edge in rows across
 * the print width (one orientation); Pack puts the copies of designs with the same footprint into
 * one shared grid, row by row, and shelf-packs the grids left to right, top to bottom, with the gap
 * between grids. A grid that runs past the maximum length is split by rows onto a new page.
 * Lengths are mm. A placement's X, Y is its cell's left and bottom edge from the page's bottom-left
 * corner, Y up; a page is as large as its content.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel2BrisaRa.Addin;

internal sealed class BaskiNestItem
{
    public string Label;
    public double Width, Height;
    public int Quantity;
    /// <summary>The caller's own object, handed back unchanged through the placements.</summary>
    public object Tag;
}

internal sealed class BaskiNestFitOption
{
    public bool Rotated;
    public int ColumnsPerRow, Rows;
    public double BlockWidth, BlockHeight;
}

internal sealed class BaskiNestBlockPlan
{
    public BaskiNestItem Item;
    public bool Rotated;
    public int ColumnsPerRow, Rows;
    public double BlockWidth, BlockHeight;
}

internal sealed class BaskiNestPlacement
{
    public BaskiNestItem Item;
    public double X, Y;
    /// <summary>Turned 90°: the cell is Height wide and Width tall.</summary>
    public bool Rotated;
}

internal sealed class BaskiNestPage
{
    public double Width, Height;
    public List<BaskiNestPlacement> Placements { get; } = new List<BaskiNestPlacement>();
}

internal static class BaskiNestEngine
{
    private const double Eps = 1e-6;

    /// <summary>The block of all copies in one orientation; null when a copy is wider than the sheet.</summary>
    public static BaskiNestFitOption ComputeFit(BaskiNestItem item, double sheetWidth, bool rotated)
    {
        double w = rotated ? item.Height : item.Width, h = rotated ? item.Width : item.Height;
        if (w <= 0 || h <= 0 || w > sheetWidth + Eps) return null;
        int quantity = Math.Max(1, item.Quantity);
        int columns = (int)Math.Min(quantity, Math.Floor((sheetWidth + Eps) / w));
        int rows = (quantity + columns - 1) / columns;
        return new BaskiNestFitOption { Rotated = rotated, ColumnsPerRow = columns, Rows = rows, BlockWidth = columns * w, BlockHeight = rows * h };
    }

    /// <summary>Places every copy of every plan; sheetHeight null means one page of any length.</summary>
    public static List<BaskiNestPage> Pack(List<BaskiNestBlockPlan> plans, double sheetWidth, double? sheetHeight, double gap)
    {
        // Grids: cells of one footprint (within 0.01 mm) in plan order.
        var grids = new List<(double W, double H, List<BaskiNestBlockPlan> Cells)>();
        foreach (BaskiNestBlockPlan plan in plans.Where(p => p.Item.Quantity > 0))
        {
            double w = plan.Rotated ? plan.Item.Height : plan.Item.Width, h = plan.Rotated ? plan.Item.Width : plan.Item.Height;
            int index = grids.FindIndex(g => Math.Abs(g.W - w) < 0.01 && Math.Abs(g.H - h) < 0.01);
            if (index < 0) { grids.Add((w, h, new List<BaskiNestBlockPlan>())); index = grids.Count - 1; }
            for (int i = 0; i < plan.Item.Quantity; i++) grids[index].Cells.Add(plan);
        }

        var pages = new List<BaskiNestPage>();
        BaskiNestPage page = null;
        double x = 0, shelfTop = 0, shelfHeight = 0;
        foreach (var grid in grids)
        {
            int columns = (int)Math.Min(grid.Cells.Count, Math.Floor((sheetWidth + Eps) / grid.W));
            if (columns < 1) throw new InvalidOperationException("'" + grid.Cells[0].Item.Label + "' baskı alanına (" + sheetWidth.ToString("0.#") + " mm) sığmıyor.");
            for (int done = 0; done < grid.Cells.Count;)
            {
                int left = grid.Cells.Count - done;
                double chunkWidth = Math.Min(columns, left) * grid.W;
                if (page != null && x > 0 && x + chunkWidth > sheetWidth + Eps) { shelfTop += shelfHeight + gap; x = 0; shelfHeight = 0; }
                if (page == null) { page = new BaskiNestPage(); pages.Add(page); x = shelfTop = shelfHeight = 0; }
                int rows = (left + columns - 1) / columns;
                if (sheetHeight.HasValue) rows = Math.Min(rows, (int)Math.Floor((sheetHeight.Value - shelfTop + Eps) / grid.H));
                if (rows < 1)
                {
                    if (page.Placements.Count == 0) throw new InvalidOperationException("'" + grid.Cells[0].Item.Label + "' azami uzunluğa (" + sheetHeight.Value.ToString("0.#") + " mm) sığmıyor.");
                    Finish(page); page = null; continue;
                }
                int count = Math.Min(left, rows * columns);
                for (int k = 0; k < count; k++)
                {
                    BaskiNestBlockPlan cell = grid.Cells[done + k];
                    page.Placements.Add(new BaskiNestPlacement { Item = cell.Item, Rotated = cell.Rotated, X = x + k % columns * grid.W, Y = shelfTop + (k / columns + 1) * grid.H });
                }
                done += count;
                x += chunkWidth + gap;
                shelfHeight = Math.Max(shelfHeight, rows * grid.H);
                if (done < grid.Cells.Count) { Finish(page); page = null; }
            }
        }
        if (page != null) Finish(page);
        return pages;
    }

    /// <summary>Sizes the page to its content and turns each cell's bottom (held in Y, measured down from the top) into Y up.</summary>
    private static void Finish(BaskiNestPage page)
    {
        foreach (BaskiNestPlacement p in page.Placements)
        {
            page.Width = Math.Max(page.Width, p.X + (p.Rotated ? p.Item.Height : p.Item.Width));
            page.Height = Math.Max(page.Height, p.Y);
        }
        foreach (BaskiNestPlacement p in page.Placements) p.Y = page.Height - p.Y;
    }
}
