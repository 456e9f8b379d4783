/*
 * Client of the BrisaRa business web API: JSON over HTTP to the settings' BaseUrl under /api/v1,
 * the API key in the X-Api-Key header. Every failure is thrown with a short Turkish message (the
 * server's Message when it sends one), because the callers show ex.Message as it is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Corel2BrisaRa.Addin;

/// <summary>
/// Every public call builds a relative path, with its query already escaped, and goes through
/// GetAsync or CallAsync to SendAsync. SendAsync checks the settings, sends the request and turns
/// failures into exceptions; CallAsync reads and deserializes the body. The only state besides the
/// settings is the company recorded by GetLicenseStatusAsync.
/// </summary>
internal sealed class BrisaRaApiClient
{
    /// <summary>
    /// Static, so every client instance shares one HttpClient, which is never disposed.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// BaseUrl and ApiKey are read from this object on every send, not once at construction.
    /// </summary>
    private readonly BrisaRaApiSettings _settings;

    /// <summary>
    /// The OR adds TLS 1.2 to the protocols already enabled instead of replacing them. The setting
    /// is process-wide and is made once, before the class is first used.
    /// </summary>
    static BrisaRaApiClient() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }

    /// <summary>Does no I/O: address and key are checked when a call is made.</summary>
    public BrisaRaApiClient(BrisaRaApiSettings settings) { _settings = settings ?? new BrisaRaApiSettings(); }

    /// <summary>Set by GetLicenseStatusAsync; empty until then.</summary>
    public Guid CurrentCompanyId { get; private set; }
    /// <summary>
    /// Set together with CurrentCompanyId and null before the first answer to
    /// GetLicenseStatusAsync.
    /// </summary>
    public string CurrentCompanyName { get; private set; }

    /// <summary>
    /// A fresh serializer is made for each use; MaxJsonLength is lifted to int.MaxValue so that
    /// long lists are not refused by the default length limit.
    /// </summary>
    private static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// Null becomes an empty value, so a parameter such as "search=" is still sent; "a b" becomes
    /// "a%20b".
    /// </summary>
    private static string Escape(string s) => Uri.EscapeDataString(s ?? "");

    /// <summary>
    /// On success the response is returned undisposed, and the caller must dispose it. On any
    /// failure nothing is returned and an InvalidOperationException is thrown.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content = null)
    {
        // Surrounding spaces and trailing slashes are removed so that the join below has exactly
        // one slash before "api/v1".
        string baseUrl = (_settings.BaseUrl ?? "").Trim().TrimEnd('/');
        // Both settings checks run before any network access; a missing address is reported before
        // a missing key.
        if (baseUrl.Length == 0) throw new InvalidOperationException("BrisaRa API adresi girilmedi (Ayarlar sekmesi).");
        if (string.IsNullOrWhiteSpace(_settings.ApiKey)) throw new InvalidOperationException("API anahtarı girilmedi (Ayarlar sekmesi).");
        // The key never goes over plain HTTP to another machine.
        if (!Illustrator2BrisaRa.App.Updater.IsAllowedUrl(baseUrl)) throw new InvalidOperationException("API adresi https:// ile başlamalı: " + baseUrl);
        var request = new HttpRequestMessage(method, baseUrl + "/api/v1/" + path) { Content = content };
        // The key is trimmed, so spaces around a pasted key never reach the header.
        request.Headers.Add("X-Api-Key", _settings.ApiKey.Trim());
        HttpResponseMessage response;
        // Connection, TLS and timeout errors all end here. The message shown is the inner
        // exception's when there is one, otherwise the exception's own.
        try { response = await Http.SendAsync(request).ConfigureAwait(false); }
        catch (Exception ex) { throw new InvalidOperationException("BrisaRa sunucusuna ulaşılamadı: " + (ex.InnerException ?? ex).Message, ex); }
        if (response.IsSuccessStatusCode) return response;
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        string message = null;
        // The body may be empty, not JSON, or without a "Message" string; any of these leaves
        // message null and is silently ignored.
        try { message = Json().Deserialize<Dictionary<string, object>>(body)["Message"] as string; } catch { }
        // Disposed before the throw because no caller receives it; StatusCode is still read from
        // it below.
        response.Dispose();
        // The server's own text comes first, then the 401 text, and otherwise the bare status
        // code, for example a 500 gives "Sunucu hatası (500).".
        throw new InvalidOperationException(!string.IsNullOrWhiteSpace(message) ? message
            : response.StatusCode == HttpStatusCode.Unauthorized ? "API anahtarı geçersiz."
            : "Sunucu hatası (" + (int)response.StatusCode + ").");
    }

    /// <summary>
    /// An empty or whitespace-only body yields default(T), which is null for every type used here.
    /// Callers other than GetLicenseStatusAsync pass that null on unchecked.
    /// </summary>
    private async Task<T> CallAsync<T>(HttpMethod method, string path, HttpContent content = null)
    {
        using (var response = await SendAsync(method, path, content).ConfigureAwait(false))
        {
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? default(T) : Json().Deserialize<T>(text);
        }
    }

    /// <summary>
    /// Plain GET with no body.
    /// </summary>
    private Task<T> GetAsync<T>(string path) => CallAsync<T>(HttpMethod.Get, path);

    /// <summary>
    /// UTF-8 JSON. Anonymous objects, as in CopyProductAsync, serialize under their property names.
    /// </summary>
    private static HttpContent Body(object value) => new StringContent(Json().Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>multipart/form-data with one part "file" under the file's own name.</summary>
    private static HttpContent FileBody(string filePath) =>
        new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(filePath)), "file", Path.GetFileName(filePath) } };

    /// <summary>
    /// Throws unless the licence is active; the message is what the status line shows. Any answer
    /// names the company, which becomes CurrentCompanyId and CurrentCompanyName.
    /// </summary>
    public async Task<BrisaRaLicenseStatus> GetLicenseStatusAsync()
    {
        // Null when the server answers with an empty body.
        var status = await GetAsync<BrisaRaLicenseStatus>("license").ConfigureAwait(false);
        if (status == null) throw new InvalidOperationException("Kullanım hakkı bilgisi alınamadı.");
        // The company is recorded before the active check, so an inactive licence still sets
        // CurrentCompanyId and CurrentCompanyName.
        CurrentCompanyId = status.CompanyId;
        CurrentCompanyName = status.CompanyName;
        if (!status.IsActive)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(status.Message) ? "Kullanım hakkı etkin değil." : status.Message);
        return status;
    }

    /// <summary>
    /// An empty search string is sent as "search=".
    /// </summary>
    public Task<List<BrisaRaCustomer>> GetCustomersAsync(string search) =>
        GetAsync<List<BrisaRaCustomer>>("customers?search=" + Escape(search));

    /// <summary>
    /// Guids are written in their default hyphenated form; the flag is sent as lowercase "true" or
    /// "false".
    /// </summary>
    public Task<BrisaRaPage<BrisaRaCustomerProduct>> GetCustomerProductsAsync(Guid customerId, int page, int pageSize, string search, bool customizableOnly) =>
        GetAsync<BrisaRaPage<BrisaRaCustomerProduct>>("customers/" + customerId + "/products?page=" + page + "&pageSize=" + pageSize + "&search=" + Escape(search) + "&customizableOnly=" + (customizableOnly ? "true" : "false"));

    /// <summary>
    /// openOnly is sent as lowercase "true" or "false".
    /// </summary>
    public Task<List<BrisaRaOrderLine>> GetCustomerProductOrderLinesAsync(Guid customerId, Guid productId, bool openOnly) =>
        GetAsync<List<BrisaRaOrderLine>>("customers/" + customerId + "/products/" + productId + "/order-lines?openOnly=" + (openOnly ? "true" : "false"));

    /// <summary>
    /// Differs from GetEditProductSchemaAsync only in the path; both return the same schema type.
    /// </summary>
    public Task<BrisaRaProductSchema> GetNewProductSchemaAsync() => GetAsync<BrisaRaProductSchema>("products/schema/new");

    public Task<BrisaRaProductSchema> GetEditProductSchemaAsync() => GetAsync<BrisaRaProductSchema>("products/schema/edit");

    public Task<BrisaRaProductConfiguration> GetProductConfigurationAsync(Guid templateProductId) =>
        GetAsync<BrisaRaProductConfiguration>("products/" + templateProductId + "/configuration");

    /// <summary>
    /// POST with the request serialized as the JSON body.
    /// </summary>
    public Task<BrisaRaDesignPriceResult> GetDesignPriceAsync(BrisaRaDesignPriceRequest request) =>
        CallAsync<BrisaRaDesignPriceResult>(HttpMethod.Post, "design-price", Body(request));

    /// <summary>Returns the address the server gives the uploaded PNG.</summary>
    public async Task<string> UploadProductImageAsync(string pngPath) =>
        (await CallAsync<Dictionary<string, object>>(HttpMethod.Post, "product-images", FileBody(pngPath)).ConfigureAwait(false))["Url"] as string;

    public Task<BrisaRaCustomerProduct> CreateProductAsync(BrisaRaProductCreateRequest request) =>
        CallAsync<BrisaRaCustomerProduct>(HttpMethod.Post, "products", Body(request));

    /// <summary>A null imageUrl copies the product without an image; the server gives the new code.</summary>
    public Task<BrisaRaCustomerProduct> CopyProductAsync(Guid sourceProductId, Guid customerId, string newProductName, string imageUrl) =>
        CallAsync<BrisaRaCustomerProduct>(HttpMethod.Post, "products/" + sourceProductId + "/copy", Body(new { CustomerId = customerId, ProductName = newProductName, ImageUrl = imageUrl }));

    public Task<BrisaRaCustomerProduct> UpdateProductAsync(Guid productId, BrisaRaProductUpdateRequest request) =>
        CallAsync<BrisaRaCustomerProduct>(HttpMethod.Put, "products/" + productId, Body(request));

    /// <summary>
    /// The body is deserialized as an untyped object; an empty reply gives null.
    /// </summary>
    public Task<object> DeleteProductAsync(Guid productId) => CallAsync<object>(HttpMethod.Delete, "products/" + productId);

    public Task<List<BrisaRaDesignFile>> GetProductDesignFilesAsync(Guid customerId, Guid productId) =>
        GetAsync<List<BrisaRaDesignFile>>("customers/" + customerId + "/products/" + productId + "/design-files");

    /// <summary>
    /// The file is read whole into memory by FileBody before the request is sent.
    /// </summary>
    public Task<BrisaRaDesignFile> UploadProductDesignFileAsync(Guid customerId, Guid productId, string filePath) =>
        CallAsync<BrisaRaDesignFile>(HttpMethod.Post, "customers/" + customerId + "/products/" + productId + "/design-files", FileBody(filePath));

    /// <summary>Writes the file's bytes to targetPath, replacing it; the folder must exist.</summary>
    public async Task DownloadProductDesignFileAsync(Guid fileId, string targetPath)
    {
        // The whole body is read into memory and only then written; the response is disposed after
        // the write. A failed status throws in SendAsync before targetPath is touched.
        using (var response = await SendAsync(HttpMethod.Get, "design-files/" + fileId + "/content").ConfigureAwait(false))
            File.WriteAllBytes(targetPath, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
    }

    /// <summary>Documents of one kind dated from..to (both days included), one 1-based page.</summary>
    public Task<BrisaRaPage<BrisaRaDocument>> GetCustomerDocumentsAsync(Guid customerId, string kind, DateTime from, DateTime to, int page, int pageSize, bool newestFirst) =>
        GetAsync<BrisaRaPage<BrisaRaDocument>>("customers/" + customerId + "/documents?kind=" + Escape(kind) + "&from=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&to=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&page=" + page + "&pageSize=" + pageSize + "&newestFirst=" + (newestFirst ? "true" : "false"));

    /// <summary>
    /// kind is escaped as a single path segment, for example "invoice" as GetCustomerDocumentsAsync
    /// receives it.
    /// </summary>
    public Task<BrisaRaDocumentDetail> GetDocumentDetailAsync(string kind, Guid documentId) =>
        GetAsync<BrisaRaDocumentDetail>("documents/" + Escape(kind) + "/" + documentId);

    /// <summary>The catalogue with the customer's prices.</summary>
    public Task<List<BrisaRaProductSummary>> GetProductsAsync(Guid customerId, string search) =>
        GetAsync<List<BrisaRaProductSummary>>("customers/" + customerId + "/catalog?search=" + Escape(search));

    /// <summary>The request's IdempotencyKey makes a repeated send return the first result.</summary>
    public Task<BrisaRaSalesDocumentResult> CreateSalesDocumentAsync(string kind, BrisaRaSalesDocumentRequest request) =>
        CallAsync<BrisaRaSalesDocumentResult>(HttpMethod.Post, "documents/" + Escape(kind), Body(request));
}
