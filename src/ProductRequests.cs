/*
 * Checks entered product values and turns them into portal create or update requests, throwing
 * InvalidOperationException with a user-facing message at the first broken rule. ReadSize and
 * ExportPreview read from the open artwork through the script bridge, giving the rounded size in
 * millimetres and a rendered selection image.
 */
using Corel2BrisaRa.Addin;
using System;
using System.Collections.Generic;

namespace Illustrator2BrisaRa.App
{
    internal static class ProductRequests
    {
        internal static BrisaRaProductCreateRequest BuildCreate(Guid customerId, string name, string code, BrisaRaLookupItem group, BrisaRaLookupItem brand, BrisaRaLookupItem unit, BrisaRaLookupItem tax, BrisaRaLookupItem template, decimal widthMm, decimal heightMm, decimal manualPrice, decimal purchasePrice, string description, string imageUrl, bool ecommerce, List<BrisaRaAttributeSelection> attributes = null, string referenceCurrency = null, decimal? referencePrice = null)
        {
            // Checks stop at the first failure, so the message names the first missing field;
            // group and brand are optional and go out as Guid.Empty.
            if (customerId == Guid.Empty) throw new InvalidOperationException("Önce BrisaRa sekmesinde müşteri seçin.");
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Ürün adı boş olamaz.");
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Ürün kodu boş olamaz.");
            if (unit == null || unit.Id == Guid.Empty) throw new InvalidOperationException("Birim seçin (tasarım fiyatlandırması için 'Adet').");
            if (tax == null || tax.Id == Guid.Empty) throw new InvalidOperationException("KDV oranı seçin.");
            // A chosen template makes the product customisable: AutoPrice is set, SalesRate is
            // sent as 0, manualPrice goes unchecked and both sizes must be positive; otherwise
            // only the price is checked.
            var custom = template != null && template.Id != Guid.Empty;
            if (!custom && manualPrice < 0) throw new InvalidOperationException("Satış fiyatı negatif olamaz.");
            if (custom && (widthMm <= 0 || heightMm <= 0)) throw new InvalidOperationException("Özelleştirilebilir üründe en ve boy sıfırdan büyük olmalı.");
            // Name and code are trimmed, and a null description or attribute list becomes empty.
            return new BrisaRaProductCreateRequest
            {
                CustomerId = customerId, ProductName = name.Trim(), ProductCode = code.Trim(),
                GroupId = group == null ? Guid.Empty : group.Id, BrandId = brand == null ? Guid.Empty : brand.Id,
                UnitId = unit.Id, TaxId = tax.Id, TemplateProductId = custom ? template.Id : Guid.Empty,
                AutoPrice = custom, WidthMm = widthMm, HeightMm = heightMm, SalesRate = custom ? 0m : manualPrice,
                PurchaseRate = purchasePrice, Description = description ?? string.Empty, ImageUrl = imageUrl,
                IsEcommerce = ecommerce, Attributes = attributes ?? new List<BrisaRaAttributeSelection>(),
                ReferenceCurrencyCode = referenceCurrency, BaseSalesPriceInRefCurrency = referencePrice
            };
        }
        internal static BrisaRaProductUpdateRequest BuildUpdate(string name, string code, decimal price, string description, string imageUrl, string currency, decimal? refPrice)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Ürün adı boş olamaz.");
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Ürün kodu boş olamaz.");
            // Unlike create, a zero price is accepted here and only negatives are rejected.
            if (price < 0) throw new InvalidOperationException("Fiyat negatif olamaz.");
            return new BrisaRaProductUpdateRequest { ProductName = name.Trim(), ProductCode = code.Trim(), SalesRate = price, Description = description ?? string.Empty, ImageUrl = imageUrl, ReferenceCurrencyCode = currency, BaseSalesPriceInRefCurrency = refPrice };
        }
        /// <summary>
        /// Each dimension from the labelSource result is rounded through RoundMm.
        /// </summary>
        internal static void ReadSize(IllustratorBridge ai, out decimal widthMm, out decimal heightMm) { var size = ai.Call("labelSource()"); widthMm = DesignProductDefaults.RoundMm((double)CalculatorKeys.Number(size, "widthMm")); heightMm = DesignProductDefaults.RoundMm((double)CalculatorKeys.Number(size, "heightMm")); }
        /// <summary>
        /// Passes a new temporary PNG path with forward slashes and returns the result's file field
        /// as text.
        /// </summary>
        internal static string ExportPreview(IllustratorBridge ai) { return Convert.ToString(ai.Call("rasterizeSelection(2,6," + IllustratorBridge.JsString(ContourRunner.TempPng().Replace('\\', '/')) + ")")["file"]); }
    }
}
