/*
 * Bridges the app to PDF handling. Analyze and RepairCopy each read the whole file into memory and
 * pass it to PdfDocument.Open, then to PdfAnalyzer or PdfWriter.Normalize. Describe turns a report
 * into multi-line status text. OpenCall uses Analyze only to learn a PDF's page count.
 */
using System;
using System.IO;
using System.Text;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    // PDF analiz / güvenli açış köprüsü.
    internal static class PdfTools
    {
        internal static PdfReport Analyze(string path)
        {
            return PdfAnalyzer.Analyze(PdfDocument.Open(File.ReadAllBytes(path)));
        }

        // Dosyayı açan betik çağrısını kurar; çok sayfalı PDF'te sayfa sayısını da iletir.
        internal static string OpenCall(string path)
        {
            // The page count stays out of the call unless the file is a PDF with more than one
            // page, and any analysis failure leaves it at 0, so the file still opens with a plain
            // call; three pages append ",3" after the path, one page appends nothing.
            int pages = 0;
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                try { pages = Analyze(path).PageCount; }
                catch { pages = 0; }
            }
            return "openFile(" + IllustratorBridge.JsString(path.Replace('\\', '/'))
                + (pages > 1 ? "," + pages : "") + ")";
        }

        internal static string Describe(PdfReport r)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PDF " + r.Version + " • " + r.PageCount + " sayfa • " + (string.IsNullOrWhiteSpace(r.Producer) ? "?" : r.Producer));
            sb.AppendLine("Görsel: " + r.Images + " • yumuşak maske: " + r.SoftMasks + " • saydamlık grubu: " + r.TransparencyGroups + " • spot: " + (r.SpotColors.Count == 0 ? "yok" : string.Join(", ", r.SpotColors)));
            sb.AppendLine("Yazı tipleri: " + (r.Fonts.Count == 0 ? "yok" : string.Join(", ", System.Linq.Enumerable.Select(r.Fonts,
                delegate (PdfFontInfo f) { return f.Name + (f.Missing ? " [GÖMÜLÜ DEĞİL]" : f.Type3 ? " [Type3]" : ""); }))));
            foreach (PdfIssue i in r.Issues) sb.AppendLine("• [" + i.Severity + "] " + i.Message + (string.IsNullOrWhiteSpace(i.Fix) ? "" : " → " + i.Fix));
            if (r.NeedsRepair) sb.AppendLine("Onarım önerilir (xref/sayfa ağacı/şişmiş XMP).");
            return sb.ToString().TrimEnd();
        }

        // Onarılmış kopyayı orijinalin yanına yazar, yolu döner.
        internal static string RepairCopy(string path)
        {
            string note;
            // The note from Normalize is discarded; the copy goes next to the original as its name
            // plus -onarilmis.pdf, and File.WriteAllBytes replaces any copy already there.
            byte[] fixedBytes = PdfWriter.Normalize(PdfDocument.Open(File.ReadAllBytes(path)), out note);
            string dest = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "-onarilmis.pdf");
            File.WriteAllBytes(dest, fixedBytes);
            return dest;
        }
    }
}
