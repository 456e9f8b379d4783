/*
 * A saved Hesap formula, one element of calculator-functions.json (written and read with
 * JavaScriptSerializer; the sibling add-in's file has the same shape, unknown keys are ignored).
 */
namespace Corel2BrisaRa.Addin;

internal sealed class CalculatorFunctionDefinition
{
    /// <summary>Guid "N" text.</summary>
    public string Id { get; set; }
    /// <summary>Shown in the list (DisplayMemberPath "Name"); unique without regard to case.</summary>
    public string Name { get; set; }
    public string Formula { get; set; }
    public string CurrencyCode { get; set; }
}
