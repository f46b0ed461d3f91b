/*
 * Stores one line of a local order, tied to its order by LocalOrderId, with the fiscal amounts
 * worked out for it and any combo choices.
 */
namespace BelreVia.Core.Entities;

public class LocalOrderLine
{
    public Guid Id { get; set; }
    public Guid LocalOrderId { get; set; }
    public string ProductExternalId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRatePercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal SubtotalExcl { get; set; }
    public decimal SubtotalIncl { get; set; }
    /// <summary>
    /// TaxIds and TaxNames are each kept as a single string, not as lists.
    /// </summary>
    public string TaxIds { get; set; } = string.Empty;
    public string TaxNames { get; set; } = string.Empty;
    public bool PriceIncludesTax { get; set; }
    public bool IsComboParent { get; set; }
    public List<ComboOrderSelection> ComboSelections { get; set; } = new();
}
