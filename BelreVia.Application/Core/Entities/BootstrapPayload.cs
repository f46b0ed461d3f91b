/*
 * Holds one bootstrap result as a flat object: branch and POS settings, order numbering, the
 * session, stock and closing rules, cashier login options and the catalog lists.
 */
namespace BelreVia.Core.Entities;

/// <summary>
/// The branch setup and catalog written to the local store after a bootstrap.
/// </summary>
public class BootstrapPayload
{
    public string BranchCode { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = string.Empty;
    public string PosConfigCode { get; set; } = string.Empty;
    /// <summary>
    /// The three OrderSequence fields are order numbering settings that are read together: prefix,
    /// padding and next sequence value.
    /// </summary>
    public string OrderSequencePrefix { get; set; } = string.Empty;
    public int OrderSequencePadding { get; set; }
    public int OrderSequenceNext { get; set; }
    public string BusinessDate { get; set; } = string.Empty;
    /// <summary>
    /// The session fields describe the POS session known at bootstrap; SessionOpenedAt may be null.
    /// </summary>
    public int SessionId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public DateTime? SessionOpenedAt { get; set; }
    public string SessionState { get; set; } = string.Empty;
    /// <summary>
    /// The stock fields set whether stock is tracked, from which location, and whether stock is
    /// shown on items or blocks sales when out.
    /// </summary>
    public bool StockControlEnabled { get; set; }
    public int StockLocationId { get; set; }
    public string StockLocationName { get; set; } = string.Empty;
    public bool ShowAvailableStockOnItems { get; set; }
    public bool BlockSaleWhenOutOfStock { get; set; }
    /// <summary>
    /// The closing rules are the closure mode, the tolerated difference and whether a difference
    /// needs manager approval.
    /// </summary>
    public string SessionClosureMode { get; set; } = string.Empty;
    public decimal ClosingDifferenceTolerance { get; set; }
    public bool RequireManagerApprovalForDifference { get; set; }
    public bool EmployeeLoginEnabled { get; set; }
    /// <summary>
    /// The list properties start as empty arrays, so a payload with no list data reads as empty
    /// lists rather than null.
    /// </summary>
    public IReadOnlyList<AllowedCashierEmployee> AllowedEmployees { get; set; } = Array.Empty<AllowedCashierEmployee>();
    public IReadOnlyList<Category> Categories { get; set; } = Array.Empty<Category>();
    public IReadOnlyList<Product> Products { get; set; } = Array.Empty<Product>();
    public IReadOnlyList<ComboGroup> ComboGroups { get; set; } = Array.Empty<ComboGroup>();
    public IReadOnlyList<PaymentMethod> PaymentMethods { get; set; } = Array.Empty<PaymentMethod>();
    public IReadOnlyList<PosTable> Tables { get; set; } = Array.Empty<PosTable>();
}
