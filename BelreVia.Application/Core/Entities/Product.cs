/*
 * Holds one catalog product with its price and tax data, its stock settings, its void rules and
 * its combo links.
 */
namespace BelreVia.Core.Entities;

/// <summary>
/// A catalog product; CategoryExternalId refers to a Category's ExternalId.
/// </summary>
public class Product
{
    public string Id { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string CategoryExternalId { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public bool IsAvailable { get; set; } = true;
    public string? ImageUrl { get; set; }
    public decimal TaxRatePercent { get; set; }
    public string TaxIds { get; set; } = string.Empty;
    public string TaxNames { get; set; } = string.Empty;
    public bool PriceIncludesTax { get; set; }
    /// <summary>
    /// The stock fields are held per product, alongside the branch-wide stock flags of the
    /// bootstrap payload.
    /// </summary>
    public decimal AvailableStockQty { get; set; }
    public bool StockControlEnabled { get; set; }
    public int StockLocationId { get; set; }
    public string StockLocationName { get; set; } = string.Empty;
    /// <summary>
    /// The void rules are the policy, where it came from, whether a reason or a manager is needed
    /// to restock, and a grace period in minutes.
    /// </summary>
    public string StockVoidPolicy { get; set; } = string.Empty;
    public string StockVoidPolicySource { get; set; } = string.Empty;
    public bool RequireVoidReason { get; set; }
    public bool RequireManagerForVoidRestock { get; set; }
    public int StockVoidRestockGraceMinutes { get; set; }
    public bool IsComboParent { get; set; }
    /// <summary>
    /// ComboGroupExternalIds is a single string, not a list of ids.
    /// </summary>
    public string ComboGroupExternalIds { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
