/*
 * Drives a modal dialog that reads the size of the selected label design from the host document,
 * works out how many copies fit on a board and on a sheet, and prices material and printing. Every
 * input sits in one keyed map of controls. Change events run a guarded Calculate, which passes the
 * form values to LabelDuplicateEngine and writes the results back. The quantity either follows the
 * sheet count or stays as typed, and a flag tracks which. The form is saved to JSON state, preset
 * and default files in the add-in directory, and the start buttons send the layout as JSON to a
 * host script that places the copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// Static helpers build the form controls, and ShowAsync builds the single dialog. All dialog
    /// state lives in ShowAsync locals captured by its local functions and lambdas, so every event
    /// handler shares the same field map and flags.
    /// </summary>
    internal static class LabelDuplicateForm
    {
        /// <summary>
        /// Read-only boxes get a grey background so computed outputs stand apart from inputs. Every
        /// box has the same 30-pixel height, so it fits inside the 38-pixel grid rows.
        /// </summary>
        private static TextBox FormBox(string value = "", bool readOnly = false)
        {
            return new TextBox
            {
                Text = value,
                IsReadOnly = readOnly,
                Height = 30,
                MinWidth = 88,
                Padding = new Thickness(8, 3, 8, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = readOnly ? Brushes.WhiteSmoke : Brushes.White
            };
        }

        /// <summary>
        /// The item list is built once so that ItemsSource and the selection lookup work on the
        /// same objects.
        /// </summary>
        private static ComboBox FormCombo(IEnumerable<object> values, string selected, bool editable = true)
        {
            var items = values.ToList();
            var input = new ComboBox
            {
                Height = 30,
                MinWidth = 88,
                IsEditable = editable,
                Padding = new Thickness(6, 2, 6, 2),
                ItemsSource = items,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // An editable combo takes the text as given even when no item matches. A fixed combo
            // selects the first item whose current-culture string equals the selection, and stays
            // unselected when none does.
            if (editable) input.Text = selected;
            else input.SelectedItem = items.FirstOrDefault(item => string.Equals(Convert.ToString(item, CultureInfo.CurrentCulture), selected, StringComparison.CurrentCulture));
            return input;
        }

        /// <summary>
        /// A paired grid holds two caption/field column pairs side by side; otherwise it holds one
        /// pair. Each row is a fixed 38 pixels, so callers must pass the exact number of rows they
        /// fill.
        /// </summary>
        private static Grid FormGrid(bool paired, int rows)
        {
            var grid = new Grid { Margin = new Thickness(8, 6, 8, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(paired ? 118 : 126) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            if (paired)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(122) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            }
            for (int i = 0; i < rows; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
            return grid;
        }

        /// <summary>
        /// The pair index picks the column pair: pair 0 uses columns 0 and 1, and pair 1 uses
        /// columns 2 and 3. The field's margin is overwritten here, so any margin set before the
        /// call is lost.
        /// </summary>
        private static void FormRow(Grid grid, int row, int pair, string caption, Control field)
        {
            int column = pair * 2;
            var label = new TextBlock { Text = caption, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
            field.Margin = new Thickness(4, 4, 4, 4);
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column + 1);
            grid.Children.Add(field);
        }

        private static GroupBox FormGroup(string title, UIElement content)
        {
            return new GroupBox
            {
                Header = title,
                Content = content,
                Margin = new Thickness(6, 5, 6, 5),
                Padding = new Thickness(4),
                FontSize = 12,
                BorderBrush = Brushes.Gray
            };
        }

        private static Button FormButton(string caption, double height = 31)
        {
            return new Button { Content = caption, Height = height, Margin = new Thickness(6, 4, 6, 4), FontSize = 12, Padding = new Thickness(10, 3, 10, 3) };
        }

        /// <summary>
        /// The glyph is drawn in the Segoe MDL2 Assets symbol font. The button is a fixed square of
        /// the given size, and the tooltip is its only readable text.
        /// </summary>
        private static Button IconButton(string glyph, string tooltip, double size = 32)
        {
            var icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return new Button { Content = icon, Height = size, Width = size, Margin = new Thickness(3, 4, 3, 4), Padding = new Thickness(0), ToolTip = tooltip };
        }

        /// <summary>
        /// Builds the footer line under the layout and reports whether the surplus should be shown
        /// in red. For example, 1000 labels at 240 per sheet gives 5 sheets, 1200 labels and a 20%
        /// surplus, so Warning is true. 1000 labels at 250 per sheet gives exactly 4 sheets and 0%.
        /// </summary>
        internal static (string Text, bool Warning) BuildQuantityFeedback(int quantity, int sheetLabels, bool quantityManuallyEdited, int designCount)
        {
            // With several selected designs, a suffix shows the total if each design is duplicated
            // separately, for example 3 designs × 240 = 720. The product is computed as long so
            // large counts do not overflow int.
            string separateTotal = designCount > 1 ? "  (ayrı çoğaltılırsa " + designCount.ToString() + " tasarım × " + sheetLabels.ToString("N0", CultureInfo.CurrentCulture) + " = " + ((long)designCount * sheetLabels).ToString("N0", CultureInfo.CurrentCulture) + ")" : string.Empty;
            // When no quantity was typed, or either count is zero or less, only the sheet capacity
            // is shown and no warning is raised. This also keeps the division below from dividing
            // by zero.
            if (!quantityManuallyEdited || quantity <= 0 || sheetLabels <= 0)
                return ("Dizilimden çıkan: " + sheetLabels.ToString("N0", CultureInfo.CurrentCulture) + " etiket" + separateTotal, false);

            // Sheets are rounded up, so any remainder costs a full extra sheet.
            int sheets = (int)Math.Ceiling((double)quantity / sheetLabels);
            long produced = (long)sheets * sheetLabels;
            double percent = (double)(produced - quantity) / quantity * 100.0;
            // The threshold is inclusive: a surplus of exactly 6% already raises the warning.
            bool warning = percent >= 6.0;
            string text =
                "Dizilimden çıkan: " + sheets.ToString(CultureInfo.CurrentCulture) + " Tabaka (" +
                produced.ToString("N0", CultureInfo.CurrentCulture) + " etiket, istenen " +
                quantity.ToString("N0", CultureInfo.CurrentCulture) + ", fazlalık %" +
                percent.ToString("0.#", CultureInfo.CurrentCulture) + ")" + separateTotal;
            return (text, warning);
        }

        /// <summary>
        /// Wraps Ui.ParseNumber so callers get false instead of an exception. NaN and infinity also
        /// count as invalid, so they never reach the layout math.
        /// </summary>
        private static bool TryDouble(string text, out double value)
        {
            value = 0;
            try
            {
                value = (double)Ui.ParseNumber(text);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch { return false; }
        }

        /// <summary>
        /// Asks the host script for the selected design's size and count. Sizes are rounded to 0.1
        /// mm with banker's rounding, so 50.25 becomes 50.2.
        /// </summary>
        private static void GetLabelCutSizeMm(HostContext ctx, out double widthMm, out double heightMm, out int count)
        {
            var info = ctx.Ai.Call("labelSource()");
            widthMm = (double)Math.Round(CalculatorKeys.Number(info, "widthMm"), 1, MidpointRounding.ToEven);
            heightMm = (double)Math.Round(CalculatorKeys.Number(info, "heightMm"), 1, MidpointRounding.ToEven);
            // The cast truncates the count toward zero.
            count = (int)CalculatorKeys.Number(info, "count");
        }

        /// <summary>
        /// Returns the link stored in the open document. It returns null when the stored text is
        /// blank or unparsable, when the host call throws, or when the link belongs to a company
        /// other than the API session's current one. The company check is skipped when there is no
        /// API or no current company id.
        /// </summary>
        private static AiDocumentLink ReadLink(HostContext ctx)
        {
            try
            {
                string raw = ctx.Ai.Call("getLink()")["link"] as string;
                if (string.IsNullOrWhiteSpace(raw)) return null;
                AiDocumentLink link = new JavaScriptSerializer().Deserialize<AiDocumentLink>(raw);
                if (link != null && ctx.Api != null && ctx.Api.CurrentCompanyId != Guid.Empty && link.CompanyId != ctx.Api.CurrentCompanyId)
                    return null;
                return link;
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers the customer recorded in the document link and falls back to the context
        /// customer. The result is always trimmed and never null.
        /// </summary>
        private static string ActiveDesignCustomerName(HostContext ctx)
        {
            AiDocumentLink link = ReadLink(ctx);
            if (link != null && !string.IsNullOrWhiteSpace(link.CustomerName))
                return link.CustomerName.Trim();
            return ctx.Customer == null ? string.Empty : (ctx.Customer.Name ?? string.Empty).Trim();
        }

        /// <summary>
        /// Replaces the listed Turkish capitals and ç/ğ/ş with ASCII letters, and strips combining
        /// dot-above and cedilla marks, before calling LocalPaths.SanitizeFileName. This way
        /// decomposed letters also lose their marks.
        /// </summary>
        private static string BaskiFileNameText(string value)
        {
            return LocalPaths.SanitizeFileName((value ?? string.Empty).Replace("ç", "c").Replace('ğ', 'g').Replace('ş', 's').Replace('Ş', 'S').Replace('Ğ', 'G').Replace('İ', 'I').Replace('Ç', 'C').Replace("\u0307", string.Empty).Replace("\u0327", string.Empty)).Trim();
        }

        /// <summary>
        /// Cuts the name at the earliest 'ebatında' or 'ebatinda' marker (case-insensitive), then
        /// strips whitespace and edge separators. For example, 'Etiket - ebatında 50x30' is cut to
        /// 'Etiket -', which ends up as 'Etiket'.
        /// </summary>
        private static string TrimLabelNameAtSize(string labelName)
        {
            if (string.IsNullOrWhiteSpace(labelName)) return string.Empty;
            int cut = -1;
            foreach (string marker in new[] { "ebatında", "ebatinda" })
            {
                int index = labelName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index >= 0 && (cut < 0 || index < cut)) cut = index;
            }
            return (cut < 0 ? labelName : labelName.Substring(0, cut)).Trim().Trim('-', '_', ',', '.').Trim();
        }

        /// <summary>
        /// Builds the product label sent with the layout. It is the trimmed product name and the
        /// product code joined by an underscore, with empty parts dropped. Otherwise it is the
        /// document file name without extension, and failing that an empty string.
        /// </summary>
        private static string ProductLabel(HostContext ctx)
        {
            AiDocumentLink link = ReadLink(ctx);
            if (link != null && (!string.IsNullOrWhiteSpace(link.ProductName) || !string.IsNullOrWhiteSpace(link.ProductCode)))
            {
                string joined = string.Join("_", new[] { TrimLabelNameAtSize(link.ProductName), link.ProductCode }.Select(BaskiFileNameText).Where(part => !string.IsNullOrWhiteSpace(part)));
                if (!string.IsNullOrWhiteSpace(joined)) return joined;
            }
            try { return Path.GetFileNameWithoutExtension(Convert.ToString(ctx.Ai.Call("fileInfo()")["name"])); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Shows a small modal text prompt, and Enter presses Uygula through IsDefault. value
        /// always receives the box text, but it is meaningful only when the method returns true,
        /// which happens only when Uygula closed the dialog.
        /// </summary>
        private static bool PromptText(HostContext ctx, string title, string label, string initial, out string value)
        {
            var input = new TextBox { Text = initial, Height = 34, Margin = new Thickness(12, 5, 12, 10), Padding = new Thickness(7, 3, 7, 3), FontSize = 15 };
            var apply = new Button { Content = "Uygula", Width = 100, Height = 34, Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(12, 12, 12, 0), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(input);
            panel.Children.Add(apply);
            var dialog = new Window { Title = title, Width = 390, Height = 175, ResizeMode = ResizeMode.NoResize, Content = panel };
            input.SelectAll();
            // Focus is set on Loaded because the box has no visual tree until the window is shown.
            dialog.Loaded += delegate { input.Focus(); Keyboard.Focus(input); };
            apply.Click += delegate { dialog.DialogResult = true; };
            bool accepted = Modal.Show(dialog, ctx.Owner, null).GetValueOrDefault();
            value = input.Text;
            return accepted;
        }

        /// <summary>
        /// Reads the selection, builds the whole dialog, wires its events and shows it modally. The
        /// shared state is the fields map keyed by field name, the updating guard, the
        /// manual-quantity flag, and the last good settings and result. All of it is captured by
        /// the local helpers below, which is why they are local functions rather than class
        /// members.
        /// </summary>
        internal static async System.Threading.Tasks.Task ShowAsync(HostContext ctx)
        {
            // designTotal is the number of selected designs and is used only in the quantity
            // feedback text.
            GetLabelCutSizeMm(ctx, out double sourceWidth, out double sourceHeight, out int designTotal);
            int complexity = (int)CalculatorKeys.Number(ctx.Ai.Call("selectionComplexity()"), "leaves");
            // More than 30 leaf objects triggers a confirmation with No as the default. Any answer
            // other than Yes ends the method without opening the dialog.
            if (complexity > 30 && Modal.Message(ctx.Owner, "Seçili tasarım çok parçalı (" + complexity.ToString() + " alt nesne). Yüzlerce/binlerce kopya oluşturulurken Illustrator uzun süre yanıt vermeyebilir.\n\nDevam edilsin mi?", "Etiket Çoğalt", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // TL at rate 1 is always first. Index 0 and the fallbacks elsewhere therefore mean TL,
            // and every price multiplied by a rate ends up in TL.
            var currencies = new List<BrisaRaCurrencyRate> { new BrisaRaCurrencyRate { Code = "TL", Rate = 1m, DisplayName = "TL" } };
            // Rates are fetched only when an API key is configured; otherwise the list stays TL
            // only.
            if (!string.IsNullOrWhiteSpace(ctx.Settings.ApiKey))
            {
                try
                {
                    var schema = await ctx.Api.GetEditProductSchemaAsync();
                    // Entries with a blank code, a rate of zero or less, or a TL code are dropped,
                    // so TL never appears twice.
                    currencies.AddRange((schema.ReferenceCurrencies ?? new List<BrisaRaCurrencyRate>())
                        .Where(x => !string.IsNullOrWhiteSpace(x.Code) && x.Rate > 0 && !string.Equals(x.Code, "TL", StringComparison.OrdinalIgnoreCase)));
                }
                catch (Exception ex) { Modal.Message(ctx.Owner, "Güncel döviz kurları alınamadı; yalnızca TL kullanılacak. " + ex.Message, "Döviz Kurları", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
            }

            // Every input and output control is registered here under a string key. The
            // calculator, persistence and presets all go through this map, so keys must match
            // editableKeys and the names read in ReadSettings.
            var fields = new Dictionary<string, Control>();
            // Width and Height come from the selection and are read-only, while the column and row
            // counts can be edited.
            var label = FormGrid(true, 2);
            FormRow(label, 0, 0, "Yatay Ölçü", FieldBox("Width", LabelDuplicateForm.Format(sourceWidth), true));
            FormRow(label, 0, 1, "Yatay Adet", FieldCombo("Columns", Enumerable.Range(1, 36).Select(v => (object)v), "1"));
            FormRow(label, 1, 0, "Dikey Ölçü", FieldBox("Height", LabelDuplicateForm.Format(sourceHeight), true));
            FormRow(label, 1, 1, "Dikey Adet", FieldBox("Rows", "1"));
            // The board pitch fields are read-only and are filled by ShowResult from the engine's
            // adjusted settings.
            var board = FormGrid(true, 3);
            FormRow(board, 0, 0, "Yatay Adım", FieldBox("SheetWidth", "0", true));
            FormRow(board, 0, 1, "Yatay Adet", FieldBox("SheetsX", "1"));
            FormRow(board, 1, 0, "Dikey Adım", FieldBox("SheetHeight", "0", true));
            FormRow(board, 1, 1, "Dikey Adet", FieldBox("SheetsY", "1"));
            FormRow(board, 2, 0, "1/2 Tahta E. Sayısı", FieldBox("HalfBoardLabels", "", true));
            FormRow(board, 2, 1, "Tahta Etiket Sayısı", FieldBox("BoardLabels", "", true));
            // Used width and height are outputs: the board pitch times the board count in each
            // direction.
            var sheet = FormGrid(true, 2);
            FormRow(sheet, 0, 0, "Tabaka Yatay Ölçü", FieldBox("UsedWidth", "", true));
            FormRow(sheet, 0, 1, "Tabaka Dikey Ölçü", FieldBox("UsedHeight", "", true));
            // Direction is a fixed combo. Only the value 'Yatay' is checked when the layout is
            // built; anything else counts as vertical appending.
            FormRow(sheet, 1, 0, "İlave Yön", FieldCombo("Direction", new object[]{"Yatay","Dikey"}, "Yatay", false));
            FormRow(sheet, 1, 1, "Tabaka Etiket Sayısı", FieldBox("SheetLabels", "", true));
            var layoutGroups = new StackPanel();
            layoutGroups.Children.Add(LabelDuplicateForm.FormGroup("Etiket", label));
            layoutGroups.Children.Add(LabelDuplicateForm.FormGroup("Tahta", board));
            layoutGroups.Children.Add(LabelDuplicateForm.FormGroup("Tabaka", sheet));
            // Seven rows: five machine inputs, then two check boxes that span both columns.
            var machine = FormGrid(false, 7);
            // Film and Heads are editable combos, so values outside the list can be typed. Heads
            // also limits how many column counts are offered after each calculation.
            FormRow(machine, 0, 0, "Folyo Eni", FieldCombo("Film", new object[]{1030,1000,980,750,680,590,295,250}, "980"));
            FormRow(machine, 1, 0, "Baskı Uzunluğu", FieldBox("Length", "595"));
            FormRow(machine, 2, 0, "Etiketler Arası", FieldBox("Gap", "2"));
            FormRow(machine, 3, 0, "Etiketler - Çerçeve", FieldBox("Margin", "10"));
            FormRow(machine, 4, 0, "Döküm Kafası", FieldCombo("Heads", new object[]{1,4,5,6,8,10,12,16,20,24,46}, "12"));
            var rotate = new CheckBox { Content = "Etiketi 90 Çevir", FontSize=11, Margin=new Thickness(4,3,0,1) };
            // Rotate is registered in fields so it is saved, but it has its own rotation handler
            // instead of the generic recalculation handler.
            fields["Rotate"] = rotate; Grid.SetRow(rotate, 5); Grid.SetColumnSpan(rotate, 2); machine.Children.Add(rotate);
            var asSymbol = new CheckBox { Content = "Symbol Olarak Çoğalt", FontSize = 11, Margin = new Thickness(4, 1, 0, 3),
                ToolTip = "Etiketler bağımsız kopya yerine tek bir sembol tanımının örnekleri olarak oluşturulur; tasarımı bir kez düzenlemek tüm kopyaları günceller." };
            fields["AsSymbol"] = asSymbol; Grid.SetRow(asSymbol, 6); Grid.SetColumnSpan(asSymbol, 2); machine.Children.Add(asSymbol);
            var auto = LabelDuplicateForm.FormButton("Değerleri Otomatik Al");
            var start = LabelDuplicateForm.FormButton("Dizilime Başla", 36);
            var controls = new StackPanel();
            controls.Children.Add(LabelDuplicateForm.FormGroup("", machine));
            controls.Children.Add(auto); controls.Children.Add(start);
            var startAll = LabelDuplicateForm.FormButton("Hepsini Dizilime Başla", 28);
            controls.Children.Add(startAll);
            // The cost column is widened to fit a price box next to its currency picker.
            var cost = FormGrid(false, 10);
            cost.ColumnDefinitions[1].Width = new GridLength(142);
            FormRow(cost, 0, 0, "Etiket Adeti", FieldBox("Quantity", "0"));
            FormRow(cost, 1, 0, "Silindir Yüksekliği", FieldBox("Thickness", "1,7"));
            FormRow(cost, 2, 0, "1 Etiket Gramajı", FieldBox("GramsPerLabel", "", true));
            FormRow(cost, 3, 0, "Toplam Hammadde", FieldBox("MaterialGrams", "", true));
            // The material price is entered per kilogram in the chosen currency; ReadSettings
            // converts it to TL per gram.
            FormRow(cost, 4, 0, "Hammadde Kg Birim", CurrencyBox("MaterialKgPrice", "190", "MaterialCurrency"));
            FormRow(cost, 5, 0, "Hammadde Maliyeti", FieldBox("MaterialCost", "", true));
            FormRow(cost, 6, 0, "Baskı Birim", CurrencyBox("PrintPrice", "60", "PrintCurrency"));
            FormRow(cost, 7, 0, "Baskı (m²)", FieldBox("PrintArea", "", true));
            FormRow(cost, 8, 0, "Baskı Maliyet", FieldBox("PrintCost", "", true));
            FormRow(cost, 9, 0, "Toplam Maliyet", FieldBox("TotalCost", "", true));
            // The quote box is free text. The add button appends computed lines, and the text is
            // saved in the state file.
            var quote = new TextBox { AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, MinHeight=290, Margin=new Thickness(6) };
            var addQuote = LabelDuplicateForm.FormButton("Teklif Metnine Ekle", 38);
            var clearQuote = LabelDuplicateForm.FormButton("Teklif Metnini Sıfırla", 38);
            var quoteBoard = new DockPanel();
            var quoteActions = new StackPanel(); quoteActions.Children.Add(addQuote); quoteActions.Children.Add(clearQuote);
            DockPanel.SetDock(quoteActions, Dock.Bottom); quoteBoard.Children.Add(quoteActions); quoteBoard.Children.Add(quote);
            var grid = new Grid { Margin=new Thickness(8,6,8,8), MinWidth=1200 };
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(470)});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(250)});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(300)});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            Grid.SetColumn(layoutGroups,0); grid.Children.Add(layoutGroups);
            Grid.SetColumn(controls,1); grid.Children.Add(controls);
            var costGroup = LabelDuplicateForm.FormGroup("", cost);
            Grid.SetColumn(costGroup,2); grid.Children.Add(costGroup);
            Grid.SetColumn(quoteBoard,3); grid.Children.Add(quoteBoard);
            // The cost tab is a read-only monospaced summary that is rebuilt after every
            // successful calculation.
            var summary = new TextBox { IsReadOnly=true, AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, Margin=new Thickness(8), FontFamily=new FontFamily("Consolas") };
            // Both styles are looked up in application resources, and FindResource throws if they
            // are not defined.
            var tabs = new TabControl { Margin = new Thickness(8, 6, 8, 0), Style = (Style)Application.Current.FindResource("CorelTabControl"), ItemContainerStyle = (Style)Application.Current.FindResource("CorelTabItem") };
            var layoutScroll = new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            tabs.Items.Add(new TabItem { Header = "Yerleşim", Content = layoutScroll }); tabs.Items.Add(new TabItem { Header = "Maliyet", Content = summary });
            // The linked customer name seeds the info combo and, on load, also overrides any
            // restored info text.
            var linkedCustomerName = LabelDuplicateForm.ActiveDesignCustomerName(ctx);
            // The list starts with an empty entry so the info text can be cleared from the
            // drop-down. The customer is added only when known, followed by two fixed entries.
            var infoItems = new List<object> { "" };
            if (!string.IsNullOrWhiteSpace(linkedCustomerName)) infoItems.Add(linkedCustomerName);
            infoItems.Add("zendanex");
            infoItems.Add("GalraVel");
            // Info is editable, so any typed text is sent as page info.
            var info = LabelDuplicateForm.FormCombo(infoItems, linkedCustomerName ?? "", true); info.Width = 430; info.HorizontalAlignment = HorizontalAlignment.Left; info.Margin = new Thickness(10,5,10,5);
            var addPageInfo = new CheckBox { Content="Sayfa bilgisi", IsChecked=true, VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(6,0,16,0), FontSize=12 };
            fields["AddPageInfo"] = addPageInfo;
            // The preset picker is not editable; refreshPresets fills it from the presets file
            // when the dialog loads.
            var presetName = LabelDuplicateForm.FormCombo(new object[0], "", false); presetName.Width=120; presetName.Margin=new Thickness(6,5,6,5);
            var newPreset=LabelDuplicateForm.IconButton("\uE710","Yeni PreSet"); var updatePreset=LabelDuplicateForm.IconButton("\uE74E","Seçili PreSet'i güncelle"); var deletePreset=LabelDuplicateForm.IconButton("\uE74D","Seçili PreSet'i sil");
            var layoutTotal = new TextBlock { VerticalAlignment=VerticalAlignment.Center, FontWeight=FontWeights.SemiBold, Margin=new Thickness(6,0,12,0), FontSize=13, Foreground=Brushes.DarkGreen };
            var footer = new StackPanel { Orientation=Orientation.Horizontal, Margin=new Thickness(8,3,8,3) };
            footer.Children.Add(info);footer.Children.Add(addPageInfo);footer.Children.Add(layoutTotal);footer.Children.Add(new TextBlock{Text="PreSet",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,2,0)});footer.Children.Add(presetName);footer.Children.Add(newPreset);footer.Children.Add(updatePreset);footer.Children.Add(deletePreset);
            var status = new TextBlock { Foreground=Brushes.Firebrick, FontSize=12, Margin=new Thickness(12,2,12,5), TextTrimming=TextTrimming.CharacterEllipsis };
            var footerBoard=new StackPanel();footerBoard.Children.Add(footer);footerBoard.Children.Add(status);
            var page=new DockPanel(); DockPanel.SetDock(footerBoard,Dock.Bottom); page.Children.Add(footerBoard);page.Children.Add(tabs);
            // A translucent overlay with an indeterminate bar sits above the page in the same grid
            // cell. It is shown only while the host builds the layout.
            var overlayIndicator=new ProgressBar{IsIndeterminate=true,Width=280,Height=18,Margin=new Thickness(0,0,0,10)}; var overlayText=new TextBlock{Text="Dizilim oluşturuluyor, lütfen bekleyin…",FontSize=14,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center}; var overlayStack=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}; overlayStack.Children.Add(overlayIndicator); overlayStack.Children.Add(overlayText); var progressOverlay=new Border{Background=new SolidColorBrush(Color.FromArgb(200,255,255,255)),Child=overlayStack,Visibility=Visibility.Collapsed};
            var hostGrid=new Grid(); hostGrid.Children.Add(page); hostGrid.Children.Add(progressOverlay);
// The window is sized to the work area within fixed bounds. A 1366×768 work area gives min(1280,
// max(980, 1306)) = 1280 wide and min(650, max(540, 688)) = 650 high. A work area 1024 wide gives
// 980.
System.Windows.Rect workArea = SystemParameters.WorkArea;
double preferredWidth = Math.Min(1280, Math.Max(980, workArea.Width - 60));
double preferredHeight = Math.Min(650, Math.Max(540, workArea.Height - 80));
            // The minimum sizes never exceed the preferred sizes, so the window can always open at
            // its computed size.
            var dialog = new Window { Title = "Etiket Çoğaltma - ZennoTec", Width = preferredWidth, Height = preferredHeight, MinWidth = Math.Min(980, preferredWidth), MinHeight = Math.Min(540, preferredHeight), Content = hostGrid };
            // updating blocks re-entrant calculations while code writes into fields, because each
            // write raises change events. quantityManuallyEdited stops calculations from
            // overwriting a quantity the user typed.
            bool updating = false, quantityManuallyEdited = false;
            // settings and calculated hold the last successful calculation and are reset to null
            // when one fails. Duplicate and the quote button read them right after a successful
            // Calculate.
            Corel2BrisaRa.Addin.LabelDuplicateSettings settings = null;
            Corel2BrisaRa.Addin.LabelDuplicateResult calculated = null;
            // State, presets and defaults are kept in three separate JSON files in the add-in
            // directory.
            string statePath = Path.Combine(ctx.Dir, "label-duplicate-settings.json");
            string presetPath = Path.Combine(ctx.Dir, "label-duplicate-presets.json");
            string defaultsPath = Path.Combine(ctx.Dir, "label-duplicate-defaults.json");
            // These keys are the ones saved, restored and watched for changes. Output-only fields
            // are left out, so they are always recomputed.
            string[] editableKeys = new[]{"Width","Height","Columns","Rows","SheetWidth","SheetHeight","SheetsX","SheetsY","Film","Length","Gap","Margin","Heads","Quantity","Thickness","MaterialKgPrice","PrintPrice","Direction","Rotate","AsSymbol","AddPageInfo"};
            // Presets skip Width and Height, so applying one keeps the size of the current
            // selection.
            string[] presetKeys = editableKeys.Where(key => key!="Width" && key!="Height").ToArray();

            // FieldBox and FieldCombo create a control and register it in fields under its key. A
            // repeated key replaces the earlier registration.
            TextBox FieldBox(string key, string value = "", bool readOnly = false)
            {
                var box = LabelDuplicateForm.FormBox(value, readOnly);
                fields[key] = box;
                return box;
            }

            ComboBox FieldCombo(string key, IEnumerable<object> values, string value, bool editable = true)
            {
                var combo = LabelDuplicateForm.FormCombo(values, value, editable);
                fields[key] = combo;
                return combo;
            }

            // Reads any registered field as text. Check boxes map to '1' or '0', the same encoding
            // used in saved state and presets.
            string FieldValue(string key)
            {
                if (fields[key] is TextBox box) return box.Text;
                if (fields[key] is ComboBox combo) return combo.Text;
                return ((CheckBox)fields[key]).IsChecked.GetValueOrDefault() ? "1" : "0";
            }

            // Writes a value back using the same encoding; a check box is ticked only for exactly
            // '1'. Writing to text and combo fields raises change events, so callers set updating
            // first when they don't want a recalculation.
            void SetFieldValue(string key, string value)
            {
                if (fields[key] is TextBox box) { box.Text = value; return; }
                if (fields[key] is ComboBox combo) { combo.Text = value; return; }
                ((CheckBox)fields[key]).IsChecked = value == "1";
            }

            // Each currency combo binds to the shared currency list and starts at index 0, which
            // is TL.
            ComboBox CurrencyCombo(string key)
            {
                var combo = new ComboBox { Height = 30, MinWidth = 50, ItemsSource = currencies, DisplayMemberPath = "Code", SelectedIndex = 0, Padding = new Thickness(4, 2, 4, 2) };
                fields[key] = combo;
                return combo;
            }

            // Returns the selected item's rate, or 1 when nothing is selected.
            decimal CurrencyRate(string key)
            {
                var rate = (fields[key] as ComboBox)?.SelectedItem as BrisaRaCurrencyRate;
                return rate == null ? 1m : rate.Rate;
            }

            // Returns the selected code, or TL when nothing is selected. Save and the default
            // editor store this code, not the rate.
            string CurrencyCode(string key)
            {
                var rate = (fields[key] as ComboBox)?.SelectedItem as BrisaRaCurrencyRate;
                return rate == null ? "TL" : rate.Code;
            }

            // Pairs a price box with its currency combo and registers both keys, so ReadSettings
            // reads the price and its currency separately.
            ContentControl CurrencyBox(string priceKey, string value, string currencyKey)
            {
                var priceGrid = new Grid();
                priceGrid.ColumnDefinitions.Add(new ColumnDefinition());
                priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
                var price = FieldBox(priceKey, value, false);
                var currency = CurrencyCombo(currencyKey);
                Grid.SetColumn(currency, 1);
                priceGrid.Children.Add(price);
                priceGrid.Children.Add(currency);
                return new ContentControl { Content = priceGrid };
            }

            // Throws with the key and the raw text, so Calculate can show exactly which field is
            // wrong in the status line.
            double ReadNumber(string key)
            {
                double value;
                if (!LabelDuplicateForm.TryDouble(FieldValue(key), out value))
                    throw new InvalidOperationException("Geçersiz sayı: " + key + " = " + FieldValue(key));
                return value;
            }

            // Counts must be whole, non-negative and fit in int: 3 passes, while 2.5 or -1 throws.
            int ReadCount(string key)
            {
                double value = ReadNumber(key);
                if (value != Math.Truncate(value) || value < 0 || value > int.MaxValue)
                    throw new InvalidOperationException("Adet tam sayı olmalı: " + key);
                return (int)value;
            }

            // Converts every input to engine settings in one pass; the first bad field throws and
            // aborts the whole read. Prices are converted to TL: a kilogram price of 190 at rate 1
            // becomes 0.19 per gram, and 10 at rate 30 becomes 0.3 per gram.
            Corel2BrisaRa.Addin.LabelDuplicateSettings ReadSettings()
            {
                return new Corel2BrisaRa.Addin.LabelDuplicateSettings
                {
                    Width = ReadNumber("Width"), Height = ReadNumber("Height"), Columns = ReadCount("Columns"), Rows = ReadCount("Rows"),
                    SheetWidth = ReadNumber("SheetWidth"), SheetHeight = ReadNumber("SheetHeight"), SheetsX = ReadCount("SheetsX"), SheetsY = ReadCount("SheetsY"),
                    FilmWidth = ReadNumber("Film"), PrintLength = ReadNumber("Length"), Gap = ReadNumber("Gap"), Margin = ReadNumber("Margin"),
                    Heads = ReadCount("Heads"), Quantity = ReadCount("Quantity"), Thickness = ReadNumber("Thickness"),
                    MaterialPrice = ReadNumber("MaterialKgPrice") * (double)CurrencyRate("MaterialCurrency") / 1000.0,
                    PrintPrice = ReadNumber("PrintPrice") * (double)CurrencyRate("PrintCurrency")
                };
            }

            // Writes the engine's adjusted counts and results back into the form and footer. It
            // runs inside Calculate while updating is true, so these writes do not start new
            // calculations.
            void ShowResult(Corel2BrisaRa.Addin.LabelDuplicateSettings s, Corel2BrisaRa.Addin.LabelDuplicateResult result)
            {
                SetFieldValue("Columns", s.Columns.ToString());
                SetFieldValue("Rows", s.Rows.ToString());
                SetFieldValue("SheetWidth", LabelDuplicateForm.Format(s.SheetWidth));
                SetFieldValue("SheetHeight", LabelDuplicateForm.Format(s.SheetHeight));
                SetFieldValue("SheetsX", s.SheetsX.ToString());
                SetFieldValue("SheetsY", s.SheetsY.ToString());
                SetFieldValue("HalfBoardLabels", result.HalfBoardLabels.ToString());
                SetFieldValue("BoardLabels", result.BoardLabels.ToString());
                SetFieldValue("SheetLabels", result.SheetLabels.ToString());
                // The used sheet size is pitch times count; for example, 120 mm × 3 boards = 360
                // mm.
                SetFieldValue("UsedWidth", LabelDuplicateForm.Format(s.SheetWidth * s.SheetsX));
                SetFieldValue("UsedHeight", LabelDuplicateForm.Format(s.SheetHeight * s.SheetsY));
                SetFieldValue("GramsPerLabel", LabelDuplicateForm.Format(result.GramsPerLabel));
                SetFieldValue("MaterialGrams", LabelDuplicateForm.Format(result.MaterialGrams));
                SetFieldValue("MaterialCost", LabelDuplicateForm.Format(result.MaterialCost));
                SetFieldValue("PrintArea", LabelDuplicateForm.Format(result.PrintArea));
                SetFieldValue("PrintCost", LabelDuplicateForm.Format(result.PrintCost));
                SetFieldValue("TotalCost", LabelDuplicateForm.Format(result.TotalCost));
                // At least one design is passed, so the feedback never shows a zero-design
                // multiplier.
                var feedback = LabelDuplicateForm.BuildQuantityFeedback(s.Quantity, result.SheetLabels, quantityManuallyEdited, Math.Max(1, designTotal));
                layoutTotal.Text = feedback.Text;
                layoutTotal.Foreground = feedback.Warning ? Brushes.Firebrick : Brushes.DarkGreen;
                // Every amount is labelled TL because ReadSettings already converted the prices by
                // their rates.
                summary.Text =
                    "Yarım tahta: " + result.HalfBoardLabels.ToString() + " etiket" + Environment.NewLine +
                    "Tahta: " + result.BoardLabels.ToString() + " etiket" + Environment.NewLine +
                    "Tabaka: " + result.SheetLabels.ToString() + " etiket" + Environment.NewLine +
                    "Baskı: " + LabelDuplicateForm.Format(result.PrintArea) + " m² / " + LabelDuplicateForm.Format(result.PrintCost) + " TL" + Environment.NewLine +
                    "Hammadde: " + LabelDuplicateForm.Format(result.MaterialGrams) + " g / " + LabelDuplicateForm.Format(result.MaterialCost) + " TL" + Environment.NewLine +
                    "Toplam maliyet: " + LabelDuplicateForm.Format(result.TotalCost) + " TL";
                // The column choices grow with the head count: 12 heads allow 1 to 36 columns and
                // 46 heads allow 138. The list is capped at 3000 and is never empty.
                int columnLimit = Math.Min(3000, Math.Max(1, s.Heads * 3));
                ((ComboBox)fields["Columns"]).ItemsSource = Enumerable.Range(1, columnLimit).Cast<object>().ToList();
            }

            // Central recalculation. The mode picks the engine step that runs before costing:
            // 'automatic' calls Automatic, 'rows' calls RecalculateRows, 'counts' calls
            // RecalculateFromCounts, and 'values' only recosts. Returns false when a calculation
            // is already running or any input is invalid.
            bool Calculate(string mode)
            {
                // A nested call made while fields are being written is ignored, not queued.
                if (updating) return false;
                updating = true;
                try
                {
                    var current = ReadSettings();
                    if (mode == "automatic") LabelDuplicateEngine.Automatic(current);
                    else if (mode == "rows") LabelDuplicateEngine.RecalculateRows(current);
                    else if (mode == "counts") LabelDuplicateEngine.RecalculateFromCounts(current);
                    var result = LabelDuplicateEngine.Calculate(current);
                    // Unless the user typed a quantity, the quantity follows one sheet's label
                    // count and the costs are recomputed with it. 'values' mode leaves the
                    // quantity as entered.
                    if (mode != "values" && !quantityManuallyEdited)
                    {
                        current.Quantity = result.SheetLabels;
                        SetFieldValue("Quantity", current.Quantity.ToString(CultureInfo.CurrentCulture));
                        result = LabelDuplicateEngine.Calculate(current);
                    }
                    ShowResult(current, result);
                    settings = current;
                    calculated = result;
                    status.Text = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    // Clearing the last result on failure stops Duplicate and the quote button
                    // from using stale numbers.
                    settings = null;
                    calculated = null;
                    status.Text = ex.Message;
                    return false;
                }
                finally { updating = false; }
            }

            // Saves the form to the state file: all editable keys, the currency codes, the info
            // and quote text, and the manual-quantity flag. It runs after a successful layout and
            // after quote edits, and overwrites the file each time.
            void Save()
            {
                Directory.CreateDirectory(ctx.Dir);
                var state = editableKeys.ToDictionary(key => key, FieldValue);
                state["MaterialCurrency"] = CurrencyCode("MaterialCurrency");
                state["PrintCurrency"] = CurrencyCode("PrintCurrency");
                state["Info"] = info.Text;
                state["Quotation"] = quote.Text;
                state["QuantityManual"] = quantityManuallyEdited ? "1" : "0";
                File.WriteAllText(statePath, new JavaScriptSerializer().Serialize(state));
            }

            // Sends the current layout to the host and closes the dialog on success. allSeparately
            // comes from the second start button and is passed through as the 'separate' flag.
            void Duplicate(bool allSeparately)
            {
                // Recalculating in 'values' mode refreshes settings without changing counts. On
                // failure, the status line already holds the reason.
                if (!Calculate("values")) return;
                var quantityBox = (TextBox)fields["Quantity"];
                // A quantity below one stops here with a message and puts focus back in the
                // quantity box.
                if (settings.Quantity < 1)
                {
                    status.Text = "Etiket Adeti giriniz.";
                    Modal.Message(dialog, "Etiket Adeti giriniz.", "Etiket Çoğalt", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    quantityBox.Focus(); Keyboard.Focus(quantityBox); quantityBox.SelectAll();
                    return;
                }
                // The buttons are disabled and the wait overlay shown before the host call;
                // finally restores them whatever the outcome.
                start.IsEnabled = false; startAll.IsEnabled = false;
                progressOverlay.Visibility = Visibility.Visible;
                Mouse.OverrideCursor = Cursors.Wait;
                // Processes the dispatcher queue down to Render priority, so the overlay and
                // cursor are drawn before the synchronous host call blocks the UI thread.
                dialog.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
                try
                {
                    double gap = ReadNumber("Gap");
                    double width = ReadNumber("Width");
                    double height = ReadNumber("Height");
                    // The payload carries the raw form numbers together with the engine's copy
                    // steps. boardCopyX and boardCopyY pass the board pitch through
                    // LabelDuplicateEngine.VbaInteger, while boardX and boardY keep the pitch as
                    // read.
                    var layout = new Dictionary<string, object>
                    {
                        { "columns", ReadCount("Columns") }, { "rows", ReadCount("Rows") },
                        { "sheetsX", ReadCount("SheetsX") }, { "sheetsY", ReadCount("SheetsY") },
                        { "stepX", LabelDuplicateEngine.CopyStep(width, gap) }, { "stepY", LabelDuplicateEngine.CopyStep(height, gap) },
                        { "boardX", ReadNumber("SheetWidth") }, { "boardY", ReadNumber("SheetHeight") },
                        { "boardCopyX", (double)LabelDuplicateEngine.VbaInteger(ReadNumber("SheetWidth")) }, { "boardCopyY", (double)LabelDuplicateEngine.VbaInteger(ReadNumber("SheetHeight")) },
                        { "margin", ReadNumber("Margin") }, { "total", settings.Quantity },
                        { "width", width }, { "height", height },
                        { "widthText", FieldValue("Width") }, { "heightText", FieldValue("Height") },
                        { "info", info.Text ?? "" }, { "addInfo", addPageInfo.IsChecked.GetValueOrDefault() },
                        { "appendHorizontal", FieldValue("Direction") == "Yatay" }, { "separate", allSeparately },
                        { "asSymbol", asSymbol.IsChecked.GetValueOrDefault() }, { "productLabel", LabelDuplicateForm.ProductLabel(ctx) }
                    };
                    // This check runs after the payload is built but before the host call, so no
                    // layout is started with a board pitch or copy step of zero or less.
                    if (ReadNumber("SheetWidth") <= 0 || ReadNumber("SheetHeight") <= 0 || LabelDuplicateEngine.CopyStep(width, gap) <= 0 || LabelDuplicateEngine.CopyStep(height, gap) <= 0)
                        throw new InvalidOperationException("Yuvarlanmış kopyalama adımları sıfırdan büyük olmalıdır.");
                    // The payload is serialized without the default JSON length limit and embedded
                    // as a script string literal through IllustratorBridge.JsString.
                    var response = ctx.Ai.Call("labelLayout2(" + IllustratorBridge.JsString(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(layout)) + ")");
                    // State is saved only after the host call returns, so a failed layout keeps
                    // the previously saved state.
                    Save();
                    ctx.Status(Convert.ToString(response["copies"]) + " etiketlik baskı yerleşimi oluşturuldu; sipariş: " + settings.Quantity.ToString() + " adet. Sayfa: " + Convert.ToString(response["pageName"]), false);
                    // Setting DialogResult closes the modal dialog.
                    dialog.DialogResult = true;
                }
                catch (Exception ex)
                {
                    // Errors from the host or from invalid input appear in both the status line
                    // and a message box, and the dialog stays open.
                    status.Text = ex.Message;
                    Modal.Message(dialog, ex.Message, "Etiket Çoğalt", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                finally
                {
                    progressOverlay.Visibility = Visibility.Collapsed;
                    Mouse.OverrideCursor = null;
                    start.IsEnabled = true;
                    startAll.IsEnabled = true;
                }
            }

            // Reads the defaults file on every call. A missing or unreadable file gives an empty
            // dictionary, so callers fall back to built-in values.
            Func<Dictionary<string, string>> readDefaults=delegate{try{return File.Exists(defaultsPath)?new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(defaultsPath)):new Dictionary<string,string>();}catch{return new Dictionary<string,string>();}};
            // A blank stored default counts as missing: defaultValue("Gap", "2") returns "2"
            // unless a non-blank Gap is stored.
            Func<string,string,string> defaultValue=delegate(string key,string fallback){string value;return readDefaults().TryGetValue(key,out value)&&!string.IsNullOrWhiteSpace(value)?value:fallback;};
            // Opens an editor for one field's default on double-click; when a currency key is
            // given, it also lets the user pick the default currency.
            Action<string,string,string> promptDefault = delegate(string key,string caption,string currencyKey)
            {
                var input=LabelDuplicateForm.FormBox(FieldValue(key),false); input.Margin=new Thickness(12,6,12,12);   input.SelectAll();
                var currencyInput = new ComboBox { ItemsSource = currencies, DisplayMemberPath = "Code", Height=34, Margin=new Thickness(12,0,12,10) };
                // The currency picker starts on the field's current currency, or on TL when that
                // code is not in the list.
                if (currencyKey != null) currencyInput.SelectedItem = currencies.FirstOrDefault(x=>string.Equals(x.Code, CurrencyCode(currencyKey), StringComparison.OrdinalIgnoreCase)) ?? currencies[0];
                var save = LabelDuplicateForm.FormButton("Kaydet", 38); save.IsDefault=true;
                var cancel = LabelDuplicateForm.FormButton("İptal", 38); cancel.IsCancel = true;
                var buttons = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(6,0,6,8) };
                buttons.Children.Add(cancel); buttons.Children.Add(save);
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock{Text=caption+" varsayılan değeri",FontWeight=FontWeights.SemiBold,Margin=new Thickness(12,14,12,2)});
                panel.Children.Add(input); if (currencyKey != null) panel.Children.Add(currencyInput); panel.Children.Add(buttons);
                var editor = new Window { Title = "Varsayılan Değer · " + caption, Width = 390, Height = currencyKey==null?175:220, ResizeMode = ResizeMode.NoResize,
                    Content = panel };
                cancel.Click += delegate { editor.DialogResult = false; };
                save.Click += delegate
                {
                    double value;
                    // Negative values are refused, and the cylinder height must be strictly
                    // positive.
                    if (!LabelDuplicateForm.TryDouble(input.Text, out value) || value < 0 || (key == "Thickness" && value <= 0))
                    {
                        Modal.Message(editor, "Geçerli bir sayı giriniz.", "Varsayılan Değer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    // The value is stored with at most three decimals in the current culture: 2.5
                    // stays '2.5' and 1.23456 becomes '1.235'.
                    string formatted = value.ToString("0.###", CultureInfo.CurrentCulture);
                    var defaults = readDefaults();
                    defaults[key] = formatted;
                    var selectedCurrency = currencyInput.SelectedItem as BrisaRaCurrencyRate;
                    // The chosen currency is saved and also applied to the main form, where its
                    // selection handler recalculates the costs.
                    if (currencyKey != null && selectedCurrency != null) { defaults[currencyKey] = selectedCurrency.Code; ((ComboBox)fields[currencyKey]).SelectedItem = selectedCurrency; }
                    Directory.CreateDirectory(ctx.Dir); File.WriteAllText(defaultsPath, new JavaScriptSerializer().Serialize(defaults));
                    // The field is written while updating is false, so its change handler
                    // recalculates with the new default.
                    SetFieldValue(key, formatted); editor.DialogResult = true;
                };
                editor.Loaded += delegate { input.Focus(); Keyboard.Focus(input); input.SelectAll(); };
                Modal.Show(editor, dialog, null);
            };
            // Each entry holds a key, a caption and an optional currency key; an empty third
            // element means the field has no currency.
            foreach (var numeric in new[]{new[]{"Gap","Etiketler Arası",""},new[]{"Margin","Etiketler - Çerçeve",""},new[]{"Thickness","Silindir Yüksekliği",""},new[]{"MaterialKgPrice","Hammadde Kg Birim","MaterialCurrency"},new[]{"PrintPrice","Baskı Birim","PrintCurrency"}})
            {
                // The lambda captures numeric, which foreach declares fresh on each iteration, so
                // each box opens the editor for its own default.
                TextBox input=(TextBox)fields[numeric[0]]; input.ToolTip="Varsayılan değeri değiştirmek için çift tıklayın."; input.MouseDoubleClick += (s,args) => { promptDefault(numeric[0],numeric[1],string.IsNullOrEmpty(numeric[2])?null:numeric[2]); args.Handled=true; };
            }
            // Wires every editable field except Rotate to a recalculation. Each handler captures
            // its own key because foreach declares a fresh variable on each iteration.
            foreach(var key in editableKeys){if(key=="Rotate")continue; Action changed=delegate{
                if(updating)return;
                // Any edit to Quantity, even retyping the same number, marks it manual so later
                // calculations stop overwriting it.
                if(key=="Quantity") quantityManuallyEdited=true;
                // Heads edits redo the automatic layout, Length edits recompute rows, geometry
                // edits recompute from the counts, and any other change only recosts.
                string mode=key=="Heads"?"automatic":key=="Length"?"rows":new[]{"Width","Height","Columns","Rows","Gap","Margin","Film"}.Contains(key)?"counts":"values";
                Calculate(mode);};
                // Editable combos are hooked twice: SelectionChanged catches picks, and the
                // bubbling TextChanged from their inner text box catches typing. Both lead to the
                // same guarded Calculate.
                if(fields[key] is TextBox) ((TextBox)fields[key]).TextChanged += delegate{changed();};
                else if(fields[key] is ComboBox){((ComboBox)fields[key]).SelectionChanged += delegate{changed();}; ((ComboBox)fields[key]).AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,new TextChangedEventHandler(delegate{changed();}));}
                else ((CheckBox)fields[key]).Click += delegate{changed();};}
            // Switching a currency only recosts, and the guard skips changes made while the form
            // is being filled.
            SelectionChangedEventHandler priceChanged = delegate{if(!updating) Calculate("values");};
            foreach(string currencyKey in new[]{"MaterialCurrency","PrintCurrency"}) ((ComboBox)fields[currencyKey]).SelectionChanged += priceChanged;
            // Resets the form to the selection: re-reads its size, restores the margin and gap
            // defaults and the fixed film and length, then runs one automatic calculation. The
            // manual flag and the preset are cleared so the quantity follows the sheet again.
            auto.Click += delegate {
                quantityManuallyEdited=false; presetName.SelectedItem=null; presetName.Text=string.Empty;
                // updating is held so the writes below don't each start a calculation. The final
                // Calculate runs even when reading the selection failed.
                updating=true;
                try {
                    LabelDuplicateForm.GetLabelCutSizeMm(ctx, out sourceWidth, out sourceHeight, out _);
                    SetFieldValue("Width",LabelDuplicateForm.Format(sourceWidth)); SetFieldValue("Height",LabelDuplicateForm.Format(sourceHeight));
                    SetFieldValue("Margin",defaultValue("Margin","10"));SetFieldValue("Gap",defaultValue("Gap","2"));SetFieldValue("Film","980");SetFieldValue("Length","595");
                } catch(Exception ex){status.Text=ex.Message;} finally{updating=false;} Calculate("automatic");
            };
            // Rotates the selection in the host, re-reads its size and redoes the automatic
            // layout. The angle is formatted with the invariant culture, so the script always
            // receives a dot as the decimal separator.
            Action<double> rotateAndRecalculate=delegate(double degrees){
                try{ctx.Ai.Call("rotateSelection("+degrees.ToString(CultureInfo.InvariantCulture)+")");LabelDuplicateForm.GetLabelCutSizeMm(ctx,out sourceWidth,out sourceHeight,out _);
                    // updating is held only around the two size writes, so they don't trigger a
                    // 'counts' recalculation before the automatic one.
                    updating=true;SetFieldValue("Width",LabelDuplicateForm.Format(sourceWidth));SetFieldValue("Height",LabelDuplicateForm.Format(sourceHeight));updating=false;
                    Calculate("automatic");
                }catch(Exception ex){updating=false;status.Text=ex.Message;}
            };
            // Unticking rotates back by -90, so the box tracks the net rotation applied to the
            // selection. A tick written while updating (restored state, a preset) only sets the
            // box and rotates nothing.
            rotate.Checked += delegate{if(!updating)rotateAndRecalculate(90);}; rotate.Unchecked += delegate{if(!updating)rotateAndRecalculate(-90);};
            start.Click += delegate{Duplicate(false);};
            startAll.Click += delegate{Duplicate(true);};
            // Appends one tab-separated quote line from the last calculation, adding a newline
            // only when the box already has text. Nothing is added when recalculation fails.
            addQuote.Click += delegate
            {
                if(!Calculate("values"))return;
                quote.AppendText((quote.Text.Length==0?"":Environment.NewLine)+settings.Quantity+" Adet\t"+FieldValue("Width")+"mm x "+FieldValue("Height")+"mm\t"+LabelDuplicateForm.Format(calculated.PrintArea)+" m²\t"+LabelDuplicateForm.Format(calculated.PrintCost)+" TL");
                Save();
            };
            clearQuote.Click += delegate{quote.Clear();Save();};
            // Reads the presets file with the same empty fallback as the defaults reader. Presets
            // are keyed by name, and each holds a map from presetKeys to text values.
            Func<Dictionary<string, Dictionary<string, string>>> readPresets=delegate
            {
                try { return File.Exists(presetPath)?new JavaScriptSerializer().Deserialize<Dictionary<string,Dictionary<string,string>>>(File.ReadAllText(presetPath)):new Dictionary<string,Dictionary<string,string>>();}
                catch{return new Dictionary<string,Dictionary<string,string>>();}
            };
            // Reloads the preset names in sorted order and shows the given name as text; it does
            // not apply the preset.
            Action<string> refreshPresets=delegate(string selected){
                var presets=readPresets();
                presetName.ItemsSource=presets.Keys.OrderBy(key=>key).ToList();
                presetName.Text = selected ?? string.Empty;
            };
            // Applying a preset writes only keys that are both registered and in presetKeys, so
            // stale or size keys in the file are ignored. Costs are then recomputed without
            // changing counts.
            presetName.SelectionChanged += delegate {
                var name=presetName.SelectedItem as string; if(string.IsNullOrWhiteSpace(name))return;
                Dictionary<string,string> preset;
                if(!readPresets().TryGetValue(name,out preset)) return;
                // A preset that carries a quantity marks it manual, so later recalculations keep
                // that quantity.
                if(preset.ContainsKey("Quantity")) quantityManuallyEdited=true;
                updating=true; try{foreach(var value in preset){if(fields.ContainsKey(value.Key)&&presetKeys.Contains(value.Key)) SetFieldValue(value.Key,value.Value);}}finally{updating=false;}
                Calculate("values");
            };
            // Saves the current preset fields under the trimmed name, replacing any preset with
            // the same name, and shows that name in the picker.
            newPreset.Click += delegate{string name;if(LabelDuplicateForm.PromptText(ctx,"Yeni PreSet","Ayar adını giriniz","",out name)&&!string.IsNullOrWhiteSpace(name)){var all=readPresets();all[name.Trim()]=presetKeys.ToDictionary(k=>k,k=>FieldValue(k));Directory.CreateDirectory(ctx.Dir);File.WriteAllText(presetPath,new JavaScriptSerializer().Serialize(all));refreshPresets(name.Trim());}};
            // Overwrites the preset named in the picker text, or creates it if it is missing. With
            // no name, it only shows a hint.
            updatePreset.Click += delegate{string name=presetName.Text;if(string.IsNullOrWhiteSpace(name)){Modal.Message(dialog,"Önce bir PreSet seçin ya da \"Yeni\" ile oluşturun.","PreSet Güncelle",MessageBoxButton.OK,MessageBoxImage.Information);return;}var all=readPresets();all[name]=presetKeys.ToDictionary(k=>k,k=>FieldValue(k));Directory.CreateDirectory(ctx.Dir);File.WriteAllText(presetPath,new JavaScriptSerializer().Serialize(all));refreshPresets(name);};
            // Deleting a name that is not in the file does nothing; otherwise the file is
            // rewritten and the picker cleared.
            deletePreset.Click += delegate{var name=presetName.Text;var all=readPresets();if(!all.Remove(name))return;File.WriteAllText(presetPath,new JavaScriptSerializer().Serialize(all));refreshPresets("");};
            // On load, fills the presets, restores saved state when it matches the selection,
            // applies stored defaults on top, then runs one calculation.
            dialog.Loaded += delegate
            {
                refreshPresets("");
                bool restored=false;
                try {
                    if(File.Exists(statePath)) {
                        var saved=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(statePath));
                        string savedWidth,savedHeight; double savedW,savedH;
                        // Saved state is restored only when its size matches the current selection
                        // within 0.05 mm: a saved 50 restores against 50.05, but not against 50.1.
                        if(saved.TryGetValue("Width",out savedWidth)&&saved.TryGetValue("Height",out savedHeight)&&LabelDuplicateForm.TryDouble(savedWidth,out savedW)&&LabelDuplicateForm.TryDouble(savedHeight,out savedH)&&Math.Abs(savedW-sourceWidth)<.051&&Math.Abs(savedH-sourceHeight)<.051) {
                            // Only editable keys are written back; output fields are recomputed
                            // afterwards.
                            updating=true; foreach(var item in saved) if(fields.ContainsKey(item.Key)&&editableKeys.Contains(item.Key)) SetFieldValue(item.Key,item.Value);
                            // An unknown saved currency code falls back to TL.
                            foreach(string currencyKey in new[]{"MaterialCurrency","PrintCurrency"}) { string code; if(saved.TryGetValue(currencyKey,out code)) ((ComboBox)fields[currencyKey]).SelectedItem=currencies.FirstOrDefault(x=>string.Equals(x.Code,code,StringComparison.OrdinalIgnoreCase))??currencies[0]; }
                            string savedInfo; if(saved.TryGetValue("Info",out savedInfo)) info.Text=savedInfo;
                            // restored is set only after every field is applied. Any earlier
                            // failure is swallowed, and the dialog continues with its built-in
                            // values.
                            string q; if(saved.TryGetValue("Quotation",out q))quote.Text=q; quantityManuallyEdited=saved.TryGetValue("QuantityManual",out q)&&q=="1"; restored=true;
                        }
                    }
                } catch {} finally{updating=false;}
                // Stored defaults are applied after the restore, so they override the restored
                // gap, margin, thickness, prices and currencies. The linked customer likewise
                // overrides the restored info.
                var defaults=readDefaults();
                // A restored state keeps its counts and is recalculated in 'counts' mode;
                // otherwise the automatic layout runs.
                updating=true;try{
                    foreach(string key in new[]{"Gap","Margin","Thickness","MaterialKgPrice","PrintPrice"}) { string value; if(defaults.TryGetValue(key,out value))SetFieldValue(key,value); }
                    if(!string.IsNullOrWhiteSpace(linkedCustomerName)) info.Text=linkedCustomerName;
                    foreach(string currencyKey in new[]{"MaterialCurrency","PrintCurrency"}) { string code; if(defaults.TryGetValue(currencyKey,out code))((ComboBox)fields[currencyKey]).SelectedItem=currencies.FirstOrDefault(x=>string.Equals(x.Code,code,StringComparison.OrdinalIgnoreCase))??currencies[0]; }
                }finally{updating=false;}Calculate(restored?"counts":"automatic");
            };
            // Blocks until the dialog closes. The result is not checked, since Duplicate reports
            // its outcome through ctx.Status.
            Modal.Show(dialog, ctx.Owner, null);
        }

        /// <summary>
        /// Shared number format for every field: up to three decimals in the current culture, so
        /// 12.3456 becomes '12.346' and 5 stays '5'.
        /// </summary>
        internal static string Format(double value)
        {
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }
    }
}
