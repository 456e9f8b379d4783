/*
 * The business API jobs through BrisaRaApiClient against the stand-in server (stubs/BrisaRaApiStub,
 * fresh seed data per test on a free loopback port), and the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BrisaRaApiStub;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public sealed class ApiTests : IDisposable
    {
        static readonly Guid C1 = G("c0000000-0000-0000-0000-000000000001"), Bmv = G("d0000000-0000-0000-0000-000000000001"),
            Stk = G("d0000000-0000-0000-0000-000000000002"), Sil = G("d0000000-0000-0000-0000-000000000004"), Template = G("d0000000-0000-0000-0000-0000000000f1");
        readonly StubServer _server = new StubServer();
        readonly BrisaRaApiClient _api;

        static Guid G(string s) => Guid.Parse(s);

        /// <summary>
        /// Asks the OS for a free loopback port by binding a listener to port 0, then stops it so
        /// StubServer can bind that same port. Every test gets a fresh server, so seed data and
        /// counters such as the next product code start over in each test.
        /// </summary>
        public ApiTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            _server.Start(port);
            _api = new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = _server.BaseUrl, ApiKey = _server.ApiKey });
        }

        public void Dispose() => _server.Stop();

        /// <summary>
        /// Returns the message of the InvalidOperationException the call throws. Assert.ThrowsAsync
        /// fails on any other exception type, derived types included, so each refusal checked below
        /// must surface as exactly this type.
        /// </summary>
        static async Task<string> Error(Func<Task> call) => (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message;

        /// <summary>
        /// Builds a unique folder path from a GUID but does not create it, so a caller that needs
        /// the folder must create it or leave that to the code it calls.
        /// </summary>
        static string TempDir() => Path.Combine(Path.GetTempPath(), "i2b-api-" + Guid.NewGuid().ToString("N"));

        [Fact] // T-Set-Save, T-Set-ImportCorel
        public void SettingsFileIsEncryptedAndLoadsWhereverItIsCopied()
        {
            // Folder a is never created here, so the test relies on Save creating it; b is created
            // by hand because File.Copy needs it.
            string a = TempDir(), b = TempDir();
            try
            {
                var saved = new BrisaRaApiSettings { BaseUrl = "https://api.ornek.test", ApiKey = "gizli-anahtar-123", LocalDesignRoot = "/t/tasarim", DownloadRoot = "/t/indir", FontLibraryRoot = "/t/font" };
                saved.Save(a);
                byte[] raw = File.ReadAllBytes(Path.Combine(a, "api-settings.dat"));
                // Checks both UTF-8 and UTF-16 decodings of the raw bytes, so the key cannot be
                // stored in plain text under either encoding.
                Assert.DoesNotContain("gizli-anahtar", Encoding.UTF8.GetString(raw));
                Assert.DoesNotContain("gizli-anahtar", Encoding.Unicode.GetString(raw));
                Directory.CreateDirectory(b);
                // Loading from a copy in a different folder shows the file does not depend on the
                // folder it was saved in.
                File.Copy(Path.Combine(a, "api-settings.dat"), Path.Combine(b, "api-settings.dat"));
                var loaded = BrisaRaApiSettings.Load(b);
                Assert.Equal(new[] { saved.BaseUrl, saved.ApiKey, saved.LocalDesignRoot, saved.DownloadRoot, saved.FontLibraryRoot },
                    new[] { loaded.BaseUrl, loaded.ApiKey, loaded.LocalDesignRoot, loaded.DownloadRoot, loaded.FontLibraryRoot });
                // A damaged file and a missing folder both give the defaults.
                File.WriteAllText(Path.Combine(b, "api-settings.dat"), "{\"ApiKey\":\"duz\"}");
                // The damaged file is plain JSON carrying a key, yet it must still load with an
                // empty ApiKey, so readable text is not taken as a valid file. Default root
                // folders must be non-empty strings.
                foreach (var s in new[] { BrisaRaApiSettings.Load(b), BrisaRaApiSettings.Load(TempDir()) })
                    Assert.True(s.ApiKey == "" && s.LocalDesignRoot.Length > 0 && s.DownloadRoot.Length > 0);
            }
            finally { foreach (var d in new[] { a, b }) if (Directory.Exists(d)) Directory.Delete(d, true); }
        }

        [Fact] // M-License, T-Set-Test
        public async Task LicenceIsRefusedButNamesTheCompany()
        {
            // The licence call is refused, yet afterwards the client still exposes the company id
            // and name, so these are read before the refusal is raised.
            Assert.Contains("lisans", await Error(() => _api.GetLicenseStatusAsync()));
            Assert.Equal(G("0c000000-0000-0000-0000-000000000001"), _api.CurrentCompanyId);
            Assert.Equal("ORNEK TABELA MAK. LTD.", _api.CurrentCompanyName);
            // Without a key nothing is sent; a wrong key and plain http to another host are refused.
            Assert.Contains("API anahtarı girilmedi", await Error(() => new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = _server.BaseUrl }).GetLicenseStatusAsync()));
            Assert.Equal("API anahtarı geçersiz.", await Error(() => new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = _server.BaseUrl, ApiKey = "yanlis" }).GetCustomersAsync("")));
            Assert.Contains("https", await Error(() => new BrisaRaApiClient(new BrisaRaApiSettings { BaseUrl = "http://ornek.test", ApiKey = "k" }).GetCustomersAsync("")));
        }

        [Fact] // T-Bri-Customers
        public async Task CustomersAreSearchedByNameOrCode()
        {
            // An empty search returns all three seeded entries; "deniz" matches "Deniz Matbaa", so
            // the name search ignores case, and ".0001" matches part of a code.
            Assert.Equal(3, (await _api.GetCustomersAsync("")).Count);
            Assert.Equal("Deniz Matbaa", (await _api.GetCustomersAsync("deniz")).Single().Name);
            Assert.Equal("320.001.0001", (await _api.GetCustomersAsync(".0001")).Single().Code);
        }

        [Fact] // T-Bri-Products
        public async Task CustomerProductsArePagedAndSearched()
        {
            var first = await _api.GetCustomerProductsAsync(C1, 1, 60, "", false);
            Assert.Equal(4, first.TotalCount);
            Assert.Equal(4, first.Items.Count);
            // Page size 3 over 4 items gives TotalPages = ceil(4/3) = 2, and page 2 holds the one
            // item left over.
            var second = await _api.GetCustomerProductsAsync(C1, 2, 3, "", false);
            Assert.Equal(new[] { 1, 2, 2 }, new[] { second.Items.Count, second.Page, second.TotalPages });
            var card = (await _api.GetCustomerProductsAsync(C1, 1, 60, "kart", false)).Items.Single();
            Assert.True(card.ReferenceCurrencyCode == "EUR" && card.BaseSalesPriceInRefCurrency == 4.5m && !card.CanDelete);
        }

        [Fact] // T-Bri-Lines, T-Doc-Open: a line's number is its position in the document's detail
        public async Task OrderLinesMatchTheDocumentDetail()
        {
            var lines = await _api.GetCustomerProductOrderLinesAsync(C1, Bmv, false);
            // Expected order is SIP/2026-77 before SIP/2026-60.
            Assert.Equal(new[] { "SIP/2026-77", "SIP/2026-60" }, lines.Select(l => l.VoucherNo));
            Assert.Equal("Gül", lines[0].ShortDescription);
            var detail = await _api.GetDocumentDetailAsync(lines[0].Kind, lines[0].DocumentId);
            // LineNo counts from 1 while the Lines list is indexed from 0, so the line number
            // minus one picks the same line in the detail.
            Assert.Equal(lines[0].LineId, detail.Lines[lines[0].LineNo - 1].LineId);
            // Net 250 plus tax 50 gives a grand total of 300, and the second detail line has no
            // product, shown by an empty ProductId.
            Assert.True(detail.LedgerId == C1 && detail.NetAmounts == 250m && detail.TotalTax == 50m && detail.GrandTotal == 300m && detail.Lines[1].ProductId == Guid.Empty);
            Assert.Single(await _api.GetCustomerProductOrderLinesAsync(C1, Bmv, true));
        }

        [Fact] // T-Bri-NewProduct: schema, configuration, price, image upload, create
        public async Task NewDesignProductIsPricedAndCreated()
        {
            var schema = await _api.GetNewProductSchemaAsync();
            var unit = schema.Units.Single(u => u.Name == "Adet"); var tax = schema.Taxes.Single(t => t.Name == "%20");
            var template = schema.CustomizableProducts.Single();
            // Each attribute takes its default options, and an attribute with no options gets the
            // free value "50" instead.
            var attributes = (await _api.GetProductConfigurationAsync(template.Id)).Attributes.Select(a => new BrisaRaAttributeSelection
            {
                AttributeId = a.AttributeId, OptionIds = a.Options.Where(o => o.IsDefault).Select(o => o.OptionId).ToList(), Value = a.Options.Count == 0 ? "50" : null
            }).ToList();
            var quote = new BrisaRaDesignPriceRequest { CustomerId = C1, ProductId = template.Id, Quantity = 1, WidthMm = 50, HeightMm = 30, Attributes = attributes };
            // 50 × 30 mm is 15 cm², which is the area in the existing price comment.
            Assert.Equal(8.25m, (await _api.GetDesignPriceAsync(quote)).UnitPrice); // 15 cm² × 0,5 × 1,1 (Parlak)
            // Dropping the first attribute makes the quote incomplete, and the error names
            // "Malzeme".
            quote.Attributes = attributes.Skip(1).ToList();
            Assert.Contains("Malzeme", await Error(() => _api.GetDesignPriceAsync(quote)));

            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            byte[] pngBytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7, 7 };
            File.WriteAllBytes(png, pngBytes);
            string url = await _api.UploadProductImageAsync(png);
            // The local file is deleted before the download, so the bytes fetched from the URL
            // must come from the server's own copy.
            File.Delete(png);
            using (var web = new WebClient()) Assert.Equal(pngBytes, web.DownloadData(url));

            var request = ProductRequests.BuildCreate(C1, "Yeni Etiket", schema.SuggestedProductCode, null, null, unit, tax, template, 50, 30, 0, 0, "", url, false, attributes);
            var created = await _api.CreateProductAsync(request);
            // U-1001 is the suggested code, and the sales rate equals the unit price quoted above
            // for the same size and attributes.
            Assert.True(created.ProductCode == "U-1001" && created.IsCustomizable && created.SalesRate == 8.25m);
            var listed = (await _api.GetCustomerProductsAsync(C1, 1, 60, "U-1001", false)).Items.Single();
            Assert.True(listed.ImageUrl == url && listed.CanDelete);
            // A second create with the same request is refused as a duplicate ("zaten").
            Assert.Contains("zaten", await Error(() => _api.CreateProductAsync(request)));
        }

        [Fact] // T-Bri-CopyProduct
        public async Task CopyGetsANewCodeAndKeepsThePrice()
        {
            var copy = await _api.CopyProductAsync(Stk, C1, "Stok Ürün Kopya", null);
            // The copy gets U-1001 because each test's fresh seed restarts the code counter. It
            // keeps the source's rate of 10, and passing null leaves it with no image.
            Assert.True(copy.ProductCode == "U-1001" && copy.ProductName == "Stok Ürün Kopya" && copy.SalesRate == 10m && copy.ImageUrl == null);
            // The total goes from the 4 seeded products to 5.
            Assert.Equal(5, (await _api.GetCustomerProductsAsync(C1, 1, 60, "", false)).TotalCount);
        }

        [Fact] // T-Bri-EditProduct: schema, update, delete
        public async Task ProductIsUpdatedAndDeletedOnlyWhenUnused()
        {
            Assert.Equal(new[] { "USD", "EUR" }, (await _api.GetEditProductSchemaAsync()).ReferenceCurrencies.Select(c => c.Code));
            // Renaming the code to SIL-2 lets the search below find the updated product by its new
            // code.
            await _api.UpdateProductAsync(Sil, new BrisaRaProductUpdateRequest { ProductName = "Yeni Ad", ProductCode = "SIL-2", SalesRate = 7m, Description = "d", ReferenceCurrencyCode = "USD", BaseSalesPriceInRefCurrency = 0.2m });
            var p = (await _api.GetCustomerProductsAsync(C1, 1, 60, "SIL-2", false)).Items.Single();
            Assert.True(p.ProductName == "Yeni Ad" && p.SalesRate == 7m && p.Narration == "d" && p.ReferenceCurrencyCode == "USD" && p.BaseSalesPriceInRefCurrency == 0.2m);
            // Taking the code STK1, which another product already uses, is refused.
            Assert.Contains("zaten", await Error(() => _api.UpdateProductAsync(Sil, new BrisaRaProductUpdateRequest { ProductName = "x", ProductCode = "STK1" })));
            // Stk cannot be deleted ("silinemez"), while Sil deletes and then no longer shows up
            // in the search.
            Assert.Contains("silinemez", await Error(() => _api.DeleteProductAsync(Stk)));
            await _api.DeleteProductAsync(Sil);
            Assert.Empty((await _api.GetCustomerProductsAsync(C1, 1, 60, "SIL-2", false)).Items);
        }

        [Fact] // T-Doc-List
        public async Task DocumentsAreListedByKindAndDateNewestFirst()
        {
            DateTime from = DateTime.Today.AddMonths(-1), to = DateTime.Today;
            // A page size of 1 puts one document on each page, so pages 1 and 2 give the order of
            // the two documents in the date range.
            var page1 = await _api.GetCustomerDocumentsAsync(C1, "order", from, to, 1, 1, true);
            var page2 = await _api.GetCustomerDocumentsAsync(C1, "order", from, to, 2, 1, true);
            Assert.Equal(new[] { 2, 2 }, new[] { page1.TotalCount, page1.TotalPages }); // SIP/2026-10 is two months old
            Assert.Equal(new[] { "SIP/2026-77", "SIP/2026-60" }, new[] { page1.Items.Single().VoucherNo, page2.Items.Single().VoucherNo });
            // The second and older document is 20 days old, inside the one-month window, and is
            // marked converted.
            Assert.True(page2.Items[0].IsConverted && page2.Items[0].Date == DateTime.Today.AddDays(-20));
        }

        [Fact] // T-Doc-New-Search, T-Doc-New-Save
        public async Task NewDocumentUsesTheCatalogueAndIsSavedOnce()
        {
            // The catalogue is listed in the order BMV, GNL-1, KRT-EUR, SIL-1, STK1.
            Assert.Equal(new[] { "BMV", "GNL-1", "KRT-EUR", "SIL-1", "STK1" }, (await _api.GetProductsAsync(C1, "")).Select(p => p.Code));
            var service = (await _api.GetProductsAsync(C1, "montaj")).Single();
            Assert.Equal(20m, service.TaxRate);
            var request = DocumentLines.BuildRequest(C1, DateTime.Today, null, "deneme", 0, new[] { new BrisaRaSalesLineDraft { Product = service, Quantity = 2 } });
            var saved = await _api.CreateSalesDocumentAsync("invoice", request);
            Assert.StartsWith("FAT/" + DateTime.Today.Year + "-", saved.VoucherNo);
            // Saving the same request again returns the same voucher number, and the listing below
            // holds a single invoice, so the repeat does not add a second document.
            Assert.Equal(saved.VoucherNo, (await _api.CreateSalesDocumentAsync("invoice", request)).VoucherNo);
            var listed = (await _api.GetCustomerDocumentsAsync(C1, "invoice", DateTime.Today, DateTime.Today, 1, 20, true)).Items.Single();
            Assert.Equal(saved.VoucherNo, listed.VoucherNo);
            var detail = await _api.GetDocumentDetailAsync("invoice", listed.DocumentId);
            // Quantity 2 at a rate of 250 gives a net of 500; the 20% tax adds 100, making a grand
            // total of 600.
            Assert.True(detail.Status == "Taslak" && detail.Lines.Single().Rate == 250m && detail.GrandTotal == 600m);
        }

        [Fact] // T-File-Upload, T-File-ListServer, T-File-Download
        public async Task DesignFilesAreVersionedAndDownloadedByteForByte()
        {
            string dir = TempDir(); Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "SIP_2026-77-3 Gül.ai");
                // Random(1) gives a fixed 3000-byte first version, and the 3-byte second version
                // makes the two easy to tell apart.
                var first = new byte[3000]; new Random(1).NextBytes(first);
                File.WriteAllBytes(file, first);
                await _api.UploadProductDesignFileAsync(C1, Bmv, file);
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                await _api.UploadProductDesignFileAsync(C1, Bmv, file);
                var files = await _api.GetProductDesignFilesAsync(C1, Bmv);
                // Versions are listed newest first, so files[1] is version 1, and downloading it
                // must give back the first bytes unchanged.
                Assert.Equal(new[] { 2, 1 }, files.Select(f => f.Version));
                Assert.All(files, f => Assert.Equal("SIP_2026-77-3 Gül.ai", f.OriginalFileName));
                string target = Path.Combine(dir, "001-indirilen.ai");
                await _api.DownloadProductDesignFileAsync(files[1].FileId, target);
                Assert.Equal(first, File.ReadAllBytes(target));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact] // C-ApiTest
        public async Task ApiTestRunsEveryReadCallAndFailsOnTheLicence()
        {
            string dir = TempDir();
            // Console.Out is saved so it can be restored both on the normal path and in finally if
            // Run throws.
            var output = new StringWriter(); var console = Console.Out;
            try
            {
                new BrisaRaApiSettings { BaseUrl = _server.BaseUrl, ApiKey = _server.ApiKey }.Save(dir);
                Console.SetOut(output);
                // ApiTest.Run reads the settings saved in dir and returns an exit code.
                int code = await Task.Run(() => ApiTest.Run(new[] { dir }));
                // Console output is restored before the assertions, so a failing assertion does
                // not leave the console pointed at the StringWriter.
                Console.SetOut(console);
                var lines = output.ToString().Split('\n');
                Assert.Equal(1, code);
                // Exactly one check fails, and it is the licence one; twelve checks pass, and Run
                // returns 1.
                Assert.StartsWith("[KALDI] Kullanım hakkı", Assert.Single(lines, l => l.StartsWith("[KALDI]")));
                Assert.Equal(12, lines.Count(l => l.StartsWith("[GEÇTİ]")));
                // Run also writes its output to a fixed file in the temp folder, and that file
                // must match the console text exactly.
                Assert.Equal(output.ToString(), File.ReadAllText(Path.Combine(Path.GetTempPath(), "illustrator2brisara-apitest.txt")));
            }
            finally { Console.SetOut(console); Directory.Delete(dir, true); }
        }
    }
}
