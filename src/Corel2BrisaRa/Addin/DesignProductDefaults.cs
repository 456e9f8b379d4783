/*
 * Defaults taken from a design when it becomes a product or a print file: the parts of the print
 * PDF's file name, sizes rounded for the product form, the preferred VAT entry, and the value a
 * size attribute gets from the measured width and height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Corel2BrisaRa.Addin
{
    internal static class DesignProductDefaults
    {
        /// <summary>
        /// The first word of the company, the product name up to its first digit (edge separators
        /// trimmed) and the code: ("ORNEK TASARIM AJANSI", "Hyundai 14 x 14 mm", "BMV01") gives
        /// "ORNEK", "Hyundai", "BMV01". The caller cleans and drops blank parts.
        /// </summary>
        public static IEnumerable<string> PrintFileNameParts(string customer, string product, string code)
        {
            string company = (customer ?? "").Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            string name = product ?? "";
            int digit = name.IndexOfAny("0123456789".ToCharArray());
            if (digit >= 0) name = name.Substring(0, digit);
            return new[] { company, name.Trim().Trim('-', '_', ',', '.').Trim(), (code ?? "").Trim() };
        }

        /// <summary>Millimetres to two decimals (50.004 gives 50); a non-finite value gives 0.</summary>
        public static decimal RoundMm(double mm)
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm)) return 0m;
            return Math.Round((decimal)mm, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>The entry for the standard 20 % VAT ("%20", "KDV %20", "20"), or -1.</summary>
        public static int PreferredTaxIndex(IList<string> taxNames)
        {
            for (int i = 0; i < taxNames.Count; i++)
                if (Regex.IsMatch(taxNames[i] ?? "", @"(?<![\d.,])20(?![\d]|[.,]\d*[1-9])")) return i;
            return -1;
        }

        /// <summary>
        /// No attribute has a known preferred option, so -1: the form then selects the options the
        /// server marks as default (a single-select list its first default, through SelectedItem;
        /// a multi-select list all of them), and a single-select list with no default its first
        /// option.
        /// </summary>
        public static int PreferredOptionIndex(string attributeName, IList<string> optionNames)
        {
            return -1;
        }

        private static readonly string[] WidthWords = { "width", "en", "eni", "genislik", "genisligi" };
        private static readonly string[] HeightWords = { "height", "boy", "boyu", "yukseklik", "yuksekligi" };
        private static readonly string[] SizeWords = { "size", "dimension", "dimensions", "ebat", "ebati", "ebatlar", "olcu", "olcusu", "olculer", "boyut", "boyutu", "boyutlar" };

        /// <summary>
        /// The text a size attribute takes from the design: a width attribute gets the width, a
        /// height attribute the height, and a size attribute (or one naming both) "W x H", each as
        /// the size boxes show it (at most one decimal). Any other attribute gives null.
        /// </summary>
        public static string DimensionValue(string systemName, string name, decimal widthMm, decimal heightMm)
        {
            var words = new HashSet<string>(Words(systemName).Concat(Words(name)));
            bool width = WidthWords.Any(words.Contains), height = HeightWords.Any(words.Contains);
            string w = widthMm.ToString("0.#", CultureInfo.CurrentCulture), h = heightMm.ToString("0.#", CultureInfo.CurrentCulture);
            if (SizeWords.Any(words.Contains) || (width && height)) return w + " x " + h;
            return width ? w : height ? h : null;
        }

        /// <summary>Lower-case ASCII words of a name: "GenişlikMm" gives "genislik", "mm".</summary>
        private static IEnumerable<string> Words(string text)
        {
            text = Regex.Replace(text ?? "", "([a-zçğıöşü])([A-ZÇĞİÖŞÜ])", "$1 $2");
            var ascii = new string(text.Select(c => "ıİIşŞğĞüÜöÖçÇ".IndexOf(c) is int k && k >= 0 ? "iiissgguuoocc"[k] : c).ToArray());
            return Regex.Split(ascii.ToLowerInvariant(), "[^a-z]+").Where(x => x.Length > 0);
        }
    }
}
