/*
 * Seri Etiket sheet layout: labels in a grid on a sheet, sheets in a grid on a page, pages as many
 * as the label count needs. Slot offsets are millimetres from the page's top-left, Y downwards.
 */
using System;
using System.Collections.Generic;

namespace Corel2BrisaRa.Addin;

internal sealed class SheetGridSettings
{
    public double LabelWidthMm { get; set; }
    public double LabelHeightMm { get; set; }
    public double GapXMm { get; set; }
    public double GapYMm { get; set; }
    /// <summary>Gap between neighbouring sheets on one page.</summary>
    public double SheetGapMm { get; set; }
    /// <summary>Labels across and down one sheet.</summary>
    public int CountX { get; set; } = 1;
    public int CountY { get; set; } = 1;
    /// <summary>Sheets across and down one page.</summary>
    public int SheetsX { get; set; } = 1;
    public int SheetsY { get; set; } = 1;
    /// <summary>Labels to lay out; set before SheetGrid.Slots.</summary>
    public int TotalLabels { get; set; }

    public int LabelsPerPage => CountX * CountY * SheetsX * SheetsY;
    public int PageCount => LabelsPerPage > 0 ? (TotalLabels + LabelsPerPage - 1) / LabelsPerPage : 0;
    public double SheetWidthMm => CountX * LabelWidthMm + (CountX - 1) * GapXMm;
    public double SheetHeightMm => CountY * LabelHeightMm + (CountY - 1) * GapYMm;
    public double PageWidthMm => SheetsX * SheetWidthMm + (SheetsX - 1) * SheetGapMm;
    public double PageHeightMm => SheetsY * SheetHeightMm + (SheetsY - 1) * SheetGapMm;
}

internal static class SheetGrid
{
    /// <summary>
    /// One slot per label, in value order: page by page, sheet by sheet (rows of sheets), then
    /// row by row inside the sheet.
    /// </summary>
    public static List<SheetSlot> Slots(SheetGridSettings g)
    {
        if (g.LabelWidthMm <= 0 || g.LabelHeightMm <= 0 || g.CountX < 1 || g.CountY < 1 || g.SheetsX < 1 || g.SheetsY < 1)
            throw new InvalidOperationException("Etiket ölçüsü ve adetleri sıfırdan büyük olmalı.");
        var slots = new List<SheetSlot>(Math.Max(0, g.TotalLabels));
        int perSheet = g.CountX * g.CountY, perPage = g.LabelsPerPage;
        for (long i = 0; i < g.TotalLabels; i++)
        {
            int onPage = (int)(i % perPage), sheet = onPage / perSheet, onSheet = onPage % perSheet;
            slots.Add(new SheetSlot
            {
                Page = (int)(i / perPage),
                X = sheet % g.SheetsX * (g.SheetWidthMm + g.SheetGapMm) + onSheet % g.CountX * (g.LabelWidthMm + g.GapXMm),
                Y = sheet / g.SheetsX * (g.SheetHeightMm + g.SheetGapMm) + onSheet / g.CountX * (g.LabelHeightMm + g.GapYMm),
                Index = i
            });
        }
        return slots;
    }
}
