/*
 * Sets up shared window behaviour and two panels of the helper: one for connection settings and
 * folders, one for browsing customers, products and order lines. Every window opened here goes
 * through Modal.Prepare, which applies common colours, font and owner placement and makes Escape
 * close the window, after an optional confirmation. Modal.Show then opens it as a dialog, or
 * modelessly when NonBlocking is set. SettingsTab copies its fields into ctx.Settings, saves and
 * reloads them, then starts a licence refresh. BrisaRaTab chains customer, product and order-line
 * lists and pushes each combined choice to ctx.SetBusinessSelection.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace Illustrator2BrisaRa.App
{
    internal static class Modal
    {
        /// <summary>
        /// Frozen brushes are read-only, so one static instance can be shared by every window this
        /// class prepares.
        /// </summary>
        internal static readonly Brush CorelBackground = Freeze(new SolidColorBrush(Color.FromRgb(244, 247, 251)));
        internal static readonly Brush CorelForeground = Freeze(new SolidColorBrush(Color.FromRgb(30, 41, 59)));

        /// <summary>
        /// When true, Show opens windows modelessly and returns null instead of a dialog result.
        /// </summary>
        internal static bool NonBlocking;

        private static Brush Freeze(SolidColorBrush brush) { brush.Freeze(); return brush; }

        /// <summary>
        /// Returns null whenever NonBlocking is set, so callers cannot treat null as "cancelled by
        /// the user" without checking that flag.
        /// </summary>
        internal static Nullable<bool> Show(Window window, Window owner, Func<string> draftState = null)
        {
            Prepare(window, owner, draftState);
            if (NonBlocking) { window.Show(); return null; }
            return window.ShowDialog();
        }

        internal static void Prepare(Window window, Window owner, Func<string> draftState = null)
        {
            // The window becomes owned only by a visible owner other than itself; otherwise it is
            // centred on the screen with no owner.
            if (owner != null && owner.IsVisible && owner != window)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Background = CorelBackground;
            window.Foreground = CorelForeground;
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize = 13;
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;
            window.ShowInTaskbar = false;
            // Each call adds another handler, but every handler returns once an earlier one has
            // set e.Handled, so Escape acts only once.
            window.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Escape || e.Handled) return;
                ComboBox focusedCombo = Keyboard.FocusedElement as ComboBox;
                // When a combo box's drop-down is open, Escape is left alone so it can close the
                // list instead of the window.
                if (focusedCombo != null && focusedCombo.IsDropDownOpen) return;
                // draftState is asked at the moment Escape is pressed; a null or empty answer
                // closes without asking, and any other text becomes the Yes/No question.
                string prompt = draftState == null ? null : draftState();
                // Answering anything but Yes marks the key handled and keeps the window open.
                if (!string.IsNullOrEmpty(prompt)
                    && MessageBox.Show(window, prompt, "Kapat", MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                { e.Handled = true; return; }
                e.Handled = true;
                // WPF throws InvalidOperationException when DialogResult is set on a window not
                // opened by ShowDialog, which is the NonBlocking path, so that case falls back to
                // a plain Close.
                try { window.DialogResult = false; }
                catch (InvalidOperationException) { window.Close(); }
            };
        }

        /// <summary>
        /// build runs on every button click, so each press opens a new window with freshly built
        /// content rather than reusing an earlier one.
        /// </summary>
        internal static UIElement Launcher(HostContext ctx, string title, string buttonText,
            string description, double width, double height, Func<UIElement> build)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            panel.Children.Add(Ui.Head(title));
            panel.Children.Add(Ui.Note(description));
            Button button = Ui.Primary(buttonText, delegate { ctx.Guard(delegate
            {
                // The content is wrapped in a ScrollViewer so a tall form stays usable down to the
                // 420 by 360 minimum size.
                Show(new Window { Title = title, Width = width, Height = height, MinWidth = 420,
                    MinHeight = 360, ResizeMode = ResizeMode.CanResize, Content = new ScrollViewer
                    { Content = build(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } },
                    ctx.Owner);
            }); });
            button.Height = 44;
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.MinWidth = 240;
            button.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(button);
            return panel;
        }
        /// <summary>
        /// Passes owner through so the message box stays above that window; the default icon is
        /// Exclamation and no result is preselected.
        /// </summary>
        internal static MessageBoxResult Message(Window owner, string text, string title,
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Exclamation,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        { return MessageBox.Show(owner, text, title, buttons, image, defaultResult); }
    }

    internal sealed class SettingsTab : FeatureTab
    {
        internal override string Title { get { return "Ayarlar"; } }
        internal override int Order { get { return 90; } }
        internal override UIElement Build(HostContext ctx)
        {
            TextBox url = Ui.Box(ctx.Settings.BaseUrl, 300);
            PasswordBox key = new PasswordBox { Password = ctx.Settings.ApiKey, Width = 300, Height = 26,
                Margin = new Thickness(0, 0, 8, 0) };
            TextBox local = Ui.Box(ctx.Settings.LocalDesignRoot, 300);
            TextBox download = Ui.Box(ctx.Settings.DownloadRoot, 300);
            TextBox fonts = Ui.Box(ctx.Settings.FontLibraryRoot, 300);
            // Copies the current ctx.Settings back into the fields; needed after an import,
            // because the fields would otherwise still show the values from before the copy.
            Action reload = delegate { url.Text = ctx.Settings.BaseUrl; key.Password = ctx.Settings.ApiKey;
                local.Text = ctx.Settings.LocalDesignRoot; download.Text = ctx.Settings.DownloadRoot;
                fonts.Text = ctx.Settings.FontLibraryRoot; };
            Button save = Ui.Btn("Kaydet", delegate { ctx.Guard(delegate
            {
                // Every value is trimmed before saving, so stray spaces around an address, key or
                // path are never written.
                ctx.Settings.BaseUrl = url.Text.Trim(); ctx.Settings.ApiKey = key.Password.Trim();
                ctx.Settings.LocalDesignRoot = local.Text.Trim();
                ctx.Settings.DownloadRoot = download.Text.Trim();
                ctx.Settings.FontLibraryRoot = fonts.Text.Trim();
                // Saves to ctx.Dir first and then reloads, so the rest of the helper works with
                // what was written; the licence refresh starts afterwards and is not awaited.
                ctx.Settings.Save(ctx.Dir); ctx.ReloadSettings();
                ctx.Status("Ayarlar kaydedildi.", false);
                ctx.GuardAsync(delegate { return ctx.RefreshLicenseAsync(); });
            }); });
            Button import = Ui.Btn("Corel ayarlarını içe aktar", delegate { ctx.Guard(delegate
            {
                // Reads the sibling add-in's settings file from the current user's roaming
                // application data folder.
                string coreFile = System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Corel2BrisaRa", "api-settings.dat");
                // A missing file stops the import with an exception before anything is asked or
                // copied.
                if (!System.IO.File.Exists(coreFile))
                    throw new InvalidOperationException("Corel2BrisaRa ayar dosyası bulunamadı.");
                // Declining returns before the folder is created, so nothing on disk changes.
                if (!Ui.Confirm(ctx.Owner, "Corel2BrisaRa'nin API ayarları (anahtar dahil) bu uygulamaya kopyalansın mı?", "İçe aktar")) return;
                System.IO.Directory.CreateDirectory(ctx.Dir);
                // The copy overwrites any settings file already in ctx.Dir; the fields are then
                // refreshed through reload.
                System.IO.File.Copy(coreFile, System.IO.Path.Combine(ctx.Dir, "api-settings.dat"), true);
                ctx.ReloadSettings(); reload(); ctx.Status("Corel ayarları içe aktarıldı.", false);
                ctx.GuardAsync(delegate { return ctx.RefreshLicenseAsync(); });
            }); }, "Aynı Windows kullanıcısıyla şifrelenmiş dosya kopyalanır; Corel'deki dosya değişmez.");
            Button test = Ui.Btn("Bağlantıyı dene", delegate { ctx.GuardAsync(async delegate
            {
                ctx.Status("Sınanıyor…", false);
                // Uses the address and key already in ctx.Api, so edits that have not been saved
                // are not part of this test.
                Corel2BrisaRa.Addin.BrisaRaLicenseStatus license = await ctx.Api.GetLicenseStatusAsync();
                // Builds a message from the company name, membership type and end date in
                // day.month.year form, such as 31.12.2025.
                ctx.Status("Bağlandı: " + license.CompanyName + " (" + license.MembershipType + ", "
                    + license.ValidUntil.ToString("dd.MM.yyyy") + " tarihine kadar).", false);
            }); });
            StackPanel panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            panel.Children.Add(Ui.Head("BrisaRa API"));
            panel.Children.Add(Ui.Row(Ui.Lbl("Adres"), url));
            panel.Children.Add(Ui.Row(Ui.Lbl("Anahtar"), key));
            panel.Children.Add(Ui.Head("Klasörler"));
            panel.Children.Add(Ui.Row(Ui.Lbl("Yerel tasarım"), local));
            panel.Children.Add(Ui.Row(Ui.Lbl("İndirilenler"), download));
            panel.Children.Add(Ui.Row(Ui.Lbl("Font kütüphanesi"), fonts));
            Button menu = Ui.Btn("Illustrator menüsüne ekle", delegate { ctx.Guard(delegate
            {
                // Starts this same executable again with the --install-script argument, elevated
                // through the runas verb, which needs UseShellExecute.
                string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                ProcessStartInfo info = new ProcessStartInfo(exe, "--install-script")
                {
                    UseShellExecute = true, Verb = "runas",
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe)
                };
                // If the user refuses elevation, Process.Start throws Win32Exception and no status
                // line is written.
                using (Process process = Process.Start(info))
                {
                    // WaitForExit blocks the interface thread until the elevated process ends.
                    process.WaitForExit();
                    // Exit code 0 means the menu entry was added, 3 means the scripts folder was
                    // missing or not writable, and any other code is shown as a number.
                    ctx.Status(process.ExitCode == 0
                        ? "Eklendi: Illustrator'u yeniden başlatın, Dosya > Betikler > BrisaRa Ac."
                        : process.ExitCode == 3
                        ? "Illustrator'un Scripts klasörü bulunamadı ya da yazılamadı."
                        : "Eklenemedi (kod " + process.ExitCode + ").", false);
                }
            }); }, "Illustrator'un Dosya > Betikler menüsüne 'BrisaRa Ac' ekler (Windows yönetici onayı ister; bir kez yapılır).");
            panel.Children.Add(Ui.Wrap(save, import, test, menu));
            panel.Children.Add(Ui.Note("Yerel tasarım klasörü Corel eklentisiyle aynı olabilir: dosyalar Şirket\\Cari\\Ürün klasörlerinde .cdr ile .ai yan yana durur."));
            return panel;
        }
    }

    internal sealed class BrisaRaTab : FeatureTab
    {
        internal override string Title { get { return "BrisaRa"; } }
        internal override int Order { get { return 20; } }
        internal override UIElement Build(HostContext ctx)
        {
            TextBox customerSearch = Ui.Box("", 200);
            TextBox productSearch = Ui.Box("", 200);
            ListBox customers = new ListBox { Height = 130 };
            ListBox products = new ListBox { Height = 150 };
            ListBox lines = new ListBox { Height = 110 };
            TextBlock lineHead = Ui.Head("Sipariş satırları (özelleştirilebilir ürün)");
            TextBlock info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            // Set while loadProducts replaces list sources; replacing ItemsSource clears the
            // selection and raises SelectionChanged, and without this flag that would start
            // another load and publish a half-updated choice.
            bool suppress = false;
            Action publish = delegate
            {
                if (suppress) return;
                Corel2BrisaRa.Addin.BrisaRaCustomer customer = customers.SelectedItem
                    as Corel2BrisaRa.Addin.BrisaRaCustomer;
                Corel2BrisaRa.Addin.BrisaRaCustomerProduct product = products.SelectedItem
                    as Corel2BrisaRa.Addin.BrisaRaCustomerProduct;
                // An order line is passed on only for a customizable product; otherwise a stale
                // line selection is ignored.
                Corel2BrisaRa.Addin.BrisaRaOrderLine line = product != null && product.IsCustomizable
                    ? lines.SelectedItem as Corel2BrisaRa.Addin.BrisaRaOrderLine : null;
                ctx.SetBusinessSelection(customer, product, line);
                // For example, customer A with customizable product P1 and no line selected reads
                // "A  →  P1 name  (satır seçin)".
                info.Text = customer == null ? "Müşteri seçin."
                    : customer.Name + (product == null ? "" : "  →  " + product.ProductCode + " " + product.ProductName)
                    + (line != null ? "  →  " + line.ShortText : product != null && product.IsCustomizable ? "  (satır seçin)" : "");
            };
            Func<System.Threading.Tasks.Task> loadCustomers = async delegate
            {
                ctx.Status("Müşteriler yükleniyor…", false);
                System.Collections.Generic.List<Corel2BrisaRa.Addin.BrisaRaCustomer> list =
                    await ctx.Api.GetCustomersAsync(customerSearch.Text);
                customers.ItemsSource = list;
                ctx.Status(list.Count + " müşteri.", false);
            };
            Func<System.Threading.Tasks.Task> loadProducts = async delegate
            {
                Corel2BrisaRa.Addin.BrisaRaCustomer customer = customers.SelectedItem
                    as Corel2BrisaRa.Addin.BrisaRaCustomer;
                if (customer == null) return;
                ctx.Status("Ürünler yükleniyor…", false);
                Corel2BrisaRa.Addin.BrisaRaPage<Corel2BrisaRa.Addin.BrisaRaCustomerProduct> page =
                    await ctx.Api.GetCustomerProductsAsync(customer.CustomerId, 1, 60, productSearch.Text, false);
                // A reply that arrives after another customer was chosen is dropped.
                if (customers.SelectedItem != customer) return;
                suppress = true;
                products.ItemsSource = page.Items;
                lines.ItemsSource = null;
                suppress = false;
                // For example, 60 items out of a TotalCount of 250 gives "60 ürün (ilk 60 /
                // 250)."; the suffix is left out when everything fits.
                ctx.Status(page.Items.Count + " ürün" + (page.TotalCount > page.Items.Count ? " (ilk "
                    + page.Items.Count + " / " + page.TotalCount + ")" : "") + ".", false);
                // Publishes once more after the flag is cleared, because the changes made while
                // suppressed published nothing.
                publish();
            };
            Func<System.Threading.Tasks.Task> loadLines = async delegate
            {
                Corel2BrisaRa.Addin.BrisaRaCustomer customer = customers.SelectedItem
                    as Corel2BrisaRa.Addin.BrisaRaCustomer;
                Corel2BrisaRa.Addin.BrisaRaCustomerProduct product = products.SelectedItem
                    as Corel2BrisaRa.Addin.BrisaRaCustomerProduct;
                // Clears the lines for a missing customer or product, or for a product that is not
                // customizable, without calling the service.
                if (customer == null || product == null || !product.IsCustomizable)
                { lines.ItemsSource = null; return; }
                System.Collections.Generic.List<Corel2BrisaRa.Addin.BrisaRaOrderLine> history =
                    await ctx.Api.GetCustomerProductOrderLinesAsync(customer.CustomerId, product.ProductId, false);
                // A reply that arrives after another product was chosen is dropped.
                if (products.SelectedItem != product) return;
                // Sorts the lines newest first by Date.
                lines.ItemsSource = history.OrderByDescending(delegate(
                    Corel2BrisaRa.Addin.BrisaRaOrderLine l) { return l.Date; }).ToList();
                lines.DisplayMemberPath = "DisplayText";
            };
            customers.DisplayMemberPath = "Name";
            products.DisplayMemberPath = "DisplayText";
            // The previous customer's products and lines are cleared first, so the publish that
            // runs at once sends the customer alone; loadProducts publishes again when it finishes.
            customers.SelectionChanged += delegate { if (!suppress) { suppress = true; products.ItemsSource = null;
                lines.ItemsSource = null; suppress = false; ctx.GuardAsync(loadProducts); publish(); } };
            // Publishes right away, without the previous product's lines, and again after the
            // lines have loaded, so the shown choice never waits on the network.
            products.SelectionChanged += delegate { if (!suppress) { suppress = true; lines.ItemsSource = null; suppress = false;
                ctx.GuardAsync(async delegate { await loadLines(); publish(); }); publish(); } };
            // Not guarded by suppress in the handler itself, but publish checks the flag.
            lines.SelectionChanged += delegate { publish(); };
            StackPanel panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            panel.Children.Add(Ui.Head("Müşteri"));
            panel.Children.Add(Ui.Row(customerSearch, Ui.Btn("Ara", delegate { ctx.GuardAsync(loadCustomers); })));
            panel.Children.Add(customers);
            panel.Children.Add(Ui.Head("Ürünler"));
            panel.Children.Add(Ui.Row(productSearch, Ui.Btn("Ara", delegate { ctx.GuardAsync(loadProducts); })));
            panel.Children.Add(products);
            panel.Children.Add(lineHead);
            panel.Children.Add(lines);
            panel.Children.Add(Ui.Head("Ürün işlemleri (sunucuya yazar; her biri onay ister)"));
            // Each action receives ctx, which holds the choice last published by this tab.
            panel.Children.Add(Ui.Wrap(
                Ui.Btn("Yeni Ürün…", delegate { ctx.GuardAsync(delegate { return ProductWindows.ShowNewAsync(ctx); }); },
                    "Seçili tasarımdan (CutContour ölçüsü + görsel) yeni ürün."),
                Ui.Btn("Mevcut Ürünü Kopyala…", delegate { ctx.Guard(delegate { ProductWindows.ShowCopy(ctx); }); }),
                Ui.Btn("Ürünü Düzenle…", delegate { ctx.GuardAsync(delegate { return ProductWindows.ShowEditAsync(ctx); }); })));
            panel.Children.Add(info);
            panel.Children.Add(Ui.Note("Önce Ayarlar sekmesinde API anahtarını girin ya da Corel ayarlarını içe aktarın."));
            return panel;
        }
    }
}
