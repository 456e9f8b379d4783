/*
 * Lays out DTF print designs on a film roll and draws the result. ArrangeAsync checks the options,
 * asks the bridge for each design's outline or bounding box, runs the layout engine off the
 * calling thread and turns its placements into document coordinates. In sheet mode, batches are
 * stacked in pairs side by side. Frames, sheet borders and placements go to the bridge in one JSON
 * record. A text summary is returned. The mode codes "free", "frame" and "sheet" select margins,
 * batch limits and drawing throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal static class DtfRunner
    {
        /// <summary>
        /// Frame and sheet modes always use this fixed edge margin instead of the user's margin.
        /// </summary>
        internal const double CutMarginMm = 10;

        /// <summary>
        /// In frame mode this is the engine's maximum batch length.
        /// </summary>
        internal const double FrameMaxMm = 1000;
        internal const double FrameSingleMm = 1300;

        /// <summary>
        /// Sheets shorter than this are padded up to it when the pairs are sized, so an empty sheet
        /// used for padding also gets this height.
        /// </summary>
        internal const double SheetMinMm = 200;
        internal const double SheetMaxMm = 350;

        /// <summary>
        /// Any mode other than "free" or "frame" gets the sheet title.
        /// </summary>
        internal static string ModeTitle(string mode) =>
            mode == "free" ? "Firesiz Diz" : mode == "frame" ? "Kesim Çizgisi ile Diz" : "Tabakalayarak Diz";

        /// <summary>Döndürme açıları: 0'dan başlayıp verilen adımla 360°'ye kadar.</summary>
        internal static List<double> Angles(double stepDeg)
        {
            var angles = new List<double> { 0 };
            // The 1e-6 stops float drift from adding 360 itself: a step of 90 gives 0, 90, 180,
            // 270. A step of zero or less leaves only 0.
            if (stepDeg > 0) for (var a = stepDeg; a < 360 - 1e-6; a += stepDeg) angles.Add(Math.Round(a, 4));
            return angles;
        }

        internal static async Task<string> ArrangeAsync(
            IllustratorBridge ai, IList<DtfRow> all, string mode, DtfArrangeOptions o, Action<string> status)
        {
            // Rows with a quantity of zero or less are dropped, and every later index (geometry,
            // labels, ids) refers to this filtered list.
            var held = all.Where(r => r.Quantity > 0).ToList();
            if (held.Count == 0) throw new InvalidOperationException("En az bir tasarımın adedi 1 veya daha büyük olmalıdır.");
            var margin = mode == "free" ? o.MarginMm : CutMarginMm;
            // A step of 7.5 gives exactly 48 angles and passes, while 5 gives 72 and is rejected.
            // A step of zero means no rotation and skips the check.
            if (o.RotateStepDeg > 0 && (o.RotateStepDeg > 180 || 360 / o.RotateStepDeg > 48))
                throw new InvalidOperationException("Döndürme adımı 180° ile 7,5° arasında olmalıdır (en çok 48 açı).");
            // Sheet mode lays out on half the film width because two sheets sit side by side. A
            // 600 mm film gives 300 mm sheets, which must exceed 2 × 10 mm of margin.
            var layoutWidth = mode == "sheet" ? o.FilmMm / 2 : o.FilmMm;
            if (layoutWidth <= 2 * margin)
                throw new InvalidOperationException(mode == "sheet"
                    ? "Tabaka eni, 10 mm kenar payları için yetersiz." : "Folyo eni kenar paylarından büyük olmalıdır.");
            status("Tasarımlar okunuyor…");
            var ids = held.Select(r => r.Id).ToArray();
            var regions = ai.Call(
                "dtfRegions(" + IllustratorBridge.JsString(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ids)) +
                ",\"" + (o.Nest ? "contour" : "box") + "\",0.5)");
            var items = new List<DtfMultiItem>();
            var geometry = new List<string>();
            int i = 0;
            // The returned records are matched to held by position, so the bridge must return one
            // record per id, in id order.
            foreach (System.Collections.Generic.Dictionary<string, object> rec in ((System.Collections.IEnumerable)regions["items"]).Cast<System.Collections.Generic.Dictionary<string, object>>())
            {
                var item = new DtfMultiItem { Label = held[i].Name, Quantity = held[i].Quantity };
                var geom = "kutu";
                if (o.Nest)
                {
                    var region = NestBridge.ToRegion(rec);
                    // When a contour region has neither rings nor open paths, it falls through to
                    // the bounding box below.
                    if (region.Rings.Count > 0 || region.OpenPaths.Count > 0) { item.Regions.Add(region); geom = Convert.ToBoolean(rec["usedCut"]) ? "kesim çizgisi" : "şekil"; }
                }
                if (item.Regions.Count == 0)
                {
                    var b = NestBridge.Box(rec);
                    item.Regions.Add(DtfMultiLayoutEngine.Rectangle(b[0], b[1], b[2], b[3]));
                }
                items.Add(item);
                geometry.Add(geom);
                i++;
            }
            var settings = new DtfMultiSettings
            {
                FilmWidthMm = layoutWidth, GapMm = o.GapMm, EdgeMarginMm = margin, Nest = o.Nest, Interleave = o.Interleave,
                RotationsDeg = Angles(o.RotateStepDeg).ToArray(), CellMm = 0.5, TimeBudgetMsPerChunk = 1500,
                MaxBatchLengthMm = mode == "frame" ? FrameMaxMm : mode == "sheet" ? SheetMaxMm : 0,
                SingleBatchUpToMm = mode == "frame" ? FrameSingleMm : 0,
            };
            status(o.Nest ? "Yuvalanıyor…" : "Dizim hesaplanıyor…");
            // Runs on a worker thread. The status callback is passed in unchanged, so it may be
            // called from that thread.
            var result = await Task.Run(() => DtfMultiLayoutEngine.Layout(items, settings, null, s => status(s)));
            if (result.Placements.Count == 0)
                throw new InvalidOperationException("Hiçbir tasarım folyoya sığmadı. Folyo enini, kenar payını ve tasarım ölçülerini kontrol edin.");
            // The 0.5 mm tolerance allows rounding. A batch taller than the maximum sheet height
            // cannot be printed as a sheet.
            if (mode == "sheet" && result.Batches.Any(b => b.LengthMm > SheetMaxMm + 0.5))
                throw new InvalidOperationException("Tek etiket 35 cm tabaka yüksekliğine sığmıyor.");
            status("Kopyalar yerleştiriliyor…");
            var origin = ai.Call("artboardOrigin()");
            double ox = (double)CalculatorKeys.Number(origin, "left"), oy = (double)CalculatorKeys.Number(origin, "bottom");
            double pageHeightMm = result.LengthMm;
            // Tabakalı modda partiler ikişer ikişer yan yana dizilir; her çiftin yüksekliği uzun olanınkidir.
            var sheetOffsets = new List<double[]>();
            if (mode == "sheet")
            {
                // The batch count is rounded up to even so that every pair has two sheets: 3
                // batches give 4 sheets.
                var pairs = result.Batches.Count + (result.Batches.Count % 2);
                var lens = new List<double>();
                for (var b = 0; b < pairs; b++)
                    lens.Add(Math.Max(SheetMinMm, b < result.Batches.Count ? result.Batches[b].LengthMm : SheetMinMm));
                var heights = new List<double>();
                // Each pair is as tall as its taller sheet. With batch lengths of 250, 150 and
                // 300, the lens are 250, 200, 300 and 200, the heights are 250 and 300, and the
                // page is 550 mm.
                for (var q = 0; q < pairs / 2; q++) heights.Add(Math.Max(lens[2 * q], lens[2 * q + 1]));
                pageHeightMm = heights.Sum();
                var gy = pageHeightMm;
                for (var b = 0; b < pairs; b++)
                {
                    var q = b / 2; var dx = b % 2;
                    // gy walks down from the page top, dropping by the previous pair's height at
                    // each new pair.
                    if (dx == 0 && q > 0) gy -= heights[q - 1];
                    var d = b < result.Batches.Count ? result.Batches[b].LengthMm : 0;
                    var m = b < result.Batches.Count ? result.Batches[b].BottomMm : 0;
                    // The entries are the x shift, the y shift that moves the batch's top edge to
                    // the pair's top, the frame's bottom and the frame's height. In the example,
                    // sheet 2 gets gy 300 and a frame from 0 to 300.
                    sheetOffsets.Add(new[] { dx * layoutWidth, gy - d - m, gy - lens[b], lens[b] });
                }
            }
            var placements = result.Placements.Select(pl =>
            {
                double dx = pl.DeltaX, dy = pl.DeltaY;
                // Only sheet mode shifts placements by their batch's sheet. Every placement then
                // adds the artboard origin.
                if (mode == "sheet") { var os = sheetOffsets[pl.BatchIndex]; dx += os[0]; dy += os[1]; }
                return new System.Collections.Generic.Dictionary<string, object>
                    { { "item", pl.ItemIndex }, { "angle", pl.AngleDeg }, { "cx", pl.CenterX }, { "cy", pl.CenterY }, { "dx", dx + ox }, { "dy", dy + oy } };
            }).ToList();
            var frames = new List<System.Collections.Generic.Dictionary<string, object>>();
            var borders = new List<System.Collections.Generic.Dictionary<string, object>>();
            if (mode == "frame" || mode == "sheet")
            {
                // In sheet mode the padding sheet also gets a frame.
                int bands = mode == "frame" ? result.Batches.Count : sheetOffsets.Count;
                for (var b = 0; b < bands; b++)
                {
                    double bx = 0, by, bw = layoutWidth, bh;
                    // Frame bands span the full film width, not layoutWidth.
                    if (mode == "frame") { by = result.Batches[b].BottomMm; bh = result.Batches[b].LengthMm; bw = o.FilmMm; }
                    else { bx = sheetOffsets[b][0]; by = sheetOffsets[b][2]; bh = sheetOffsets[b][3]; }
                    frames.Add(new System.Collections.Generic.Dictionary<string, object> { { "x", bx + ox }, { "y", by + oy }, { "w", bw }, { "h", bh } });
                    // Borders are drawn only for real batches, not for the padding sheet.
                    if (mode == "sheet" && b < result.Batches.Count)
                    {
                        var group = result.Placements.Where(p => p.BatchIndex == b).ToList();
                        if (group.Count > 0)
                        {
                            var pad = o.GapMm / 2;
                            var gx = sheetOffsets[b][0]; var gy = sheetOffsets[b][1];
                            // The border wraps the group's boxes with half a gap of padding, but
                            // is clamped to stay 5 mm inside the sheet frame on every side.
                            double left = Math.Max(bx + 5, gx + group.Min(p => p.BoxMinX) - pad), bottom = Math.Max(by + 5, gy + group.Min(p => p.BoxMinY) - pad);
                            double right = Math.Min(bx + bw - 5, gx + group.Max(p => p.BoxMinX + p.BoxWidth) + pad);
                            double top = Math.Min(by + bh - 5, gy + group.Max(p => p.BoxMinY + p.BoxHeight) + pad);
                            borders.Add(new System.Collections.Generic.Dictionary<string, object> { { "l", left + ox }, { "b", bottom + oy }, { "r", right + ox }, { "t", top + oy } });
                        }
                    }
                }
            }
            var record = new System.Collections.Generic.Dictionary<string, object>
            {
                { "name", mode == "free" ? "DTF Dizim" : mode == "frame" ? "DTF Kesim Çizgili Dizim" : "DTF Tabakalı Dizim" },
                { "useSymbols", o.UseSymbols }, { "filmMm", o.FilmMm }, { "pageHeightMm", pageHeightMm }, { "ox", ox }, { "oy", oy },
                { "items", ids }, { "marks", mode != "free" }, { "placements", placements }, { "frames", frames }, { "borders", borders },
            };
            // The length limit is lifted because a record with many placements can exceed the
            // serializer's default maximum and throw.
            ai.Call("dtfBuild(" + IllustratorBridge.JsString(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(record)) + ")");
            // This matches sheetOffsets.Count: the even sheet count, two per band.
            int bandCount = mode == "sheet" ? result.Batches.Count + (result.Batches.Count % 2) : result.Batches.Count;
            string message = items.Count + " tasarım, " + result.Placements.Count + " adet yerleşti • sayfa " + o.FilmMm.ToString("0.##") + " × " + pageHeightMm.ToString("0.#") +
                " mm (" + (pageHeightMm / 1000.0).ToString("0.###") + " mt)";
            if (mode == "frame") message += " • " + result.Batches.Count + " çerçeve";
            if (mode == "sheet") message += " • " + bandCount + " tabaka (" + (bandCount / 2) + " bant)";
            if (o.Nest && result.UsedRowFallback) message += "\nSınır kutusu satır düzeni yuvalamadan kısa çıktığı için o kullanıldı.";
            // The index j lines held up with geometry, which was filled in the same order.
            if (o.Nest && geometry.Contains("kutu")) message += "\nKutu kullanılan: " + string.Join(", ", held.Where((h, j) => geometry[j] == "kutu").Select(h => h.Name)) + " (sıkı yuvalama için önce kontur çıkarın).";
            if (result.Unplaced.Count > 0)
                message += "\nSığmayan: " + string.Join("; ", result.Unplaced.Select(kv => items[kv.Key].Label + " ×" + kv.Value));
            message += "\nÖzgün nesneler silindi; Illustrator'da Ctrl+Z ile geri alabilirsiniz (listeyi yeniden oluşturmanız gerekir).";
            return message;
        }
    }
}
