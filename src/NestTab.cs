/*
 * Converts nesting geometry from the script bridge into point rings, regions, boxes and rotation
 * angles, and serializes placements back as JSON. It also builds the nesting panel, which tags a
 * container and its parts through bridge calls, reads its settings into NestOptions and hands them
 * with the bridge to NestRunner. Each run takes the next number from a per-tab counter. Afterwards
 * the panel rereads the attempt list, whose names share a common prefix. The keep and delete
 * buttons send attempt names back to the script to remove attempts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// JS'ten gelen düz nokta listesini (number[]) nokta halkasına çevirir.
    /// Sayı dizileri object öğeli koleksiyon olarak gelir; Convert ile açılır.
    /// </summary>
    internal static class NestBridge
    {
        /// <summary>
        /// Values are read with the invariant culture as alternating x and y, and a trailing odd
        /// value is dropped, e.g. [1,2,3,4,5] gives (1,2) and (3,4); an empty list gives an empty
        /// ring.
        /// </summary>
        internal static List<NestPoint> ToRing(object flat)
        {
            var numbers = ((System.Collections.IEnumerable)flat).Cast<object>().Select(o => Convert.ToDouble(o, CultureInfo.InvariantCulture)).ToList();
            var list = new List<NestPoint>(numbers.Count / 2);
            for (var i = 0; i + 1 < numbers.Count; i += 2)
                list.Add(new NestPoint(numbers[i], numbers[i + 1]));
            return list;
        }

        /// <summary>
        /// Expects both "rings" and "open" keys; closed rings and open paths are kept in separate
        /// lists in their received order.
        /// </summary>
        internal static NestRegion ToRegion(Dictionary<string, object> map)
        {
            var region = new NestRegion();
            foreach (var ring in (System.Collections.IEnumerable)map["rings"]) region.Rings.Add(ToRing(ring));
            foreach (var open in (System.Collections.IEnumerable)map["open"]) region.OpenPaths.Add(ToRing(open));
            return region;
        }

        internal static double[] Box(Dictionary<string, object> map)
        {
            return ((System.Collections.IEnumerable)map["box"]).Cast<object>().Select(o => Convert.ToDouble(o, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// A step of 0.01 or less, including zero and negatives, means no rotation; otherwise
        /// angles run from 0 to below 360, e.g. 90 gives 0, 90, 180, 270 and 120 gives 0, 120, 240,
        /// and the small tolerance keeps an accumulated sum just under 360 from adding a
        /// near-duplicate of 0.
        /// </summary>
        internal static double[] Angles(double stepDeg)
        {
            if (stepDeg <= 0.01) return new double[] { 0 };
            var list = new List<double>();
            for (var a = 0.0; a < 360 - 1e-6; a += stepDeg) list.Add(a);
            return list.ToArray();
        }

        internal static string PlacementJson(IEnumerable<Dictionary<string, object>> placements)
        {
            // The length limit is raised to int.MaxValue so the serializer's default limit does
            // not reject large placement lists.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return ser.Serialize(placements.ToList()); // [{tag, angle, cx, cy, dx, dy}]
        }

        internal static Dictionary<string, object> Place(string tag, double angle, double cx, double cy, double dx, double dy)
        {
            return new Dictionary<string, object>
            {
                { "tag", tag }, { "angle", angle }, { "cx", cx }, { "cy", cy }, { "dx", dx }, { "dy", dy },
            };
        }
    }

    /// <summary>
    /// Yuvalama sekmesi: kapsayıcıyı ve parçaları işaretle, yerleştir,
    /// denemeleri yönet. CutContour varsa kesim çizgisi esas alınır.
    /// </summary>
    internal sealed class NestTab : FeatureTab
    {
        /// <summary>
        /// Counts runs made from this tab; it is incremented before each run starts, so a failed
        /// run still uses up its number.
        /// </summary>
        private int _attempt;

        internal override string Title { get { return "Yuvalama"; } }
        internal override int Order { get { return 50; } }

        internal override UIElement Build(HostContext ctx)
        {
            var containerText = new TextBlock { Text = "Kapsayıcı: yok", Margin = new Thickness(0, 4, 0, 0) };
            var partsText = new TextBlock { Text = "Parçalar: yok", Margin = new Thickness(0, 2, 0, 4) };

            var cell = new ComboBox();
            // Index order matches the cells array in the run handler: 1, 0.5 and 0.25 mm.
            cell.ItemsSource = new[] { "Kaba (1 mm)", "Normal (0,5 mm)", "İnce (0,25 mm)" };
            cell.SelectedIndex = 1;
            cell.Width = 140;
            cell.Margin = new Thickness(0, 0, 8, 0);
            var gap = Ui.Box("1", 70);
            var margin = Ui.Box("0", 70);
            var qty = Ui.Box("1", 70);
            var angle = Ui.Box("90", 70);
            var seconds = Ui.Box("5", 70);
            // Each box is wired to a stored default under its own key in the nesting group.
            FieldDefaults.Wire(ctx, "NestSpacingText", gap, "Aralık mm", "Yuvalama");
            FieldDefaults.Wire(ctx, "NestMarginText", margin, "Kenar payı mm", "Yuvalama");
            FieldDefaults.Wire(ctx, "NestQuantityText", qty, "Adet çarpanı", "Yuvalama");
            FieldDefaults.Wire(ctx, "NestStepText", angle, "Dönme adımı °", "Yuvalama");
            FieldDefaults.Wire(ctx, "NestTimeText", seconds, "Süre sn", "Yuvalama");
            var fill = new CheckBox { Content = "Sığdığı kadar doldur (sırayla)", Margin = new Thickness(0, 4, 0, 0) };
            var inside = new CheckBox { Content = "İçeriye izin ver (küçük parçalar deliklere girebilir)", IsChecked = true, Margin = new Thickness(0, 2, 0, 0) };

            var attempts = new ListBox { Height = 80 };
            var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            // Created with an empty action; the real handler is attached below because it must
            // disable run itself.
            var run = Ui.Primary("Yerleştir", () => { });

            Action refreshAttempts = () =>
            {
                // Lists attempts by the shared name prefix; any failure is swallowed and the list
                // keeps its previous items.
                try { attempts.ItemsSource = ((System.Collections.IEnumerable)ctx.Ai.Call("listAttempts(\"Yuvalama #\")")["names"]).Cast<object>().Select(Convert.ToString).ToList(); }
                catch { }
            };

            run.Click += (s, e) => ctx.GuardAsync(async () =>
            {
                // The button stays disabled during a run so runs cannot overlap, and finally
                // re-enables it even when the run fails.
                run.IsEnabled = false;
                try
                {
                    // With no selection (index -1), Math.Max falls back to the 1 mm cell.
                    var cells = new[] { 1.0, 0.5, 0.25 };
                    var options = new NestOptions
                    {
                        CellMm = cells[Math.Max(0, cell.SelectedIndex)],
                        SpacingMm = (double)Ui.ParseNumber(gap.Text),
                        MarginMm = (double)Ui.ParseNumber(margin.Text),
                        StepDeg = (double)Ui.ParseNumber(angle.Text),
                        Seconds = (double)Ui.ParseNumber(seconds.Text),
                        Quantity = (int)Ui.ParseNumber(qty.Text),
                        Fill = fill.IsChecked == true,
                        AllowInside = inside.IsChecked == true,
                        Attempt = ++_attempt,
                    };
                    // The runner reports progress through the status line and returns a pair whose
                    // second item is the summary shown in the panel.
                    var outcome = await NestRunner.RunAsync(ctx.Ai, options, m => ctx.Status(m));
                    info.Text = outcome.Item2;
                    ctx.Status("Yuvalama #" + options.Attempt + ": " + outcome.Item2);
                    refreshAttempts();
                }
                finally { run.IsEnabled = true; }
            });

            var panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            panel.Children.Add(Ui.Head("1) Kapsayıcı ve parçalar"));
            panel.Children.Add(Ui.Wrap(
                Ui.Btn("Kapsayıcıyı Seç", () => ctx.Guard(() =>
                {
                    // Container size in millimetres comes back from the script and is shown with
                    // at most one decimal.
                    var m = ctx.Ai.Call("nestTagContainer()");
                    containerText.Text = "Kapsayıcı: " + CalculatorKeys.Number(m, "widthMm").ToString("0.#")
                                         + " × " + CalculatorKeys.Number(m, "heightMm").ToString("0.#") + " mm";
                }), "Tek nesne seçip basın."),
                Ui.Btn("İç Objeleri Seç", () => ctx.Guard(() =>
                {
                    var m = ctx.Ai.Call("nestTagParts()");
                    partsText.Text = "Parçalar: " + m["parts"] + " nesne";
                }), "Kapsayıcı dışındaki seçili nesneler parça olur. CutContour varsa kesim çizgisi esas alınır.")));
            panel.Children.Add(containerText);
            panel.Children.Add(partsText);

            panel.Children.Add(Ui.Head("2) Ayarlar"));
            panel.Children.Add(Ui.Row(Ui.Lbl("Hücre"), cell, Ui.Lbl("Aralık mm"), gap, Ui.Lbl("Kenar payı mm"), margin));
            panel.Children.Add(Ui.Row(Ui.Lbl("Adet çarpanı"), qty, Ui.Lbl("Dönme adımı °"), angle, Ui.Lbl("Süre sn"), seconds));
            panel.Children.Add(fill);
            panel.Children.Add(inside);
            panel.Children.Add(Ui.Note("Dönme adımı 0 = döndürme yok; 90 = dört yön; küçük adım daha sıkı ama yavaş."));

            panel.Children.Add(Ui.Head("3) Yerleştir"));
            panel.Children.Add(Ui.Wrap(run));
            panel.Children.Add(info);
            panel.Children.Add(Ui.Head("Denemeler"));
            panel.Children.Add(attempts);
            panel.Children.Add(Ui.Wrap(
                Ui.Btn("Yenile", refreshAttempts),
                Ui.Btn("Bunu Tut (diğerlerini sil)", () => ctx.Guard(() =>
                {
                    var name = attempts.SelectedItem as string;
                    if (name == null) throw new InvalidOperationException("Listeden bir deneme seçin.");
                    // Passes the shared prefix and the selected name, so that attempt is kept and
                    // the other prefixed attempts are removed.
                    ctx.Ai.Call("removeAttempts(\"Yuvalama #\"," + IllustratorBridge.JsString(name) + ")");
                    refreshAttempts();
                })),
                Ui.Btn("Bu Denemeyi Sil", () => ctx.Guard(() =>
                {
                    var name = attempts.SelectedItem as string;
                    if (name == null) throw new InvalidOperationException("Listeden bir deneme seçin.");
                    // Passes the selected name with an empty second argument, so only that attempt
                    // is removed.
                    ctx.Ai.Call("removeAttempts(" + IllustratorBridge.JsString(name) + ",\"\")");
                    refreshAttempts();
                }))));
            return panel;
        }
    }
}
