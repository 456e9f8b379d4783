// Seri Numara ve QR Oluşturucu: şablon etiketindeki #, @ ve $ yer tutucularını
// doldurup tabaka düzeninde artboard'lara çoğaltır.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;
using Microsoft.Win32;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// Made adds up the "made" count from every placement call. Pages is the page count the page
    /// call reported. MissingFont keeps the last non-null font name that a placement call returned.
    /// </summary>
    internal sealed class SerialResult { public int Made, Pages; public string MissingFont; }

    /// <summary>
    /// Runs one generation in a fixed order: size the grid, have the host create pages, then place
    /// the labels chunk by chunk. Each step needs the output of the step before it.
    /// </summary>
    internal static class SerialRunner
    {
        /// <summary>
        /// Slots sent per placement call. For example, 150 slots become calls of 60, 60 and 30,
        /// with a status update after each call.
        /// </summary>
        internal const int ChunkSize = 60;

        internal static async Task<SerialResult> RunAsync(IllustratorBridge ai, IValueSource source, SheetGridSettings grid, BarcodeKind kind, QrEcc ecc, int quiet, bool hasTemplate, Action<string> status)
        {
            // TotalLabels must be set before Slots is called, because the slot list is built from
            // the grid. The long Count is clamped so the cast to int cannot overflow.
            grid.TotalLabels = (int)Math.Min(source.Count, int.MaxValue);
            List<SheetSlot> slots = SheetGrid.Slots(grid);
            if (slots.Count == 0) throw new InvalidOperationException("Üretilecek etiket yok.");
            // İlk ve son değeri şimdi encode et: geçersiz değer en erken burada patlasın.
            BarcodeText.Encode(kind, source.ValueAt(0));
            BarcodeText.Encode(kind, source.ValueAt(source.Count - 1));

            status("Sayfalar hazırlanıyor…");
            // The reply must contain a "pages" list whose entries each have "left" and "top". Page
            // dimensions go through Ui.Inv before they are joined into the call text.
            Dictionary<string, object> pagesInfo = ai.Call("serialPages(" + grid.PageCount + "," + Ui.Inv(grid.PageWidthMm) + "," + Ui.Inv(grid.PageHeightMm) + ",20)");
            // Each page becomes a [left, top] pair. The Page index of every slot is later used to
            // index this list, so the reply needs at least as many pages as the highest index
            // used.
            List<double[]> pages = ((System.Collections.IEnumerable)pagesInfo["pages"]).Cast<Dictionary<string, object>>().Select(p => new[] { Convert.ToDouble(p["left"], CultureInfo.InvariantCulture), Convert.ToDouble(p["top"], CultureInfo.InvariantCulture) }).ToList();

            // The font is chosen once per run, because it depends only on kind.
            string font = BarcodeText.FontFor(kind);
            // The length limit is raised so that a chunk of 60 entries, each carrying QR rows, is
            // not rejected by the serializer's default maximum.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The QR code gets a square whose side is the shorter label side. For example, a 50 ×
            // 30 mm label gives a 30 mm QR code.
            double qrSide = Math.Min(grid.LabelWidthMm, grid.LabelHeightMm);
            SerialResult totals = new SerialResult { Pages = pages.Count };

            for (int offset = 0; offset < slots.Count; offset += ChunkSize)
            {
                List<SheetSlot> chunk = slots.Skip(offset).Take(ChunkSize).ToList();
                // Encoding runs on a thread pool thread. Because the await resumes on the captured
                // context, each ai.Call still runs on the context that started the run.
                List<Dictionary<string, object>> items = await Task.Run(() => chunk.Select(slot =>
                {
                    string value = source.ValueAt(slot.Index);
                    // x adds slot.X to the page's left edge, and y subtracts slot.Y from the
                    // page's top. For example, a page at left 0, top 100 and a slot at 52, 32 give
                    // x 52 and y 68.
                    Dictionary<string, object> entry = new Dictionary<string, object>
                    {
                        { "x", pages[slot.Page][0] + slot.X },
                        { "y", pages[slot.Page][1] - slot.Y },
                        { "value", value },
                        { "encoded", BarcodeText.Encode(kind, value) },
                        { "font", font },
                        { "cols", source.ColumnsAt(slot.Index) } // {N} yer tutucuları dosyanın sütunlarından
                    };
                    // A QR matrix is built for every label, even when no template is set or the
                    // barcode kind is None. It uses the raw value, not the encoded text.
                    bool[,] matrix = QrEncoder.Encode(value, ecc);
                    int size = matrix.GetLength(0);
                    // Each matrix row becomes a string of '1' and '0'. For example, a 21-module
                    // code gives 21 strings of 21 characters each.
                    entry["qr"] = Enumerable.Range(0, size)
                        .Select(r => new string(Enumerable.Range(0, size).Select(c => matrix[r, c] ? '1' : '0').ToArray())).ToList();
                    return entry;
                }).ToList());
                // The whole chunk is serialized into one JSON string and wrapped by JsString so it
                // can pass as a single argument in the call text.
                Dictionary<string, object> result = ai.Call("serialPlace(" + IllustratorBridge.JsString(serializer.Serialize(items)) + "," + quiet + "," + Ui.Inv(qrSide) + ",\"Seri\")");
                // The total is whatever the host reports, so it can be lower than the number of
                // slots sent.
                totals.Made += Convert.ToInt32(result["made"]);
                // A later chunk's missing font name overwrites an earlier one. A null reply leaves
                // the earlier name in place.
                if (result["missingFont"] != null) totals.MissingFont = Convert.ToString(result["missingFont"]);
                status("Üretiliyor: " + totals.Made + " / " + slots.Count);
            }
            return totals;
        }
    }

    // Seri Etiket sekmesi: şablon + değerler + dizilim ayrı bir pencerede açılır.
    internal sealed class SerialTab : FeatureTab
    {
        internal override string Title { get { return "Seri Etiket"; } }
        internal override int Order { get { return 75; } }

        /// <summary>
        /// BuildContent is handed over as a delegate instead of being called here.
        /// </summary>
        internal override UIElement Build(HostContext ctx)
        {
            return Modal.Launcher(ctx, "Seri Etiket", "Seri Etiketi Aç",
                "Şablon etiketindeki # (barkod yazı tipi), @ (düz seri no) ve $ (QR) yer tutucularını doldurup tabaka düzeninde çoğaltır.",
                640, 640, () => BuildContent(ctx));
        }

        /// <summary>
        /// All controls and the hasTemplate flag are locals captured by the handlers below. Each
        /// call therefore makes its own independent set of controls and state.
        /// </summary>
        private UIElement BuildContent(HostContext ctx)
        {
            RadioButton serial = new RadioButton { Content = "Seri numara", IsChecked = true, Margin = new Thickness(0, 2, 12, 0) };
            RadioButton fromFile = new RadioButton { Content = "Dosyadan (TXT / CSV / XLSX)", Margin = new Thickness(0, 2, 12, 0) };
            TextBox prefix = Ui.Box("", 70);
            TextBox start = Ui.Box("1", 70), end = Ui.Box("100", 70), format = Ui.Box("000000", 70), suffix = Ui.Box("", 70);
            TextBox filePath = Ui.Box("", 230);
            TextBox column = Ui.Box("1", 40);
            CheckBox skipHeader = new CheckBox { Content = "İlk satır başlık", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            Button browse = Ui.Btn("Dosya Seç…", delegate
            {
                OpenFileDialog dialog = new OpenFileDialog { Filter = "Tablo (*.txt;*.csv;*.xlsx)|*.txt;*.csv;*.xlsx" };
                if (dialog.ShowDialog(ctx.Owner) == true) { filePath.Text = dialog.FileName; fromFile.IsChecked = true; }
            });

            ComboBox kind = new ComboBox { ItemsSource = new[] { "Yok (düz değer)", "Code 128", "Code 39", "EAN-13" }, SelectedIndex = 1, Width = 120 };
            ComboBox ecc = new ComboBox { ItemsSource = new[] { "L", "M", "Q", "H" }, SelectedIndex = 1, Width = 50 };
            TextBox quiet = Ui.Box("0", 40);

            TextBox labelW = Ui.Box("50", 70), labelH = Ui.Box("30", 70), gapX = Ui.Box("2", 70), gapY = Ui.Box("2", 70);
            TextBox countX = Ui.Box("4", 50), countY = Ui.Box("10", 50), sheetsX = Ui.Box("1", 50), sheetsY = Ui.Box("1", 50);

            TextBlock templateInfo = new TextBlock { Text = "Şablon: yok (yalnız QR üretilir)", Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
            TextBlock info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            // Only the choose and clear handlers change this flag, and each does so only after its
            // host call returns. The generate handler just reads it.
            bool hasTemplate = false;

            // Runs when generate is pressed, so it reads the text boxes as they are at that
            // moment. It returns either the file's rows or a serial specification.
            Func<IValueSource> readSource = delegate
            {
                if (fromFile.IsChecked == true)
                {
                    if (string.IsNullOrWhiteSpace(filePath.Text)) throw new InvalidOperationException("Dosya seçin.");
                    TabularData data = TabularFileReader.Read(filePath.Text);
                    // When the header box is checked, exactly one row is skipped.
                    List<string[]> rows = data.Rows.Skip(skipHeader.IsChecked == true ? 1 : 0).ToList();
                    // The column number is 1-based in the form, so "1" means index 0.
                    int col = (int)Ui.ParseNumber(column.Text) - 1;
                    // Math.Max(1, ColumnCount) lets column 1 pass even when ColumnCount is 0. Any
                    // row too short for the chosen column is then dropped on the next line.
                    if (col < 0 || col >= Math.Max(1, data.ColumnCount)) throw new InvalidOperationException("Sütun numarası dosyadaki sütun sayısını aşıyor (" + data.ColumnCount + ").");
                    // Rows that are too short or blank in the chosen column are dropped, so a
                    // label's index counts usable rows, not file rows.
                    List<string[]> usable = rows.Where(r => r.Length > col && !string.IsNullOrWhiteSpace(r[col])).ToList();
                    if (usable.Count == 0) throw new InvalidOperationException("Dosyada kullanılabilir satır yok.");
                    return new ListValueSource(usable, col, 100000);
                }
                // ParseNumber results are cast to long, which drops any fraction.
                long startVal = (long)Ui.ParseNumber(start.Text), endVal = (long)Ui.ParseNumber(end.Text);
                if (startVal < 0 || endVal < startVal) throw new InvalidOperationException("Seri aralığı geçersiz.");
                // Start 1 and end 100 give 100 labels. Start 1 and end 100000 is accepted, but end
                // 100001 is rejected.
                if (endVal - startVal + 1 > 100000) throw new InvalidOperationException("Tek seferde en çok 100.000 etiket üretilebilir.");
                return new SerialSpec { Prefix = prefix.Text, Start = startVal, End = endVal, Digits = SerialSpec.DigitsFromFormat(format.Text), Suffix = suffix.Text };
            };

            Button chooseTemplate = Ui.Btn("Şablonu Seç (seçili etiket)", delegate
            {
                ctx.Guard(delegate
                {
                    // The reply must contain widthMm, heightMm, items, placeholders and qr. If the
                    // call throws, Guard shows the error and the flag keeps its old value.
                    Dictionary<string, object> template = ctx.Ai.Call("serialTemplate()");
                    hasTemplate = true;
                    // The label size is written in the current culture with at most two decimals.
                    // For example, 50.0 becomes "50" and 29.876 becomes "29.88".
                    labelW.Text = CalculatorKeys.Number(template, "widthMm").ToString("0.##", CultureInfo.CurrentCulture);
                    labelH.Text = CalculatorKeys.Number(template, "heightMm").ToString("0.##", CultureInfo.CurrentCulture);
                    templateInfo.Text = "Şablon: " + template["items"] + " nesne, " + labelW.Text + " × " + labelH.Text + " mm, " + template["placeholders"] + " yer tutucu metin" + (Convert.ToInt32(template["qr"]) > 0 ? " (" + template["qr"] + " QR)" : "");
                });
            }, "Etiket tasarımını seçip basın. Metinlerde: {1} {2}… dosya sütunu • # barkod • @ düz seri değeri • $ QR kod.");
            Button clearTemplate = Ui.Btn("Şablonu Bırak", delegate
            {
                ctx.Guard(delegate
                {
                    ctx.Ai.Call("serialClearTemplate()");
                    // The flag and the template text are reset only after the host call succeeds.
                    hasTemplate = false;
                    templateInfo.Text = "Şablon: yok (yalnız QR üretilir)";
                });
            });

            Button generate = Ui.Primary("Etiketleri Üret", delegate
            {
                // Any exception from readSource, number parsing, font setup or RunAsync ends up as
                // an error status.
                ctx.GuardAsync(async delegate
                {
                    IValueSource source = readSource();
                    // Every size and count comes from the text boxes, but the sheet gap is always
                    // 0.
                    SheetGridSettings grid = new SheetGridSettings
                    {
                        LabelWidthMm = (double)Ui.ParseNumber(labelW.Text), LabelHeightMm = (double)Ui.ParseNumber(labelH.Text),
                        GapXMm = (double)Ui.ParseNumber(gapX.Text), GapYMm = (double)Ui.ParseNumber(gapY.Text),
                        CountX = (int)Ui.ParseNumber(countX.Text), CountY = (int)Ui.ParseNumber(countY.Text),
                        SheetsX = (int)Ui.ParseNumber(sheetsX.Text), SheetsY = (int)Ui.ParseNumber(sheetsY.Text), SheetGapMm = 0
                    };
                    // The combo box index is cast straight to the enum, so the item order must
                    // follow the enum order. The same holds for ecc below.
                    BarcodeKind barcodeKind = (BarcodeKind)kind.SelectedIndex;
                    // More than 600 labels needs a confirmation. Declining returns before any font
                    // install or host call.
                    if (source.Count > 600 && !Ui.Confirm(ctx.Owner, source.Count + " etiket üretilecek; bu birkaç dakika sürebilir. Devam edilsin mi?", "Seri Etiket")) return;
                    // Barkod yazı tiplerini kullanıcı düzeyinde kur (ilk seferde).
                    string fontNote = "";
                    if (barcodeKind != BarcodeKind.PlainText)
                    {
                        // Font installation runs off the calling thread. Any failure becomes an
                        // empty list, so generation still goes ahead, and the note is added only
                        // when something was installed.
                        List<string> installed = await Task.Run(() => { try { return BarcodeFontInstaller.EnsureInstalled(); } catch { return new List<string>(); } });
                        if (installed.Count > 0) fontNote = " Barkod yazı tipleri bu çalışmada kuruldu; Illustrator görmezse programı yeniden başlatın.";
                    }
                    SerialResult result = await SerialRunner.RunAsync(ctx.Ai, source, grid, barcodeKind, (QrEcc)ecc.SelectedIndex, (int)Ui.ParseNumber(quiet.Text), hasTemplate, s => ctx.Status(s));
                    // The summary is shown both in the panel and in the status line.
                    info.Text = result.Made + " etiket, " + result.Pages + " artboard (\"Seri 1…\")." + (result.MissingFont != null ? " Yazı tipi bulunamadı: " + result.MissingFont + " — Illustrator'u yeniden başlatın." : "") + fontNote;
                    ctx.Status(info.Text);
                });
            });

            // The panel shows three numbered steps (template, values, layout), then the generate
            // button, the result text and a closing note.
            StackPanel panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            panel.Children.Add(Ui.Head("1) Şablon"));
            panel.Children.Add(Ui.Wrap(chooseTemplate, clearTemplate));
            panel.Children.Add(templateInfo);
            panel.Children.Add(Ui.Head("2) Değerler"));
            panel.Children.Add(Ui.Wrap(serial, fromFile));
            panel.Children.Add(Ui.Row(Ui.Lbl("Ön"), prefix, Ui.Lbl("Başlangıç"), start, Ui.Lbl("Bitiş"), end, Ui.Lbl("Biçim"), format, Ui.Lbl("Son"), suffix));
            panel.Children.Add(Ui.Row(filePath, browse, Ui.Lbl("Sütun"), column, skipHeader));
            panel.Children.Add(Ui.Row(Ui.Lbl("Barkod"), kind, Ui.Lbl("QR düzeltme"), ecc, Ui.Lbl("QR boşluk (modül)"), quiet));
            panel.Children.Add(Ui.Head("3) Dizilim"));
            panel.Children.Add(Ui.Row(Ui.Lbl("Etiket mm"), labelW, Ui.Lbl("×"), labelH, Ui.Lbl("Aralık mm"), gapX, gapY));
            panel.Children.Add(Ui.Row(Ui.Lbl("Tabakada yatay"), countX, Ui.Lbl("dikey"), countY, Ui.Lbl("Tabaka yatay"), sheetsX, Ui.Lbl("dikey"), sheetsY));
            panel.Children.Add(Ui.Wrap(generate));
            panel.Children.Add(info);
            panel.Children.Add(Ui.Note("Sayfa = artboard: her sayfa için mevcutların sağına yeni artboard açılır. Barkod yazı tipleri (Libre Barcode, SIL OFL) ilk kullanımda kullanıcı düzeyinde kurulur."));
            return panel;
        }
    }
}
