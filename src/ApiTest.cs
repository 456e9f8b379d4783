/*
 * --apitest [data folder]: runs the business API's read calls one by one with the saved settings
 * (api-settings.dat in the program's data folder, or in the folder given) and logs a pass or fail
 * line for each, as --selftest does, to the console and to illustrator2brisara-apitest.txt in the
 * temp folder. Returns 0 when every call passed, 1 otherwise.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal static class ApiTest
    {
        internal static int Run(string[] args)
        {
            var settings = BrisaRaApiSettings.Load(args.Length > 0 ? args[0] : DataDir());
            var api = new BrisaRaApiClient(settings);
            SelfTest.StartLog("illustrator2brisara-apitest.txt");
            SelfTest.Log("BrisaRa API: " + settings.BaseUrl);
            int failed = 0;
            // Every step runs even after a failure; one whose input an earlier step did not give
            // fails with that reason.
            Action<string, Func<Task<string>>> step = (name, call) =>
            {
                bool ok = true; string detail;
                try { detail = call().GetAwaiter().GetResult(); }
                catch (Exception ex) { ok = false; detail = ex.Message; }
                SelfTest.Check(name, ok, detail);
                if (!ok) failed++;
            };
            BrisaRaCustomer customer = null;
            BrisaRaCustomerProduct product = null, custom = null;
            BrisaRaProductSchema schema = null;
            BrisaRaDocument document = null;
            step("Kullanım hakkı", async () => { var s = await api.GetLicenseStatusAsync(); return s.CompanyName + " — " + s.MembershipType + ", " + s.ValidUntil.ToString("dd.MM.yyyy"); });
            step("Müşteriler", async () => { var list = await api.GetCustomersAsync(""); customer = list.FirstOrDefault(); return list.Count + " müşteri"; });
            step("Müşterinin ürünleri", async () =>
            {
                var page = await api.GetCustomerProductsAsync(Need(customer).CustomerId, 1, 60, "", false);
                product = page.Items.FirstOrDefault(); custom = page.Items.FirstOrDefault(p => p.IsCustomizable);
                return page.Items.Count + " / " + page.TotalCount + " ürün";
            });
            step("Sipariş satırları", async () => (await api.GetCustomerProductOrderLinesAsync(Need(customer).CustomerId, Need(custom).ProductId, false)).Count + " satır");
            step("Yeni ürün şeması", async () => { schema = await api.GetNewProductSchemaAsync(); return (schema.Units?.Count ?? 0) + " birim, " + (schema.Taxes?.Count ?? 0) + " KDV, " + (schema.CustomizableProducts?.Count ?? 0) + " şablon"; });
            step("Ürün düzenleme şeması", async () => ((await api.GetEditProductSchemaAsync()).ReferenceCurrencies?.Count ?? 0) + " döviz");
            step("Şablon nitelikleri", async () => ((await api.GetProductConfigurationAsync(Need(Need(schema).CustomizableProducts?.FirstOrDefault()).Id)).Attributes?.Count ?? 0) + " nitelik");
            foreach (var kind in new[] { "invoice", "order", "quotation" })
                step("Belgeler (" + kind + ", son bir yıl)", async () =>
                {
                    var page = await api.GetCustomerDocumentsAsync(Need(customer).CustomerId, kind, DateTime.Today.AddYears(-1), DateTime.Today, 1, 20, true);
                    document = document ?? page.Items.FirstOrDefault();
                    return page.Items.Count + " / " + page.TotalCount + " belge";
                });
            step("Belge ayrıntısı", async () => { var d = await api.GetDocumentDetailAsync(Need(document).Kind, document.DocumentId); return d.VoucherNo + ", " + d.Lines.Count + " satır"; });
            step("Ürün kataloğu", async () => (await api.GetProductsAsync(Need(customer).CustomerId, "")).Count + " ürün");
            step("Tasarım dosyaları", async () => (await api.GetProductDesignFilesAsync(Need(customer).CustomerId, Need(product).ProductId)).Count + " dosya");
            SelfTest.Log(failed == 0 ? "TÜM API ÇAĞRILARI GEÇTİ" : failed + " API ÇAĞRISI KALDI");
            return failed == 0 ? 0 : 1;
        }

        private static T Need<T>(T value) where T : class => value ?? throw new InvalidOperationException("önceki adım veri vermedi");

        /// <summary>The settings folder the window uses (separate, so a given folder needs no HostContext).</summary>
        private static string DataDir() => new HostContext().Dir;
    }
}
