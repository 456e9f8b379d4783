/*
 * G-code for the resin pouring machine from the poured objects read back from the document
 * (DamlaPath: a closed path is a drop poured at its centre, an open one a line traced along its
 * points). Units mm, absolute (G21 G90). X/Y are measured from the bottom-left of all objects,
 * each label of the HorizontalCount × VerticalCount grid shifted by the steps (and by the first
 * horizontal offset); Z lowers the needle by the cylinder height (ManualCylinderHeight when set)
 * and A is the piston: its stroke for an object is Area × Coefficient × DosePercent/100, split
 * over Turns passes and, for a line, spread along its length. Pure and thread-safe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Corel2BrisaRa.Addin;

internal sealed class DamlaPoint
{
    public double X, Y, DistanceFromPrevious;
    /// <summary>The last point of its path.</summary>
    public bool IsEnding;
}

internal sealed class DamlaPath
{
    public string Id, GroupId;
    /// <summary>True for a drop, false for a line.</summary>
    public bool Closed;
    /// <summary>Pour area (mm²) and piston stroke per mm² of it.</summary>
    public double Area, Coefficient, CenterX, CenterY, OutlineWidth;
    public List<DamlaPoint> Points { get; } = new List<DamlaPoint>();
}

internal sealed class DamlaV5Settings
{
    public string FileName;
    public int Quantity, HorizontalCount, VerticalCount, NeedleCount, Turns, SimultaneousCount;
    public double LabelWidth, LabelHeight, Thickness, HorizontalStep, VerticalStep, CylinderHeight,
        ManualCylinderHeight, DosePercent, Speed;
    /// <summary>Labels are poured row by row (true) or column by column (false).</summary>
    public bool PourHorizontal;
    public List<double> HorizontalOffsets { get; } = new List<double>();
}

internal sealed class DamlaV5Engine
{
    private readonly DamlaV5Settings _s;

    public DamlaV5Engine(DamlaV5Settings settings) { _s = settings; }

    public string Generate(IList<DamlaPath> paths)
    {
        var sb = new StringBuilder();
        void Line(string text) { sb.Append(text).Append('\n'); }
        string F(double v) { return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture); }

        int cols = Math.Max(1, _s.HorizontalCount), rows = Math.Max(1, _s.VerticalCount), turns = Math.Max(1, _s.Turns);
        int labels = _s.Quantity > 0 ? Math.Min(_s.Quantity, cols * rows) : cols * rows;
        double depth = _s.ManualCylinderHeight > 0 ? _s.ManualCylinderHeight : _s.CylinderHeight;
        double feed = _s.Speed > 0 ? _s.Speed : 1000, offset = _s.HorizontalOffsets.Count > 0 ? _s.HorizontalOffsets[0] : 0;
        var all = paths.Where(p => p.Points.Count > 0 || p.Closed).ToList();
        double ox = 0, oy = 0;
        if (all.Count > 0)
        {
            ox = all.Min(p => p.Closed ? p.CenterX - p.OutlineWidth / 2 : p.Points.Min(q => q.X));
            oy = all.Min(p => p.Closed ? p.CenterY - p.OutlineWidth / 2 : p.Points.Min(q => q.Y));
        }
        // Piston stroke of one object in one pass; without a coefficient, the dome of Thickness.
        double Dose(DamlaPath p)
        {
            double coef = p.Coefficient > 0 ? p.Coefficient : _s.Thickness * DamlaFillEngine.DomeFactor / DamlaFillEngine.PumpMm3PerMm;
            return p.Area * coef * _s.DosePercent / 100.0 / turns;
        }

        Line("; DV6 G-Code: " + (_s.FileName ?? ""));
        Line("; " + labels + " etiket (" + cols + " x " + rows + "), " + all.Count + " nesne, " + turns + " tur, doz %" + F(_s.DosePercent)
            + ", piston " + F(all.Sum(Dose) * turns * labels) + " mm");
        Line("G21 G90");
        Line("G0 Z0");
        double a = 0;
        for (int n = 0; n < labels; n++)
        {
            int col = _s.PourHorizontal ? n % cols : n / rows, row = _s.PourHorizontal ? n / cols : n % rows;
            double sx = col * _s.HorizontalStep + offset - ox, sy = row * _s.VerticalStep - oy;
            Line("; etiket " + (n + 1));
            for (int t = 0; t < turns; t++)
                foreach (var p in all)
                {
                    double dose = Dose(p);
                    if (p.Closed)
                    {
                        Line("G0 X" + F(p.CenterX + sx) + " Y" + F(p.CenterY + sy));
                        Line("G0 Z-" + F(depth));
                        a += dose;
                        Line("G1 A" + F(a) + " F" + F(feed));
                    }
                    else
                    {
                        double length = p.Points.Sum(q => q.DistanceFromPrevious);
                        Line("G0 X" + F(p.Points[0].X + sx) + " Y" + F(p.Points[0].Y + sy));
                        Line("G0 Z-" + F(depth));
                        for (int k = 1; k < p.Points.Count; k++)
                        {
                            a += length > 0 ? dose * p.Points[k].DistanceFromPrevious / length : 0;
                            Line("G1 X" + F(p.Points[k].X + sx) + " Y" + F(p.Points[k].Y + sy) + " A" + F(a) + " F" + F(feed));
                        }
                        if (p.Points.Count == 1) { a += dose; Line("G1 A" + F(a) + " F" + F(feed)); }
                    }
                    Line("G0 Z0");
                }
        }
        Line("G0 X0 Y0");
        Line("M30");
        return sb.ToString();
    }
}
