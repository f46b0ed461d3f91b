/*
 * One cart line as a flat record: product and category, quantity and unit price, discount, tax
 * rate and amounts, the tax-inclusive flag, and the combo selections used when the line is a combo
 * parent.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.Models;

/// <summary>
/// One cart line as stored in a local draft's lines_json.
/// </summary>
public class LocalOrderDraftLine
{
    public string LineId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string ModifierSummary { get; set; } = string.Empty;
    public string? LineNote { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRatePercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal SubtotalExcl { get; set; }
    public decimal SubtotalIncl { get; set; }
    /// <summary>
    /// Tax ids and names are each held as a single string rather than a list, so several taxes
    /// share one value.
    /// </summary>
    public string TaxIds { get; set; } = string.Empty;
    public string TaxNames { get; set; } = string.Empty;
    public bool PriceIncludesTax { get; set; }
    public bool IsComboParent { get; set; }
    public List<ComboOrderSelection> ComboSelections { get; set; } = new();
    public decimal LineTotal { get; set; }
}
