/*
 * Stand-in for the BrisaRa business web API, written from the calls BrisaRaApiClient makes; it is
 * not the real service. An HttpListener on 127.0.0.1 answers /api/v1/... with JSON, keeps its data
 * in memory (seeded from seed.json) and changes it on create, copy, update, delete and upload. The
 * licence status always refuses, as for a shop without a licence.
 * Start: BrisaRaApiStub.exe PORT
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrisaRaApiStub
{
    /// <summary>
    /// Serves requests one at a time on a single background thread. Serve reads the whole body,
    /// runs Route while holding a lock on the seeded data, and sends a byte[] result as
    /// octet-stream and anything else as JSON; a null result gives an empty body. Route matches the
    /// method and the path after /api/v1/ against patterns in which {id} stands for a 36-character
    /// run of hex digits and hyphens. Outside /images/ paths, the X-Api-Key header must equal the
    /// seed's key. A Fail thrown anywhere becomes its status with a Message, and any other
    /// exception becomes 500. Uploaded images and design files exist only in this process's memory.
    /// </summary>
    public class Company { public Guid CompanyId; public string CompanyName, MembershipType; }
    public class Customer { public Guid CustomerId; public string Code, Name; }
    /// <summary>A group, brand, unit or tax; Rate is the tax percent.</summary>
    public class Lookup { public Guid Id; public string Name; public decimal Rate; }
    /// <summary>Factor multiplies a template's price when the option is chosen.</summary>
    public class Option { public Guid OptionId; public string Name; public bool IsDefault; public decimal Factor = 1m; }
    public class Attribute { public Guid AttributeId; public string Name, SystemName; public bool IsRequired, AllowMultipleSelection; public List<Option> Options = new List<Option>(); }
    public class Selection { public Guid AttributeId; public List<Guid> OptionIds = new List<Guid>(); public string Value; }
    /// <summary>A product; also the body of create, copy and update. A template (IsTemplate) is
    /// priced per cm² through its Configuration.</summary>
    public class Product
    {
        public Guid ProductId, CustomerId, UnitId, TaxId, TemplateProductId;
        public string ProductCode, ProductName, Description, ImageUrl, ReferenceCurrencyCode;
        public bool IsCustomizable, IsTemplate;
        public decimal SalesRate, WidthMm, HeightMm, PricePerCm2;
        public decimal? BaseSalesPriceInRefCurrency;
        public List<Attribute> Configuration = new List<Attribute>();
        public List<Selection> Attributes = new List<Selection>();
    }
    public class Currency { public string Code, DisplayName; public decimal Rate; }
    public class Line { public Guid ProductId; public decimal Quantity, DiscountPercent; public decimal? UnitPrice; public Guid? TaxId; public string LineId, LineDescription; }
    public class Document
    {
        public Guid DocumentId, LedgerId; public string Kind, VoucherNo, Status, Narration, IdempotencyKey;
        /// <summary>Seed documents are dated this many days before the start.</summary>
        public int DaysAgo; public DateTime Date; public bool IsConverted; public decimal BillDiscountPercent;
        public List<Line> Lines = new List<Line>();
    }
    public class DocumentRequest { public Guid CustomerId; public string Date, Narration, IdempotencyKey; public decimal BillDiscountPercent; public List<Line> Lines = new List<Line>(); }
    public class PriceRequest { public Guid CustomerId, ProductId; public decimal WidthMm, HeightMm; public List<Selection> Attributes = new List<Selection>(); }
    public class DesignFile { public Guid FileId, CustomerId, ProductId; public string OriginalFileName; public int Version; public byte[] Content; }
    public class Seed
    {
        public string ApiKey; public Company Company;
        public List<Customer> Customers = new List<Customer>();
        public List<Lookup> Groups = new List<Lookup>(), Brands = new List<Lookup>(), Units = new List<Lookup>(), Taxes = new List<Lookup>();
        public List<Product> Products = new List<Product>();
        public List<Currency> Currencies = new List<Currency>();
        public List<Document> Documents = new List<Document>();
    }

    /// <summary>An answer other than 200: the status and a Turkish Message.</summary>
    public class Fail : Exception { public readonly int Status; public Fail(int status, string message) : base(message) { Status = status; } }

    public sealed class StubServer
    {
        private static readonly string[] Kinds = { "invoice", "order", "quotation" };
        private readonly Seed _d;
        private readonly List<DesignFile> _files = new List<DesignFile>();
        private readonly Dictionary<string, byte[]> _images = new Dictionary<string, byte[]>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private HttpListener _listener;

        public static void Main(string[] args)
        {
            if (args.Length < 1) { Console.WriteLine("Kullanım: BrisaRaApiStub PORT"); return; }
            var server = new StubServer();
            server.Start(int.Parse(args[0]));
            Console.WriteLine("BrisaRa API yedeği: " + server.BaseUrl + "  (X-Api-Key: " + server.ApiKey + ")  Durdurmak için Enter.");
            // Without a console (started in the background) it runs until the process is ended.
            if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            server.Stop();
        }

        /// <summary>Fresh data from the embedded seed.json.</summary>
        public StubServer()
        {
            using (var r = new StreamReader(typeof(StubServer).Assembly.GetManifestResourceStream("seed.json"), Encoding.UTF8))
                _d = _json.Deserialize<Seed>(r.ReadToEnd());
            foreach (var doc in _d.Documents) doc.Date = DateTime.Today.AddDays(-doc.DaysAgo);
        }

        public string ApiKey => _d.ApiKey;
        public string BaseUrl { get; private set; }

        public void Start(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(() =>
            {
                try { while (_listener.IsListening) Serve(_listener.GetContext()); }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { try { _listener.Close(); } catch { } }

        private void Serve(HttpListenerContext ctx)
        {
            int status = 200; byte[] body; string type = "application/json; charset=utf-8";
            try
            {
                byte[] input;
                using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); input = ms.ToArray(); }
                object result;
                lock (_d) result = Route(ctx.Request, input);
                if (result is byte[] bytes) { body = bytes; type = "application/octet-stream"; }
                else body = Encoding.UTF8.GetBytes(result == null ? "" : _json.Serialize(result));
            }
            catch (Exception ex)
            {
                status = ex is Fail f ? f.Status : 500;
                body = Encoding.UTF8.GetBytes(_json.Serialize(new { Message = ex is Fail ? ex.Message : "Sunucu hatası: " + ex.Message }));
            }
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        private object Route(HttpListenerRequest req, byte[] input)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/'), m = req.HttpMethod;
            var q = req.QueryString;
            Match x = null;
            if (m == "GET" && (x = Regex.Match(path, "^/images/([0-9a-f]{32}\\.png)$")).Success)
                return _images.TryGetValue(x.Groups[1].Value, out var png) ? png : throw new Fail(404, "Görsel bulunamadı.");
            if (!path.StartsWith("/api/v1/")) throw new Fail(404, "Bilinmeyen adres.");
            if (req.Headers["X-Api-Key"] != _d.ApiKey) throw new Fail(401, "API anahtarı geçersiz.");
            path = path.Substring(8);
            string text = Encoding.UTF8.GetString(input);
            Func<string, bool> at = pattern => (x = Regex.Match(path, "^" + pattern.Replace("{id}", "([0-9a-fA-F-]{36})") + "$")).Success;
            Func<int, Guid> id = i => Guid.Parse(x.Groups[i].Value);

            if (m == "GET" && at("license"))
                return new { _d.Company.CompanyId, _d.Company.CompanyName, _d.Company.MembershipType, IsActive = false, Message = "Bu hesabın geçerli bir kullanım hakkı (lisans) yok; araçlar kilitli kalır." };
            if (m == "GET" && at("customers"))
                return _d.Customers.Where(c => Has(c.Name, q["search"]) || Has(c.Code, q["search"])).Take(100).ToList();
            if (m == "GET" && at("customers/{id}/products"))
            {
                var list = ProductsOf(CustomerById(id(1)).CustomerId)
                    .Where(p => (Has(p.ProductCode, q["search"]) || Has(p.ProductName, q["search"])) && (q["customizableOnly"] != "true" || p.IsCustomizable))
                    .OrderBy(p => p.ProductCode, StringComparer.Ordinal).ToList();
                return Page(list, q, Out);
            }
            if (m == "GET" && at("customers/{id}/products/{id}/order-lines"))
            {
                var customer = CustomerById(id(1)); var product = ProductById(id(2));
                return _d.Documents.Where(d => d.LedgerId == customer.CustomerId && (q["openOnly"] != "true" || d.Status == "Açık"))
                    .SelectMany(d => d.Lines.Select((l, i) => new { d, l, No = i + 1 }))
                    .Where(t => t.l.ProductId == product.ProductId && !string.IsNullOrWhiteSpace(t.l.LineId))
                    .OrderByDescending(t => t.d.Date)
                    .Select(t => new { t.d.Kind, t.d.DocumentId, t.d.VoucherNo, Date = Iso(t.d.Date), t.d.Status, t.l.LineId, LineNo = t.No, Qty = t.l.Quantity, t.l.LineDescription }).ToList();
            }
            if (m == "GET" && at("products/schema/new"))
                return new { SuggestedProductCode = NextCode(), _d.Groups, _d.Brands, _d.Units, _d.Taxes, CustomizableProducts = _d.Products.Where(p => p.IsTemplate).Select(p => new { Id = p.ProductId, Name = p.ProductName }).ToList() };
            if (m == "GET" && at("products/schema/edit"))
                return new { ReferenceCurrencies = _d.Currencies };
            if (m == "GET" && at("products/{id}/configuration"))
            {
                var t = ProductById(id(1));
                if (!t.IsTemplate) throw new Fail(404, "Bu ürün özelleştirilebilir bir şablon değil.");
                return new { Attributes = t.Configuration };
            }
            if (m == "POST" && at("design-price"))
            {
                var r = _json.Deserialize<PriceRequest>(text);
                CustomerById(r.CustomerId);
                decimal unit = Price(ProductById(r.ProductId), r.WidthMm, r.HeightMm, r.Attributes);
                return new { UnitPrice = unit };
            }
            if (m == "POST" && at("product-images"))
            {
                var file = FilePart(req, input);
                if (file.Value.Length < 8 || file.Value[0] != 0x89 || Encoding.ASCII.GetString(file.Value, 1, 3) != "PNG") throw new Fail(400, "Yalnız PNG görsel yüklenebilir.");
                string name = Guid.NewGuid().ToString("N") + ".png";
                _images[name] = file.Value;
                return new { Url = BaseUrl + "/images/" + name };
            }
            if (m == "POST" && at("products"))
            {
                var p = _json.Deserialize<Product>(text);
                CustomerById(p.CustomerId);
                Check(p, Guid.Empty);
                if (_d.Units.All(u => u.Id != p.UnitId)) throw new Fail(400, "Birim bulunamadı.");
                if (_d.Taxes.All(t => t.Id != p.TaxId)) throw new Fail(400, "KDV oranı bulunamadı.");
                if (p.TemplateProductId != Guid.Empty)
                {
                    if (p.WidthMm <= 0 || p.HeightMm <= 0) throw new Fail(400, "Özelleştirilebilir üründe en ve boy sıfırdan büyük olmalı.");
                    p.SalesRate = Price(ProductById(p.TemplateProductId), p.WidthMm, p.HeightMm, p.Attributes);
                    p.IsCustomizable = true;
                }
                else if (p.SalesRate < 0) throw new Fail(400, "Satış fiyatı negatif olamaz.");
                p.ProductId = Guid.NewGuid(); p.IsTemplate = false; p.Configuration = new List<Attribute>();
                _d.Products.Add(p);
                return Out(p);
            }
            if (m == "POST" && at("products/{id}/copy"))
            {
                var src = ProductById(id(1)); var r = _json.Deserialize<Product>(text);
                CustomerById(r.CustomerId);
                if (string.IsNullOrWhiteSpace(r.ProductName)) throw new Fail(400, "Ürün adı boş olamaz.");
                var p = _json.Deserialize<Product>(_json.Serialize(src));
                p.ProductId = Guid.NewGuid(); p.ProductCode = NextCode(); p.CustomerId = r.CustomerId; p.ProductName = r.ProductName.Trim(); p.ImageUrl = r.ImageUrl;
                _d.Products.Add(p);
                return Out(p);
            }
            if (m == "PUT" && at("products/{id}"))
            {
                var p = ProductById(id(1)); var r = _json.Deserialize<Product>(text);
                Check(r, p.ProductId);
                if (r.SalesRate < 0) throw new Fail(400, "Fiyat negatif olamaz.");
                if (!string.IsNullOrEmpty(r.ReferenceCurrencyCode) && _d.Currencies.All(c => c.Code != r.ReferenceCurrencyCode)) throw new Fail(400, "Referans döviz bulunamadı.");
                p.ProductName = r.ProductName.Trim(); p.ProductCode = r.ProductCode.Trim(); p.SalesRate = r.SalesRate; p.Description = r.Description; p.ImageUrl = r.ImageUrl;
                p.ReferenceCurrencyCode = string.IsNullOrEmpty(r.ReferenceCurrencyCode) ? null : r.ReferenceCurrencyCode;
                p.BaseSalesPriceInRefCurrency = p.ReferenceCurrencyCode == null ? null : r.BaseSalesPriceInRefCurrency;
                return Out(p);
            }
            if (m == "DELETE" && at("products/{id}"))
            {
                var p = ProductById(id(1));
                if (!CanDelete(p)) throw new Fail(409, "Ürün silinemez: satış belgelerinde kullanılıyor.");
                _d.Products.Remove(p);
                _files.RemoveAll(f => f.ProductId == p.ProductId);
                return null;
            }
            if (at("customers/{id}/products/{id}/design-files"))
            {
                var customer = CustomerById(id(1)); var product = ProductById(id(2));
                if (m == "POST")
                {
                    var file = FilePart(req, input);
                    var f = new DesignFile { FileId = Guid.NewGuid(), CustomerId = customer.CustomerId, ProductId = product.ProductId, OriginalFileName = file.Key, Content = file.Value,
                        Version = _files.Where(o => o.ProductId == product.ProductId).Select(o => o.Version).DefaultIfEmpty(0).Max() + 1 };
                    _files.Add(f);
                    return Out(f);
                }
                if (m == "GET")
                    return _files.Where(f => f.CustomerId == customer.CustomerId && f.ProductId == product.ProductId).OrderByDescending(f => f.Version).Select(Out).ToList();
            }
            if (m == "GET" && at("design-files/{id}/content"))
                return (_files.FirstOrDefault(f => f.FileId == id(1)) ?? throw new Fail(404, "Tasarım dosyası bulunamadı.")).Content;
            if (m == "GET" && at("customers/{id}/documents"))
            {
                var customer = CustomerById(id(1));
                string kind = KindOf(q["kind"]);
                DateTime from = Day(q["from"]), to = Day(q["to"]);
                var list = _d.Documents.Where(d => d.LedgerId == customer.CustomerId && d.Kind == kind && d.Date.Date >= from && d.Date.Date <= to);
                list = q["newestFirst"] == "true" ? list.OrderByDescending(d => d.Date) : list.OrderBy(d => d.Date);
                return Page(list.ToList(), q, d => new { d.DocumentId, d.Kind, d.VoucherNo, Date = Iso(d.Date), d.Status, GrandTotal = Totals(d)[2], d.IsConverted });
            }
            if (m == "GET" && at("documents/(\\w+)/{id}"))
            {
                string kind = KindOf(x.Groups[1].Value);
                var d = _d.Documents.FirstOrDefault(o => o.DocumentId == id(2) && o.Kind == kind) ?? throw new Fail(404, "Belge bulunamadı.");
                var t = Totals(d);
                return new
                {
                    d.DocumentId, d.Kind, d.VoucherNo, Date = Iso(d.Date), d.LedgerId, LedgerName = CustomerById(d.LedgerId).Name, d.Status, d.Narration, d.IsConverted,
                    NetAmounts = t[0], TotalTax = t[1], GrandTotal = t[2],
                    Lines = d.Lines.Select(l =>
                    {
                        var p = _d.Products.FirstOrDefault(o => o.ProductId == l.ProductId);
                        return new { l.ProductId, ProductCode = p?.ProductCode, ProductName = p?.ProductName, Qty = l.Quantity, UnitName = p == null ? null : _d.Units.FirstOrDefault(u => u.Id == p.UnitId)?.Name,
                            Rate = l.UnitPrice ?? 0m, NetAmount = LineNet(l), l.DiscountPercent, IsCustomizable = p != null && p.IsCustomizable, l.LineId, l.LineDescription };
                    }).ToList()
                };
            }
            if (m == "GET" && at("customers/{id}/catalog"))
            {
                var customer = CustomerById(id(1));
                return ProductsOf(customer.CustomerId).Concat(ProductsOf(Guid.Empty))
                    .Where(p => Has(p.ProductCode, q["search"]) || Has(p.ProductName, q["search"])).OrderBy(p => p.ProductCode, StringComparer.Ordinal)
                    .Select(p => new { p.ProductId, Code = p.ProductCode, Name = p.ProductName, p.SalesRate, TaxRate = TaxRate(p.TaxId) }).ToList();
            }
            if (m == "POST" && at("documents/(\\w+)"))
                return CreateDocument(KindOf(x.Groups[1].Value), _json.Deserialize<DocumentRequest>(text));
            throw new Fail(404, "Bilinmeyen adres.");
        }

        /// <summary>A repeated IdempotencyKey returns the first result and stores nothing.</summary>
        private object CreateDocument(string kind, DocumentRequest r)
        {
            var old = string.IsNullOrEmpty(r.IdempotencyKey) ? null : _d.Documents.FirstOrDefault(d => d.IdempotencyKey == r.IdempotencyKey);
            var doc = old;
            if (doc == null)
            {
                var customer = CustomerById(r.CustomerId);
                if (r.Lines == null || r.Lines.Count == 0) throw new Fail(400, "Belgede en az bir satır olmalı.");
                DateTime date = Day(r.Date);
                doc = new Document { DocumentId = Guid.NewGuid(), Kind = kind, LedgerId = customer.CustomerId, Date = date, Narration = r.Narration, BillDiscountPercent = r.BillDiscountPercent,
                    IdempotencyKey = r.IdempotencyKey, Status = kind == "invoice" ? "Taslak" : "Açık" };
                string prefix = kind == "invoice" ? "FAT" : kind == "order" ? "SIP" : "TEK";
                int no = _d.Documents.Count(d => d.Kind == kind && d.Date.Year == date.Year);
                do doc.VoucherNo = prefix + "/" + date.Year + "-" + ++no; while (_d.Documents.Any(d => d.VoucherNo == doc.VoucherNo));
                int n = 0;
                foreach (var l in r.Lines)
                {
                    var p = ProductById(l.ProductId);
                    if (l.Quantity <= 0) throw new Fail(400, "Satır miktarı sıfırdan büyük olmalı.");
                    if (l.TaxId.HasValue && l.TaxId != Guid.Empty && _d.Taxes.All(t => t.Id != l.TaxId)) throw new Fail(400, "KDV oranı bulunamadı.");
                    doc.Lines.Add(new Line { ProductId = p.ProductId, Quantity = l.Quantity, UnitPrice = l.UnitPrice ?? p.SalesRate, DiscountPercent = l.DiscountPercent, TaxId = l.TaxId, LineDescription = l.LineDescription, LineId = "L-" + ++n });
                }
                _d.Documents.Add(doc);
            }
            return new { doc.VoucherNo, Message = old != null ? "Bu belge daha önce kaydedilmişti." : kind == "invoice" ? "Taslak olarak kaydedildi." : "" };
        }

        private static bool Has(string value, string search) =>
            string.IsNullOrWhiteSpace(search) || (value ?? "").IndexOf(search.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;

        private static string Iso(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        private static DateTime Day(string text) =>
            DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : throw new Fail(400, "Tarih yyyy-MM-dd biçiminde olmalı: " + text);

        private static string KindOf(string kind) => Kinds.Contains(kind) ? kind : throw new Fail(400, "Belge türü invoice, order ya da quotation olmalı.");

        private static object Page<T>(List<T> list, System.Collections.Specialized.NameValueCollection q, Func<T, object> map)
        {
            int page = Math.Max(1, int.TryParse(q["page"], out var p) ? p : 1), size = Math.Max(1, int.TryParse(q["pageSize"], out var s) ? s : 20);
            return new { Items = list.Skip((page - 1) * size).Take(size).Select(map).ToList(), Page = page, TotalCount = list.Count, TotalPages = Math.Max(1, (list.Count + size - 1) / size) };
        }

        private Customer CustomerById(Guid id) => _d.Customers.FirstOrDefault(c => c.CustomerId == id) ?? throw new Fail(404, "Müşteri bulunamadı.");
        private Product ProductById(Guid id) => _d.Products.FirstOrDefault(p => p.ProductId == id) ?? throw new Fail(404, "Ürün bulunamadı.");
        private IEnumerable<Product> ProductsOf(Guid customerId) => _d.Products.Where(p => !p.IsTemplate && p.CustomerId == customerId);
        private bool CanDelete(Product p) => !_d.Documents.Any(d => d.Lines.Any(l => l.ProductId == p.ProductId));
        private decimal TaxRate(Guid? taxId) => _d.Taxes.FirstOrDefault(t => t.Id == taxId)?.Rate ?? 0m;

        /// <summary>Codes U-1001, U-1002, ... : the first one no product holds.</summary>
        private string NextCode()
        {
            int n = 1001;
            while (_d.Products.Any(p => p.ProductCode == "U-" + n)) n++;
            return "U-" + n;
        }

        private void Check(Product p, Guid self)
        {
            if (string.IsNullOrWhiteSpace(p.ProductName)) throw new Fail(400, "Ürün adı boş olamaz.");
            if (string.IsNullOrWhiteSpace(p.ProductCode)) throw new Fail(400, "Ürün kodu boş olamaz.");
            if (_d.Products.Any(o => o.ProductId != self && string.Equals(o.ProductCode, p.ProductCode.Trim(), StringComparison.OrdinalIgnoreCase))) throw new Fail(409, "Bu ürün kodu zaten kullanılıyor: " + p.ProductCode.Trim());
        }

        /// <summary>
        /// Unit price of a design: the template's price per cm² times the area times the chosen
        /// options' factors, rounded to kuruş. Every required attribute needs a choice or a value.
        /// </summary>
        private static decimal Price(Product template, decimal widthMm, decimal heightMm, List<Selection> chosen)
        {
            if (!template.IsTemplate) throw new Fail(400, "Fiyat yalnız özelleştirilebilir şablonla hesaplanır.");
            if (widthMm <= 0 || heightMm <= 0) throw new Fail(400, "En ve boy sıfırdan büyük olmalı.");
            decimal factor = 1m;
            foreach (var a in template.Configuration)
            {
                var s = (chosen ?? new List<Selection>()).FirstOrDefault(c => c.AttributeId == a.AttributeId);
                var ids = s?.OptionIds ?? new List<Guid>();
                foreach (var oid in ids) factor *= (a.Options.FirstOrDefault(o => o.OptionId == oid) ?? throw new Fail(400, "'" + a.Name + "' için geçersiz seçenek.")).Factor;
                if (a.IsRequired && ids.Count == 0 && string.IsNullOrWhiteSpace(s?.Value)) throw new Fail(400, "'" + a.Name + "' niteliği seçilmeli.");
            }
            return Math.Round(template.PricePerCm2 * widthMm * heightMm / 100m * factor, 2);
        }

        private static decimal LineNet(Line l) => Math.Round(l.Quantity * (l.UnitPrice ?? 0m) * (1 - l.DiscountPercent / 100m), 2);

        /// <summary>Net after the bill discount, VAT and grand total.</summary>
        private decimal[] Totals(Document d)
        {
            decimal keep = 1 - d.BillDiscountPercent / 100m, net = 0, tax = 0;
            foreach (var l in d.Lines)
            {
                decimal n = LineNet(l) * keep;
                net += n;
                tax += n * TaxRate(l.TaxId.HasValue && l.TaxId != Guid.Empty ? l.TaxId : _d.Products.FirstOrDefault(p => p.ProductId == l.ProductId)?.TaxId) / 100m;
            }
            return new[] { Math.Round(net, 2), Math.Round(tax, 2), Math.Round(net, 2) + Math.Round(tax, 2) };
        }

        private object Out(Product p) => new
        {
            p.ProductId, p.ProductCode, p.ProductName, p.IsCustomizable, p.ImageUrl, p.SalesRate, Narration = p.Description,
            p.ReferenceCurrencyCode, p.BaseSalesPriceInRefCurrency, CanDelete = CanDelete(p)
        };

        private static object Out(DesignFile f) => new { f.FileId, f.OriginalFileName, f.Version };

        /// <summary>The part named "file" of a multipart/form-data body: its file name and bytes.</summary>
        private static KeyValuePair<string, byte[]> FilePart(HttpListenerRequest req, byte[] body)
        {
            var b = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!b.Success) throw new Fail(400, "Dosya multipart/form-data olarak gönderilmeli.");
            // Latin-1 keeps one char per byte, so string positions are byte positions.
            string raw = Encoding.GetEncoding("ISO-8859-1").GetString(body), sep = "--" + b.Groups[1].Value;
            for (int pos = raw.IndexOf(sep, StringComparison.Ordinal); pos >= 0; )
            {
                int start = pos + sep.Length, next = raw.IndexOf("\r\n" + sep, start, StringComparison.Ordinal), head = raw.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                if (next < 0) break;
                string headers = Encoding.UTF8.GetString(body, start, Math.Max(0, head - start));
                if (head > 0 && head < next && Regex.IsMatch(headers, "(^|[;\\s])name=\"?file\"?(;|\\s|$)"))
                {
                    var star = Regex.Match(headers, "filename\\*=utf-8''([^;\\r\\n]+)", RegexOptions.IgnoreCase);
                    string name = star.Success ? Uri.UnescapeDataString(star.Groups[1].Value) : Regex.Match(headers, "filename=\"?([^\";\\r\\n]*)").Groups[1].Value;
                    var data = new byte[next - head - 4];
                    Array.Copy(body, head + 4, data, 0, data.Length);
                    return new KeyValuePair<string, byte[]>(Path.GetFileName(name), data);
                }
                pos = next + 2;
            }
            throw new Fail(400, "İstekte 'file' parçası yok.");
        }
    }
}
