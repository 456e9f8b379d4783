/*
 * "Kesim Şişirme": pushes the fill of the selected objects out by a margin while the cut line
 * ('Kesim', CutContour) stays on the original edge. The script call bleedPrepare does the flat
 * colours at once and tags gradient/pattern fills and clipping groups; each tagged one is rasterized
 * and traced (ContourRunner.RegionForTag, offset by the margin) and bleedApply draws the grown
 * outline. The temporary tags are always removed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>Counts of one bleed run.</summary>
    internal sealed class BleedResult
    {
        /// <summary>Objects whose fill was pushed out.</summary>
        public int Bleeds;
        /// <summary>Objects without fill: only the cut line was added.</summary>
        public int NoFill;
        /// <summary>Objects left alone (unclipped groups, texts, images, outlines that could not be traced).</summary>
        public int Skipped;
    }

    internal static class BleedTool
    {
        /// <summary>Bleeds the selection by marginMm per side; pxPerMm is the raster resolution of the traced cases.</summary>
        internal static BleedResult Run(IllustratorBridge ai, double marginMm, double pxPerMm)
        {
            var result = new BleedResult();
            try
            {
                // Inside the try, so tags left by a prepare that fails partway are cleared too.
                var prep = ai.Call("bleedPrepare(" + Ui.Inv(marginMm) + ")");
                result.Bleeds = Convert.ToInt32(prep["bleeds"]);
                result.NoFill = Convert.ToInt32(prep["noFill"]);
                result.Skipped = Convert.ToInt32(prep["skipped"]);
                foreach (string tag in ((IEnumerable)prep["tags"]).Cast<string>())
                {
                    NestRegion region = ContourRunner.RegionForTag(ai, tag, marginMm, pxPerMm);
                    if (region.Rings.Count == 0) { result.Skipped++; continue; }
                    List<double[]> rings = region.Rings.Select(r => r.SelectMany(p => new[] { p.X, p.Y }).ToArray()).ToList();
                    string json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(rings);
                    ai.Call("bleedApply(" + IllustratorBridge.JsString(tag) + "," + IllustratorBridge.JsString(json) + ")");
                    result.Bleeds++;
                }
            }
            finally { ai.Call("bleedClear()"); }
            return result;
        }
    }
}
