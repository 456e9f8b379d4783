/*
 * The DTF quantity dialog: one row per design just tagged, where the user types either how many
 * copies are needed or how many metres of film to fill; DtfQuantityRow keeps the two in step
 * through the length and count functions given here, which lay the design out alone with the
 * layout engine in the chosen mode (film width, margins, gap, rotation and batches as the
 * arrangement uses them).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal static class DtfQuantityDialog
    {
        /// <summary>
        /// Shows the rows (a design already in the list starts with its held quantity) and returns
        /// them with the quantities entered, or null when cancelled.
        /// </summary>
        internal static List<DtfQuantityRow> Ask(HostContext ctx, IList<DtfRow> rows, IList<DtfRow> held, string mode, string title, DtfArrangeOptions options)
        {
            Func<double, double, int, double> length = (w, h, n) => FilmMetres(w, h, n, mode, options);
            Func<double, double, double, int> count = (w, h, metres) => CountFor(w, h, metres, mode, options);
            var list = rows.Select(r =>
            {
                var old = held.FirstOrDefault(x => x.Id == r.Id);
                return new DtfQuantityRow { Id = r.Id, Label = r.Name, WidthMm = r.WidthMm, HeightMm = r.HeightMm, LengthFor = length, QuantityFor = count, Quantity = old != null ? old.Quantity : r.Quantity };
            }).ToList();
            var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, MaxHeight = 360, ItemsSource = list, Margin = new Thickness(0, 8, 0, 8) };
            grid.Columns.Add(new DataGridTextColumn { Header = "Tasarım", Binding = new Binding("Label"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Ölçü (mm)", Binding = new Binding("SizeText") { Mode = BindingMode.OneWay }, IsReadOnly = true, Width = 100 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Adet", Binding = new Binding("Quantity") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 70 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Folyo (m)", Binding = new Binding("LengthText") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 80 });
            var window = new Window { Title = title, Width = 560, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize };
            var ok = new Button { Content = "Tamam", Width = 90, Height = 30, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
            var cancel = new Button { Content = "İptal", Width = 90, Height = 30, IsCancel = true };
            ok.Click += delegate { grid.CommitEdit(DataGridEditingUnit.Row, true); window.DialogResult = true; };
            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(Ui.Note("Her tasarım için adet ya da dolduracağı folyo uzunluğunu (metre) girin; biri değişince öteki hesaplanır. Uzunluk, tasarımın " + DtfRunner.ModeTitle(mode) + " ile tek başına dizilmesine göredir."));
            panel.Children.Add(grid);
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
            window.Content = panel;
            return Modal.Show(window, ctx.Owner) == true ? list : null;
        }

        /// <summary>
        /// Metres of film that n copies of a w × h mm design take alone in this mode (0 when none
        /// or when it does not fit the film); sheet mode counts sheets side by side in pairs,
        /// each at least DtfRunner.SheetMinMm tall.
        /// </summary>
        private static double FilmMetres(double w, double h, int n, string mode, DtfArrangeOptions o)
        {
            if (n <= 0 || w <= 0 || h <= 0) return 0;
            double margin = mode == "free" ? o.MarginMm : DtfRunner.CutMarginMm, width = mode == "sheet" ? o.FilmMm / 2 : o.FilmMm;
            if (width <= 2 * margin) return 0;
            var item = new DtfMultiItem { Label = "", Quantity = n };
            item.Regions.Add(DtfMultiLayoutEngine.Rectangle(0, 0, w, h));
            var r = DtfMultiLayoutEngine.Layout(new[] { item }, new DtfMultiSettings
            {
                FilmWidthMm = width, GapMm = o.GapMm, EdgeMarginMm = margin, Interleave = true, RotationsDeg = DtfRunner.Angles(o.RotateStepDeg).ToArray(),
                MaxBatchLengthMm = mode == "frame" ? DtfRunner.FrameMaxMm : mode == "sheet" ? DtfRunner.SheetMaxMm : 0,
                SingleBatchUpToMm = mode == "frame" ? DtfRunner.FrameSingleMm : 0,
            });
            if (r.Unplaced.Count > 0 || r.Batches.Count == 0) return 0;
            if (mode != "sheet") return r.LengthMm / 1000;
            var lens = r.Batches.Select(b => Math.Max(DtfRunner.SheetMinMm, b.LengthMm)).ToList();
            if (lens.Count % 2 == 1) lens.Add(DtfRunner.SheetMinMm);
            double total = 0;
            for (int q = 0; q < lens.Count; q += 2) total += Math.Max(lens[q], lens[q + 1]);
            return total / 1000;
        }

        /// <summary>The most copies whose film length stays within the metres given (0 if not even one).</summary>
        private static int CountFor(double w, double h, double metres, string mode, DtfArrangeOptions o)
        {
            Func<int, bool> fits = n => { var l = FilmMetres(w, h, n, mode, o); return l > 0 && l <= metres + 1e-9; };
            if (!fits(1)) return 0;
            int lo = 1, hi = 2;
            while (hi <= 100000 && fits(hi)) { lo = hi; hi *= 2; }
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (fits(mid)) lo = mid; else hi = mid; }
            return lo;
        }
    }
}
