/*
 * Builds a modal WPF form that drafts a sales invoice, order or quotation for one customer. It
 * keeps the lines in a local list, shows running totals, and sends a create request through the
 * host's API once the user confirms. The form starts empty for the customer selected in the host
 * context, or it copies the lines of an existing document, whose ledger then becomes the customer.
 * Product search fills a list box, and each added line reads the quantity, optional unit price and
 * discount boxes. The remaining types hold design rows and arrangement options, and DtfQuantityRow
 * keeps quantity and film length in step through two functions the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// Cari üzerinden yeni belge (taslak fatura / sipariş / teklif).
    /// Satırlar BrisaRa ürün kataloğundan; birim fiyat boşsa sunucu liste
    /// fiyatını uygular.
    /// </summary>
    internal static class NewDocumentWindow
    {
        /// <summary>
        /// Yeni belge formu. source != null ise o belge yeni belgenin temeli
        /// olur (satırları kopyalanır). null ise boş form.
        /// </summary>
        internal static void Show(HostContext ctx, string kind, BrisaRaDocumentDetail source)
        {
            // When a source document is given, its ledger is the customer even if ctx.Customer is
            // also set.
            if (ctx.Customer == null && source == null) throw new InvalidOperationException("Önce BrisaRa sekmesinde müşteri seçin.");
            Guid customerId = source != null ? source.LedgerId : ctx.Customer.CustomerId;
            string customerName = source != null ? source.LedgerName : ctx.Customer.Name;
            // This list is the single store of lines: add and remove change it, refresh reads it,
            // and the save step passes it to BuildRequest.
            var lines = source != null ? DocumentLines.DraftsFrom(source)
                                       : new List<BrisaRaSalesLineDraft>();

            // Any kind other than "invoice" or "order" is handled as a quotation, for the title,
            // the validity picker, the save label and the confirmation text.
            string title = kind == "invoice" ? "Yeni Satış Faturası (Taslak)"
                        : kind == "order" ? "Yeni Sipariş"
                        : "Yeni Teklif";

            var date = new DatePicker { SelectedDate = DateTime.Today, Width = 120, Margin = new Thickness(0, 0, 8, 0) };
            var validity = new DatePicker { SelectedDate = DateTime.Today.AddDays(15), Width = 120, Margin = new Thickness(0, 0, 8, 0), IsEnabled = kind == "quotation" };
            var narration = new TextBox { Height = 26, Width = 300, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            var discount = Ui.Box("0", 50);
            var search = Ui.Box("", 160);
            var products = new ListBox { Height = 120, DisplayMemberPath = "Name" };
            var qty = Ui.Box("1", 60);
            var price = Ui.Box("", 80);
            var disc = Ui.Box("0", 50);
            var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, Height = 150, Margin = new Thickness(0, 6, 0, 6), HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column };
            grid.Columns.Add(new DataGridTextColumn { Header = "Kod", Binding = new Binding("Product.Code"), Width = 90 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Ürün", Binding = new Binding("Product.Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Miktar", Binding = new Binding("Quantity"), Width = 60 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Fiyat", Binding = new Binding("Rate") { StringFormat = "N2" }, Width = 80 });
            grid.Columns.Add(new DataGridTextColumn { Header = "İsk %", Binding = new Binding("DiscountPercent"), Width = 50 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Net", Binding = new Binding("Net") { StringFormat = "N2" }, Width = 80 });
            var totalText = new TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 4) };
            var status = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

            Action refresh = () => {
                // List<T> raises no change notifications, so each refresh hands the grid a new
                // snapshot to show the current lines after an add or remove.
                grid.ItemsSource = null;
                grid.ItemsSource = lines.ToList();
                decimal net = lines.Sum(l => l.Net), vat = lines.Sum(l => l.Vat);
                // These totals ignore the document discount box, e.g. lines with Net 100 and 50
                // and Vat 20 and 10 show Net 150, KDV 30, Toplam 180 whatever discount is entered.
                totalText.Text = "Net " + net.ToString("N2") + "   KDV " + vat.ToString("N2") + "   Toplam " + (net + vat).ToString("N2") + " (iskonto öncesi belge toplamı; sunucu kesin tutarı hesaplar)";
            };
            refresh();

            // Each search replaces the list box items, so any selection made before the search is
            // lost.
            Func<Task> searchProducts = async () => { products.ItemsSource = await ctx.Api.GetProductsAsync(customerId, search.Text); };

            var window = new Window
            {
                Title = title + " — " + customerName,
                Width = 780,
                Height = 680,
                Owner = ctx.Owner,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            // Parse errors or a missing product selection become status text, and the window stays
            // open.
            Action<Action> guard = act => { try { act(); } catch (Exception ex) { status.Text = ex.Message; } };

            var addLine = Ui.Btn("Satır Ekle", () => guard(() => {
                var product = products.SelectedItem as BrisaRaProductSummary;
                if (product == null) throw new InvalidOperationException("Önce ürün seçin.");
                lines.Add(new BrisaRaSalesLineDraft
                {
                    Product = product,
                    Quantity = Ui.ParseNumber(qty.Text),
                    UnitPrice = string.IsNullOrWhiteSpace(price.Text) ? (decimal?)null : Ui.ParseNumber(price.Text),
                    DiscountPercent = Ui.ParseNumber(disc.Text)
                });
                refresh();
            }));
            // Removal is by reference; this works because ToList copies references, so the grid's
            // selected item is the same object held in lines.
            var removeLine = Ui.Btn("Seçili Satırı Sil", () => { if (grid.SelectedItem is BrisaRaSalesLineDraft d) { lines.Remove(d); refresh(); } });
            var save = Ui.Btn(kind == "invoice" ? "Taslak Fatura Olarak Kaydet" : "Kaydet", () => {
                try
                {
                    // The request is built before the confirmation dialog, so a bad discount value
                    // or an exception from BuildRequest shows in status and nothing is asked or
                    // sent.
                    var req = DocumentLines.BuildRequest(
                        customerId,
                        date.SelectedDate ?? DateTime.Today,
                        kind == "quotation" ? validity.SelectedDate : null,
                        narration.Text,
                        Ui.ParseNumber(discount.Text),
                        lines);
                    // Cancelling returns without sending anything.
                    if (!Ui.Confirm(window, customerName + " için " + lines.Count + " satırlı " + (kind == "invoice" ? "taslak fatura" : kind == "order" ? "sipariş" : "teklif") + " BrisaRa'ye KAYDEDİLECEK. Devam?", "Kaydet")) return;
                    // This call is not awaited, so the catch below sees only exceptions thrown
                    // before it returns; failures of the API call are left to GuardAsync.
                    ctx.GuardAsync(async () => {
                        var result = await ctx.Api.CreateSalesDocumentAsync(kind, req);
                        status.Text = "Kaydedildi: " + result.VoucherNo + (string.IsNullOrWhiteSpace(result.Message) ? "" : " — " + result.Message);
                        ctx.Status("Belge kaydedildi: " + result.VoucherNo);
                    });
                }
                catch (Exception ex) { status.Text = ex.Message; }
            });
            save.FontWeight = System.Windows.FontWeights.SemiBold;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(Ui.Row(new UIElement[] { Ui.Lbl("Tarih"), date, Ui.Lbl("Geçerlilik (teklif)"), validity, Ui.Lbl("Belge iskontosu %"), discount }));
            panel.Children.Add(Ui.Row(new UIElement[] { Ui.Lbl("Açıklama"), narration }));
            panel.Children.Add(Ui.Head("Ürün ara"));
            panel.Children.Add(Ui.Row(new UIElement[] { search, Ui.Btn("Ara", () => ctx.GuardAsync(searchProducts)) }));
            panel.Children.Add(products);
            panel.Children.Add(Ui.Row(new UIElement[] { Ui.Lbl("Miktar"), qty, Ui.Lbl("Birim fiyat (boş = liste)"), price, Ui.Lbl("İskonto %"), disc, addLine, removeLine }));
            panel.Children.Add(grid);
            panel.Children.Add(totalText);
            panel.Children.Add(Ui.Wrap(new UIElement[] { save }));
            panel.Children.Add(status);
            window.Content = new ScrollViewer { Content = panel };
            Modal.Show(window, ctx.Owner, null);
        }
    }

    /// <summary>
    /// DTF baskı dizici seçim satırı: tasarım, ölçü ve kaç adet lazım.
    /// </summary>
    internal sealed class DtfRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public int Quantity { get; set; } = 1;
        /// <summary>
        /// Label is the same value as Name.
        /// </summary>
        public string Label { get { return Name; } }
        public string SizeText { get { return WidthMm.ToString("0.#", CultureInfo.CurrentCulture) + " × " + HeightMm.ToString("0.#", CultureInfo.CurrentCulture); } }
        /// <summary>
        /// For Id 3, Name "Logo", 50 × 30 mm and Quantity 2 this gives "#3  Logo  50 × 30 mm  ×2";
        /// sizes round to one decimal in the current culture, so 12.34 shows as "12.3".
        /// </summary>
        public string Text { get { return "#" + Id + "  " + Name + "  " + SizeText + " mm  ×" + Quantity; } }
        public override string ToString() { return Text; }
    }

    /// <summary>
    /// Diziliş girdilerinin iki taraftan senkron satırı: adet değişince
    /// uzunluk yeniden hesaplanır, uzunluk girilince adet hesaplanır.
    /// </summary>
    internal sealed class DtfQuantityRow : INotifyPropertyChanged
    {
        public int Id;
        public double WidthMm, HeightMm;
        public string Label { get; set; }
        public string SizeText { get { return WidthMm.ToString("0.#", CultureInfo.CurrentCulture) + " × " + HeightMm.ToString("0.#", CultureInfo.CurrentCulture); } }
        /// <summary>
        /// LengthFor takes width, height and count and returns a length; QuantityFor takes width,
        /// height and a length and returns a count. While they are unset, LengthText shows "—" and
        /// typed lengths are rejected.
        /// </summary>
        public System.Func<double, double, int, double> LengthFor;
        public System.Func<double, double, double, int> QuantityFor;

        int _quantity = 1;
        public int Quantity
        {
            get { return _quantity; }
            set
            {
                // Negative counts are clamped, e.g. -3 is stored as 0.
                _quantity = System.Math.Max(0, value);
                Notify("Quantity");
                // If a binding writes Quantity back while the LengthText setter is running, _busy
                // suppresses this extra LengthText notice, because that setter raises the notice
                // itself at the end.
                if (!_busy) { _busy = true; Notify("LengthText"); _busy = false; }
            }
        }
        bool _busy;
        public string LengthText
        {
            get
            {
                double l = LengthFor == null ? 0 : LengthFor(WidthMm, HeightMm, _quantity);
                // Lengths of zero or less show as "—"; other lengths get up to two decimals.
                return l <= 0 ? "—" : l.ToString("0.##", CultureInfo.CurrentCulture);
            }
            set
            {
                decimal d;
                // On text that cannot be parsed, the notice makes bindings re-read the computed
                // length, so the typed text is replaced and the quantity is unchanged.
                try { d = Ui.ParseNumber(value); } catch { Notify("LengthText"); return; }
                if (d <= 0 || QuantityFor == null) { Notify("LengthText"); return; }
                _busy = true;
                // The count is written to the field, which skips the Quantity setter. The final
                // LengthText notice then recomputes the length from the new count, so the length
                // shown may differ from the one typed.
                _quantity = QuantityFor(WidthMm, HeightMm, (double)d);
                Notify("Quantity");
                _busy = false;
                Notify("LengthText");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void Notify(string name) { var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(name)); }
    }

    /// <summary>
    /// Diziliş seçenek değerleri.
    /// </summary>
    internal sealed class DtfArrangeOptions
    {
        /// <summary>
        /// Plain fields with no defaults, so they are zero or false until the caller sets them.
        /// </summary>
        public double FilmMm, GapMm, MarginMm, RotateStepDeg;
        public bool Nest, Interleave, UseSymbols;
    }

}
