/*
 * Builds the DTF tab: three numeric fields, a list of held designs bound to a DataGrid, layout
 * option checkboxes, three arrange buttons and a spot-colour check. Designs get into the list by
 * tagging the host selection with `dtfTagSelection` from a running id counter. Quantities come
 * from `DtfQuantityDialog`, and rows are merged into `_held` by Id. An arrange button commits
 * pending grid edits and tags the selection first if the list is empty. It then has the host
 * confirm that every held id still exists, reads the options and awaits `DtfRunner.ArrangeAsync`
 * while `_running` blocks re-entry. On success the list is moved to `_lastList` and cleared, so
 * "Son Listeyi Geri Al" can bring it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Linq;

namespace Illustrator2BrisaRa.App {
    /// <summary>
    /// The held list, id counter and last list are instance fields, so every UI built by this tab
    /// instance shares them.
    /// </summary>
    internal sealed class DtfTab : FeatureTab {
        internal override string Title { get { return "DTF"; } }
        internal override int Order { get { return 60; } }
        /// <summary>
        /// Each call creates fresh controls, and all handlers close over these locals plus the
        /// shared instance fields.
        /// </summary>
        internal override UIElement Build(HostContext ctx) {
            var film = new TextBox { Height = 36, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(8, 3, 8, 3), FontSize = 15, Text = "580", ToolTip = "Tabakalayarak Diz'de folyo yarıya bölünür." };
            var gap = new TextBox { Height = 36, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(8, 3, 8, 3), FontSize = 15, Text = "5", ToolTip = "Tasarımlar arası en az boşluk." };
            var edge = new TextBox { Height = 36, Padding = new Thickness(8, 3, 8, 3), FontSize = 15, Text = "0", ToolTip = "Yalnız Firesiz Diz için. Kesim çizgili ve tabakalı dizimlerde 10 mm sabittir." };
            FieldDefaults.Wire(ctx, "DtfFilmWidthText", film, "Folyo eni (mm)", "DTF");
            FieldDefaults.Wire(ctx, "DtfGapText", gap, "Aralık (mm)", "DTF");
            // The first column sizes to the widest label and the second gives the text boxes the
            // remaining width.
            var fields = new Grid { Margin = new Thickness(0, 0, 0, 8) }; fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); fields.ColumnDefinitions.Add(new ColumnDefinition());
            for (int row = 0; row < 3; row++) fields.RowDefinitions.Add(new RowDefinition());
            // Places one label and box pair on a row; only the last row drops the label's bottom
            // margin.
            Action<int, string, TextBox> add = delegate(int row, string caption, TextBox box) { var label = new TextBlock { Text = caption, Margin = new Thickness(0, 0, 14, row == 2 ? 0 : 6), VerticalAlignment = VerticalAlignment.Center }; Grid.SetRow(label, row); Grid.SetRow(box, row); Grid.SetColumn(box, 1); fields.Children.Add(label); fields.Children.Add(box); };
            add(0, "Folyo eni (mm)", film); add(1, "Aralık (mm)", gap); add(2, "Kenar payı (mm)", edge);
            // `ItemsSource` is `_held` itself, so rows added to or removed from the collection
            // appear in the grid without copying.
            var grid = new DataGrid { Height = 150, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Extended, HeadersVisibility = DataGridHeadersVisibility.Column, ItemsSource = _held };
            grid.Columns.Add(new DataGridTextColumn { Header = "Tasarım", Binding = new Binding("Label"), IsReadOnly = true, MinWidth = 150, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Ölçü (mm)", Binding = new Binding("SizeText"), IsReadOnly = true, Width = 100 });
            // Quantity edits reach the row only when the cell loses focus or the edit is
            // committed, which is why the arrange handler calls `CommitEdit` before reading
            // `_held`.
            grid.Columns.Add(new DataGridTextColumn { Header = "Adet", Binding = new Binding("Quantity") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 70 });
            var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 20, Text = "Tutulan tasarım yok." };
            var nest = new CheckBox { Margin = new Thickness(3, 0, 3, 6), IsChecked = true, FontSize = 14, Content = "Yuvalama (en az fire, gerçek şekle göre)", ToolTip = "Kapalıyken tasarımlar satır satır, sınır kutularıyla peş peşe dizilir. Yuvalama, kesim çizgisi (CutContour) olan nesnelerin gerçek şeklini kullanır." };
            var interleave = new CheckBox { Margin = new Thickness(3, 0, 3, 6), IsChecked = true, FontSize = 14, Content = "İç içe dizilime izin ver", ToolTip = "Açıkken, yatay alanda birden fazla tasarım yan yana dizilmek daha az fire veriyorsa farklı tasarımlar aynı satırda yer alır." };
            var rotate = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, FontSize = 14, Content = "Döndürmeye izin ver, adım (°)", ToolTip = "90: 0° ve 90°; 45: 8 açı; 15: 24 açı (yavaşlar)." };
            var rotateStep = new TextBox { Width = 70, Height = 30, Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 2, 6, 2), Text = "90" };
            var rotateRow = new DockPanel { Margin = new Thickness(3, 0, 3, 6) }; DockPanel.SetDock(rotate, Dock.Left); rotateRow.Children.Add(rotate); rotateRow.Children.Add(rotateStep);
            string symbolFile = Path.Combine(ctx.Dir, "dtf-use-symbols.txt");
            var symbols = new CheckBox { Margin = new Thickness(3, 0, 3, 8), FontSize = 14, Content = "Sembol olarak çoğalt (küçük dosya, hızlı)", ToolTip = "İşaretliyse her tasarım tek bir sembol tanımına çevrilir ve kopyalar bağlı sembol örnekleri olur. İşaretli değilse her kopya bağımsız nesnedir." };
            // The box stays checked when the file is missing or unreadable; only a file whose
            // trimmed text is exactly "0" unchecks it.
            bool check = true; try { if (File.Exists(symbolFile)) check = File.ReadAllText(symbolFile).Trim() != "0"; } catch { }
            symbols.IsChecked = check;
            // Saves the choice as "1" or "0" on every click; write failures are swallowed, so the
            // preference is simply not kept.
            symbols.Click += delegate { try { Directory.CreateDirectory(ctx.Dir); File.WriteAllText(symbolFile, symbols.IsChecked == true ? "1" : "0"); } catch { } };
            // Reads every option fresh at call time. `Positive` and `NonNegative` throw
            // `InvalidOperationException` naming the bad field, so callers must run this inside a
            // handler that catches.
            Func<DtfArrangeOptions> options = delegate {
                var o = new DtfArrangeOptions { Nest = nest.IsChecked == true, Interleave = interleave.IsChecked == true, UseSymbols = symbols.IsChecked == true, FilmMm = Positive(film.Text, "Folyo eni"), GapMm = NonNegative(gap.Text, "Aralık"), MarginMm = NonNegative(edge.Text, "Kenar payı") };
                // With rotation unchecked the step box is never parsed and `RotateStepDeg` is 0.
                o.RotateStepDeg = rotate.IsChecked == true ? Positive(rotateStep.Text, "Döndürme adımı") : 0;
                return o;
            };
            Func<string, string, int> askAndAdd = delegate(string mode, string title) {
                // Passes the next free id to the host, which returns the tagged items and a
                // "fresh" count.
                var mark = ctx.Ai.Call("dtfTagSelection(" + _nextId + ")");
                var rows = new List<DtfRow>();
                // Sizes are parsed with the invariant culture, so a value like "12.5" reads the
                // same under a comma-decimal locale.
                foreach (var d in ((System.Collections.IEnumerable)mark["items"]).Cast<Dictionary<string, object>>()) { rows.Add(new DtfRow { Id = Convert.ToInt32(d["id"]), Name = Convert.ToString(d["name"]), WidthMm = Convert.ToDouble(d["widthMm"], System.Globalization.CultureInfo.InvariantCulture), HeightMm = Convert.ToDouble(d["heightMm"], System.Globalization.CultureInfo.InvariantCulture) }); }
                // Advances the counter by the number of newly tagged objects so later tags don't
                // reuse ids, e.g. `_nextId` 1 with fresh 3 becomes 4.
                _nextId += Convert.ToInt32(mark["fresh"]);
                int fresh = 0;
                // `fresh` counts every row, named or not, so an unnamed third item becomes
                // "Tasarım 3" even if the first two had names.
                foreach (var row in rows) { fresh++; if (string.IsNullOrWhiteSpace(row.Name)) row.Name = "Tasarım " + fresh; }
                // A null result means the dialog was cancelled, and -1 tells the arrange handler
                // to stop.
                var list = DtfQuantityDialog.Ask(ctx, rows, _held, mode, title, options());
                if (list == null) return -1;
                int added = 0;
                foreach (var row in list) {
                    // Rows already held by Id only take the new quantity; unknown Ids are appended
                    // using the dialog row's Label as Name, and only these count as added.
                    var existing = _held.FirstOrDefault(delegate(DtfRow x) { return x.Id == row.Id; });
                    if (existing != null) existing.Quantity = row.Quantity;
                    else { _held.Add(new DtfRow { Id = row.Id, Name = row.Label, WidthMm = row.WidthMm, HeightMm = row.HeightMm, Quantity = row.Quantity }); added++; }
                }
                // Redraws the grid so quantities changed on existing rows show up.
                grid.Items.Refresh();
                status.Text = list.Count + " tasarım listede (" + added + " yeni). Adetleri listeden değiştirebilir, bir dizim düğmesine basabilirsiniz.";
                // Returns the number of rows the dialog gave back, so 0 is distinct from -1 for a
                // cancel.
                return list.Count;
            };
            var addButton = new Button { Height = 34, Margin = new Thickness(0, 0, 4, 0), Content = "Listeye Ekle", ToolTip = "Seçili nesnelerin her biri için adet ya da uzunluk sorar ve listeye ekler (grup tek tasarımdır)." };
            addButton.Click += delegate { ctx.Guard(delegate { askAndAdd("free", "Listeye Ekle"); }); };
            Action removeSelected = delegate {
                // Copies the selection first because removing rows from `_held` changes
                // `SelectedItems` during the loop.
                var selected = grid.SelectedItems.Cast<DtfRow>().ToList();
                if (selected.Count == 0) { status.Text = "Silinecek satırı listeden seçin."; return; }
                string what = selected.Count == 1 ? "\"" + selected[0].Name + "\" satırı" : selected.Count + " satır";
                if (Modal.Message(ctx.Owner, what + " listeden silinsin mi? (Illustrator'daki nesne silinmez.)", "Satırı Sil", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;
                foreach (var row in selected) _held.Remove(row);
                status.Text = _held.Count == 0 ? "Tutulan tasarım yok." : _held.Count + " tasarım tutuluyor.";
            };
            var remove = new Button { Height = 34, Margin = new Thickness(2, 0, 2, 0), Content = "Listeden Çıkar" };
            remove.Click += delegate { removeSelected(); };
            var clear = new Button { Height = 34, Margin = new Thickness(4, 0, 0, 0), Content = "Listeyi Temizle" };
            // Asks for confirmation only when there is something to clear.
            clear.Click += delegate { if (_held.Count > 0 && Modal.Message(ctx.Owner, "Listedeki " + _held.Count + " satırın hepsi silinsin mi?", "Listeyi Temizle", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return; _held.Clear(); status.Text = "Tutulan tasarım yok."; };
            var restoreLast = new Button { Height = 34, Margin = new Thickness(4, 0, 0, 0), Content = "Son Listeyi Geri Al", ToolTip = "Dizimi Illustrator'da Ctrl+Z ile geri aldıktan sonra son dizilen listeyi geri getirir." };
            // Puts back the same row objects that were snapshotted after the last successful
            // arrange, with the quantities they had then; the list currently held is discarded.
            restoreLast.Click += delegate { if (_lastList == null || _lastList.Count == 0) { status.Text = "Geri alınacak son liste yok."; return; } _held.Clear(); foreach (var row in _lastList) _held.Add(row); status.Text = _held.Count + " tasarım listeye geri yüklendi. Illustrator'da dizimi Ctrl+Z ile geri almadıysanız yeniden dizmeden önce kontrol edin."; };
            var toolbar = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(0, 0, 0, 6) }; toolbar.Children.Add(addButton); toolbar.Children.Add(remove); toolbar.Children.Add(clear); toolbar.Children.Add(restoreLast);
            // Delete is left alone while a cell TextBox has focus, so it still edits text in the
            // Adet column.
            grid.PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Delete && !(e.OriginalSource is TextBox)) { e.Handled = true; removeSelected(); } };
            // Mirrors the grid selection into the host document. This is skipped during a run, and
            // host errors are swallowed so selection in the grid keeps working.
            grid.SelectionChanged += delegate { if (_running) return; int[] ids = grid.SelectedItems.Cast<DtfRow>().Select(delegate(DtfRow h) { return h.Id; }).ToArray(); if (ids.Length > 0) { try { ctx.Ai.Call("dtfSelectByIds(" + IllustratorBridge.JsString(new JavaScriptSerializer().Serialize(ids)) + ")"); } catch { } } };
            var pane = new Border { Padding = new Thickness(10), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(217, 224, 232)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
            pane.Child = new StackPanel { Children = { new TextBlock { Margin = new Thickness(0, 0, 0, 4), FontWeight = FontWeights.SemiBold, Text = "Dizilecek tasarımlar" }, new TextBlock { Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Text = "Nesneleri seçip Listeye Ekle'ye basın (adet ya da uzunluk sorulur) ya da liste boşken doğrudan bir dizim düğmesine basın. Satırı silmek için seçip Delete." }, toolbar, grid } };
            var arrangeButtons = new List<Button>();
            // Each button is registered in `arrangeButtons` so a run can disable all three. Outer
            // margins are dropped for "free" on the left and "sheet" on the right.
            Func<string, string, string, Button> ArrangeButton = delegate(string mode, string caption, string tip) {
                    var button = new Button { Height = 46, Margin = new Thickness(mode == "free" ? 0 : 3, 0, mode == "sheet" ? 0 : 3, 0), Content = new TextBlock { Text = caption, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }, ToolTip = tip };
                    button.Click += async delegate {
                        // The async handler can be clicked again while an await is pending, and
                        // `_running` turns those clicks away.
                        if (_running) return;
                        try {
                            grid.CommitEdit(DataGridEditingUnit.Row, true);
                            // With an empty list, the current selection is tagged via the dialog
                            // titled for this mode; a cancel ends the click here.
                            if (_held.Count == 0 && askAndAdd(mode, DtfRunner.ModeTitle(mode)) < 0) return;
                            // Selects every held object in the host by id, and the host reports
                            // which ids it could not find.
                            var found = ctx.Ai.Call("dtfSelectByIds(" + IllustratorBridge.JsString(new JavaScriptSerializer().Serialize(_held.Select(delegate(DtfRow h) { return h.Id; }).ToArray())) + ")");
                            var missing = ((System.Collections.IEnumerable)found["missing"]).Cast<object>().Select(delegate(object x) { return Convert.ToInt32(x); }).ToList();
                            // Only the first missing design is named in the error.
                            if (missing.Count > 0) throw new InvalidOperationException("\"" + _held.First(delegate(DtfRow h) { return h.Id == missing[0]; }).Name + "\" belgede artık yok. Satırı silip nesneyi yeniden ekleyin.");
                            // Negative quantities are rejected while zero is let through.
                            if (_held.Any(delegate(DtfRow h) { return h.Quantity < 0; })) throw new InvalidOperationException("Bir satırın adedi geçersiz.");
                            // Options are parsed before `_running` is set, and a parse error goes
                            // straight to the catch.
                            var arrangeOptions = options();
                            // Besides disabling the buttons, `_running` also silences
                            // `SelectionChanged` host calls while the layout runs.
                            _running = true; foreach (var other in arrangeButtons) other.IsEnabled = false;
                            // Progress text is marshalled onto the UI thread and dropped once
                            // `_running` is false, so a late update can't overwrite the final
                            // result.
                            var result = await DtfRunner.ArrangeAsync(ctx.Ai, _held.ToList(), mode, arrangeOptions, delegate(string text) { status.Dispatcher.BeginInvoke(new Action(delegate { if (_running) status.Text = text; })); });
                            // Snapshots the list for restoring before clearing it; a failed run
                            // leaves both `_held` and `_lastList` as they were.
                            _lastList = _held.ToList();
                            // Only the first line of the multi-line result goes to the host status
                            // bar.
                            _held.Clear(); status.Text = result; ctx.Status(result.Split('\n')[0], false);
                        } catch (Exception ex) { status.Text = "Dizim yapılamadı: " + ex.Message; Modal.Message(ctx.Owner, ex.Message, "DTF Dizim", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None); }
                        finally { _running = false; foreach (var other in arrangeButtons) other.IsEnabled = true; }
                    };
                    arrangeButtons.Add(button); return button;
                };
            // The three modes, "free", "frame" and "sheet", are passed unchanged to `askAndAdd`,
            // `ModeTitle` and `ArrangeAsync`.
            var buttonRow = new UniformGrid { Rows = 1, Columns = 3 };
            buttonRow.Children.Add(ArrangeButton("free", "Firesiz Diz", "Folyo eni, aralık ve kenar payıyla tek sayfada, belirtilen adetlerde peş peşe dizer."));
            buttonRow.Children.Add(ArrangeButton("frame", "Kesim Çizgisi ile Diz", "10 mm kenar paylı, en çok 1 m'lik çerçeveli parçalar halinde dizer; köşe işaretleri eklenir."));
            buttonRow.Children.Add(ArrangeButton("sheet", "Tabakalayarak Diz", "Folyoyu yan yana iki tabakaya (35 cm'e kadar) böler; her tabaka çerçeveli ve CutContour sınırlıdır."));
            var spot = new Button { Height = 38, Margin = new Thickness(0, 10, 0, 0), Content = "Spot Renkleri Kontrol Et", ToolTip = "White, Clear ve Promoter spotlarını overprint yapar; Promoter en üstte olacak şekilde sıralar." };
            // Shows the counts the host returns for each spot name and overprint kind.
            spot.Click += delegate { ctx.Guard(delegate { var result = ctx.Ai.Call("dtfSpotCheck()"); Modal.Message(ctx.Owner, "White: " + result["White"] + "\nClear: " + result["Clear"] + "\nPromoter: " + result["Promoter"] + "\nOverprint Fill: " + result["FillOverprints"] + "\nOverprint Outline: " + result["OutlineOverprints"] + "\n\nKatman sırası: Promoter > Clear > White > normal tasarım", "Spot Renkleri Kontrol Et", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None); }); };
            return new StackPanel { Margin = new Thickness(12), Children = { new TextBlock { Margin = new Thickness(0, 0, 0, 10), FontSize = 20, FontWeight = FontWeights.SemiBold, Text = "DTF Dizim" }, fields, pane, new StackPanel { Margin = new Thickness(0, 10, 0, 0), Children = { nest, interleave, rotateRow, symbols } }, buttonRow, status, spot } };
        }
        /// <summary>
        /// Throws if the text is not numeric or is zero or below.
        /// </summary>
        private static double Positive(string text, string name) { double v; try { v = (double)Ui.ParseNumber(text); } catch { throw new InvalidOperationException(name + " sayısal olmalıdır."); } if (v <= 0) throw new InvalidOperationException(name + " sıfırdan büyük olmalıdır."); return v; }
        /// <summary>
        /// Like `Positive`, but zero is accepted.
        /// </summary>
        private static double NonNegative(string text, string name) { double v; try { v = (double)Ui.ParseNumber(text); } catch { throw new InvalidOperationException(name + " sayısal olmalıdır."); } if (v < 0) throw new InvalidOperationException(name + " sıfırdan küçük olamaz."); return v; }
        private readonly System.Collections.ObjectModel.ObservableCollection<DtfRow> _held = new System.Collections.ObjectModel.ObservableCollection<DtfRow>();
        /// <summary>
        /// Ids start at 1 and only ever grow, so a removed row's id is never given out again by
        /// this instance.
        /// </summary>
        private int _nextId = 1;
        /// <summary>
        /// Null until the first successful arrange.
        /// </summary>
        private List<DtfRow> _lastList;
        private bool _running;
    }
}
