/*
 * Label duplication (Etiket Çoğalt) arithmetic: the board ("tahta") holds Columns × Rows labels,
 * boards repeat SheetsX × SheetsY times across the film width and along the print length, and the
 * result prices the resin by weight and the print by area. All lengths are millimetres.
 */
using System;

namespace Corel2BrisaRa.Addin;

/// <summary>Form inputs; the engine's mode steps write Columns, Rows and the board fields back.</summary>
internal sealed class LabelDuplicateSettings
{
    public double Width { get; set; }
    public double Height { get; set; }
    public int Columns { get; set; }
    public int Rows { get; set; }
    /// <summary>Board pitch across (labels, gaps and both margins), a whole mm.</summary>
    public double SheetWidth { get; set; }
    /// <summary>Board pitch down, a whole mm.</summary>
    public double SheetHeight { get; set; }
    public int SheetsX { get; set; }
    public int SheetsY { get; set; }
    public double FilmWidth { get; set; }
    public double PrintLength { get; set; }
    public double Gap { get; set; }
    public double Margin { get; set; }
    public int Heads { get; set; }
    public int Quantity { get; set; }
    /// <summary>Resin height in mm (the form's "Silindir Yüksekliği").</summary>
    public double Thickness { get; set; }
    /// <summary>Resin price in TL per gram.</summary>
    public double MaterialPrice { get; set; }
    /// <summary>Print price in TL per m².</summary>
    public double PrintPrice { get; set; }
}

internal sealed class LabelDuplicateResult
{
    public int BoardLabels { get; set; }
    public int HalfBoardLabels { get; set; }
    /// <summary>Labels on one film sheet: Columns × Rows × SheetsX × SheetsY.</summary>
    public int SheetLabels { get; set; }
    /// <summary>Whole sheets for the quantity, rounded up.</summary>
    public int SheetsNeeded { get; set; }
    public double GramsPerLabel { get; set; }
    public double MaterialGrams { get; set; }
    public double MaterialCost { get; set; }
    /// <summary>m²: the used sheet area times the sheets needed.</summary>
    public double PrintArea { get; set; }
    public double PrintCost { get; set; }
    public double TotalCost { get; set; }
}

internal static class LabelDuplicateEngine
{
    /// <summary>
    /// Picks the board for the head count: each (columns, rows) with columns × rows = heads is
    /// tried, and the one giving most labels per sheet wins (on a tie, the smaller used sheet
    /// area, then fewer columns). 1 × 1 is the fallback when no such board fits the film.
    /// </summary>
    public static void Automatic(LabelDuplicateSettings s)
    {
        CheckSize(s);
        if (s.Heads < 1) throw new InvalidOperationException("Döküm kafası sayısı en az 1 olmalıdır.");
        int bestC = 0, bestR = 0;
        long bestLabels = 0;
        double bestArea = 0;
        void Try(int c, int r)
        {
            double w = Pitch(c, s.Width, s), h = Pitch(r, s.Height, s);
            int sx = Fit(s.FilmWidth, w), sy = Fit(s.PrintLength, h);
            long labels = (long)c * r * sx * sy;
            double area = w * sx * h * sy;
            if (labels > bestLabels || labels > 0 && labels == bestLabels && area < bestArea)
            { bestC = c; bestR = r; bestLabels = labels; bestArea = area; }
        }
        for (int c = 1; c <= s.Heads; c++)
            if (s.Heads % c == 0) Try(c, s.Heads / c);
        if (bestLabels == 0) Try(1, 1);
        if (bestLabels == 0) throw new InvalidOperationException("Etiket, folyo eni ve baskı uzunluğuna sığmıyor.");
        s.Columns = bestC;
        s.Rows = bestR;
        RecalculateFromCounts(s);
    }

    /// <summary>After a print-length edit: only the board count down changes.</summary>
    public static void RecalculateRows(LabelDuplicateSettings s)
    {
        s.SheetsY = Fit(s.PrintLength, s.SheetHeight);
    }

    /// <summary>Board pitch from the label counts, then how many boards fit the film and length.</summary>
    public static void RecalculateFromCounts(LabelDuplicateSettings s)
    {
        CheckSize(s);
        if (s.Columns < 1 || s.Rows < 1) throw new InvalidOperationException("Yatay ve dikey etiket adedi en az 1 olmalıdır.");
        s.SheetWidth = Pitch(s.Columns, s.Width, s);
        s.SheetHeight = Pitch(s.Rows, s.Height, s);
        s.SheetsX = Fit(s.FilmWidth, s.SheetWidth);
        s.SheetsY = Fit(s.PrintLength, s.SheetHeight);
    }

    /// <summary>Counts and costs from the settings as they stand; s is not changed.</summary>
    public static LabelDuplicateResult Calculate(LabelDuplicateSettings s)
    {
        var r = new LabelDuplicateResult();
        r.BoardLabels = s.Columns * s.Rows;
        r.HalfBoardLabels = r.BoardLabels / 2;
        r.SheetLabels = r.BoardLabels * s.SheetsX * s.SheetsY;
        r.SheetsNeeded = r.SheetLabels > 0 && s.Quantity > 0 ? (int)Math.Ceiling((double)s.Quantity / r.SheetLabels) : 0;
        r.GramsPerLabel = s.Width * s.Height * s.Thickness / 1000.0;
        r.MaterialGrams = s.Quantity * r.GramsPerLabel;
        r.MaterialCost = r.MaterialGrams * s.MaterialPrice;
        r.PrintArea = r.SheetsNeeded * (s.SheetWidth * s.SheetsX) * (s.SheetHeight * s.SheetsY) / 1e6;
        r.PrintCost = r.PrintArea * s.PrintPrice;
        r.TotalCost = r.MaterialCost + r.PrintCost;
        return r;
    }

    /// <summary>True when the head count is a multiple of the columns or of the rows (12 heads: 3×4, 4×3, 2×6 …).</summary>
    public static bool NeedleCompatible(int heads, int columns, int rows)
    {
        return columns > 0 && heads % columns == 0 || rows > 0 && heads % rows == 0;
    }

    /// <summary>Distance between neighbouring copies, rounded to 0.001 mm: 20 + 2 gives 22.</summary>
    public static double CopyStep(double size, double gap)
    {
        return Math.Round(size + gap, 3, MidpointRounding.ToEven);
    }

    /// <summary>VBA's Integer conversion: round half to even (172.5 → 172, 173.5 → 174).</summary>
    public static int VbaInteger(double value)
    {
        return (int)Math.Round(value, MidpointRounding.ToEven);
    }

    private static void CheckSize(LabelDuplicateSettings s)
    {
        if (!(s.Width > 0) || !(s.Height > 0)) throw new InvalidOperationException("Etiket ölçüsü sıfırdan büyük olmalıdır.");
    }

    private static double Pitch(int count, double size, LabelDuplicateSettings s)
    {
        return VbaInteger(count * size + (count - 1) * s.Gap + 2 * s.Margin);
    }

    private static int Fit(double length, double pitch)
    {
        return pitch > 0 && length > 0 ? (int)Math.Floor(length / pitch + 1e-9) : 0;
    }
}
