/*
 * PDF reading, analysis and repair for PdfTools. PdfDocument keeps the file's bytes and the PdfPig
 * document parsed from them (PdfPig's lenient parser rebuilds a broken xref by scanning the file).
 * PdfAnalyzer walks every object reachable from the catalog and fills a PdfReport: pages, fonts and
 * whether they are embedded, images, soft masks, transparency groups, spot colours, and the faults
 * that call for a repaired copy (xref, page tree, bloated XMP). PdfWriter.Normalize rewrites the
 * pages into a fresh file with a classic xref, leaving out unreachable objects and the catalog's
 * XMP packet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace Corel2BrisaRa.Addin
{
    /// <summary>A parsed PDF file: its raw bytes and the PdfPig document read from them.</summary>
    internal sealed class PdfDocument
    {
        internal byte[] Bytes { get; private set; }
        internal PigDocument Pig { get; private set; }

        /// <summary>Throws when the bytes are not a PDF (no header, no objects).</summary>
        public static PdfDocument Open(byte[] bytes)
        {
            return new PdfDocument { Bytes = bytes, Pig = PigDocument.Open(bytes, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true }) };
        }

        /// <summary>The object a token stands for: references are followed; a dangling one gives null.</summary>
        internal IToken Resolve(IToken token)
        {
            if (!(token is IndirectReferenceToken r)) return token;
            try { return Pig.Structure.GetObject(r.Data)?.Data; }
            catch { return null; }
        }

        internal IToken Get(DictionaryToken d, string key)
        {
            return d != null && d.Data.TryGetValue(key, out IToken t) ? Resolve(t) : null;
        }

        internal string Name(DictionaryToken d, string key) { return (Get(d, key) as NameToken)?.Data; }
    }

    internal sealed class PdfFontInfo
    {
        public string Name { get; set; }
        /// <summary>Not embedded: the descriptor has no FontFile, FontFile2 or FontFile3 (never set for Type3).</summary>
        public bool Missing { get; set; }
        public bool Type3 { get; set; }
    }

    internal sealed class PdfIssue
    {
        /// <summary>"Hata", "Uyarı" or "Bilgi".</summary>
        public string Severity { get; set; }
        public string Message { get; set; }
        public string Fix { get; set; }
    }

    internal sealed class PdfReport
    {
        public string Version { get; set; }
        public int PageCount { get; set; }
        public string Producer { get; set; }
        public int Images { get; set; }
        public int SoftMasks { get; set; }
        public int TransparencyGroups { get; set; }
        public List<string> SpotColors { get; } = new List<string>();
        public List<PdfFontInfo> Fonts { get; } = new List<PdfFontInfo>();
        public List<PdfIssue> Issues { get; } = new List<PdfIssue>();
        /// <summary>A broken xref, a page tree whose /Count disagrees with its pages, or a bloated XMP packet.</summary>
        public bool NeedsRepair { get; set; }
    }

    internal static class PdfAnalyzer
    {
        /// <summary>An XMP packet above this size counts as bloated (Illustrator's history can grow it to megabytes).</summary>
        internal const int XmpLimit = 1024 * 1024;

        public static PdfReport Analyze(PdfDocument doc)
        {
            PigDocument pig = doc.Pig;
            DictionaryToken catalog = pig.Structure.Catalog.CatalogDictionary;
            PdfReport r = new PdfReport { Version = pig.Version.ToString("0.0", CultureInfo.InvariantCulture), Producer = pig.Information.Producer };

            IToken pagesRoot = doc.Get(catalog, "Pages");
            r.PageCount = CountPages(doc, pagesRoot, new HashSet<IndirectReference>(), 0);
            NumericToken count = doc.Get(pagesRoot as DictionaryToken, "Count") as NumericToken;
            if (count == null || count.Int != r.PageCount)
                Add(r, true, "Hata", "Sayfa ağacı tutarsız: /Count " + (count == null ? "yok" : count.Int.ToString(CultureInfo.InvariantCulture)) + ", bulunan sayfa " + r.PageCount, "Onarılmış kopya oluşturun.");
            if (!XrefIntact(doc.Bytes))
                Add(r, true, "Hata", "Çapraz başvuru tablosu (xref) bozuk; dosya taranarak okundu.", "Onarılmış kopya oluşturun.");
            if (doc.Get(catalog, "Metadata") is StreamToken xmp && xmp.Data.Length > XmpLimit)
                Add(r, true, "Uyarı", "XMP metadata şişmiş (" + (xmp.Data.Length / 1024) + " KB).", "Onarılmış kopya XMP'yi atar.");

            Walk(doc, catalog, r);

            foreach (PdfFontInfo f in r.Fonts)
            {
                if (f.Missing) Add(r, false, "Hata", "Yazı tipi gömülü değil: " + f.Name, "Metni anahatlara çevirin (Create Outlines) veya yazı tipini gömerek yeniden dışa aktarın.");
                else if (f.Type3) Add(r, false, "Uyarı", "Type3 yazı tipi: " + f.Name, "RIP'te sorun çıkarabilir; metni anahatlara çevirin.");
            }
            if (r.TransparencyGroups > 0 || r.SoftMasks > 0)
                Add(r, false, "Uyarı", "Saydamlık var (" + r.TransparencyGroups + " grup, " + r.SoftMasks + " yumuşak maske).", "RIP için saydamlığı düzleştirin (Flatten Transparency) veya PDF/X-1a ile aktarın.");
            return r;
        }

        private static void Add(PdfReport r, bool repair, string severity, string message, string fix)
        {
            r.Issues.Add(new PdfIssue { Severity = severity, Message = message, Fix = fix });
            r.NeedsRepair |= repair;
        }

        /// <summary>Counts the leaves of the page tree; a node seen twice (a cycle) or nested past 64 levels adds nothing.</summary>
        private static int CountPages(PdfDocument doc, IToken node, HashSet<IndirectReference> seen, int depth)
        {
            DictionaryToken d = node as DictionaryToken;
            if (d == null || depth > 64) return 0;
            if (!(doc.Get(d, "Kids") is ArrayToken kids)) return doc.Name(d, "Type") == "Pages" ? 0 : 1;
            int n = 0;
            foreach (IToken kid in kids.Data)
            {
                if (kid is IndirectReferenceToken k && !seen.Add(k.Data)) continue;
                n += CountPages(doc, doc.Resolve(kid), seen, depth + 1);
            }
            return n;
        }

        /// <summary>
        /// True when startxref points at an "xref" table or an xref-stream object, and, for a table,
        /// its first used entry points at an "N G obj" header. Shifted offsets fail both.
        /// </summary>
        internal static bool XrefIntact(byte[] bytes)
        {
            int tailStart = Math.Max(0, bytes.Length - 2048);
            string tail = Encoding.ASCII.GetString(bytes, tailStart, bytes.Length - tailStart);
            Match start = Regex.Matches(tail, @"startxref\s+(\d+)").Cast<Match>().LastOrDefault();
            if (start == null || !long.TryParse(start.Groups[1].Value, out long at) || at >= bytes.Length) return false;
            string head = Encoding.ASCII.GetString(bytes, (int)at, (int)Math.Min(400, bytes.Length - at)).TrimStart();
            if (Regex.IsMatch(head, @"^\d+\s+\d+\s+obj")) return true;
            if (!head.StartsWith("xref")) return false;
            Match entry = Regex.Match(head, @"(\d{10}) \d{5} n");
            if (!entry.Success) return true;
            long obj = long.Parse(entry.Groups[1].Value, CultureInfo.InvariantCulture);
            return obj < bytes.Length && Regex.IsMatch(Encoding.ASCII.GetString(bytes, (int)obj, (int)Math.Min(40, bytes.Length - obj)).TrimStart(), @"^\d+\s+\d+\s+obj");
        }

        /// <summary>Visits every object reachable from the catalog once (without climbing /Parent) and tallies what it finds.</summary>
        private static void Walk(PdfDocument doc, DictionaryToken catalog, PdfReport r)
        {
            var seen = new HashSet<IndirectReference>();
            var images = new HashSet<IndirectReference>();
            var masks = new HashSet<IndirectReference>();
            var todo = new Stack<IToken>();
            todo.Push(catalog);
            while (todo.Count > 0)
            {
                IToken t = todo.Pop();
                IndirectReference? at = null;
                if (t is IndirectReferenceToken reference)
                {
                    if (!seen.Add(reference.Data)) continue;
                    at = reference.Data;
                    t = doc.Resolve(t);
                }
                if (t is StreamToken s) t = s.StreamDictionary;
                if (t is ArrayToken a)
                {
                    SpotNames(doc, a, r.SpotColors);
                    foreach (IToken item in a.Data) todo.Push(item);
                }
                else if (t is DictionaryToken d)
                {
                    string subtype = doc.Name(d, "Subtype");
                    d.Data.TryGetValue("SMask", out IToken smask);
                    if (subtype == "Image")
                    {
                        if (at != null) images.Add(at.Value);
                        if (smask is IndirectReferenceToken m) masks.Add(m.Data);
                    }
                    else if (smask != null && !(doc.Resolve(smask) is NameToken)) r.SoftMasks++;
                    if (doc.Name(d, "S") == "Transparency") r.TransparencyGroups++;
                    if (doc.Name(d, "Type") == "Font" && subtype != "Type0") AddFont(doc, d, subtype, r.Fonts);
                    foreach (KeyValuePair<string, IToken> kv in d.Data)
                        if (kv.Key != "Parent") todo.Push(kv.Value);
                }
            }
            // An image's soft mask is an image object too; it counts as a mask, not as an image.
            r.Images = images.Count(i => !masks.Contains(i));
            r.SoftMasks += masks.Count;
        }

        private static void AddFont(PdfDocument doc, DictionaryToken d, string subtype, List<PdfFontInfo> fonts)
        {
            bool type3 = subtype == "Type3";
            string name = doc.Name(d, "BaseFont") ?? doc.Name(d, "Name") ?? (type3 ? "Type3" : "?");
            // A subset font's name starts with six capitals and a plus sign (ABCDEF+Arial).
            if (name.Length > 7 && name[6] == '+' && name.Take(6).All(c => c >= 'A' && c <= 'Z')) name = name.Substring(7);
            DictionaryToken descriptor = doc.Get(d, "FontDescriptor") as DictionaryToken;
            bool missing = !type3 && (descriptor == null || !new[] { "FontFile", "FontFile2", "FontFile3" }.Any(descriptor.Data.ContainsKey));
            PdfFontInfo known = fonts.FirstOrDefault(f => f.Name == name);
            if (known == null) fonts.Add(new PdfFontInfo { Name = name, Missing = missing, Type3 = type3 });
            else known.Missing |= missing;
        }

        /// <summary>
        /// Colourant names of a [/Separation name ...] or [/DeviceN [names] ...] colour space, All
        /// and None left out, and a DeviceN's process colourants (Cyan, Magenta, Yellow, Black).
        /// </summary>
        private static void SpotNames(PdfDocument doc, ArrayToken a, List<string> spots)
        {
            if (a.Data.Count < 2 || !(a.Data[0] is NameToken kind)) return;
            var process = new[] { "Cyan", "Magenta", "Yellow", "Black" };
            IEnumerable<IToken> names = kind.Data == "Separation" ? new[] { a.Data[1] }
                : kind.Data == "DeviceN" && doc.Resolve(a.Data[1]) is ArrayToken list
                    ? list.Data.Where(n => !(doc.Resolve(n) is NameToken c && process.Contains(c.Data))) : Enumerable.Empty<IToken>();
            foreach (IToken n in names)
                if (doc.Resolve(n) is NameToken spot && spot.Data != "All" && spot.Data != "None" && !spots.Contains(spot.Data)) spots.Add(spot.Data);
        }
    }

    internal static class PdfWriter
    {
        /// <summary>
        /// Copies every page (with its resources) into a new file with a classic xref. Objects no
        /// page reaches and the catalog's XMP are left behind. Throws when the file has no page.
        /// </summary>
        public static byte[] Normalize(PdfDocument doc, out string note)
        {
            int pages = doc.Pig.NumberOfPages;
            if (pages == 0) throw new InvalidOperationException("PDF'te sayfa bulunamadı; onarılacak içerik yok.");
            using (PdfDocumentBuilder builder = new PdfDocumentBuilder())
            {
                for (int i = 1; i <= pages; i++) builder.AddPage(doc.Pig, i);
                byte[] result = builder.Build();
                note = pages + " sayfa yeni bir dosyaya yazıldı (xref yeniden kuruldu; ulaşılmayan nesneler ve belge XMP'si atıldı). "
                    + (doc.Bytes.Length / 1024) + " KB → " + (result.Length / 1024) + " KB";
                return result;
            }
        }
    }
}
