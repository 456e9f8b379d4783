/*
 * Builds a case-insensitive dictionary of formula variables that always contains giris, doviz and
 * kdv. Selection, cut-length and page values are added only when their source keys exist in the
 * measurement map. Number reads any map value as a decimal, treating a missing or null value as
 * zero. Uses checks case-insensitively whether a formula contains a key as a substring.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Illustrator2BrisaRa.App;

internal static class CalculatorKeys
{
    internal static Dictionary<string, decimal> Build(Dictionary<string, object> metrics, decimal giris, decimal doviz, decimal kdv)
    {
        Dictionary<string, decimal> values = new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["giris"] = giris,
            ["doviz"] = doviz,
            ["kdv"] = kdv
        };
        // The selection variables appear only when count is positive; otherwise formulas that
        // reference them find no entry.
        if (Number(metrics, "count") > 0)
        {
            decimal length = Number(metrics, "lengthMm");
            // The area is made absolute and then divided for centimetres: 250 mm of length gives
            // 25 cm, and 1500 mm² gives 15 cm².
            decimal area = System.Math.Abs(Number(metrics, "areaMm2"));
            values["seciliobjeen_mm"] = Number(metrics, "widthMm");
            values["seciliobjeboy_mm"] = Number(metrics, "heightMm");
            values["seciliobjeuzunluk_mm"] = length;
            values["seciliobjeuzunluk_cm"] = length / 10m;
            values["seciliobjealan_mm2"] = area;
            values["seciliobjealan_cm2"] = area / 100m;
            values["seciliobjeadedi"] = Number(metrics, "count");
            values["seciliObjeEnBoyAlan"] = Number(metrics, "boundingAreaMm2");
            if (metrics.ContainsKey("trueAreaMm2")) values["seciliObjeGercekAlan"] = Number(metrics, "trueAreaMm2");
        }
        if (metrics.ContainsKey("cutLengthMm")) values["seciliObjeToplamKesim"] = Number(metrics, "cutLengthMm");
        if (metrics.ContainsKey("artboardWidthMm"))
        {
            values["sayfaen_mm"] = Number(metrics, "artboardWidthMm");
            // The height is read without a presence check, so it is 0 if only the width exists.
            values["sayfaboy_mm"] = Number(metrics, "artboardHeightMm");
        }
        return values;
    }

    /// <summary>
    /// Invariant culture makes the string "12.5" convert the same everywhere; a non-numeric string
    /// throws.
    /// </summary>
    internal static decimal Number(Dictionary<string, object> map, string key) =>
        map.TryGetValue(key, out object value) && value != null ? System.Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// This is a substring match, so "kdv" also matches inside any longer name containing it.
    /// </summary>
    internal static bool Uses(string formula, string key) =>
        formula != null && formula.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0;
}
