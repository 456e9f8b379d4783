/*
 * Holds one document line's link to a company, customer and product, with the line's kind, voucher
 * number, position and text.
 */
using System;

namespace Illustrator2BrisaRa.App;

internal sealed class AiDocumentLink
{
    public Guid CompanyId { get; set; }
    public Guid CustomerId { get; set; }
    public Guid ProductId { get; set; }
    public string CustomerName { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string DocumentKind { get; set; }
    /// <summary>
    /// Nullable, unlike the other ids, which default to Guid.Empty when unset.
    /// </summary>
    public Guid? DocumentId { get; set; }
    public string LineId { get; set; }
    public string VoucherNo { get; set; }
    public int LineNo { get; set; }
    public string LineText { get; set; }
}
