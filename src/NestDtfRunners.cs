/*
 * Runs two layout jobs through an IllustratorBridge, whose Call evaluates a script expression and
 * returns dictionary data. Each runner reads geometry from the document and turns it into regions.
 * It then runs a layout engine on a worker task and sends the placements back to be drawn as
 * copies. NestRunner packs parts into one container region. DtfLegacyRunner lays quantities of
 * designs along a film of fixed width and draws its frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// Settings for one nesting run in millimetres; StepDeg goes to NestBridge.Angles to build the
    /// rotation list, and Seconds becomes the engine's millisecond budget.
    /// </summary>
    internal sealed class NestOptions
    {
        public double MarginMm;
        public bool Fill;
        public double CellMm = 0.5;
        public double SpacingMm = 1.0;
        public double StepDeg = 90;
        public double Seconds = 5;
        public int Quantity = 1;
        public int Attempt = 1;
        public bool AllowInside = true;
    }

    internal static class NestRunner
    {
        /// <summary>
        /// Throws when either the container or every part comes back without geometry.
        /// </summary>
        internal static async Task<Tuple<NestResult, string>> RunAsync(IllustratorBridge ai, NestOptions o, Action<string> status)
        {
            status("Geometri okunuyor…");
            // Önce ince hücreyle kapsayıcıyı oku; büyükse hücreyi kabalaştır.
            var raw = ai.Call("nestRegions(" + Ui.Inv(Math.Max(o.CellMm / 2.0, 0.1)) + ")");
            var box = NestBridge.Box((Dictionary<string, object>)raw["container"]);
            // The cell grows so the larger of box[2] and box[3] spans at most 2000 cells, then
            // rounds up to a 0.05 mm step; for CellMm 0.5 and 1530, 1530/2000 = 0.765 becomes 0.8.
            double cell = Math.Max(o.CellMm, Math.Max(box[2], box[3]) / 2000.0);
            if (cell > o.CellMm) cell = Math.Ceiling(cell * 20) / 20;
            // Geometry is read again only when the cell was coarsened, at half the new cell with a
            // 0.1 mm floor; otherwise the first read is reused.
            var data = cell > o.CellMm ? ai.Call("nestRegions(" + Ui.Inv(Math.Max(cell / 2.0, 0.1)) + ")") : raw;

            var container = new List<NestRegion> { NestBridge.ToRegion((Dictionary<string, object>)data["container"]) };
            var parts = new List<NestPart>();
            var partTags = new List<string>();
            int tag = 0;
            foreach (Dictionary<string, object> p in ((System.Collections.IEnumerable)data["parts"]).Cast<Dictionary<string, object>>())
            {
                var np = new NestPart { Label = Convert.ToString(p["label"]), Quantity = Math.Max(1, o.Quantity) };
                np.Regions.Add(NestBridge.ToRegion(p));
                // Parts with neither rings nor open paths are dropped, but the counter still
                // advances, so each kept tag keeps its position among all parts read; partTags
                // stays parallel to parts, which lets a placement's PartIndex pick its tag below.
                if (np.Regions[0].Rings.Count == 0 && np.Regions[0].OpenPaths.Count == 0) { tag++; continue; }
                parts.Add(np);
                partTags.Add("nest:part:" + (tag++));
            }
            if (container[0].Rings.Count == 0) throw new InvalidOperationException("Kapsayıcının geometrisi okunamadı.");
            if (parts.Count == 0) throw new InvalidOperationException("Parça geometrisi okunamadı.");

            var settings = new NestSettings
            {
                CellMm = cell, SpacingMm = o.SpacingMm, MarginMm = o.MarginMm,
                RotationsDeg = NestBridge.Angles(o.StepDeg), AllowInside = o.AllowInside,
                FillToCapacity = o.Fill, TimeBudgetMs = (int)(o.Seconds * 1000), Seed = o.Attempt
            };
            status("Yerleştiriliyor… (hücre " + cell.ToString("0.##") + " mm, " + settings.RotationsDeg.Length + " açı)");
            var result = await Task.Run(() => ShapeNestEngine.Nest(container, parts, settings));
            var placed = result.Placements.Select(pl => NestBridge.Place(partTags[pl.PartIndex], pl.AngleDeg, pl.CenterX, pl.CenterY, pl.DeltaX, pl.DeltaY)).ToList();
            string label = "Yuvalama #" + o.Attempt;
            ai.Call("placeCopies(" + IllustratorBridge.JsString(label) + "," + IllustratorBridge.JsString(NestBridge.PlacementJson(placed)) + ")");
            // Unplaced holds a count per part, so the sum is the number of copies that did not
            // fit.
            int skipped = result.Unplaced.Values.Sum();
            string msg = result.Placements.Count + " parça yerleşti" + (skipped > 0 ? ", " + skipped + " sığmadı" : "")
                + ", kapsayıcının %" + (result.UsedFraction * 100).ToString("0") + "'i kullanıldı (" + result.Runs + " deneme).";
            return Tuple.Create(result, msg);
        }
    }

    /// <summary>
    /// Film layout settings in millimetres; ContourOffsetMm is used only when both Shape and
    /// AlphaContour are set.
    /// </summary>
    internal sealed class DtfOptions
    {
        public bool Shape;
        public bool AlphaContour;
        public double ContourOffsetMm;     // sınırdan dışarı
        public double FilmMm = 580;
        public double GapMm = 5;
        public double EdgeMm = 10;
        public bool Interleave = true;
        public bool Rotate = true;
        public bool FitArtboard = true;
    }

    internal static class DtfLegacyRunner
    {
        internal static async Task<Tuple<DtfMultiResult, string>> RunAsync(IllustratorBridge ai, IList<DtfRow> all,
            DtfOptions o, Action<string> status)
        {
            if (all.Count == 0) throw new InvalidOperationException("Listeye en az bir tasarım ekleyin.");
            // Rows with zero or negative quantity are removed before the script call, and returned
            // items are matched to rows by position, so this order must be kept.
            var rows = all.Where(r => r.Quantity > 0).ToList();
            if (rows.Count == 0) throw new InvalidOperationException("Tüm adetler sıfır.");
            status("Geometri okunuyor…");
            var data = ai.Call("dtfRegions("
                + IllustratorBridge.JsString(new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Serialize(rows.Select(r => r.Id).ToArray())) + ",\"" + (o.Shape ? "contour" : "box") + "\",0.5)");
            var items = new List<DtfMultiItem>();
            int idx = 0;
            foreach (Dictionary<string, object> d in ((System.Collections.IEnumerable)data["items"]).Cast<Dictionary<string, object>>())
            {
                var it = new DtfMultiItem { Label = rows[idx].Name, Quantity = rows[idx].Quantity };
                // With Shape and AlphaContour set, the region comes from ContourRunner for the
                // design's dtf tag with the offset; otherwise from the returned item.
                var region = o.Shape && o.AlphaContour
                    ? ContourRunner.RegionForTag(ai, "dtf:" + rows[idx].Id, o.ContourOffsetMm, 6)
                    : NestBridge.ToRegion(d);
                // Box mode, or a shape that gave no rings or open paths, falls back to a rectangle
                // built from the item's box values.
                if (!o.Shape || (region.Rings.Count == 0 && region.OpenPaths.Count == 0))
                {
                    double[] box = NestBridge.Box(d);
                    it.Regions.Add(DtfMultiLayoutEngine.Rectangle(box[0], box[1], box[2], box[3]));
                }
                else it.Regions.Add(region);
                items.Add(it);
                idx++;
            }
            var settings = new DtfMultiSettings
            {
                FilmWidthMm = o.FilmMm, GapMm = o.GapMm, EdgeMarginMm = o.EdgeMm,
                Nest = o.Shape, Interleave = o.Interleave,
                RotationsDeg = o.Rotate ? new[] { 0.0, 90 } : new[] { 0.0 }
            };
            status("Diziliyor…");
            var result = await Task.Run(() => DtfMultiLayoutEngine.Layout(items, settings));
            // Illustrator'da artboard kökeni sahne kökeninden farklı olabilir; kopyalara ve çerçeveye köken eklenir.
            var origin = ai.Call("artboardOrigin()");
            double ox = (double)CalculatorKeys.Number(origin, "left");
            double oy = (double)CalculatorKeys.Number(origin, "bottom");
            // Only the deltas are shifted by the origin; centres pass through unchanged.
            var placed = result.Placements.Select(pl => NestBridge.Place(
                "dtf:" + rows[pl.ItemIndex].Id, pl.AngleDeg, pl.CenterX, pl.CenterY,
                pl.DeltaX + ox, pl.DeltaY + oy)).ToList();
            // The label carries the current time to the second, so runs in different seconds get
            // different labels.
            string label = "DTF Dizim " + DateTime.Now.ToString("HHmmss");
            ai.Call("placeCopies(" + IllustratorBridge.JsString(label) + "," + IllustratorBridge.JsString(NestBridge.PlacementJson(placed)) + ")");
            // The frame starts at the same origin added to the copies, using the film width and
            // the length the engine computed.
            ai.Call("drawFrameMm(" + Ui.Inv(ox) + "," + Ui.Inv(oy) + "," + Ui.Inv(settings.FilmWidthMm) + "," + Ui.Inv(result.LengthMm) + ",\"DTF Folyo\")");
            if (o.FitArtboard)
                ai.Call("fitArtboard(" + Ui.Inv(settings.FilmWidthMm) + "," + Ui.Inv(result.LengthMm) + ")");
            int skipped = result.Unplaced.Values.Sum();
            // Length appears in millimetres and in metres to two decimals, e.g. 1234 mm gives 1.23
            // m, with a note when UsedRowFallback is set.
            string msg = result.Placements.Count + " parça dizildi • uzunluk " + result.LengthMm.ToString("0") + " mm ("
                + (result.LengthMm / 1000.0).ToString("0.00") + " m)" + (result.UsedRowFallback ? " • satır düzeni daha kısa çıktı" : "")
                + (skipped > 0 ? " • " + skipped + " sığmadı" : "");
            return Tuple.Create(result, msg);
        }
    }
}
