/*
 * Holds the fill settings and the steps that turn them into poured objects and G-code. RunAsync
 * reads the label outline from Illustrator, rounds sharp corners when a radius is given, runs
 * DamlaFillEngine on a worker thread, sends drops and lines back as JSON to be drawn, and returns
 * the result with a summary line. ReadPaths later reads the drawn objects back as DamlaPath lists,
 * which GenerateGCode passes to DamlaV5Engine with fixed single-label settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    // Sekmedeki ayarlar.
    internal sealed class FillOptions
    {
        public DamlaFillMode Mode;
        public DamlaLinePattern Pattern;
        public double MinDiameter = 2, MaxDiameter = 8, DropGap = 0.6, EdgeMargin = 0.5;
        public double NodeSpacing = 1, LineMaxWidth = 6, Thickness = 1.7, Density = 1.1, LineAngle = 45;
        public int SmallRun = 6;
        /// <summary>
        /// Null means no corner radius was given, so RunAsync stops on sharp corners instead of
        /// rounding them.
        /// </summary>
        public double? FilletMm;
    }

    // Dolgu hesabını arka planda yapar, sonucu belgeye çizer.
    internal static class FillRunner
    {
        internal static string GramsText(double z, double density)
        {
            // Stroke height times 128π, scaled by density and divided by 1000: z 1 and density 1.1
            // give 402.12 × 1.1 / 1000, shown as 0.44 g.
            return ((z * DamlaFillEngine.PumpMm3PerMm) * density / 1000.0).ToString("0.00", CultureInfo.CurrentCulture) + " g";
        }

        internal static async Task<Tuple<DamlaFillResult, string>> RunAsync(IllustratorBridge ai, FillOptions o, Action<string> status)
        {
            status("Etiket geometrisi okunuyor…");
            // Clamped between 0.1 and 0.5: a minimum diameter of 2 gives 0.25, 0.4 gives 0.1 and 8
            // gives 0.5.
            double reference = Math.Max(0.1, Math.Min(0.5, o.MinDiameter / 8.0));
            Dictionary<string, object> read = ai.Call("dokumReference(" + Ui.Inv(reference) + ")");
            List<NestRegion> regions = new List<NestRegion> { NestBridge.ToRegion(read) };
            // Only one region is built from the read result; no rings means no closed outline was
            // found.
            if (regions[0].Rings.Count == 0) throw new InvalidOperationException("Etiketin kapalı dış hattı okunamadı (kesim çizgisi ya da kapalı eğri gerekir).");

            // Keskin köşe varsa: yarıçap verilmişse hattı yuvarlatır ve geometriyi yeniden okur.
            List<NestPoint> sharp = DamlaFillEngine.SharpCorners(regions, 0.3, 45);
            if (sharp.Count > 0)
            {
                if (o.FilletMm == null) throw new InvalidOperationException(sharp.Count + " keskin köşe var; döküm alanında köşe olmamalı. Araçlar sekmesinden köşeleri yuvarlatın ya da yarıçap girin.");
                // Without the second read, the fill would still use the outline with its old sharp
                // corners.
                ai.Call("filletPaths(" + Ui.Inv(o.FilletMm.Value) + ",20)");
                read = ai.Call("dokumReference(" + Ui.Inv(reference) + ")");
                regions = new List<NestRegion> { NestBridge.ToRegion(read) };
            }

            // Density and FilletMm are not passed on; density only affects the gram estimate in
            // the summary.
            DamlaFillSettings settings = new DamlaFillSettings
            {
                Mode = o.Mode,
                MinDiameter = o.MinDiameter, MaxDiameter = o.MaxDiameter,
                DropGap = o.DropGap, EdgeMargin = o.EdgeMargin,
                NodeSpacing = o.NodeSpacing, LineMaxWidth = o.LineMaxWidth,
                SmallRun = o.SmallRun, Thickness = o.Thickness,
                Pattern = o.Pattern, LineAngle = o.LineAngle
            };
            status("Hesaplanıyor…");
            // The fill runs on the thread pool, while the Illustrator calls before and after it
            // run in the caller's context.
            DamlaFillResult result = await Task.Run(delegate { return DamlaFillEngine.Fill(regions, settings); });
            // An empty fill is treated as an error, so nothing is drawn.
            if (result.Drops.Count == 0 && result.Lines.Count == 0)
                throw new InvalidOperationException("Bu ayarlarla etikete hiçbir damla/çizgi sığmadı; en küçük çapı ya da kenar payını azaltın.");

            List<Dictionary<string, object>> payload = new List<Dictionary<string, object>>();
            foreach (DamlaDrop d in result.Drops)
                payload.Add(new Dictionary<string, object> { { "kind", "drop" }, { "x", d.X }, { "y", d.Y }, { "d", d.Diameter }, { "area", d.PourArea } });
            // Line points are flattened into x, y pairs, so points (1,2) and (3,4) become
            // [1,2,3,4].
            foreach (DamlaLine seg in result.Lines)
                payload.Add(new Dictionary<string, object> { { "kind", "line" }, { "pts", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(seg.Points, delegate (NestPoint p) { return new double[] { p.X, p.Y }; })) }, { "w", seg.Width }, { "loop", seg.Loop }, { "area", seg.PourArea } });

            // MaxJsonLength is raised because JavaScriptSerializer rejects output beyond its
            // default limit, which a large fill can exceed.
            ai.Call("dokumMake(" + IllustratorBridge.JsString(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(payload)) + "," + Ui.Inv(result.Coefficient) + ")");

            // The diameter range only appears when drops exist, because Min and Max throw on an
            // empty list.
            string summary = (result.Drops.Count > 0 ? result.Drops.Count + " damla (ø " + System.Linq.Enumerable.Min(result.Drops, delegate (DamlaDrop d) { return d.Diameter; }).ToString("0.0") + "–" + System.Linq.Enumerable.Max(result.Drops, delegate (DamlaDrop d) { return d.Diameter; }).ToString("0.0") + "), " : "")
                + result.Lines.Count + " çizgi • kaplama %" + result.CoveragePercent.ToString("0") + " • strok " + result.StrokeHeight.ToString("0.00")
                + " (≈ " + GramsText(result.StrokeHeight, o.Density) + ")";
            return Tuple.Create(result, summary);
        }

        // Belgedeki döküm nesnelerini yol listesi olarak okur.
        internal static List<DamlaPath> ReadPaths(IllustratorBridge ai)
        {
            List<DamlaPath> paths = new List<DamlaPath>();
            foreach (Dictionary<string, object> obj in System.Linq.Enumerable.Cast<Dictionary<string, object>>((System.Collections.IEnumerable)ai.Call("dokumRead()")["objects"]))
            {
                bool closed = (bool)obj["closed"];
                double coef = Convert.ToDouble(obj["coef"], CultureInfo.InvariantCulture);
                double area = Convert.ToDouble(obj["area"], CultureInfo.InvariantCulture);
                // Each object supplies name, closed, coef, area, cx, cy, width and a flat pts
                // list; the name serves as both Id and GroupId.
                DamlaPath p = new DamlaPath
                {
                    Id = Convert.ToString(obj["name"]), GroupId = Convert.ToString(obj["name"]),
                    Closed = closed, Area = area, Coefficient = coef,
                    CenterX = Convert.ToDouble(obj["cx"], CultureInfo.InvariantCulture), CenterY = Convert.ToDouble(obj["cy"], CultureInfo.InvariantCulture),
                    OutlineWidth = Convert.ToDouble(obj["width"], CultureInfo.InvariantCulture)
                };
                List<double> pts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)obj["pts"]), delegate (object v) { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }));
                for (int i = 0; i + 1 < pts.Count; i += 2)
                {
                    // Each point stores its straight distance from the previous one, and the last
                    // is marked as the ending: pts [0,0,3,4] gives distances 0 and 5; an odd
                    // trailing value is ignored.
                    double distance = i == 0 ? 0 : Math.Sqrt(Math.Pow(pts[i] - pts[i - 2], 2) + Math.Pow(pts[i + 1] - pts[i - 1], 2));
                    p.Points.Add(new DamlaPoint { X = pts[i], Y = pts[i + 1], DistanceFromPrevious = distance, IsEnding = i + 2 >= pts.Count });
                }
                paths.Add(p);
            }
            return paths;
        }

        // G-Code: tek etiketlik sabit ayarlarla üretir.
        internal static string GenerateGCode(IList<DamlaPath> paths, double thickness, double speed, double cylinderHeight, double dosePercent, string fileName)
        {
            // Every count and step is fixed at one label with a single zero horizontal offset, so
            // only thickness, speed, cylinder height, dose and file name vary.
            DamlaV5Engine engine = new DamlaV5Engine(new DamlaV5Settings
            {
                FileName = fileName, Quantity = 1, HorizontalCount = 1, VerticalCount = 1, NeedleCount = 1,
                Turns = 1, SimultaneousCount = 1, LabelWidth = 1d, LabelHeight = 1d,
                Thickness = thickness, HorizontalStep = 1d, VerticalStep = 1d,
                CylinderHeight = cylinderHeight, ManualCylinderHeight = 0d, DosePercent = dosePercent,
                Speed = speed, PourHorizontal = true, HorizontalOffsets = { 0d }
            });
            return engine.Generate(paths);
        }
    }
}
