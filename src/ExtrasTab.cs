/*
 * Builds the extra-tools tab, whose window content BuildContent creates, holding three independent
 * groups that talk to Illustrator through ctx.Ai script calls. The QR group reads the artboard
 * origin and draws a code near its top-left corner. The spot group asks the document to check or
 * add the SpotPalette colours. The PDF group keeps the last chosen file in a local that the repair
 * and open buttons read. Every handler runs inside ctx.Guard, so the exceptions thrown here go to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;
using Microsoft.Win32;

namespace Illustrator2BrisaRa.App
{
    // QR Kod, Cadlink spot renkleri, PDF Analiz / Güvenli Aç.
    internal sealed class ExtrasTab : FeatureTab
    {
        internal override string Title { get { return "Ek"; } }
        internal override int Order { get { return 80; } }

        internal override UIElement Build(HostContext ctx)
        {
            return Modal.Launcher(ctx, "Ek Araçlar", "Ek Araçları Aç",
                "QR Kod, Cadlink spot renkleri ve PDF Analiz / Güvenli Aç.", 640, 640, delegate { return BuildContent(ctx); });
        }

        private UIElement BuildContent(HostContext ctx)
        {
            TextBox qrText = new TextBox { Text = "https://brisara.example", Width = 300, Height = 26 };
            TextBox qrSide = Ui.Box("30", 70), qrQuiet = Ui.Box("0", 70);
            ComboBox qrEcc = new ComboBox { ItemsSource = new[] { "Düşük (L)", "Orta (M)", "Çeyrek (Q)", "Yüksek (H)" }, SelectedIndex = 1, Width = 110 };

            StackPanel panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            // ---- QR ----
            panel.Children.Add(Ui.Head("QR Kod"));
            panel.Children.Add(Ui.Row(Ui.Lbl("Metin"), qrText));
            panel.Children.Add(Ui.Row(Ui.Lbl("Kenar mm"), qrSide, Ui.Lbl("Boşluk (modül)"), qrQuiet, Ui.Lbl("Düzeltme"), qrEcc));
            panel.Children.Add(Ui.Wrap(
                Ui.Btn("QR Çiz", delegate
                {
                    ctx.Guard(delegate
                    {
                        Dictionary<string, object> origin = ctx.Ai.Call("artboardOrigin()");
                        // The code is placed 10 mm in from the artboard's left and top edges: with
                        // left 0, bottom 0 and heightMm 100, x is 10 and topY is 90.
                        double x = (double)(CalculatorKeys.Number(origin, "left") + 10);
                        double topY = (double)(CalculatorKeys.Number(origin, "bottom") + CalculatorKeys.Number(origin, "heightMm") - 10);
                        // The combo's selected index is cast straight to QrEcc, so the item order
                        // L, M, Q, H must stay aligned with that enum; the quiet-zone value is
                        // truncated, so 2.7 modules becomes 2.
                        int rects = QrDraw.Draw(ctx.Ai, qrText.Text, (QrEcc)qrEcc.SelectedIndex, (double)Ui.ParseNumber(qrSide.Text), (int)Ui.ParseNumber(qrQuiet.Text), x, topY);
                        ctx.Status("QR çizildi (" + rects + " şerit, artboard sol-üst köşesine 10 mm içeride). Gerekirse taşıyın.");
                    });
                }, "Aynı QrEncoder (sürüm 1–40); tek bileşik yol, siyah.")));

            // ---- Spot ----
            panel.Children.Add(Ui.Head("Spot renkler (Cadlink RIP)"));
            panel.Children.Add(Ui.Note("DTF/UV baskıda RIP spot adlarına bakar (White, Clear, Promoter…). Belgede eksik olan spot renkleri kontrol eder ve ekler; mevcutlara dokunmaz."));
            panel.Children.Add(Ui.Wrap(
                Ui.Btn("Spot Renkleri Kontrol Et", delegate
                {
                    ctx.Guard(delegate
                    {
                        // The same spotsEnsure script serves both buttons: the trailing false only
                        // checks, the true below also adds, and each reads its count fields from
                        // the returned dictionary.
                        Dictionary<string, object> r = ctx.Ai.Call("spotsEnsure(" + IllustratorBridge.JsString(SpotPalette.Json()) + ",false)");
                        ctx.Status(r["missing"] + " / " + r["total"] + " spot renk belgede eksik.");
                    });
                }),
                Ui.Btn("Eksik Spot Renkleri Ekle", delegate
                {
                    ctx.Guard(delegate
                    {
                        Dictionary<string, object> r = ctx.Ai.Call("spotsEnsure(" + IllustratorBridge.JsString(SpotPalette.Json()) + ",true)");
                        ctx.Status(r["added"] + " spot renk eklendi.");
                    });
                })));

            // ---- PDF ----
            panel.Children.Add(Ui.Head("PDF Analiz"));
            panel.Children.Add(Ui.Note("PDF'i açmadan inceler: yazı tipleri, saydamlık, spot renkler, bozuk yapı. Onarılmış kopya orijinalin yanına yazılır."));
            TextBox pdfReport = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 6, 0, 0) };
            // Shared by the three PDF buttons through their closures; it is set before analysis,
            // so it keeps the chosen file even if Analyze then throws.
            string lastPdf = null;
            panel.Children.Add(Ui.Wrap(
                Ui.Btn("PDF Analiz Et…", delegate
                {
                    ctx.Guard(delegate
                    {
                        // CheckFileExists makes the dialog refuse names of files that don't exist,
                        // and a cancelled dialog returns before lastPdf changes.
                        OpenFileDialog dialog = new OpenFileDialog { Filter = "PDF|*.pdf", CheckFileExists = true };
                        if (dialog.ShowDialog(ctx.Owner) != true) return;
                        lastPdf = dialog.FileName;
                        pdfReport.Text = PdfTools.Describe(PdfTools.Analyze(lastPdf));
                        ctx.Status("PDF analiz edildi.");
                    });
                }),
                Ui.Btn("Onarılmış Kopya", delegate
                {
                    ctx.Guard(delegate
                    {
                        // Repair and open both need a file chosen through the analyse button
                        // first.
                        if (lastPdf == null) throw new InvalidOperationException("Önce bir PDF analiz edin.");
                        ctx.Status("Yazıldı: " + PdfTools.RepairCopy(lastPdf));
                    });
                }),
                Ui.Btn("Illustrator'da Aç", delegate
                {
                    ctx.Guard(delegate
                    {
                        if (lastPdf == null) throw new InvalidOperationException("Önce bir PDF analiz edin.");
                        ctx.Ai.Call(PdfTools.OpenCall(lastPdf));
                    });
                })));
            // Added after the button row so the report text appears beneath the buttons.
            panel.Children.Add(pdfReport);

            return panel;
        }
    }
}
