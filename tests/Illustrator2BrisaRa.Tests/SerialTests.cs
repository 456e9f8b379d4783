/*
 * Seri Etiket's engines: the sheet grid, the serial and file value sources (txt, csv, xlsx), the
 * barcode font texts, the QR matrix, and the embedded spot palette.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class SerialTests
    {
        [Fact]
        public void GridFillsPagesRowByRowAndSheetBySheet()
        {
            // Six labels fit on a page (2 across, 3 down), and 10 labels are asked for.
            var g = new SheetGridSettings { LabelWidthMm = 50, LabelHeightMm = 30, GapXMm = 2, GapYMm = 2, CountX = 2, CountY = 3, TotalLabels = 10 };
            var slots = SheetGrid.Slots(g);
            // Pages = ceil(10 / 6) = 2. Width = 2×50 + 2 = 102 and height = 3×30 + 2×2 = 94. Only
            // the 10 asked-for labels get slots.
            Assert.Equal((2, 10, 102d, 94d), (g.PageCount, slots.Count, g.PageWidthMm, g.PageHeightMm));
            // Slot 1 is the second in the first row: x = 50 + 2 gap = 52.
            Assert.Equal((0, 52d, 0d), (slots[1].Page, slots[1].X, slots[1].Y));
            // Slot 2 wraps to the next row: x returns to 0 and y = 30 + 2 = 32.
            Assert.Equal((0, 0d, 32d), (slots[2].Page, slots[2].X, slots[2].Y));
            // Slot 6 is the first beyond the six per page, so it starts page 1 at (0, 0). Index
            // keeps counting across pages.
            Assert.Equal((1, 0d, 0d, 6L), (slots[6].Page, slots[6].X, slots[6].Y, slots[6].Index));
            var sheets = SheetGrid.Slots(new SheetGridSettings { LabelWidthMm = 10, LabelHeightMm = 10, CountX = 2, SheetsX = 2, SheetGapMm = 5, TotalLabels = 4 });
            // The second sheet column starts after the first sheet's width plus SheetGapMm: 0, 10,
            // then 10 + 10 + 5 = 25 and 35.
            Assert.Equal(new[] { 0d, 10, 25, 35 }, sheets.Select(s => s.X));
            // With no counts set, one label still gets one slot.
            Assert.Single(SheetGrid.Slots(new SheetGridSettings { LabelWidthMm = 50, LabelHeightMm = 30, TotalLabels = 1 }));
            // A count of zero across is refused rather than giving an empty grid.
            Assert.Throws<InvalidOperationException>(() => SheetGrid.Slots(new SheetGridSettings { LabelWidthMm = 50, LabelHeightMm = 30, CountX = 0, TotalLabels = 1 }));
        }

        [Fact]
        public void SerialSpecPadsAndHasOneColumn()
        {
            // DigitsFromFormat("000") gives 3, so numbers 1..10 are padded to three digits after
            // the prefix.
            IValueSource s = new SerialSpec { Prefix = "S-", Start = 1, End = 10, Digits = SerialSpec.DigitsFromFormat("000") };
            Assert.Equal((10L, "S-001", "S-010"), (s.Count, s.ValueAt(0), s.ValueAt(9)));
            // A serial has one column, whose value is the whole text.
            Assert.Equal(new[] { "S-001" }, s.ColumnsAt(0));
            // The suffix goes after the padded number: 5 at four digits gives "0005mm".
            Assert.Equal("0005mm", new SerialSpec { Start = 5, End = 5, Digits = 4, Suffix = "mm" }.ValueAt(0));
        }

        [Fact]
        public void EachFileKindGivesTheSameRows()
        {
            string dir = Path.Combine(Path.GetTempPath(), "i2m-tab-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string csv = Path.Combine(dir, "a.csv"), txt = Path.Combine(dir, "a.txt"), xlsx = Path.Combine(dir, "a.xlsx");
                // The CSV is semicolon-separated UTF-8 without a BOM, and one quoted field holds a
                // semicolon.
                File.WriteAllText(csv, "kod;ad\nA1;Elma\nB2;\"Armut; taze\"\nC3;Kiraz\n", new UTF8Encoding(false));
                // The text file is tab-separated in code page 1254 with CRLF endings, a blank line
                // and no final newline. The blank line must be dropped to match the other files'
                // four rows.
                File.WriteAllText(txt, "kod\tad\r\nA1\tElma\r\n\r\nB2\tArmut; taze\r\nC3\tKiraz", Encoding.GetEncoding(1254));
                // The package is built by hand: content types, package and workbook relationships,
                // a workbook and one sheet.
                using (ZipArchive zip = ZipFile.Open(xlsx, ZipArchiveMode.Create))
                {
                    Entry(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                    Entry(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    Entry(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
                    Entry(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                    string Row(int r, string a, string b) => "<row r=\"" + r + "\"><c r=\"A" + r + "\" t=\"inlineStr\"><is><t>" + a + "</t></is></c><c r=\"B" + r + "\" t=\"inlineStr\"><is><t>" + b + "</t></is></c></row>";
                    // Row 4's first cell is the number 3, not inline text, so the xlsx differs
                    // from the others there.
                    Entry(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + Row(1, "kod", "ad") + Row(2, "A1", "Elma") + Row(3, "B2", "Armut; taze") + "<row r=\"4\"><c r=\"A4\"><v>3</v></c><c r=\"B4\" t=\"inlineStr\"><is><t>Kiraz</t></is></c></row></sheetData></worksheet>");
                }
                foreach (string path in new[] { csv, txt, xlsx })
                {
                    TabularData data = TabularFileReader.Read(path);
                    Assert.Equal((4, 2), (data.Rows.Count, data.ColumnCount));
                    // Skipping the header row leaves three value rows, taken from column 0.
                    var source = new ListValueSource(data.Rows.Skip(1).ToList(), 0, 100000);
                    Assert.Equal((3L, "B2"), (source.Count, source.ValueAt(1)));
                    // ColumnsAt returns the whole row, so the semicolon inside the quoted CSV
                    // field stays part of the value.
                    Assert.Equal(new[] { "B2", "Armut; taze" }, source.ColumnsAt(1));
                }
                // The numeric cell is read as the text "3".
                Assert.Equal("3", TabularFileReader.Read(xlsx).Rows[3][0]);
                File.WriteAllText(txt, "Çiğdem\nŞule\n", Encoding.GetEncoding(1254));
                // A single-column 1254 file with no header gives one field per line, with the
                // Turkish letters kept.
                Assert.Equal(new[] { "Çiğdem", "Şule" }, TabularFileReader.Read(txt).Rows.Select(r => r.Single()));
                // The same four rows throw when 3 is passed where the loop passed 100000.
                Assert.Throws<InvalidOperationException>(() => new ListValueSource(TabularFileReader.Read(csv).Rows, 0, 3));
                File.WriteAllText(csv, "Çiğdem;x\n", new UTF8Encoding(false));
                // A UTF-8 file without a BOM is still read as UTF-8, so the Turkish letters come
                // through intact.
                Assert.Equal("Çiğdem", TabularFileReader.Read(csv).Rows[0][0]);
            }
            finally { Directory.Delete(dir, true); }
        }

        private static void Entry(ZipArchive zip, string name, string xml)
        {
            // The XML is written as UTF-8 without a BOM. Disposing the writer closes the entry's
            // stream before the next entry is created.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }

        [Fact]
        public void BarcodeTextsForEachKind()
        {
            Assert.Equal("ÍÂ%,Î", BarcodeText.Encode(BarcodeKind.Code128, "0005"));
            Assert.Equal("ÌS-001eÎ", BarcodeText.Encode(BarcodeKind.Code128, "S-001"));
            Assert.Equal("ÌAB1Ç7M'Î", BarcodeText.Encode(BarcodeKind.Code128, "AB12345"));
            Assert.Equal("ÌaÉiÈbtÎ", BarcodeText.Encode(BarcodeKind.Code128, "a\tb"));
            // Code39 upper-cases the value and wraps it in asterisks.
            Assert.Equal("*AB-1*", BarcodeText.Encode(BarcodeKind.Code39, "ab-1"));
            Assert.Equal("5JKLCDO*bcdefh+", BarcodeText.Encode(BarcodeKind.Ean13, "590123412345"));
            // Twelve digits, or thirteen with a correct check digit, give the same text.
            Assert.Equal("5JKLCDO*bcdefh+", BarcodeText.Encode(BarcodeKind.Ean13, "5901234123457"));
            // Plain text passes through unchanged and has no font, so FontFor returns null.
            Assert.Equal("Şü", BarcodeText.Encode(BarcodeKind.PlainText, "Şü"));
            Assert.Equal(("Libre Barcode 128", null), (BarcodeText.FontFor(BarcodeKind.Code128), BarcodeText.FontFor(BarcodeKind.PlainText)));
            // Letters outside a kind's character set throw. So do a wrong EAN check digit and
            // non-digits in EAN.
            Assert.Throws<InvalidOperationException>(() => BarcodeText.Encode(BarcodeKind.Code128, "Şule"));
            Assert.Throws<InvalidOperationException>(() => BarcodeText.Encode(BarcodeKind.Code39, "a_b"));
            Assert.Throws<InvalidOperationException>(() => BarcodeText.Encode(BarcodeKind.Ean13, "5901234123450"));
            Assert.Throws<InvalidOperationException>(() => BarcodeText.Encode(BarcodeKind.Ean13, "S-001"));
        }

        [Fact]
        public void QrMatrixHasTheSmallestVersion()
        {
            // The smallest version that holds the text is chosen: 25 modules is version 2, since
            // each version adds 4 to version 1's 21.
            Assert.Equal(25, QrEncoder.Encode("https://brisara.tr/qr-test", QrEcc.Medium).GetLength(0));
            Assert.Equal(21, QrEncoder.Encode("Q01", QrEcc.High).GetLength(1));
            // 3000 characters exceed what any version holds at High, so Encode throws.
            Assert.Throws<InvalidOperationException>(() => QrEncoder.Encode(new string('x', 3000), QrEcc.High));
        }

        [Fact]
        public void SpotPaletteReadsTheEmbeddedColours()
        {
            // The palette comes from an embedded resource. Its first entry is NO_CLEAR, and
            // White's c value is 15 to six places.
            var palette = SpotPalette.Load();
            Assert.True(palette.Count >= 5);
            Assert.Equal("NO_CLEAR", palette[0]["name"]);
            var white = palette.Single(p => (string)p["name"] == "White");
            Assert.Equal(15d, (double)white["c"], 6);
            Assert.Contains("\"name\":\"White\"", SpotPalette.Json());
        }
    }
}
