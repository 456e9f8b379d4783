/*
 * Builds the tools panel as a vertical stack of headed two-column button grids. Each button either
 * sends a named script call to the open document through ctx.Ai.Call or opens a dialog helper.
 * Buttons that need input first collect text fields with Ui.Ask, parse them to numbers and splice
 * them into the call text; a null answer cancels with no document change. All document work runs
 * inside ctx.Guard or ctx.GuardAsync, and results are reported through ctx.Status. The static
 * helpers parse CMYK text, format number arrays, convert selection boxes and turn touching boxes
 * into a JSON plan for grouping and moving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>Renk / boyut / eğri / diğer araçlar sekmesi.</summary>
    internal sealed class ToolsTab : FeatureTab
    {
        internal override string Title { get { return "Araçlar"; } }
        internal override int Order { get { return 40; } }

        internal override UIElement Build(HostContext ctx)
        {
            // Shared runner for single-call tools. It sends the call text to the document and
            // keeps only the numeric result values (int, decimal or double), formatted in the
            // current culture as key=value pairs. These are appended in parentheses to the status
            // text. For a result holding n=3 and a text entry, the status reads "what (n=3).";
            // with no numeric values it is just "what.".
            Action<string, string> run = delegate(string call, string what)
            {
                ctx.Guard(delegate
                {
                    var r = ctx.Ai.Call(call);
                    string info = string.Join(", ", r.Where(kv => kv.Value is int || kv.Value is decimal || kv.Value is double)
                        .Select(kv => kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.CurrentCulture)));
                    ctx.Status(what + (info.Length > 0 ? " (" + info + ")" : "") + ".", false);
                });
            };

            var root = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };

            root.Children.Add(Ui.Head("Seçim ve renk"));
            root.Children.Add(Ui.Grid2(
                Ui.Btn("CutContour Seç", delegate { run("selectCutContour()", "Kesim çizgileri seçildi"); }),
                Ui.Btn("Çizgi Rengi = Dolgu", delegate { run("outlineFromFill()", "Çizgi rengi dolgudan alındı"); }),
                Ui.Btn("Renk Ekle", delegate { ColorSizeDialogs.AddColor(ctx); }, "Seçili nesnelerin dolgu ve çizgi kanallarına fark ekler."),
                Ui.Btn("Renk Ayarla", delegate { ColorSizeDialogs.SetColor(ctx); }, "Seçili nesnelerin dolgu ve çizgi rengini ayarlar."),
                Ui.Btn("Rengi Dönüştür", delegate
                {
                    // Ui.Ask returns the entered texts in field order, or null when cancelled.
                    // Here f[0] is the searched color, f[1] the new color and f[2] the tolerance
                    // per channel.
                    string[] f = Ui.Ask(ctx.Owner, "Rengi Dönüştür",
                        new Ui.Field { Label = "Aranan C,M,Y,K", Value = "0,0,0,100" },
                        new Ui.Field { Label = "Yeni C,M,Y,K", Value = "0,100,0,0" },
                        new Ui.Field { Label = "Kanal toleransı (%)", Value = "2" });
                    if (f == null) { return; }
                    ctx.Guard(delegate
                    {
                        // ParseCmyk throws for anything but four values, so a malformed color
                        // aborts inside the guard before replaceColor is sent.
                        run("replaceColor(" + Arr(ParseCmyk(f[0])) + "," + Arr(ParseCmyk(f[1]))
                            + "," + Ui.Inv(Ui.ParseNumber(f[2])) + ")", "Renk dönüştürüldü");
                    });
                }, "Düz CMYK dolgu, çizgi ve degrade durakları; spot renkler korunur.")));

            root.Children.Add(Ui.Head("Ölçü ve düzen"));
            root.Children.Add(Ui.Grid2(
                Ui.Btn("%1 Küçült", delegate { run("scaleBy(0.99)", "Küçültüldü"); }),
                Ui.Btn("%1 Büyüt", delegate { run("scaleBy(1.01)", "Büyütüldü"); }),
                Ui.Btn("Aynı Genişliğe Ayarla", delegate { ColorSizeDialogs.SetSide(ctx, true); }, "Seçili objelerin enini mm değerine getirir; oran kilidi açıksa boy orantılı değişir."),
                Ui.Btn("Aynı Yüksekliğe Ayarla", delegate { ColorSizeDialogs.SetSide(ctx, false); }, "Seçili objelerin boyunu mm değerine getirir; oran kilidi açıksa en orantılı değişir."),
                Ui.Btn("Ölçü Ekle", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Ölçü Ekle", new Ui.Field { Label = "En farkı (mm)", Value = "0" }, new Ui.Field { Label = "Boy farkı (mm)", Value = "0" });
                    if (f == null) { return; }
                    // The "add" mode passes width and height differences, while the next tool
                    // passes "both" with absolute sizes; both send false as the last argument.
                    ctx.Guard(delegate { run("setSize(\"add\"," + Ui.Inv(Ui.ParseNumber(f[0])) + "," + Ui.Inv(Ui.ParseNumber(f[1])) + ",false)", "Ölçü eklendi"); });
                }),
                Ui.Btn("Ölçüye Ayarla", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Ölçüye Ayarla", new Ui.Field { Label = "En (mm)", Value = "0" }, new Ui.Field { Label = "Boy (mm)", Value = "0" });
                    if (f == null) { return; }
                    ctx.Guard(delegate { run("setSize(\"both\"," + Ui.Inv(Ui.ParseNumber(f[0])) + "," + Ui.Inv(Ui.ParseNumber(f[1])) + ",false)", "Ölçüye ayarlandı"); });
                }),
                Ui.Btn("Çevresine Çerçeve Çiz", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Çerçeve", new Ui.Field { Label = "Boşluk (mm)", Value = "5" }, new Ui.Field { Label = "Çizgi kalınlığı (mm)", Value = "0.25" });
                    if (f == null) { return; }
                    ctx.Guard(delegate { run("drawFrame(" + Ui.Inv(Ui.ParseNumber(f[0])) + "," + Ui.Inv(Ui.ParseNumber(f[1])) + ")", "Çerçeve çizildi"); });
                }),
                Ui.Btn("Ölçü Metni Oluştur", delegate { run("sizeText()", "Ölçü metinleri oluşturuldu"); }, "Her nesne için ayrı; CutContour varsa onun ölçüsü."),
                Ui.Btn("Sayfaları Matris Diz", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Artboard'ları Diz", new Ui.Field { Label = "Sütun sayısı", Value = "6" }, new Ui.Field { Label = "Aralık (mm)", Value = "0" });
                    if (f == null) { return; }
                    // The column count is cast from the parsed decimal, which truncates toward
                    // zero, so "6.7" becomes 6; the spacing keeps its fraction.
                    ctx.Guard(delegate { run("rearrangeArtboards(" + (int)Ui.ParseNumber(f[0]) + "," + Ui.Inv(Ui.ParseNumber(f[1])) + ")", "Artboard'lar dizildi"); });
                })));

            root.Children.Add(Ui.Head("Bilgi"));
            root.Children.Add(Ui.Grid2(
                Ui.Btn("Seçimin Alanını Göster", delegate
                {
                    // The flag is set for this one RefreshMetrics and then given back the value it
                    // had (the calculator's formula may need it), even when the refresh fails.
                    bool wanted = ctx.WantTrueArea;
                    ctx.WantTrueArea = true; // gerçek alan ağır; sadece istenince hesapla
                    ctx.Guard(delegate
                    {
                        try { ctx.RefreshMetrics(); } finally { ctx.WantTrueArea = wanted; }
                        var m = ctx.Metrics;
                        string s = "Alan (yol): " + CalculatorKeys.Number(m, "areaMm2").ToString("0.##")
                                 + " mm² • gerçek: " + CalculatorKeys.Number(m, "trueAreaMm2").ToString("0.##")
                                 + " mm² • uzunluk: " + CalculatorKeys.Number(m, "lengthMm").ToString("0.##") + " mm";
                        ctx.Status(s, false);
                        // The dialog shows the same text as the status bar, with each bullet
                        // separator turned into a line break so every value sits on its own line.
                        MessageBox.Show(ctx.Owner, s.Replace(" • ", "\n"), "Seçimin Alanı", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                })));

            root.Children.Add(Ui.Head("Eğri ve maske"));
            root.Children.Add(Ui.Grid2(
                Ui.Btn("Eğriyi Parçalara Ayır", delegate { run("breakApart()", "Parçalandı"); }, "Grupları ve bileşik yolları çözer."),
                Ui.Btn("Kırpma Maskesini Çıkar", delegate { run("releaseClip()", "Maske çözüldü"); }, "PowerClip karşılığı."),
                Ui.Btn("Boşluk Dolgusunu Düzelt", delegate { run("fixWinding()", "Çift-tek dolgu kuralı uygulandı"); }),
                Ui.Btn("Tüm Köşeleri Yuvarla", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Köşeleri Yuvarla", new Ui.Field { Label = "Yarıçap (mm)", Value = "1,5" }, new Ui.Field { Label = "En küçük dönüş açısı (°)", Value = "20" });
                    if (f == null) { return; }
                    ctx.Guard(delegate { run("filletPaths(" + Ui.Inv(Ui.ParseNumber(f[0])) + "," + Ui.Inv(Ui.ParseNumber(f[1])) + ")", "Köşeler yuvarlandı"); });
                }, "Yalnız düz kenarlı köşeler; eğrili köşelere dokunulmaz."),
                Ui.Btn("Çakışan Uçları Birleştir", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Uçları Birleştir", new Ui.Field { Label = "Tolerans (mm)", Value = "0.05" });
                    if (f == null) { return; }
                    ctx.Guard(delegate { run("connectEnds(" + Ui.Inv(Ui.ParseNumber(f[0])) + ")", "Uçlar birleştirildi"); });
                }),
                Ui.Btn("Kontur Çiz", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Kontur Çiz (raster)", new Ui.Field { Label = "Dışa pay (mm)", Value = "2" }, new Ui.Field { Label = "Çözünürlük (piksel/mm)", Value = "8" });
                    if (f == null) { return; }
                    ctx.Guard(delegate
                    {
                        ContourResult rasterReport;
                        // The first field is the outward margin and the second the resolution in
                        // pixels per millimetre. The count of drawn contours picks the message,
                        // and zero points to a likely transparent object.
                        int made = ContourRunner.DrawForSelection(ctx.Ai, (double)Ui.ParseNumber(f[0]), 0, (double)Ui.ParseNumber(f[1]), out rasterReport);
                        ctx.Status(made == 0 ? "Kontur bulunamadı (nesne şeffaf mı?)." : made + " kontur çizildi (CutContour).", false);
                    });
                }, "Seçimi saydam PNG'ye aktarıp dış hattını ofsetli izler; CutContour çizgisi olarak çizer."),
                Ui.Btn("Kesim Şişirme", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Kesim Şişirme", new Ui.Field { Label = "Şişirme payı (mm)", Value = "0,75" });
                    if (f == null) { return; }
                    ctx.Guard(delegate
                    {
                        double marginMm = (double)Ui.ParseNumber(f[0]);
                        // Zero or negative margins are rejected before any document change.
                        if (marginMm <= 0) { throw new InvalidOperationException("Pay sıfırdan büyük olmalı."); }
                        var rep = BleedTool.Run(ctx.Ai, marginMm, 8);
                        // The no-fill and skipped counts are appended only when non-zero, so a
                        // clean run reports just the bleed count and the cut line note.
                        ctx.Status(rep.Bleeds + " nesne şişirildi" + (rep.NoFill > 0 ? ", " + rep.NoFill + " dolgusuz (yalnız kesim)" : "")
                            + (rep.Skipped > 0 ? ", " + rep.Skipped + " atlandı (grup/kontur okunamadı)" : "") + ". Kesim çizgisi orijinal kenarda (CutContour).", false);
                    });
                }, "Kesim çizgisini orijinal kenarda bırakır; dolguyu (düz, degrade, desen, kırpma grubu) pay kadar dışa taşırır. Düz renk çizgiyle, diğerleri raster konturla."),
                Ui.Btn("Eksik Fontları Kur", delegate
                {
                    ctx.GuardAsync(async delegate
                    {
                        // fileInfo supplies the saved path and the saved flag. Fonts are read from
                        // the file on disk, so a document with no path or with a name not ending
                        // in .ai is refused. Unsaved changes need confirmation, since the disk
                        // copy may differ from what is open.
                        var info = ctx.Ai.Call("fileInfo()");
                        string file = Convert.ToString(info["path"]);
                        if (string.IsNullOrEmpty(file) || !file.EndsWith(".ai", StringComparison.OrdinalIgnoreCase))
                        { throw new InvalidOperationException("Önce belgeyi .ai olarak kaydedin (fontlar dosyadan okunur)."); }
                        if (!(bool)info["saved"] && !Ui.Confirm(ctx.Owner,
                            "Belgede kaydedilmemiş değişiklikler var; fontlar diskteki son kayıttan okunur. Devam?", "Eksik Fontlar"))
                        { return; }
                        // The reopen hint appears only when EnsureFontsAsync reports success.
                        if (await FilesTab.EnsureFontsAsync(ctx, file))
                        { ctx.Status("Fontlar tamam. Gerçek fontların görünmesi için belgeyi kapatıp yeniden açın.", false); }
                    });
                }, "Dosyadaki fontlar sistemde yoksa font kütüphanesinden / Google Fonts'tan (açık lisans) kurar.")));

            root.Children.Add(Ui.Head("Sıralama"));
            root.Children.Add(Ui.Grid2(
                Ui.Btn("Soldan Sağa Sırala", delegate { run("orderLeftToRight()", "Sıralandı"); }),
                Ui.Btn("En Yakın Kesim Sırası", delegate { run("nearestCutOrder()", "Kesim sırası düzenlendi"); })));

            root.Children.Add(Ui.Head("Yeni formlar"));
            root.Children.Add(Ui.Grid2(
                Ui.Btn("Numaralandırma", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Numaralandırma (# işaretli metinler)",
                        new Ui.Field { Label = "Başlangıç", Value = "0001" }, new Ui.Field { Label = "Yatay adet", Value = "1" },
                        new Ui.Field { Label = "Dikey adet", Value = "10" }, new Ui.Field { Label = "Yatay adım (mm)", Value = "50" },
                        new Ui.Field { Label = "Dikey adım (mm)", Value = "30" }, new Ui.Field { Label = "Dikeyde aşağıdan yukarı (1/0)", Value = "0" });
                    if (f == null) { return; }
                    ctx.Guard(delegate
                    {
                        // The start goes both as an integer and as its trimmed text length, so
                        // "0001" sends 1 and width 4, keeping the digit count that the int
                        // conversion drops. Only an exact "1" in the last field gives true.
                        run("numbering(" + (int)Ui.ParseNumber(f[0]) + "," + f[0].Trim().Length + "," + (int)Ui.ParseNumber(f[1]) + "," + (int)Ui.ParseNumber(f[2])
                            + "," + Ui.Inv(Ui.ParseNumber(f[3])) + "," + Ui.Inv(Ui.ParseNumber(f[4])) + "," + (f[5].Trim() == "1" ? "true" : "false") + ")", "Numaralandı");
                    });
                }),
                Ui.Btn("Temas Edenleri Grupla ve Diz", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Temas Edenleri Grupla ve Diz",
                        new Ui.Field { Label = "Temas toleransı (mm)", Value = "0.1" }, new Ui.Field { Label = "Dizilsin mi? (1/0)", Value = "1" },
                        new Ui.Field { Label = "Sütun", Value = "2" }, new Ui.Field { Label = "Yatay aralık (mm)", Value = "3" }, new Ui.Field { Label = "Dikey aralık (mm)", Value = "3" });
                    if (f == null) { return; }
                    ctx.Guard(delegate
                    {
                        // Each selection box arrives as a dictionary with l, b, r and t keys and
                        // becomes an ArrangeBox, in the order the document returned them.
                        var boxes = ((IEnumerable)ctx.Ai.Call("selectionBoxes()")["boxes"]).Cast<Dictionary<string, object>>().Select(ToBox).ToList();
                        int found;
                        // Any text but "0" enables arranging, unlike the numbering flag, which
                        // needs an exact "1". The column count is held at 1 or more.
                        string plan = PlanClusters(boxes, (double)Ui.ParseNumber(f[0]), f[1].Trim() != "0", Math.Max(1, (int)Ui.ParseNumber(f[2])), (double)Ui.ParseNumber(f[3]), (double)Ui.ParseNumber(f[4]), out found);
                        // The JSON plan is passed through IllustratorBridge.JsString before it is
                        // embedded in the call. The status combines the local cluster count with
                        // the group count that applyClusters returns.
                        var r = ctx.Ai.Call("applyClusters(" + IllustratorBridge.JsString(plan) + ")");
                        ctx.Status(found + " etiket bulundu, " + r["groups"] + " grup oluşturuldu.", false);
                    });
                }),
                Ui.Btn("Çoğalt (Izgara)", delegate
                {
                    string[] f = Ui.Ask(ctx.Owner, "Çoğalt",
                        new Ui.Field { Label = "Yatay adet", Value = "3" }, new Ui.Field { Label = "Dikey adet", Value = "2" },
                        new Ui.Field { Label = "Yatay aralık (mm)", Value = "2" }, new Ui.Field { Label = "Dikey aralık (mm)", Value = "2" });
                    if (f == null) { return; }
                    ctx.Guard(delegate
                    {
                        run("duplicateGrid(" + (int)Ui.ParseNumber(f[0]) + "," + (int)Ui.ParseNumber(f[1]) + "," + Ui.Inv(Ui.ParseNumber(f[2])) + "," + Ui.Inv(Ui.ParseNumber(f[3])) + ")", "Çoğaltıldı");
                    });
                }),
                Ui.Btn("Renk Varyantları", delegate { SameTools.ColorVariants(ctx); }, "Seçili düz renk çevresinde ΔE bandında kartela oluşturur."),
                Ui.Btn("PDF'e Aktar", delegate { PdfExportDialog.Show(ctx); }, "Seçimi veya belgenin tamamını baskı PDF'i olarak yayımlar."),
                Ui.Btn("Aralıkla Çoğalt", delegate { SameTools.DuplicateWithGap(ctx); }, "Yatay/dikey adet, aralık ve toplam uzunluk (net aralık)."),
                Ui.Btn("Aynı Objeleri Seç", delegate { SameTools.SelectIdentical(ctx); }, "Referans nesneyle seçilen özellikleri eşleşen nesneleri seçer."),
                Ui.Btn("Aynı Objeleri Tek Sembole Dönüştür", delegate { SameTools.IdenticalToSymbol(ctx); }, "Seçili nesneyle birebir aynı olanları tek sembol tanımının örneği yapar."),
                Ui.Btn("Etkisiz Nesneleri Temizle", delegate
                {
                    ctx.Guard(delegate
                    {
                        // cleanInactive(false) only counts. The deleting call runs after
                        // confirmation, and the reported number comes from this first count.
                        int found = Convert.ToInt32(ctx.Ai.Call("cleanInactive(false)")["found"]);
                        if (found == 0) { ctx.Status("Etkisiz nesne yok.", false); return; }
                        if (!Ui.Confirm(ctx.Owner, found + " etkisiz nesne bulundu (%0 saydam, boş grup/metin, dolgusuz-çizgisiz yol). Silinsin mi? (Tek adımda geri alınabilir)", "Temizle")) { return; }
                        ctx.Ai.Call("cleanInactive(true)");
                        ctx.Status(found + " nesne silindi.", false);
                    });
                }, "Corel'deki 'Etkisiz Lensleri Temizle'nin Illustrator karşılığı.")));

            root.Children.Add(Ui.Note("Her araç tek geri alma adımıdır (Ctrl+Z)."));
            return root;
        }

        /// <summary>Virgül, noktalı virgül veya boşlukla ayrılmış "C,M,Y,K" metnini dört sayıya ayırır.</summary>
        internal static decimal[] ParseCmyk(string text)
        {
            // Null reads as empty and empty tokens are dropped, so "0, 100, 0, 0" still gives four
            // values. A decimal comma inside a channel splits it, so "0,5,0,0,0" has five tokens
            // and is rejected.
            string[] sep = (text ?? "").Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (sep.Length != 4) { throw new InvalidOperationException("Renk C,M,Y,K biçiminde 4 sayı olmalı (örn. 0,100,0,0)."); }
            return sep.Select(Ui.ParseNumber).ToArray();
        }

        /// <summary>
        /// Formats each value with Ui.Inv and joins them inside brackets as an array literal for
        /// the script call.
        /// </summary>
        internal static string Arr(decimal[] v) { return "[" + string.Join(",", v.Select(Ui.Inv)) + "]"; }

        /// <summary>
        /// Any edge values that arrive as strings are parsed with the invariant culture,
        /// independent of the user's decimal separator.
        /// </summary>
        internal static ArrangeBox ToBox(Dictionary<string, object> m)
        {
            return new ArrangeBox
            {
                Left = Convert.ToDouble(m["l"], CultureInfo.InvariantCulture),
                Bottom = Convert.ToDouble(m["b"], CultureInfo.InvariantCulture),
                Right = Convert.ToDouble(m["r"], CultureInfo.InvariantCulture),
                Top = Convert.ToDouble(m["t"], CultureInfo.InvariantCulture),
            };
        }

        /// <summary>Temas eden kutuları kümeler; istenirse kümeleri okuma sırasıyla ızgaraya dizer
        /// ve planı JSON olarak döndürür.</summary>
        internal static string PlanClusters(IList<ArrangeBox> boxes, double tolerance, bool arrange,
                                            int columns, double gapX, double gapY, out int clusterCount)
        {
            // comps holds one entry per touching group, and each entry is serialized as that
            // cluster's items.
            var comps = ClusterArrangeEngine.Cluster(boxes, tolerance);
            clusterCount = comps.Count;
            var clusterBoxes = comps.Select(c => ClusterArrangeEngine.Bounds(boxes, c)).ToList();
            // Offsets default to zero, so when arranging is off or nothing was found, every
            // cluster is grouped in place.
            var dx = new double[comps.Count];
            var dy = new double[comps.Count];
            // The empty check matters because Min and Max on an empty sequence throw.
            if (arrange && comps.Count > 0)
            {
                // ReadingOrder yields cluster indices. Targets are laid out from the leftmost left
                // edge and the highest top of all clusters, so the grid starts at the current
                // spread's top-left corner.
                var order = ClusterArrangeEngine.ReadingOrder(clusterBoxes);
                var targets = ClusterArrangeEngine.GridTargets(order.Select(i => clusterBoxes[i]).ToList(),
                    columns, gapX, gapY, clusterBoxes.Min(b => b.Left), clusterBoxes.Max(b => b.Top));
                // Offsets are stored under the original cluster index, keeping them aligned with
                // comps. Each one moves a cluster's left-top corner onto its target: Left 10 and
                // Top 200 with target (0, 250) give dx -10 and dy 50.
                for (int g = 0; g < order.Count; g++)
                {
                    dx[order[g]] = targets[g].Item1 - clusterBoxes[order[g]].Left;
                    dy[order[g]] = targets[g].Item2 - clusterBoxes[order[g]].Top;
                }
            }
            // Each plan entry pairs the cluster's items with its dx and dy, and the whole list is
            // serialized to one JSON array.
            var clusters = comps.Select((c, i) => (object)new Dictionary<string, object> { { "items", c }, { "dx", dx[i] }, { "dy", dy[i] } }).ToList();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(clusters);
        }
    }
}
