/*
 * Lists a customer's sales documents, opens one in a line grid, and ties each line to a design
 * file on disk. DocumentLines turns a document line into the product and order-line records used
 * to locate or name local files, and turns drafts into a sales-document request. DocumentsTab
 * builds the panel: with the customer from ctx.Customer, it fetches one page of documents of the
 * chosen kind and date range, and on double-click or "open" it loads the detail into
 * DocumentWindow. DocumentWindow shows the lines, marks those with a local design, and lets the
 * user open that design, link the open drawing to a line and optionally save it, or start a draft
 * invoice from an order or quotation. Errors surface as status text or through
 * ctx.Guard/GuardAsync rather than escaping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    static class DocumentLines
    {
        /// <summary>
        /// Copies only the four product fields, so a line and the product it names resolve to the
        /// same product folder in FindLocal and the same link in FilesTab.BuildLink.
        /// </summary>
        internal static BrisaRaCustomerProduct ProductFrom(BrisaRaDocumentLine line)
        {
            return new BrisaRaCustomerProduct
            {
                ProductId = line.ProductId,
                ProductCode = line.ProductCode,
                ProductName = line.ProductName,
                IsCustomizable = line.IsCustomizable
            };
        }

        /// <summary>
        /// Returns null when the line is not customizable or has no LineId, so every caller must
        /// accept a null order line. lineNo is the 1-based grid position supplied by
        /// DocumentWindow, not a value from the server.
        /// </summary>
        internal static BrisaRaOrderLine OrderLineFrom(BrisaRaDocumentDetail detail, BrisaRaDocumentLine line, int lineNo)
        {
            if (!line.IsCustomizable || string.IsNullOrWhiteSpace(line.LineId))
            {
                return null;
            }
            return new BrisaRaOrderLine
            {
                Kind = detail.Kind,
                DocumentId = detail.DocumentId,
                VoucherNo = detail.VoucherNo,
                Date = detail.Date,
                Status = detail.Status,
                LineId = line.LineId,
                LineNo = lineNo,
                Qty = line.Qty,
                LineDescription = line.LineDescription
            };
        }

        /// <summary>
        /// Builds the product folder from the configured design root, the current company id and
        /// name, the customer and the line's product, then lets LocalPaths.FindExisting pick a file
        /// inside it and report through isCdr what kind of file it found. Callers treat a null
        /// return as no local design.
        /// </summary>
        internal static string FindLocal(HostContext ctx, BrisaRaCustomer customer, BrisaRaDocumentLine line, BrisaRaOrderLine orderLine, out bool isCdr)
        {
            isCdr = false;
            var productDirectory = LocalPaths.ProductDirectory(ctx.Settings.LocalDesignRoot, ctx.Api.CurrentCompanyId, ctx.Api.CurrentCompanyName, customer, ProductFrom(line));
            return LocalPaths.FindExisting(productDirectory, orderLine, out isCdr);
        }

        /// <summary>
        /// Validates the whole set before building anything: an empty set, or any single line with
        /// quantity zero or below, throws, so a request is never built with only some of the lines.
        /// </summary>
        internal static BrisaRaSalesDocumentRequest BuildRequest(Guid customerId, DateTime date, DateTime? validity, string narration, decimal billDiscountPercent, IEnumerable<BrisaRaSalesLineDraft> lines)
        {
            // Materialized once so the Count, Any and Select passes all see the same lines, even
            // if the source enumerable is lazy.
            var list = lines.ToList();
            if (list.Count == 0)
            {
                throw new InvalidOperationException("Belgeye en az bir satır ekleyin.");
            }
            if (list.Any(l => l.Quantity <= 0))
            {
                throw new InvalidOperationException("Satır miktarı sıfırdan büyük olmalı.");
            }
            // Dates go out as invariant yyyy-MM-dd whatever the UI culture is. A missing validity
            // date becomes null. Each call creates a fresh IdempotencyKey, so a retry must resend
            // the same request object to keep the same key; building the request again produces a
            // new key.
            return new BrisaRaSalesDocumentRequest
            {
                CustomerId = customerId,
                Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ValidityDate = validity.HasValue ? validity.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                Narration = narration,
                BillDiscountPercent = billDiscountPercent,
                IdempotencyKey = Guid.NewGuid().ToString("N"),
                Lines = list.Select(l => new BrisaRaSalesDocumentLineRequest
                {
                    ProductId = l.Product.ProductId,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    DiscountPercent = l.DiscountPercent,
                    TaxId = l.TaxId,
                    LineDescription = l.Description
                }).ToList()
            };
        }

        /// <summary>
        /// Null Lines count as empty, and lines whose ProductId is Guid.Empty are dropped. The line
        /// Rate serves as both the product's SalesRate and the draft's unit price. TaxId is not
        /// copied, so it keeps the draft type's default.
        /// </summary>
        internal static List<BrisaRaSalesLineDraft> DraftsFrom(BrisaRaDocumentDetail detail)
        {
            return (detail.Lines ?? new List<BrisaRaDocumentLine>())
                .Where(l => l.ProductId != Guid.Empty)
                .Select(l => new BrisaRaSalesLineDraft
                {
                    Product = new BrisaRaProductSummary { ProductId = l.ProductId, Code = l.ProductCode, Name = l.ProductName, SalesRate = l.Rate },
                    Quantity = l.Qty,
                    UnitPrice = l.Rate,
                    DiscountPercent = l.DiscountPercent,
                    Description = l.LineDescription
                })
                .ToList();
        }
    }

    sealed class DocumentsTab : FeatureTab
    {
        /// <summary>
        /// Kinds and KindNames are parallel arrays: combo index i shows KindNames[i] and sends
        /// Kinds[i] to the API, so their order must stay in step.
        /// </summary>
        internal static readonly string[] Kinds = { "invoice", "order", "quotation" };
        internal static readonly string[] KindNames = { "Satış Faturaları", "Siparişler", "Teklifler" };

        internal override string Title { get { return "Belgeler"; } }
        internal override int Order { get { return 25; } }

        /// <summary>
        /// page and totalPages are locals captured by the load closure, the pager buttons and the
        /// customer-change handler, so all of them share one paging state per built panel.
        /// </summary>
        internal override UIElement Build(HostContext ctx)
        {
            var kind = new ComboBox { ItemsSource = KindNames, SelectedIndex = 0, Width = 150, Margin = new Thickness(0, 0, 8, 0) };
            var from = new DatePicker { SelectedDate = DateTime.Today.AddMonths(-1), Width = 110, Margin = new Thickness(0, 0, 6, 0) };
            var to = new DatePicker { SelectedDate = DateTime.Today, Width = 110, Margin = new Thickness(0, 0, 6, 0) };
            var list = new ListBox { Height = 260, DisplayMemberPath = "DisplayText" };
            var pageText = new TextBlock { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var who = new TextBlock { Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap, Text = "Önce BrisaRa sekmesinde müşteri seçin." };
            int page = 1, totalPages = 1;
            // Throws when no customer is chosen, and GuardAsync handles the exception. A
            // SelectedIndex of -1 is clamped to 0, and empty date pickers fall back to the same
            // defaults the pickers start with. Page size is fixed at 20. If the server reports
            // Page 0 for a request of page 3, page stays 3, and the label reads e.g. "3 / 7
            // (132)".
            Func<int, System.Threading.Tasks.Task> load = async (int p) =>
            {
                if (ctx.Customer == null) throw new InvalidOperationException("Önce BrisaRa sekmesinde müşteri seçin.");
                ctx.Status("Belgeler yükleniyor…");
                var result = await ctx.Api.GetCustomerDocumentsAsync(ctx.Customer.CustomerId, Kinds[Math.Max(0, kind.SelectedIndex)], from.SelectedDate ?? DateTime.Today.AddMonths(-1), to.SelectedDate ?? DateTime.Today, p, 20, true);
                page = result.Page > 0 ? result.Page : p;
                totalPages = result.TotalPages;
                list.ItemsSource = result.Items;
                pageText.Text = page + " / " + totalPages + "  (" + result.TotalCount + ")";
                ctx.Status(result.Items.Count + " belge.");
            };
            // Clears the list and resets to page 1 of 1 whenever the selected customer changes, so
            // documents from the previous customer are not left on screen and "next" waits for a
            // new listing.
            ctx.BusinessSelectionChanged += delegate
            {
                who.Text = ctx.Customer == null ? "Önce BrisaRa sekmesinde müşteri seçin." : "Müşteri: " + ctx.Customer.Name;
                list.ItemsSource = null;
                pageText.Text = "";
                page = 1;
                totalPages = 1;
            };
            // Fetches the full detail before showing the window. If the list item has no Kind, the
            // kind currently chosen in the combo is used.
            Action open = delegate
            {
                var doc = list.SelectedItem as BrisaRaDocument;
                if (doc == null) return;
                ctx.GuardAsync(async delegate
                {
                    var detail = await ctx.Api.GetDocumentDetailAsync(doc.Kind ?? Kinds[kind.SelectedIndex], doc.DocumentId);
                    DocumentWindow.Show(ctx, detail);
                });
            };
            list.MouseDoubleClick += delegate { open(); };

            var panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            panel.Children.Add(Ui.Head("Müşteri belgeleri"));
            panel.Children.Add(who);
            panel.Children.Add(Ui.Row(kind, Ui.Lbl("Başlangıç"), from, Ui.Lbl("Bitiş"), to));
            // Listing always starts again from page 1 with the current filters.
            panel.Children.Add(Ui.Wrap(Ui.Btn("Listele", delegate { ctx.GuardAsync(delegate { return load(1); }); })));
            panel.Children.Add(list);
            // The pager buttons do nothing at the bounds: "previous" needs page > 1 and "next"
            // needs page < totalPages.
            panel.Children.Add(Ui.Row(Ui.Btn("‹ Önceki", delegate { if (page > 1) ctx.GuardAsync(delegate { return load(page - 1); }); }), pageText, Ui.Btn("Sonraki ›", delegate { if (page < totalPages) ctx.GuardAsync(delegate { return load(page + 1); }); }), Ui.Btn("Belgeyi Aç", open, "Çift tıkla da açılır.")));

            panel.Children.Add(Ui.Head("Yeni belge"));
            // Passing null as the source document opens an empty new-document window of the given
            // kind.
            panel.Children.Add(Ui.Wrap(
                Ui.Btn("Yeni Satış Faturası (taslak)…", delegate { ctx.Guard(delegate { NewDocumentWindow.Show(ctx, "invoice", null); }); }, "Taslak olarak kaydedilir."),
                Ui.Btn("Yeni Sipariş…", delegate { ctx.Guard(delegate { NewDocumentWindow.Show(ctx, "order", null); }); }),
                Ui.Btn("Yeni Teklif…", delegate { ctx.Guard(delegate { NewDocumentWindow.Show(ctx, "quotation", null); }); })
            ));
            panel.Children.Add(Ui.Note("Belge penceresinde: satırın tasarımını aç, açık belgeyi satırla eşleştir, sipariş/teklif satırlarından taslak fatura oluştur."));
            return panel;
        }
    }

    static class DocumentWindow
    {
        /// <summary>
        /// Grid view model: all display text is recomputed from Line on every read using the
        /// current culture. Design is the only mutable field; it holds a dot when a local file
        /// exists and is empty otherwise.
        /// </summary>
        internal sealed class Row
        {
            public int No { get; set; }
            public BrisaRaDocumentLine Line { get; set; }
            public string Design { get; set; }
            public string Code { get { return Line.ProductCode; } }
            public string Name { get { return Line.ProductName; } }
            /// <summary>
            /// "0.##" drops trailing zeros, so 2.50 shows as "2.5" and 3.00 as "3", followed by the
            /// line's unit name.
            /// </summary>
            public string Qty { get { return Line.Qty.ToString("0.##", CultureInfo.CurrentCulture) + " " + Line.UnitName; } }
            public string Rate { get { return Line.Rate.ToString("N2", CultureInfo.CurrentCulture); } }
            public string Net { get { return Line.NetAmount.ToString("N2", CultureInfo.CurrentCulture); } }
            public string Description { get { return Line.LineDescription; } }
        }

        internal static void Show(HostContext ctx, BrisaRaDocumentDetail detail)
        {
            // The panel's customer is reused only when it is this document's ledger. Otherwise a
            // minimal customer is built from the ledger id and name, so folder paths follow the
            // document's customer rather than whoever is selected in the panel.
            var customer = (ctx.Customer != null && ctx.Customer.CustomerId == detail.LedgerId) ? ctx.Customer : new BrisaRaCustomer { CustomerId = detail.LedgerId, Name = detail.LedgerName };
            // No is the 1-based position in server line order. It is later passed as lineNo, so
            // the same line always maps to the same order-line number.
            var rows = (detail.Lines ?? new List<BrisaRaDocumentLine>()).Select((l, i) => new Row { No = i + 1, Line = l }).ToList();
            // Pre-scans for existing designs. Rows without a product, or any scan when no company
            // is current, are left unmarked. The per-row catch means one failing lookup only
            // leaves that row's marker blank instead of stopping the window from opening.
            foreach (var row in rows)
            {
                try
                {
                    if (row.Line.ProductId == Guid.Empty) continue;
                    // isCdr is ignored here, so a row whose only local file is the isCdr kind
                    // still gets the marker; the open button rejects that case later.
                    bool isCdr; var ol = DocumentLines.OrderLineFrom(detail, row.Line, row.No);
                    var found = ctx.Api.CurrentCompanyId == Guid.Empty ? null : DocumentLines.FindLocal(ctx, customer, row.Line, ol, out isCdr);
                    row.Design = found == null ? "" : "●";
                }
                catch { }
            }
            var grid = new DataGrid { ItemsSource = rows, IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(0, 6, 0, 6) };
            grid.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new System.Windows.Data.Binding("No"), Width = 32 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Tasarım", Binding = new System.Windows.Data.Binding("Design"), Width = 60 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Kod", Binding = new System.Windows.Data.Binding("Code"), Width = 90 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Ürün", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1.0, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Miktar", Binding = new System.Windows.Data.Binding("Qty"), Width = 80 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Fiyat", Binding = new System.Windows.Data.Binding("Rate"), Width = 80 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Net", Binding = new System.Windows.Data.Binding("Net"), Width = 80 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Açıklama", Binding = new System.Windows.Data.Binding("Description"), Width = 160 });

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            // Throws rather than returning null, so every button handler can rely on getting a row
            // that has a product.
            Func<Row> selected = delegate
            {
                var row = grid.SelectedItem as Row;
                if (row == null) throw new InvalidOperationException("Önce bir satır seçin.");
                if (row.Line.ProductId == Guid.Empty) throw new InvalidOperationException("Satırda ürün yok.");
                return row;
            };
            // Synchronous guard local to this window: any exception message goes into the status
            // line instead of a dialog.
            Action<Action> guard = delegate(Action work)
            {
                try { work(); }
                catch (Exception ex) { status.Text = ex.Message; }
            };

            // Order matters: first find the file, then fail with a line-specific or
            // product-specific message, then reject isCdr files, and only then ask the host to
            // open the path; the returned "name" is shown.
            var open = Ui.Btn("Satırın Tasarımını Aç", delegate
            {
                guard(delegate
                {
                    bool isCdr; var row = selected(); var ol = DocumentLines.OrderLineFrom(detail, row.Line, row.No);
                    var path = DocumentLines.FindLocal(ctx, customer, row.Line, ol, out isCdr);
                    if (path == null) throw new InvalidOperationException(ol != null ? "Bu satır (" + ol.ShortText + ") için yerel tasarım yok. Açık belgeyi \"Bu Satırla Eşleştir\" ile bağlayıp kaydedebilirsiniz." : "\"" + row.Line.ProductCode + " " + row.Line.ProductName + "\" için yerel tasarım yok.");
                    if (isCdr) throw new InvalidOperationException("Yerelde yalnız CorelDRAW dosyası var (" + Path.GetFileName(path) + "); Illustrator açamaz.");
                    status.Text = "Açıldı: " + ctx.Ai.Call(PdfTools.OpenCall(path))["name"];
                });
            });
            // Needs an open drawing in the host. It builds a separate HostContext carrying this
            // document's customer, the line's product and its order line, so FilesTab.BuildLink
            // and TargetPath work from the line rather than from the panel's selection, and ctx
            // itself is left unchanged.
            var matchLine = Ui.Btn("Açık Belgeyi Bu Satırla Eşleştir", delegate
            {
                guard(delegate
                {
                    var row = selected();
                    if (!(bool)ctx.Ai.Call("document()")["hasDocument"]) throw new InvalidOperationException("Illustrator'da açık belge yok.");
                    var product = DocumentLines.ProductFrom(row.Line); var orderLine = DocumentLines.OrderLineFrom(detail, row.Line, row.No);
                    var work = new HostContext { Dir = ctx.Dir, Settings = ctx.Settings, Api = ctx.Api, Owner = ctx.Owner, Customer = customer, Product = product, OrderLine = orderLine };
                    var link = new JavaScriptSerializer().Serialize(FilesTab.BuildLink(work));
                    // The link is written into the open drawing before the save prompt, so it
                    // stays attached even when the user declines to save.
                    ctx.Ai.Call("setLink(" + IllustratorBridge.JsString(link) + ")");
                    var target = FilesTab.TargetPath(work);
                    if (Ui.Confirm(ctx.Owner, "Açık belge şu satırla eşleştirildi.\n\nYerel klasöre de kaydedilsin mi?\n" + target, "Bu Satırla Eşleştir"))
                    {
                        // If the user refuses to overwrite, the method returns with the link
                        // already applied but the file unsaved and the status text unchanged.
                        if (File.Exists(target) && !Ui.Confirm(ctx.Owner, "Dosya zaten var; üzerine yazılsın mı?\n" + target, "Kaydet")) return;
                        // Backslashes become forward slashes before the path is quoted into the
                        // host script call, which also carries the same link JSON.
                        ctx.Ai.Call("saveDesign(" + IllustratorBridge.JsString(target.Replace('\\', '/')) + "," + IllustratorBridge.JsString(link) + ")");
                        row.Design = "●";
                        // Row does not raise change notifications, so the grid has to be refreshed
                        // to show the new marker.
                        grid.Items.Refresh();
                        status.Text = "Eşleştirildi ve kaydedildi: " + target;
                    }
                    else
                    {
                        status.Text = "Eşleştirildi; bağlantının kalıcı olması için belgeyi kaydedin.";
                    }
                });
            });
            // Sipariş/teklif satırlarını fatura'ya kopyalar.
            var convert = Ui.Btn("Taslak Fatura Oluştur", delegate
            {
                // An invoice cannot be converted. Any other kind opens the new-invoice window with
                // this detail as its source.
                if (detail.Kind == "invoice") { status.Text = "Bu zaten bir fatura."; return; }
                NewDocumentWindow.Show(ctx, "invoice", detail);
            }, "Sipariş/teklif satırlarını kopyalayan yeni taslak fatura penceresi açar; kaydetmeden sunucuya yazılmaz.");

            // Any kind other than invoice or order is titled as a quotation.
            var window = new Window
            {
                Title = (detail.Kind == "invoice" ? "Satış Faturası " : detail.Kind == "order" ? "Sipariş " : "Teklif ") + detail.VoucherNo + " — " + detail.LedgerName,
                Width = 820,
                Height = 520,
                Owner = ctx.Owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Leaves out the narration when it is blank and adds a marker when the document has
            // already been converted.
            var header = new TextBlock
            {
                Text = detail.Date.ToString("dd.MM.yyyy") + "  •  " + detail.Status + (string.IsNullOrWhiteSpace(detail.Narration) ? "" : "  •  " + detail.Narration) + (detail.IsConverted ? "  •  (dönüştürülmüş)" : ""),
                Margin = new Thickness(0, 0, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
            var totals = new TextBlock
            {
                Text = "Net " + detail.NetAmounts.ToString("N2") + "   KDV " + detail.TotalTax.ToString("N2") + "   Genel toplam " + detail.GrandTotal.ToString("N2"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            buttons.Children.Add(open);
            buttons.Children.Add(matchLine);
            buttons.Children.Add(convert);

            // The top and bottom panels are docked and added before the grid, so the grid, as the
            // last child, fills the space left between them.
            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(header);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            var bottom = new StackPanel();
            bottom.Children.Add(totals);
            bottom.Children.Add(buttons);
            bottom.Children.Add(status);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(grid);
            window.Content = root;
            Modal.Show(window, ctx.Owner);
        }
    }
}
