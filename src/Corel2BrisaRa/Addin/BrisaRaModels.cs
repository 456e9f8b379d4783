/*
 * Records of the BrisaRa business API: what BrisaRaApiClient sends and receives as JSON
 * (PascalCase keys, ids as Guid strings, dates in requests as yyyy-MM-dd text). Computed display
 * members are get-only, so the serializer skips them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel2BrisaRa.Addin;

internal sealed class BrisaRaLicenseStatus
{
    public Guid CompanyId { get; set; }
    public string CompanyName { get; set; }
    public string MembershipType { get; set; }
    public DateTime ValidUntil { get; set; }
    public bool IsActive { get; set; }
    public string Message { get; set; }
}

internal sealed class BrisaRaCustomer
{
    public Guid CustomerId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
}

internal sealed class BrisaRaPage<T>
{
    /// <summary>
    /// Items starts as an empty list, so a page whose JSON has no Items key keeps an empty list
    /// instead of null. The same holds for every other list in this file that has an initialiser.
    /// </summary>
    public List<T> Items { get; set; } = new List<T>();
    public int Page { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}

internal sealed class BrisaRaCustomerProduct
{
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public bool IsCustomizable { get; set; }
    public string ImageUrl { get; set; }
    public decimal SalesRate { get; set; }
    public string Narration { get; set; }
    public string ReferenceCurrencyCode { get; set; }
    public decimal? BaseSalesPriceInRefCurrency { get; set; }
    public bool CanDelete { get; set; }
    /// <summary>
    /// Two spaces come before the customizable marker. Code "A1", name "Etiket" and a customizable
    /// product give "A1 Etiket  (özelleştirilebilir)". A null code or name adds nothing, because
    /// string concatenation treats null as empty.
    /// </summary>
    public string DisplayText => ProductCode + " " + ProductName + (IsCustomizable ? "  (özelleştirilebilir)" : "");
}

internal sealed class BrisaRaOrderLine
{
    public string Kind { get; set; }
    public Guid DocumentId { get; set; }
    public string VoucherNo { get; set; }
    public DateTime Date { get; set; }
    public string Status { get; set; }
    public string LineId { get; set; }
    public int LineNo { get; set; }
    public decimal Qty { get; set; }
    public string LineDescription { get; set; }
    /// <summary>
    /// The first non-blank line of the description, after its first colon ("Etiket Adı: Gül"
    /// gives "Gül"); it names the line's design file.
    /// </summary>
    public string ShortDescription
    {
        get
        {
            // Splitting on both '\r' and '\n' leaves an empty piece between each CRLF pair, and
            // the non-blank filter skips it. A null or all-blank description gives an empty
            // string, not null.
            string first = (LineDescription ?? "").Split('\r', '\n').FirstOrDefault(s => s.Trim().Length > 0) ?? "";
            // Only the first colon counts, so "Ölçü: 10:20" gives "10:20". A line without a colon
            // comes back whole, only trimmed.
            int colon = first.IndexOf(':');
            return (colon >= 0 ? first.Substring(colon + 1) : first).Trim();
        }
    }
    /// <summary>
    /// VoucherNo "S-5", LineNo 3 and short description "Gül" give "S-5/3 Gül". With no short
    /// description, no trailing space is added.
    /// </summary>
    public string ShortText => VoucherNo + "/" + LineNo + (ShortDescription.Length > 0 ? " " + ShortDescription : "");
    /// <summary>
    /// The dots in "dd.MM.yyyy" are literal, while "0.##" prints at most two decimals with the
    /// current culture's separator. Qty 2.5 shows "2,5" under a Turkish culture and 3 shows "3". A
    /// null or empty Status adds no brackets.
    /// </summary>
    public string DisplayText => Date.ToString("dd.MM.yyyy") + "  " + VoucherNo + "/" + LineNo + "  " + Qty.ToString("0.##") + " adet  " + ShortDescription + (string.IsNullOrEmpty(Status) ? "" : "  (" + Status + ")");
}

internal sealed class BrisaRaDesignFile
{
    public Guid FileId { get; set; }
    public string OriginalFileName { get; set; }
    public int Version { get; set; }
}

internal sealed class BrisaRaDocument
{
    public Guid DocumentId { get; set; }
    public string Kind { get; set; }
    public string VoucherNo { get; set; }
    public DateTime Date { get; set; }
    public string Status { get; set; }
    public decimal GrandTotal { get; set; }
    public bool IsConverted { get; set; }
    /// <summary>
    /// GrandTotal uses "N2", which gives the current culture's group and decimal separators and two
    /// decimals, so 1234.5 shows as "1.234,50" under a Turkish culture. The converted marker
    /// appears only when IsConverted is true.
    /// </summary>
    public string DisplayText => Date.ToString("dd.MM.yyyy") + "  " + VoucherNo + "  " + Status + "  " + GrandTotal.ToString("N2") + (IsConverted ? "  (dönüştürülmüş)" : "");
}

internal sealed class BrisaRaDocumentDetail
{
    public Guid DocumentId { get; set; }
    public string Kind { get; set; }
    public string VoucherNo { get; set; }
    public DateTime Date { get; set; }
    public Guid LedgerId { get; set; }
    public string LedgerName { get; set; }
    public string Status { get; set; }
    public string Narration { get; set; }
    public bool IsConverted { get; set; }
    public decimal NetAmounts { get; set; }
    public decimal TotalTax { get; set; }
    public decimal GrandTotal { get; set; }
    public List<BrisaRaDocumentLine> Lines { get; set; } = new List<BrisaRaDocumentLine>();
}

internal sealed class BrisaRaDocumentLine
{
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal Qty { get; set; }
    public string UnitName { get; set; }
    public decimal Rate { get; set; }
    public decimal NetAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public bool IsCustomizable { get; set; }
    public string LineId { get; set; }
    public string LineDescription { get; set; }
}

internal sealed class BrisaRaLookupItem
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Controls that show items through ToString display the Name.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed class BrisaRaCurrencyRate
{
    public string Code { get; set; }
    public string DisplayName { get; set; }
    /// <summary>TL per one unit of the currency.</summary>
    public decimal Rate { get; set; }
    /// <summary>
    /// A null, empty or whitespace DisplayName falls back to Code.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(DisplayName) ? Code : DisplayName;
}

/// <summary>The new-product schema (lookups and templates) and the edit schema (currencies).</summary>
internal sealed class BrisaRaProductSchema
{
    public string SuggestedProductCode { get; set; }
    /// <summary>
    /// These lists have no initialiser, unlike most lists here, so a schema that lacks one of these
    /// keys leaves that list null.
    /// </summary>
    public List<BrisaRaLookupItem> Groups { get; set; }
    public List<BrisaRaLookupItem> Brands { get; set; }
    public List<BrisaRaLookupItem> Units { get; set; }
    public List<BrisaRaLookupItem> Taxes { get; set; }
    public List<BrisaRaLookupItem> CustomizableProducts { get; set; }
    public List<BrisaRaCurrencyRate> ReferenceCurrencies { get; set; }
}

internal sealed class BrisaRaProductConfiguration
{
    public List<BrisaRaProductAttribute> Attributes { get; set; } = new List<BrisaRaProductAttribute>();
}

internal sealed class BrisaRaProductAttribute
{
    public Guid AttributeId { get; set; }
    public string Name { get; set; }
    public string SystemName { get; set; }
    public bool IsRequired { get; set; }
    public bool AllowMultipleSelection { get; set; }
    public List<BrisaRaAttributeOption> Options { get; set; } = new List<BrisaRaAttributeOption>();
}

internal sealed class BrisaRaAttributeOption
{
    public Guid OptionId { get; set; }
    public string Name { get; set; }
    public bool IsDefault { get; set; }
}

internal sealed class BrisaRaAttributeSelection
{
    public Guid AttributeId { get; set; }
    public List<Guid> OptionIds { get; set; } = new List<Guid>();
    public string Value { get; set; }
}

internal sealed class BrisaRaDesignPriceRequest
{
    public Guid CustomerId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal WidthMm { get; set; }
    public decimal HeightMm { get; set; }
    public List<BrisaRaAttributeSelection> Attributes { get; set; } = new List<BrisaRaAttributeSelection>();
}

internal sealed class BrisaRaDesignPriceResult
{
    public decimal UnitPrice { get; set; }
}

internal sealed class BrisaRaProductCreateRequest
{
    public Guid CustomerId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public Guid GroupId { get; set; }
    public Guid BrandId { get; set; }
    public Guid UnitId { get; set; }
    public Guid TaxId { get; set; }
    public Guid TemplateProductId { get; set; }
    public bool AutoPrice { get; set; }
    public decimal WidthMm { get; set; }
    public decimal HeightMm { get; set; }
    public decimal SalesRate { get; set; }
    public decimal PurchaseRate { get; set; }
    public string Description { get; set; }
    public string ImageUrl { get; set; }
    public bool IsEcommerce { get; set; }
    public List<BrisaRaAttributeSelection> Attributes { get; set; } = new List<BrisaRaAttributeSelection>();
    public string ReferenceCurrencyCode { get; set; }
    /// <summary>
    /// Nullable, so a request can carry no reference-currency base price; JavaScriptSerializer
    /// writes it as a JSON null.
    /// </summary>
    public decimal? BaseSalesPriceInRefCurrency { get; set; }
}

internal sealed class BrisaRaProductUpdateRequest
{
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public decimal SalesRate { get; set; }
    public string Description { get; set; }
    public string ImageUrl { get; set; }
    public string ReferenceCurrencyCode { get; set; }
    public decimal? BaseSalesPriceInRefCurrency { get; set; }
}

/// <summary>A catalogue product as priced for one customer.</summary>
internal sealed class BrisaRaProductSummary
{
    public Guid ProductId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// BrisaRaSalesLineDraft.Rate falls back to this list price whenever no UnitPrice has been
    /// typed for the line.
    /// </summary>
    public decimal SalesRate { get; set; }
    /// <summary>VAT percent of the product (20 for %20).</summary>
    public decimal TaxRate { get; set; }
}

/// <summary>A line being entered in the new-document window; Rate, Net and Vat preview the
/// amounts the server computes.</summary>
internal sealed class BrisaRaSalesLineDraft
{
    /// <summary>
    /// May be null while a line is still being entered. Rate and Vat then treat its price and tax
    /// as zero, so a half-filled line previews as 0 rather than failing.
    /// </summary>
    public BrisaRaProductSummary Product { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>Null means the product's list price.</summary>
    public decimal? UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public string Description { get; set; }
    /// <summary>Null means the product's own tax.</summary>
    public Guid? TaxId { get; set; }
    /// <summary>
    /// The list price is used only while UnitPrice is null. With no UnitPrice and no Product the
    /// rate is 0.
    /// </summary>
    public decimal Rate => UnitPrice ?? Product?.SalesRate ?? 0m;
    /// <summary>
    /// The discount is a percentage taken off the gross amount. Quantity 4, Rate 50 and
    /// DiscountPercent 10 give 4 × 50 × 0.9 = 180.
    /// </summary>
    public decimal Net => Quantity * Rate * (1 - DiscountPercent / 100m);
    /// <summary>
    /// TaxRate is a percent, so a Net of 180 at 20 gives 180 × 20 / 100 = 36. A missing Product
    /// gives 0 VAT, and TaxId plays no part in this preview.
    /// </summary>
    public decimal Vat => Net * (Product?.TaxRate ?? 0m) / 100m;
}

/// <summary>Dates are yyyy-MM-dd text: the serializer would write DateTime as "\/Date(…)\/".</summary>
internal sealed class BrisaRaSalesDocumentRequest
{
    public Guid CustomerId { get; set; }
    public string Date { get; set; }
    public string ValidityDate { get; set; }
    public string Narration { get; set; }
    public decimal BillDiscountPercent { get; set; }
    public string IdempotencyKey { get; set; }
    public List<BrisaRaSalesDocumentLineRequest> Lines { get; set; } = new List<BrisaRaSalesDocumentLineRequest>();
}

/// <summary>
/// Carries the same product, quantity, optional price, discount, optional tax and description as a
/// BrisaRaSalesLineDraft, without the previewed Rate, Net and Vat. UnitPrice and TaxId stay
/// nullable, so a null draft value can pass through unchanged.
/// </summary>
internal sealed class BrisaRaSalesDocumentLineRequest
{
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Decimal nullable values serialize as JSON null when unset, so the request can tell "no price
    /// given" apart from a price of 0.
    /// </summary>
    public decimal? UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    /// <summary>
    /// Null here matches the draft's rule that no TaxId means the product's own tax. Any Guid value
    /// overrides it for this line only.
    /// </summary>
    public Guid? TaxId { get; set; }
    public string LineDescription { get; set; }
}

internal sealed class BrisaRaSalesDocumentResult
{
    /// <summary>
    /// VoucherNo and Message are both plain strings read from the response. Either one may be null
    /// when its key is absent from the JSON.
    /// </summary>
    public string VoucherNo { get; set; }
    public string Message { get; set; }
}
