/*
 * Builds the file panel that shows the open document and its stored link, and saves, opens,
 * uploads and downloads designs for the customer, product and optional order line chosen in the
 * host context. A shared refresh action rereads the document and its link through bridge calls. It
 * runs on every metrics refresh and after each save, open and download. Each button action runs
 * through GuardAsync and starts with Require, then EnsureCompanyAsync, because every local path
 * and link carries the company id and name. Saved designs live under LocalDesignRoot and downloads
 * under DownloadRoot, and .ai files have their fonts checked before they open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// Dosya sekmesi: açık belgeyi sistemdeki ürün/satır bağlantısıyla kaydet,
    /// yerelden aç, sunucuya yükle, sunucudan indir, PDF'e aktar.
    /// </summary>
    internal sealed class FilesTab : FeatureTab
    {
        internal override string Title { get { return "Dosya"; } }
        internal override int Order { get { return 30; } }

        internal override UIElement Build(HostContext ctx)
        {
            // doc shows the open document and its link, target shows the selected customer,
            // product and line, and remote holds the server file list, displayed by original file
            // name.
            var doc = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
            var target = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
            var remote = new ListBox { Height = 110, DisplayMemberPath = "OriginalFileName" };

            var jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Any bridge or deserialization error is written into the document text instead of
            // thrown, so the event handler never fails on a closed or unlinked document.
            Action refresh = () =>
            {
                try
                {
                    if (!ctx.Ai.Connected) { doc.Text = "Illustrator'a bağlı değil."; return; }
                    var info = ctx.Ai.Call("document()");
                    if (!(bool)info["hasDocument"]) { doc.Text = "Açık belge yok."; return; }
                    object rawLink;
                    // A document without a stored link leaves rawLink null and the text keeps the
                    // no-link placeholder; otherwise the value is a JSON string parsed into
                    // AiDocumentLink.
                    ctx.Ai.Call("getLink()").TryGetValue("link", out rawLink);
                    string linkText = "(bağlantı yok)";
                    if (rawLink != null)
                    {
                        var link = jsonSerializer.Deserialize<AiDocumentLink>(Convert.ToString(rawLink));
                        // The voucher and line part is added only when LineId is set, e.g. "A → P1
                        // Mug • V10/3"; a missing customer name shows as "?".
                        linkText = (link.CustomerName ?? "?") + " → " + link.ProductCode + " " + link.ProductName
                            + (string.IsNullOrEmpty(link.LineId) ? "" : " • " + link.VoucherNo + "/" + link.LineNo);
                    }
                    doc.Text = "Açık belge: " + info["name"] + "\nBağlantı: " + linkText;
                }
                catch (Exception ex) { doc.Text = ex.Message; }
            };
            ctx.MetricsRefreshed += refresh;
            // A new selection clears the server list, because DownloadAsync builds its folder from
            // the current customer and product and a stale entry would be stored under the new
            // product.
            ctx.BusinessSelectionChanged += () =>
            {
                target.Text = ctx.Product == null ? "Önce BrisaRa sekmesinde müşteri ve ürün seçin."
                    : "Hedef: " + ctx.Customer.Name + " → " + ctx.Product.ProductCode
                      + (ctx.OrderLine != null ? " • " + ctx.OrderLine.ShortText : "");
                remote.ItemsSource = null;
            };

            // Save, open and download receive refresh so the document text shows the new file and
            // link once they finish.
            var save = Ui.Primary("Kaydet (.ai, ürüne bağla)", () => ctx.GuardAsync(() => SaveAsync(ctx, refresh)));
            var openLocal = Ui.Btn("Lokalden Aç", () => ctx.GuardAsync(() => OpenLocalAsync(ctx, refresh)));
            var upload = Ui.Btn("Sunucuya Yükle", () => ctx.GuardAsync(() => UploadAsync(ctx)),
                "Açık belge (kayıtlı .ai) ürünün tasarım dosyaları arasına yüklenir.");
            // Lists the server design files for the selected customer and product and reports
            // their count.
            var listRemote = Ui.Btn("Sunucudaki Dosyalar", () => ctx.GuardAsync(async () =>
            {
                Require(ctx);
                remote.ItemsSource = await ctx.Api.GetProductDesignFilesAsync(ctx.Customer.CustomerId, ctx.Product.ProductId);
                ctx.Status(remote.Items.Count + " dosya.");
            }));
            // A null SelectedItem reaches DownloadAsync, which rejects it with a message.
            var fetch = Ui.Btn("İndir ve Aç", () => ctx.GuardAsync(() => DownloadAsync(ctx, remote.SelectedItem as BrisaRaDesignFile, refresh)));
            // Opens the export dialog directly, without GuardAsync.
            var pdf = Ui.Btn("PDF'e Aktar", () => PdfExportDialog.Show(ctx),
                "Adet, seçili nesneler ve baskı adlandırma kuralıyla PDF yazar.");

            var panel = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            panel.Children.Add(Ui.Head("Açık Belge"));
            panel.Children.Add(doc);
            panel.Children.Add(Ui.Head("Hedef Ürün"));
            panel.Children.Add(target);
            panel.Children.Add(Ui.Wrap(save, openLocal, upload, pdf));
            panel.Children.Add(Ui.Head("Sunucu"));
            panel.Children.Add(Ui.Wrap(listRemote, fetch));
            panel.Children.Add(remote);
            panel.Children.Add(Ui.Note("Corel'in .cdr dosyaları Illustrator'da açılmaz; bu sekme .ai ile çalışır. " +
                "Dosya adı ve klasör düzeni Corel eklentisiyle aynıdır."));
            return panel;
        }

        // ---------------- işlemler ----------------

        private static void Require(HostContext ctx)
        {
            // Precondition for every file action: a customer and a product must be chosen, and a
            // customizable product also needs an order line because its design belongs to one
            // line, not to the product.
            if (ctx.Customer == null || ctx.Product == null)
                throw new InvalidOperationException("Önce BrisaRa sekmesinde müşteri ve ürün seçin.");
            if (ctx.Product.IsCustomizable && ctx.OrderLine == null)
                throw new InvalidOperationException("Bu ürün özelleştirilebilir: tasarım bir sipariş satırına bağlanır, satır seçin.");
        }

        private static async Task EnsureCompanyAsync(HostContext ctx)
        {
            // An empty company id is resolved by a license status request before any path or link
            // is built, since both embed the company id and name.
            if (ctx.Api.CurrentCompanyId == Guid.Empty)
                await ctx.Api.GetLicenseStatusAsync();
        }

        /// <summary>
        /// Builds the full .ai path from the design root, company, customer, product and optional
        /// order line; callers run EnsureCompanyAsync first.
        /// </summary>
        internal static string TargetPath(HostContext ctx)
        {
            return LocalPaths.DesignPath(ctx.Settings.LocalDesignRoot,
                ctx.Api.CurrentCompanyId, ctx.Api.CurrentCompanyName, ctx.Customer, ctx.Product, ctx.OrderLine);
        }

        /// <summary>
        /// The link always carries company, customer and product; the order-line fields stay unset
        /// without a line, which is how the refresh text knows to omit the voucher and line number.
        /// </summary>
        internal static AiDocumentLink BuildLink(HostContext ctx)
        {
            var link = new AiDocumentLink
            {
                CompanyId = ctx.Api.CurrentCompanyId,
                CustomerId = ctx.Customer.CustomerId,
                ProductId = ctx.Product.ProductId,
                CustomerName = ctx.Customer.Name,
                ProductCode = ctx.Product.ProductCode,
                ProductName = ctx.Product.ProductName,
            };
            if (ctx.OrderLine != null)
            {
                link.DocumentKind = ctx.OrderLine.Kind;
                link.DocumentId = ctx.OrderLine.DocumentId;
                link.LineId = ctx.OrderLine.LineId;
                link.VoucherNo = ctx.OrderLine.VoucherNo;
                link.LineNo = ctx.OrderLine.LineNo;
                link.LineText = ctx.OrderLine.ShortDescription;
            }
            return link;
        }

        private static async Task SaveAsync(HostContext ctx, Action refresh)
        {
            Require(ctx);
            var info = ctx.Ai.Call("document()");
            if (!(bool)info["hasDocument"]) throw new InvalidOperationException("Açık belge yok.");
            await EnsureCompanyAsync(ctx);

            var path = TargetPath(ctx);
            // An existing file is overwritten only after confirmation; declining ends the save
            // with nothing written.
            if (System.IO.File.Exists(path) && !Ui.Confirm(ctx.Owner, "Dosya zaten var:\n" + path + "\n\nÜzerine yazılsın mı?", "Kaydet"))
                return;

            var link = BuildLink(ctx);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Path and serialized link are passed as script string literals, with backslashes
            // turned into forward slashes for the script side, e.g. C:\D\a.ai becomes C:/D/a.ai.
            var result = ctx.Ai.Call("saveDesign(" + IllustratorBridge.JsString(path.Replace('\\', '/'))
                                     + "," + IllustratorBridge.JsString(serializer.Serialize(link)) + ")");
            ctx.Status("Kaydedildi: " + result["path"]);
            refresh();
        }

        private static async Task OpenLocalAsync(HostContext ctx, Action refresh)
        {
            Require(ctx);
            await EnsureCompanyAsync(ctx);
            // Searches the product folder rather than the full target path, so FindExisting can
            // choose the file for the given order line and set corelOnly when only the other
            // editor's format is present.
            var dir = LocalPaths.ProductDirectory(ctx.Settings.LocalDesignRoot,
                ctx.Api.CurrentCompanyId, ctx.Api.CurrentCompanyName, ctx.Customer, ctx.Product);
            bool corelOnly;
            var file = LocalPaths.FindExisting(dir, ctx.OrderLine, out corelOnly);
            if (file == null) throw new InvalidOperationException("Yerelde tasarım dosyası yok: " + dir);
            // A file found only in that format stops the open with a message naming it.
            if (corelOnly)
                throw new InvalidOperationException("Yerelde yalnız CorelDRAW dosyası var (" + System.IO.Path.GetFileName(file) + "); Illustrator açamaz. Corel'den PDF/AI olarak dışa aktarın.");
            // Missing fonts are handled before opening; if the user declines to open with
            // substitutes, nothing opens and refresh is skipped.
            if (!await EnsureFontsAsync(ctx, file)) return;
            var result = ctx.Ai.Call(PdfTools.OpenCall(file));
            ctx.Status("Açıldı: " + result["name"]);
            refresh();
        }

        private static async Task UploadAsync(HostContext ctx)
        {
            Require(ctx);
            // Upload reads the file on disk, so the document needs a saved .ai path, and an
            // unsaved or differently typed document is rejected.
            var info = ctx.Ai.Call("fileInfo()");
            var path = Convert.ToString(info["path"]);
            if (string.IsNullOrEmpty(path) || !path.EndsWith(".ai", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Önce belgeyi .ai olarak kaydedin.");
            // With unsaved edits, the last saved version is uploaded only after the user agrees.
            if (!(bool)info["saved"] && !Ui.Confirm(ctx.Owner, "Belgede kaydedilmemiş değişiklikler var; diskteki son kayıt yüklenecek. Devam?", "Yükle"))
                return;
            await EnsureCompanyAsync(ctx);
            ctx.Status("Yükleniyor…");
            await ctx.Api.UploadProductDesignFileAsync(ctx.Customer.CustomerId, ctx.Product.ProductId, path);
            ctx.Status("Yüklendi: " + System.IO.Path.GetFileName(path));
        }

        private static async Task DownloadAsync(HostContext ctx, BrisaRaDesignFile file, Action refresh)
        {
            Require(ctx);
            if (file == null) throw new InvalidOperationException("Listeden bir dosya seçin.");
            await EnsureCompanyAsync(ctx);

            // Downloads go under DownloadRoot in company, customer and product subfolders, created
            // on demand, separate from the design root used for saving.
            var folder = System.IO.Path.Combine(ctx.Settings.DownloadRoot,
                LocalPaths.CompanyFolder(ctx.Api.CurrentCompanyId, ctx.Api.CurrentCompanyName),
                LocalPaths.CustomerFolder(ctx.Customer), LocalPaths.ProductFolder(ctx.Product));
            System.IO.Directory.CreateDirectory(folder);
            // The server version is zero-padded to three digits before the sanitized name, e.g.
            // version 7 of "logo.ai" becomes "007-logo.ai", so each version gets its own file.
            var target = System.IO.Path.Combine(folder, file.Version.ToString("000") + "-" + LocalPaths.SanitizeFileName(file.OriginalFileName));
            // Downloading the same version again overwrites the local copy only after
            // confirmation, which discards any local edits to it.
            if (System.IO.File.Exists(target) && !Ui.Confirm(ctx.Owner, "Bu sürüm daha önce indirilmiş; yerelde değiştirildiyse silinir. Üzerine yazılsın mı?\n" + target, "Dosya zaten var"))
                return;

            await ctx.Api.DownloadProductDesignFileAsync(file.FileId, target);
            // Only .ai, .pdf, .eps and .svg are opened; other types stay on disk and are reported.
            var openable = target.EndsWith(".ai", StringComparison.OrdinalIgnoreCase)
                           || target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                           || target.EndsWith(".eps", StringComparison.OrdinalIgnoreCase)
                           || target.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
            if (!openable)
            {
                ctx.Status("İndirildi (Illustrator açamaz): " + target);
                return;
            }
            // Only .ai files are scanned for fonts; declining the font prompt leaves the file
            // downloaded but unopened.
            if (target.EndsWith(".ai", StringComparison.OrdinalIgnoreCase)
                && !await EnsureFontsAsync(ctx, target)) return;
            ctx.Ai.Call(PdfTools.OpenCall(target));
            ctx.Status("İndirildi ve açıldı: " + target);
            refresh();
        }

        private static void ExportPdf(HostContext ctx)
        {
            var info = ctx.Ai.Call("fileInfo()");
            var current = Convert.ToString(info["path"]);
            if (string.IsNullOrEmpty(current)) throw new InvalidOperationException("Önce belgeyi kaydedin (PDF yanına yazılır).");
            var path = System.IO.Path.ChangeExtension(current, ".pdf");
            var result = ctx.Ai.Call("exportPdf(" + IllustratorBridge.JsString(path.Replace('\\', '/')) + ",\"\",true)");
            ctx.Status("PDF yazıldı: " + result["pdf"]);
        }

        /// <summary>
        /// Dosyanın kullandığı fontları, kütüphane ve Google Fonts üzerinden
        /// Windows'a kurar; bulunmayanlar için sormadan açmaz.
        /// </summary>
        internal static async Task<bool> EnsureFontsAsync(HostContext ctx, string file)
        {
            // Font scanning and the installed-family query run on worker threads to keep the UI
            // responsive; a file with no fonts, or with only installed ones, returns true at once.
            var used = await Task.Run(() => AiFontReader.UsedFamilies(file));
            if (used.Count == 0) return true;
            var installed = await Task.Run(() => FontLibraryService.InstalledFamilies());
            var missing = used.Where(f => !FontLibraryService.IsInstalled(f, installed)).ToList();
            if (missing.Count == 0) return true;

            var root = ctx.Settings.FontLibraryRoot;
            var unresolved = new List<string>();
            var log = new List<string>();
            // Without a font library root nothing is installed and every missing family goes to
            // the prompt.
            if (!string.IsNullOrWhiteSpace(root))
            {
                ctx.Status(missing.Count + " eksik font: kütüphane ve Google Fonts deneniyor…");
                await Task.Run(() =>
                {
                    System.IO.Directory.CreateDirectory(root);
                    var index = FontLibraryService.IndexLibrary(root);
                    var toInstall = new List<string>();
                    foreach (var f in missing)
                    {
                        // Each family is looked up in the library index first and downloaded into
                        // the root only when the library has no match; families found in neither
                        // place are collected as unresolved.
                        var hits = FontLibraryService.FindInLibrary(f, index);
                        if (hits.Count == 0)
                            hits = FontLibraryService.DownloadFromGoogle(f, root, m => log.Add(m));
                        if (hits.Count == 0) { unresolved.Add(f); continue; }
                        toInstall.AddRange(hits);
                    }
                    // All files found are installed in one call after the loop.
                    if (toInstall.Count > 0) FontLibraryService.InstallFontFiles(toInstall, m => log.Add(m));
                });
            }
            else unresolved.AddRange(missing);

            // Returns true when every family was resolved; otherwise the user's answer decides
            // whether the file opens with substituted fonts.
            if (unresolved.Count == 0) return true;
            return Ui.Confirm(ctx.Owner, "Sistemde bulunmayan fontlar:\n\n" + string.Join("\n", unresolved)
                + "\n\nIllustrator bunları başka fontla değiştirir. Dosya yine de açılsın mı?", "Eksik Fontlar");
        }
    }
}
