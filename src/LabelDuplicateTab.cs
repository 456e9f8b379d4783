/*
 * Builds label-duplication results, a quote text and a scripted layout in the host application,
 * and adds the tab that opens the label form. Recalculate lets the engine apply the chosen mode to
 * a settings object and then calculates the result from that same object. QuoteText formats those
 * settings and that result as text. Layout turns the settings into a JSON plan, rejects runs over
 * 100,000 labels, passes the plan to the script function labelLayout and returns the copy count it
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin; // BrisaRaModels
using TextBox = System.Windows.Controls.TextBox;

namespace Illustrator2BrisaRa.App
{
    internal static class LabelRunner
    {
        internal enum Mode { Automatic, Rows, Counts }

        /// <summary>
        /// The mode step runs before Calculate on the same settings object, so the result reflects
        /// whatever the mode step leaves in s. Any mode other than Automatic or Rows takes the
        /// counts path.
        /// </summary>
        internal static LabelDuplicateResult Recalculate(LabelDuplicateSettings s, Mode mode)
        {
            if (mode == Mode.Automatic) LabelDuplicateEngine.Automatic(s);
            else if (mode == Mode.Rows) LabelDuplicateEngine.RecalculateRows(s);
            else LabelDuplicateEngine.RecalculateFromCounts(s);
            return LabelDuplicateEngine.Calculate(s);
        }

        internal static string QuoteText(LabelDuplicateSettings s, LabelDuplicateResult r)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Sizes use "0.##", so 50 prints as "50" and 50.5 as "50.5". Counts and money use the
            // current culture's N0 and N2 grouping, so the quote text differs by locale.
            sb.AppendLine("Etiket " + s.Width.ToString("0.##") + " × " + s.Height.ToString("0.##") + " mm");
            sb.AppendLine("Dizilim: " + s.Columns + " × " + s.Rows + " (tabaka " + s.SheetWidth.ToString("0") + " × " + s.SheetHeight.ToString("0") + " mm), folyo " + s.FilmWidth.ToString("0") + " mm: " + s.SheetsX + " × " + s.SheetsY + " tabaka");
            sb.AppendLine("Tabakadan çıkan: " + r.SheetLabels.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " etiket • istenen adet " + s.Quantity.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " • " + r.SheetsNeeded + " tam tabaka");
            // MaterialGrams is divided by 1000 to show kilograms, so 2500 g prints as 2.5 kg.
            sb.AppendLine("1 etiket " + r.GramsPerLabel.ToString("0.###") + " g • toplam hammadde " + (r.MaterialGrams / 1000.0).ToString("0.###") + " kg = " + r.MaterialCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " TL");
            sb.AppendLine("Baskı " + r.PrintArea.ToString("0.###") + " m² = " + r.PrintCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " TL");
            sb.Append("Toplam maliyet: " + r.TotalCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " TL");
            return sb.ToString();
        }

        // ---- Illustrator koşumu ----------------------------------------

        internal static int Layout(IllustratorBridge ai, LabelDuplicateSettings s, bool rotate, bool frames, string info)
        {
            // The keys are the names the labelLayout script reads, so renaming a key here without
            // changing the script breaks the layout. A null info is sent as an empty string.
            Dictionary<string, object> plan = new Dictionary<string, object>
            {
                { "columns", s.Columns }, { "rows", s.Rows },
                { "sheetsX", s.SheetsX }, { "sheetsY", s.SheetsY },
                { "stepX", LabelDuplicateEngine.CopyStep(s.Width, s.Gap) },
                { "stepY", LabelDuplicateEngine.CopyStep(s.Height, s.Gap) },
                { "boardX", (double)LabelDuplicateEngine.VbaInteger(s.SheetWidth) },
                { "boardY", (double)LabelDuplicateEngine.VbaInteger(s.SheetHeight) },
                { "rotate", rotate }, { "frames", frames }, { "margin", s.Margin },
                { "sheetW", s.SheetWidth }, { "sheetH", s.SheetHeight },
                { "info", info ?? "" }, { "name", "Etiket Çoğalt" }
            };
            // The product is computed in long so a large grid cannot overflow int before the
            // check. For example, 20 columns × 50 rows × 10 × 10 sheets = 100,000 is still
            // allowed, and one more label is rejected before anything reaches the host.
            if ((long)s.Columns * s.Rows * s.SheetsX * s.SheetsY > 100000)
                throw new System.InvalidOperationException("Tek işlemde en fazla 100.000 etiket oluşturulabilir.");
            // The serialized plan is wrapped by JsString into a script call. A reply without a
            // copies entry throws from the dictionary lookup.
            Dictionary<string, object> res = ai.Call("labelLayout(" + IllustratorBridge.JsString(new JavaScriptSerializer().Serialize(plan)) + ")");
            return System.Convert.ToInt32(res["copies"]);
        }
    }

    /// <summary>Tasarımdan etiket çoğaltma.
    /// Seçili etiket tasarımı kesim çizgisine (CutContour) göre tabaka/folyo/çerçeve düzenine çoğaltılır;
    /// ölçüler ve gramaj/baskı maliyeti hesabıyla.</summary>
    internal sealed class LabelDuplicateTab : FeatureTab
    {
        internal override string Title { get { return "Etiket Çoğalt"; } }
        internal override int Order { get { return 55; } }

        internal override UIElement Build(HostContext ctx)
        {
            StackPanel root = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            root.Children.Add(Ui.Head("Etiket Çoğalt"));
            root.Children.Add(Ui.Note("Seçili etiket tasarımını (CutContour ölçüsüne göre) tabaka, folyo, çerçeve ve maliyet hesabıyla çoğaltır. Orijinal nesneler silinir, sayfa içeriğe göre yeniden boyutlanır."));
            Button btn = new Button { Content = "Etiket Çoğalt", Height = 44, Margin = new Thickness(3, 12, 3, 3), ToolTip = "Tabaka, folyo, çerçeve ve maliyet hesaplamalı üretim formu." };
            // The form opens only when the button is clicked, and its task is handed to
            // ctx.GuardAsync rather than awaited here.
            btn.Click += delegate { ctx.GuardAsync(delegate { return LabelDuplicateForm.ShowAsync(ctx); }); };
            root.Children.Add(btn);
            return root;
        }
    }
}
