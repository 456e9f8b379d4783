/*
 * Builds the modal WPF dialogs for the product catalogue: one creates a product from the selected
 * design, one copies the selected product, and one edits or deletes it. Each dialog method first
 * checks its preconditions on ctx and loads what it needs from ctx.Api. It then builds its
 * controls and wires button handlers that always ask the user before any server write. Finally it
 * fills the StackPanel that Make wrapped in a ScrollViewer and shows the window through
 * Modal.Show. Handler errors are caught and written to the dialog's status line instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// Holds no fields; each dialog keeps its state in local variables that its event handlers
    /// capture, so every opened window has its own independent state.
    /// </summary>
    internal static class ProductWindows
    {
        /// <summary>
        /// Builds a fixed-size combo box over the items and preselects one entry. A null sequence
        /// gives an empty box with no selection.
        /// </summary>
        private static ComboBox Lookup(IEnumerable<BrisaRaLookupItem> items, string preferName = null)
        {
            // Materialised once so that ItemsSource and the preferred-item search both work on the
            // same list instance, and SelectedItem is therefore a member of ItemsSource.
            var list = (items ?? new List<BrisaRaLookupItem>()).ToList();
            var box = new ComboBox
            {
                ItemsSource = list,
                Width = 300,
                Height = 26,
                Margin = new Thickness(0, 0, 0, 4),
            };
            // Matching trims the item name and ignores case, so preferName "Adet" selects an item
            // named " adet ". With no preferName, or no match, the first item is chosen instead.
            var prefer = preferName == null ? null
                : list.FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), preferName,
                    StringComparison.OrdinalIgnoreCase));
            box.SelectedItem = prefer ?? list.FirstOrDefault();
            return box;
        }

        /// <summary>
        /// Every dialog is owned by ctx.Owner and centred on it. Content is always a ScrollViewer
        /// around the given element, and the dialog methods depend on that shape when they cast
        /// window.Content back to reach their panel.
        /// </summary>
        private static Window Make(HostContext ctx, string title, FrameworkElement content,
            double width = 520, double height = 640)
        {
            return new Window
            {
                Title = title,
                Width = width,
                Height = height,
                Owner = ctx.Owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            };
        }

        /// <summary>
        /// Field caption with a small top gap, used above each input.
        /// </summary>
        private static TextBlock Label(string t)
        {
            return new TextBlock { Text = t, Margin = new Thickness(0, 4, 0, 1) };
        }

        // ------------------------------------------------------------- yeni ürün ----

        internal static async System.Threading.Tasks.Task ShowNewAsync(HostContext ctx)
        {
            // Both guards throw before any server call, so the caller gets the message and no
            // window opens.
            if (ctx.Customer == null) throw new InvalidOperationException("Önce BrisaRa sekmesinde müşteri seçin.");
            var doc = ctx.Ai.Call("document()");
            if (!(bool)doc["hasDocument"] || !ctx.HasSelection)
                throw new InvalidOperationException("Ürün eklemek için tasarımı (CutContour çerçevesiyle) seçin.");

            // The schema supplies the lookup lists, the suggested code and the customizable
            // templates used below.
            var schema = await ctx.Api.GetNewProductSchemaAsync();
            decimal widthMm, heightMm;
            ProductRequests.ReadSize(ctx.Ai, out widthMm, out heightMm); // kesim çizgisi, yoksa kutu (mm)

            // Önizleme: şeffaf PNG.
            string previewPath = null;
            // The preview is optional: if export fails, previewPath stays null and the product is
            // later created without an image.
            try { previewPath = ProductRequests.ExportPreview(ctx.Ai); } catch { }

            // The default product name is the document's name without its extension.
            var name = new TextBox { Height = 26, Width = 300, Text = Path.GetFileNameWithoutExtension(Convert.ToString(ctx.Ai.Call("document()")["name"])) };
            var code = new TextBox { Height = 26, Width = 300, Text = schema.SuggestedProductCode ?? "" };
            var group = Lookup(schema.Groups);
            var brand = Lookup(schema.Brands);
            var unit = Lookup(schema.Units, "Adet");
            var taxList = schema.Taxes ?? new List<BrisaRaLookupItem>();
            var tax = Lookup(taxList);
            // The returned index refers to taxList, which is the same list, in the same order,
            // that the tax box shows. A negative result keeps Lookup's first-item default.
            var preferTax = DesignProductDefaults.PreferredTaxIndex(taxList.Select(x => x.Name).ToList());
            if (preferTax >= 0) tax.SelectedIndex = preferTax;

            // Özelleştirme şablonu: liste + "özelleştirilebilir değil" seçeneği.
            var manual = new BrisaRaLookupItem { Id = Guid.Empty, Name = "Özelleştirilebilir değil (satış fiyatı elle yazılır)" };
            // The Guid.Empty sentinel is always first and preselected. Because SelectionChanged is
            // attached afterwards, the window opens in manual-price mode with price "0" and no
            // attributes.
            var template = new ComboBox
            {
                ItemsSource = new[] { manual }.Concat(schema.CustomizableProducts ?? new List<BrisaRaLookupItem>()).ToList(),
                SelectedIndex = 0,
                Width = 300,
                Height = 26,
                Margin = new Thickness(0, 0, 0, 4),
            };
            // Size boxes start from the measured millimetres, formatted with at most one decimal
            // in the current culture. For example, 210.46 shows as "210.5".
            var widthBox = new TextBox { Height = 26, Width = 90, Text = widthMm.ToString("0.#", CultureInfo.CurrentCulture) };
            var heightBox = new TextBox { Height = 26, Width = 90, Text = heightMm.ToString("0.#", CultureInfo.CurrentCulture) };
            var price = new TextBox { Height = 26, Width = 120, Text = "0" };
            var purchase = new TextBox { Height = 26, Width = 120, Text = "0" };
            var description = new TextBox { Height = 60, Width = 300, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            var ecommerce = new CheckBox { Content = "E-ticareti etkinleştir", IsChecked = true, Margin = new Thickness(0, 4, 0, 4) };
            var attributePanel = new StackPanel();
            var attributeReaders = new List<Func<BrisaRaAttributeSelection>>();
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

            var window = Make(ctx, "Yeni Ürün — " + ctx.Customer.Name,
                new StackPanel { Margin = new Thickness(12) }, 520, 640);

            // Manual mode means no template item is selected or the sentinel is selected;
            // calculation and template-specific pricing are skipped in that mode.
            Func<bool> isManual = () =>
                !(template.SelectedItem is BrisaRaLookupItem li) || li.Id == Guid.Empty;

            // Rebuilding on every template change clears the old attribute controls and their
            // readers first. This keeps both lists in step with the current template's attributes.
            // Each change takes a new load number, and a configuration that arrives after a later
            // change adds nothing.
            int configurationLoad = 0;
            template.SelectionChanged += async (s, e) =>
            {
                int load = ++configurationLoad;
                try
                {
                    attributePanel.Children.Clear();
                    attributeReaders.Clear();
                    // With a template, the price is read-only and shows a placeholder. The create
                    // handler then sends 0 instead of parsing it, so the placeholder text is never
                    // read as a number.
                    price.IsReadOnly = !isManual();
                    if (!isManual()) price.Text = "(hesaplanacak)"; else price.Text = "0";
                    if (isManual())
                    {
                        status.Text = "Özelleştirilebilir değil: satış fiyatını (KDV hariç) elle yazın.";
                        return;
                    }

                    status.Text = "Nitelikler yükleniyor…";
                    // The template's configuration defines which attributes are shown. Each
                    // attribute becomes either an option list or a free-text box.
                    var cfg = await ctx.Api.GetProductConfigurationAsync(((BrisaRaLookupItem)template.SelectedItem).Id);
                    if (load != configurationLoad) return;
                    foreach (var a in cfg.Attributes ?? new List<BrisaRaProductAttribute>())
                    {
                        // Local copy so each reader closure keeps its own attribute.
                        var attr = a;
                        attributePanel.Children.Add(Label(attr.Name + (attr.IsRequired ? " *" : "")));
                        if (attr.Options != null && attr.Options.Count > 0)
                        {
                            // The height grows with the option count and is capped. For example, 3
                            // options give 24*3+6 = 78, while 5 options would give 126 and are
                            // capped at 110.
                            var list = new ListBox
                            {
                                Height = Math.Min(110, 24 * attr.Options.Count + 6),
                                Width = 300,
                                DisplayMemberPath = "Name",
                                SelectionMode = attr.AllowMultipleSelection
                                    ? SelectionMode.Multiple : SelectionMode.Single,
                                ItemsSource = attr.Options,
                            };
                            // Multi-select attributes skip the preferred-option lookup, so they
                            // always fall through to the server's default options.
                            int pref = attr.AllowMultipleSelection ? -1 :
                                DesignProductDefaults.PreferredOptionIndex(attr.Name,
                                    attr.Options.Select(x => x.Name).ToList());
                            if (pref >= 0) list.SelectedIndex = pref;
                            else if (attr.AllowMultipleSelection)
                            {
                                // Used when there is no preferred option; every option flagged as
                                // default is selected.
                                foreach (var d in attr.Options.Where(o => o.IsDefault)) list.SelectedItems.Add(d);
                            }
                            // A single-select list refuses changes to SelectedItems, so it takes its
                            // first default option through SelectedItem.
                            else list.SelectedItem = attr.Options.FirstOrDefault(o => o.IsDefault);
                            // A single-select attribute always ends with one option selected, even
                            // if no preference or default applied.
                            if (!attr.AllowMultipleSelection && list.SelectedItem == null) list.SelectedIndex = 0;
                            attributePanel.Children.Add(list);
                            // The reader is a closure over the list box, so it reports the
                            // selection at the moment it is invoked. Both the price calculation
                            // and the create request therefore see the user's latest choices.
                            attributeReaders.Add(() => new BrisaRaAttributeSelection
                            {
                                AttributeId = attr.AttributeId,
                                OptionIds = list.SelectedItems.Cast<BrisaRaAttributeOption>().Select(o => o.OptionId).ToList(),
                            });
                        }
                        else
                        {
                            // A non-null prefill makes the box read-only, so dimension attributes
                            // follow the size fields rather than typed text: the reader takes the
                            // size boxes' current values and shows them in the box.
                            string prefill = DesignProductDefaults.DimensionValue(
                                attr.SystemName, attr.Name,
                                Ui.ParseNumber(widthBox.Text),
                                Ui.ParseNumber(heightBox.Text));
                            var box = new TextBox { Height = 26, Width = 300, Text = prefill ?? "", IsReadOnly = prefill != null };
                            attributePanel.Children.Add(box);
                            attributeReaders.Add(() =>
                            {
                                if (prefill != null) box.Text = DesignProductDefaults.DimensionValue(attr.SystemName, attr.Name, Ui.ParseNumber(widthBox.Text), Ui.ParseNumber(heightBox.Text));
                                return new BrisaRaAttributeSelection { AttributeId = attr.AttributeId, Value = box.Text };
                            });
                        }
                    }
                    status.Text = "Nitelikleri seçip 'Fiyatı Hesapla'ya basın.";
                }
                catch (Exception ex) { status.Text = ex.Message; }
            };

            // A quote needs a template; the manual check returns early with a message instead of
            // calling the server.
            var calcBtn = Ui.Primary("Fiyatı Hesapla", async () =>
            {
                try
                {
                    if (isManual()) { status.Text = "Elle fiyat modunda hesaplama yok."; return; }
                    // Quantity 1 makes the result a unit price for the current size and attribute
                    // readers.
                    var quote = await ctx.Api.GetDesignPriceAsync(new BrisaRaDesignPriceRequest
                    {
                        CustomerId = ctx.Customer.CustomerId,
                        ProductId = ((BrisaRaLookupItem)template.SelectedItem).Id,
                        Quantity = 1,
                        WidthMm = Ui.ParseNumber(widthBox.Text),
                        HeightMm = Ui.ParseNumber(heightBox.Text),
                        Attributes = attributeReaders.Select(r => r()).ToList(),
                    });
                    // Formatted with two decimals in the current culture, for example 1234.5
                    // becomes "1,234.50" under an English culture.
                    price.Text = quote.UnitPrice.ToString("N2", CultureInfo.CurrentCulture);
                    status.Text = "Birim fiyat (KDV hariç): " + price.Text;
                }
                catch (Exception ex) { status.Text = ex.Message; }
            });

            var createBtn = Ui.Btn("Ürünü Oluştur (sunucuya kaydeder)", async () =>
            {
                try
                {
                    // The request is built before the confirmation, so its normalised ProductName
                    // can appear in the prompt. The price is parsed only in manual mode; otherwise
                    // 0 is sent.
                    var req = ProductRequests.BuildCreate(
                        ctx.Customer.CustomerId,
                        name.Text, code.Text,
                        group.SelectedItem as BrisaRaLookupItem, brand.SelectedItem as BrisaRaLookupItem,
                        unit.SelectedItem as BrisaRaLookupItem, tax.SelectedItem as BrisaRaLookupItem,
                        template.SelectedItem as BrisaRaLookupItem,
                        Ui.ParseNumber(widthBox.Text), Ui.ParseNumber(heightBox.Text),
                        isManual() ? Ui.ParseNumber(price.Text) : 0m,
                        Ui.ParseNumber(purchase.Text), description.Text,
                        null, ecommerce.IsChecked == true,
                        attributeReaders.Select(r => r()).ToList(), null, null);
                    // A declined confirmation returns before any upload or create call, so nothing
                    // reaches the server.
                    if (!Ui.Confirm(window,
                        "'" + req.ProductName + "' ürünü " + ctx.Customer.Name +
                            " için BrisaRa'de OLUŞTURULACAK. Devam?",
                        "Ürün oluştur")) return;

                    // An image upload failure only sets a status message; creation still proceeds
                    // with ImageUrl unset.
                    if (previewPath != null && File.Exists(previewPath))
                    {
                        try { req.ImageUrl = await ctx.Api.UploadProductImageAsync(previewPath); }
                        catch (Exception ex) { status.Text = "Görsel yüklenemedi (ürün görselsiz oluşturulacak): " + ex.Message; }
                    }

                    // On success the created code is shown both in this dialog and on the host
                    // status.
                    var created = await ctx.Api.CreateProductAsync(req);
                    status.Text = "Oluşturuldu: " + created.ProductCode;
                    ctx.Status("Ürün oluşturuldu: " + created.ProductCode);
                }
                catch (Exception ex) { status.Text = ex.Message; }
            });

            // Reaches the StackPanel that Make placed inside the ScrollViewer. This cast relies on
            // the content structure Make builds.
            var panel = (StackPanel)((ScrollViewer)window.Content).Content;
            panel.Children.Add(Label("Ürün adı")); panel.Children.Add(name);
            panel.Children.Add(Label("Ürün kodu")); panel.Children.Add(code);
            panel.Children.Add(Label("Grup")); panel.Children.Add(group);
            panel.Children.Add(Label("Marka")); panel.Children.Add(brand);
            panel.Children.Add(Label("Birim")); panel.Children.Add(unit);
            panel.Children.Add(Label("KDV")); panel.Children.Add(tax);
            panel.Children.Add(Label("Özelleştirme şablonu")); panel.Children.Add(template);
            panel.Children.Add(Ui.Row(new UIElement[] {
                Ui.Lbl("En mm"), widthBox, Ui.Lbl("Boy mm"), heightBox,
            }));
            panel.Children.Add(attributePanel);
            panel.Children.Add(Ui.Row(new UIElement[] {
                Ui.Lbl("Satış fiyatı (KDV hariç)"), price, calcBtn,
            }));
            panel.Children.Add(Ui.Row(new UIElement[] { Ui.Lbl("Alış fiyatı"), purchase }));
            panel.Children.Add(Label("Açıklama")); panel.Children.Add(description);
            panel.Children.Add(ecommerce);
            panel.Children.Add(Ui.Wrap(new UIElement[] { createBtn }));
            panel.Children.Add(status);
            panel.Children.Add(Ui.Note("Ürün görseli seçili tasarımdan saydam PNG olarak yüklenir. En/boy seçimdeki kesim çizgisinden (yoksa kutudan) alınır."));

            // The preview PNG is kept for the dialog's whole lifetime so that creation can upload
            // it. It is deleted only when the window closes, and a deletion failure is ignored.
            window.Closed += (s, e) =>
            {
                try { if (previewPath != null) File.Delete(previewPath); } catch { }
            };

            Modal.Show(window, ctx.Owner);
        }

        // --------------------------------------------------- mevcut ürünü kopyala ----

        internal static void ShowCopy(HostContext ctx)
        {
            // Copying needs both a target customer and a source product selected on the host.
            if (ctx.Customer == null || ctx.Product == null)
                throw new InvalidOperationException("Önce BrisaRa sekmesinde müşteri ve kaynak ürünü seçin.");

            var name = new TextBox { Height = 26, Width = 320, Text = ctx.Product.ProductName };
            var keepImage = new CheckBox { Content = "Kaynak ürünün görselini koru", IsChecked = true };
            var newImage = new CheckBox { Content = "Seçili tasarımdan yeni görsel yükle", Margin = new Thickness(0, 2, 0, 0) };
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

            var window = Make(ctx, "Mevcut Ürünü Kopyala", new StackPanel { Margin = new Thickness(12) }, 460, 340);

            var copyBtn = Ui.Btn("Kopyayı Oluştur (sunucuya kaydeder)", async () =>
            {
                try
                {
                    // An empty or whitespace name is rejected before the confirmation appears.
                    if (string.IsNullOrWhiteSpace(name.Text))
                        throw new InvalidOperationException("Yeni ürün adı boş olamaz.");
                    if (!Ui.Confirm(window,
                        "'" + ctx.Product.ProductName + "' ürünü '" + name.Text.Trim() +
                            "' adıyla " + ctx.Customer.Name + " için KOPYALANACAK. Devam?",
                        "Ürünü kopyala")) return;

                    // Keeping the image reuses the source URL; if neither box is ticked, the copy
                    // has no image. A new upload, when ticked, replaces the kept URL.
                    string imageUrl = keepImage.IsChecked == true ? ctx.Product.ImageUrl : null;
                    if (newImage.IsChecked == true)
                    {
                        // An export failure here is not caught locally, so it aborts the copy and
                        // its message appears in the status line.
                        string png = ProductRequests.ExportPreview(ctx.Ai);
                        // The temporary PNG is deleted whether or not the upload succeeds.
                        try { imageUrl = await ctx.Api.UploadProductImageAsync(png); }
                        finally { try { File.Delete(png); } catch { } }
                    }
                    // The trimmed name is sent, matching what the confirmation showed.
                    var created = await ctx.Api.CopyProductAsync(
                        ctx.Product.ProductId, ctx.Customer.CustomerId, name.Text.Trim(), imageUrl);
                    status.Text = "Kopya oluşturuldu: " + created.ProductCode;
                    ctx.Status("Ürün kopyalandı: " + created.ProductCode);
                }
                catch (Exception ex) { status.Text = ex.Message; }
            });

            // Fills the StackPanel inside Make's ScrollViewer.
            var panel = (StackPanel)((ScrollViewer)window.Content).Content;
            panel.Children.Add(Ui.Note("Kaynak: " + ctx.Product.ProductCode + " " + ctx.Product.ProductName +
                ". Fiyat, KDV, sınıflandırma, açıklama, nitelik eşlemeleri ve üretim ayarları taşınır; stok hareketleri, satış geçmişi ve tasarım dosyaları taşınmaz."));
            panel.Children.Add(Label("Yeni ürün adı"));
            panel.Children.Add(name);
            panel.Children.Add(keepImage);
            panel.Children.Add(newImage);
            panel.Children.Add(Ui.Wrap(new UIElement[] { copyBtn }));
            panel.Children.Add(status);
            Modal.Show(window, ctx.Owner);
        }

        // --------------------------------------------------------- ürünü düzenle ----

        internal static async System.Threading.Tasks.Task ShowEditAsync(HostContext ctx)
        {
            // Editing works on ctx.Product; the customer is also required here.
            if (ctx.Customer == null || ctx.Product == null)
                throw new InvalidOperationException("Önce BrisaRa sekmesinde müşteri ve ürünü seçin.");

            var schema = await ctx.Api.GetEditProductSchemaAsync();
            var p = ctx.Product;
            var name = new TextBox { Height = 26, Width = 320, Text = p.ProductName };
            var code = new TextBox { Height = 26, Width = 320, Text = p.ProductCode };
            // Shows up to four decimals, so a rate of 12.5 shows as "12.5" rather than "12.5000".
            var price = new TextBox { Height = 26, Width = 120, Text = p.SalesRate.ToString("0.####", CultureInfo.CurrentCulture) };
            var description = new TextBox { Height = 70, Width = 320, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Text = p.Narration ?? "" };

            // The first entry has an empty code and means no reference currency. Rate 1 marks it
            // as the base currency.
            var currencies = new List<BrisaRaCurrencyRate> { new BrisaRaCurrencyRate { Code = "", DisplayName = "(yok — TL)", Rate = 1m } };
            currencies.AddRange(schema.ReferenceCurrencies ?? new List<BrisaRaCurrencyRate>());
            var currency = new ComboBox
            {
                ItemsSource = currencies, Width = 150, Height = 26,
                SelectedItem = currencies.FirstOrDefault(c =>
                    string.Equals(c.Code, p.ReferenceCurrencyCode ?? "", StringComparison.OrdinalIgnoreCase)) ?? currencies[0],
            };
            // Empty when the product has no reference-currency price.
            var refPrice = new TextBox { Height = 26, Width = 100, Text = p.BaseSalesPriceInRefCurrency?.ToString("0.####", CultureInfo.CurrentCulture) ?? "" };

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            var window = Make(ctx, "Ürünü Düzenle — " + p.ProductCode,
                new StackPanel { Margin = new Thickness(12) }, 480, 520);

            var saveBtn = Ui.Btn("Kaydet (sunucuya yazar)", async () =>
            {
                try
                {
                    var cur = currency.SelectedItem as BrisaRaCurrencyRate;
                    // The sentinel or no selection maps to a null code, which also forces the
                    // reference price to null whatever the price box holds.
                    string currencyCode = cur == null || string.IsNullOrEmpty(cur.Code) ? null : cur.Code;
                    var req = ProductRequests.BuildUpdate(
                        name.Text, code.Text, Ui.ParseNumber(price.Text), description.Text,
                        p.ImageUrl, currencyCode,
                        currencyCode != null && !string.IsNullOrWhiteSpace(refPrice.Text) ? Ui.ParseNumber(refPrice.Text) : (decimal?)null);
                    // Confirmation comes after the request is built, so an input error in building
                    // is reported before the user is asked.
                    if (!Ui.Confirm(window,
                        "'" + p.ProductCode + "' ürünündeki değişiklikler BrisaRa'ye YAZILACAK. Devam?",
                        "Ürünü güncelle")) return;
                    // Writes the edits for the original product id, even if the code box was
                    // changed.
                    await ctx.Api.UpdateProductAsync(p.ProductId, req);
                    status.Text = "Güncellendi.";
                    // Reports the possibly edited code from the request, not the old one.
                    ctx.Status("Ürün güncellendi: " + req.ProductCode);
                }
                catch (Exception ex) { status.Text = ex.Message; }
            });

            var deleteBtn = Ui.Btn("Ürünü Sil…", async () =>
            {
                try
                {
                    // Checked again inside the handler even though the button is disabled for such
                    // products below.
                    if (!p.CanDelete) throw new InvalidOperationException("Bu ürün silinemez (hareket görmüş ya da yetkiniz yok).");
                    // Deletion is asked for separately, and the prompt warns that it cannot be
                    // undone.
                    if (!Ui.Confirm(window, "'" + p.ProductCode + " " + p.ProductName +
                        "' ürünü BrisaRa'den SİLİNECEK; bu işlem geri alınamaz. Emin misiniz?", "Ürünü sil")) return;
                    await ctx.Api.DeleteProductAsync(p.ProductId);
                    status.Text = "Silindi.";
                    ctx.Status("Ürün silindi: " + p.ProductCode);
                }
                catch (Exception ex) { status.Text = ex.Message; }
            });
            // Disables the button when the product reports it cannot be deleted.
            deleteBtn.IsEnabled = p.CanDelete;

            // Fills the StackPanel that Make wrapped, then shows the window modally through
            // Modal.Show.
            var panel = (StackPanel)((ScrollViewer)window.Content).Content;
            panel.Children.Add(Label("Ürün adı")); panel.Children.Add(name);
            panel.Children.Add(Label("Ürün kodu")); panel.Children.Add(code);
            panel.Children.Add(Ui.Row(new UIElement[] { Ui.Lbl("Satış fiyatı (KDV hariç)"), price }));
            panel.Children.Add(Ui.Row(new UIElement[] { Ui.Lbl("Referans döviz"), currency, Ui.Lbl("Döviz fiyatı"), refPrice }));
            panel.Children.Add(Label("Açıklama")); panel.Children.Add(description);
            panel.Children.Add(Ui.Wrap(new UIElement[] { saveBtn, deleteBtn }));
            panel.Children.Add(status);
            Modal.Show(window, ctx.Owner);
        }
    }
}
