/*
 * `SpotPalette` reads the embedded `spots.xml` resource and pulls each CMYK swatch name and tint
 * out with a regex. It turns 0–1 tints into 0–100 percentages and serialises the list to JSON.
 * `QrDraw` encodes text into a module matrix and flattens it into rows of '1' and '0'. It derives
 * the module size from the requested side including the quiet zone and asks the host's `drawQr` to
 * draw it, returning the rectangle count.
 */
using System;
using System.Collections.Generic;
using Corel2BrisaRa.Addin;
using System.Web.Script.Serialization;
using System.Linq;

namespace Illustrator2BrisaRa.App {
    internal static class SpotPalette {
        internal static List<Dictionary<string, object>> Load() {
            string xml;
            using (var stream = typeof(SpotPalette).Assembly.GetManifestResourceStream("spots.xml"))
            using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                xml = reader.ReadToEnd();
            var swatches = new List<Dictionary<string, object>>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                xml, "<cs name=\"([^\"]+)\"[^>]*><color cs=\"CMYK\" tints=\"([^\"]+)\"")) {
                // Tints are scaled by 100, so "0.25" becomes 25.
                var tints = m.Groups[2].Value.Split(',').Select(delegate(string v) { return double.Parse(v, System.Globalization.CultureInfo.InvariantCulture) * 100.0; }).ToArray();
                // Only entries with exactly four tints are kept, and names are HTML-decoded so
                // entities like `&amp;` become plain characters.
                if (tints.Length == 4) swatches.Add(new Dictionary<string, object> { { "name", System.Net.WebUtility.HtmlDecode(m.Groups[1].Value) }, { "c", tints[0] }, { "m", tints[1] }, { "y", tints[2] }, { "k", tints[3] } });
            }
            return swatches;
        }

        internal static string Json() {
            // Raises the serializer's length limit so a large palette serialises without hitting
            // the default cap.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(Load());
        }
    }

    internal static class QrDraw {
        internal static int Draw(IllustratorBridge ai, string text, QrEcc ecc, double sideMm, int quietModules, double leftMm, double topMm) {
            var matrix = QrEncoder.Encode(text, ecc);
            int modules = matrix.GetLength(0);
            // The side spans the modules plus a quiet zone on both sides, e.g. 30 mm, 21 modules
            // and quiet 4 give 30/29 ≈ 1.034 mm per module.
            double module = sideMm / (modules + 2 * quietModules);
            var rows = new List<string>();
            for (int r = 0; r < modules; r++) rows.Add(new string(Enumerable.Range(0, modules).Select(delegate(int c) { return matrix[r, c] ? '1' : '0'; }).ToArray()));
            // The origin is moved in by one quiet-zone width, added to left and subtracted from
            // top, so the passed rectangle still spans `sideMm` overall.
            var result = ai.Call("drawQr(" + IllustratorBridge.JsString(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(rows)) + "," + Ui.Inv(module) + "," + Ui.Inv(leftMm + quietModules * module) + "," + Ui.Inv(topMm - quietModules * module) + ",\"QR\")");
            return Convert.ToInt32(result["rects"]);
        }
    }
}
