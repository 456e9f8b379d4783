/*
 * PDF analysis, the repaired copy and the open call, through PdfTools, and the print PDF's file name, on PDFs the tests write:
 * one from PdfPig's builder and one written by hand with spot colours, transparency, an embedded
 * font, a wrong page count and shifted xref offsets.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class PdfTests
    {
        /// <summary>
        /// Puts each file in its own new folder under the temp path, named with a GUID in "N" form
        /// (32 hex digits, no hyphens), so tests that reuse a name such as "bozuk.pdf" never share
        /// a file; it returns the full path.
        /// </summary>
        private static string Write(string name, byte[] bytes)
        {
            string dir = Path.Combine(Path.GetTempPath(), "i2m-pdftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            return Path.Combine(dir, name);
        }

        /// <summary>n pages of text in Helvetica, a standard font, so it is not embedded.</summary>
        private static byte[] Pages(int n)
        {
            using (var b = new PdfDocumentBuilder())
            {
                var font = b.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
                // Each page is 200×200 points with one line "Sayfa i" at (20, 100), so Pages(3)
                // gives the three pages that the Analyze and OpenCall tests count.
                for (int i = 0; i < n; i++) b.AddPage(200, 200).AddText("Sayfa " + i, 12, new UglyToad.PdfPig.Core.PdfPoint(20, 100), font);
                return b.Build();
            }
        }

        /// <summary>Objects 1..n with an xref that is right before the junk goes in after the header.</summary>
        private static byte[] Raw(string junk, params string[] objects)
        {
            // The header "%PDF-1.6\n" is nine characters long, which is why Raw inserts the junk
            // at index 9, right after it.
            var sb = new StringBuilder("%PDF-1.6\n");
            // Each offset is the builder's length just before "k 0 obj" is appended. Because the
            // text is ASCII, that length is also its byte position. Objects are numbered from 1 in
            // argument order.
            var offsets = objects.Select((o, i) => { int at = sb.Length; sb.Append(i + 1).Append(" 0 obj\n").Append(o).Append("\nendobj\n"); return at; }).ToList();
            int xref = sb.Length;
            // The subsection starts at object 0 and has n+1 entries: entry 0 is the free-list head
            // with generation 65535, then one in-use entry per object.
            sb.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            // "D10" pads every offset to the ten digits an xref row needs; the first object, at
            // offset 9, becomes 0000000009.
            foreach (int at in offsets) sb.Append(at.ToString("D10")).Append(" 00000 n \n");
            // The trailer names object 1 as /Root, so the first string passed to Raw must be the
            // catalog.
            sb.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // Inserting after the header moves every object, and startxref's target, forward by
            // the junk's length. With "%kaydirma\n" that is 10 bytes, so every recorded offset
            // then points 10 bytes too early.
            return Encoding.ASCII.GetBytes(sb.ToString().Insert(9, junk));
        }

        [Fact]
        public void AnalyzeCountsPagesAndReportsAnUnembeddedFont()
        {
            // The name contains a space, which Analyze must take as it stands.
            string pdf = Write("uc sayfa.pdf", Pages(3));
            PdfReport r = PdfTools.Analyze(pdf);
            Assert.Equal(3, r.PageCount);
            Assert.Equal("Helvetica", Assert.Single(r.Fonts).Name);
            Assert.False(r.NeedsRepair);
            string text = PdfTools.Describe(r);
            // The builder's file is read as version 1.7 and the report names PdfPig as its
            // producer.
            Assert.StartsWith("PDF 1.7 • 3 sayfa • PdfPig", text);
            Assert.Contains("Helvetica [GÖMÜLÜ DEĞİL]", text);
            Assert.Contains("• [Hata] Yazı tipi gömülü değil: Helvetica →", text);
        }

        [Fact]
        public void BrokenFileIsDiagnosedAndItsRepairedCopyReadsClean()
        {
            // Pages claims /Count 2 but lists one kid. The page holds a Separation and a DeviceN
            // space that share tint function 5, a luminosity soft mask whose group is form 6, and
            // a TrueType font whose descriptor points to a FontFile2.
            string pdf = Write("bozuk.pdf", Raw("%kaydirma\n",
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 100] /Contents 4 0 R /Group << /S /Transparency >> /Resources << "
                    + "/ColorSpace << /CS0 [/Separation /CutContour /DeviceCMYK 5 0 R] /CS1 [/DeviceN [/Cyan /Promoter] /DeviceCMYK 5 0 R] >> /ExtGState << /G0 << /SMask << /S /Luminosity /G 6 0 R >> >> >> "
                    + "/Font << /F1 7 0 R >> >> >>",
                "<< /Length 26 >>\nstream\n/CS0 cs 1 scn 0 0 9 9 re f\nendstream",
                "<< /FunctionType 2 /Domain [0 1] /C0 [0 0 0 0] /C1 [0 1 0 0] /N 1 >>",
                "<< /Type /XObject /Subtype /Form /BBox [0 0 1 1] /Group << /S /Transparency /CS /DeviceGray >> /Length 0 >>\nstream\n\nendstream",
                "<< /Type /Font /Subtype /TrueType /BaseFont /ABCDEF+Arial /FontDescriptor 8 0 R >>",
                "<< /Type /FontDescriptor /FontName /ABCDEF+Arial /FontFile2 9 0 R >>",
                "<< /Length 0 >>\nstream\n\nendstream"));
            PdfReport r = PdfTools.Analyze(pdf);
            // The page count follows the single Kids entry, not the stated /Count.
            Assert.Equal(1, r.PageCount);
            // A DeviceN's process colourant (Cyan) is no spot colour.
            Assert.Equal(new[] { "CutContour", "Promoter" }, r.SpotColors.OrderBy(s => s));
            // The two groups are the page's own /Group and the soft-mask form's /Group.
            Assert.Equal(2, r.TransparencyGroups);
            Assert.Equal(1, r.SoftMasks);
            PdfFontInfo font = Assert.Single(r.Fonts);
            // The six-letter subset prefix and "+" are stripped from the name. The FontFile2 entry
            // marks the font as embedded.
            Assert.True(font.Name == "Arial" && !font.Missing && !font.Type3);
            Assert.True(r.NeedsRepair);
            // Both the shifted xref offsets and the page-count mismatch must show up among the
            // issues.
            Assert.Contains(r.Issues, i => i.Message.Contains("xref"));
            Assert.Contains(r.Issues, i => i.Message.Contains("/Count 2"));

            string copy = PdfTools.RepairCopy(pdf);
            // The copy is written beside the source, with "-onarilmis" added to the file's stem.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(pdf), "bozuk-onarilmis.pdf"), copy);
            PdfReport fixedReport = PdfTools.Analyze(copy);
            Assert.Equal(1, fixedReport.PageCount);
            // Describe's text is the assert message, so a failure shows the issues that are left.
            Assert.False(fixedReport.NeedsRepair, PdfTools.Describe(fixedReport));
            Assert.Equal(new[] { "CutContour", "Promoter" }, fixedReport.SpotColors.OrderBy(s => s));
        }

        [Fact]
        public void OpenCallPassesThePageCountOnlyForSeveralPages()
        {
            string one = Write("tek.pdf", Pages(1)), three = Write("cok.pdf", Pages(3)), bad = Write("bozuk.pdf", Encoding.ASCII.GetBytes("PDF degil"));
            // With one page, the call holds only the path as a quoted JS string.
            Assert.Equal("openFile(" + IllustratorBridge.JsString(one) + ")", PdfTools.OpenCall(one));
            // The page count is added as a second argument only when there is more than one page.
            Assert.Equal("openFile(" + IllustratorBridge.JsString(three) + ",3)", PdfTools.OpenCall(three));
            Assert.ThrowsAny<Exception>(() => PdfTools.Analyze(bad));
            // A file that Analyze cannot read still gives a call, with the path alone.
            Assert.Equal("openFile(" + IllustratorBridge.JsString(bad) + ")", PdfTools.OpenCall(bad));
        }

        [Fact]
        public void PrintFileNameTakesCompanyWordProductStemCodeAndQuantity()
        {
            // The first word of the company is kept. The product text is cut before the size part,
            // and the code and quantity follow. The quantity is followed by "_Adet".
            Assert.Equal("ORNEK_Hyundai_BMV01_250_Adet", PdfExportDialog.PrintFileName("ORNEK TASARIM AJANSI", "Hyundai 14 x 14 mm ebatında", "BMV01", "250"));
            // Padding is trimmed. A null code and a blank quantity drop those parts and the
            // "_Adet" word. "Ş" comes back as "S" while "ı" stays.
            Assert.Equal("Acme_Kartvizit Sık", PdfExportDialog.PrintFileName(" Acme ", "Kartvizit Şık", null, " "));
        }
    }
}
