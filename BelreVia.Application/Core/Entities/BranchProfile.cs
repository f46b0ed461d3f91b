namespace BelreVia.Core.Entities;

/// <summary>
/// The stored branch setup as read back from the local store.
/// </summary>
public class BranchProfile
{
    public string BranchCode { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string PosConfigCode { get; set; } = string.Empty;
    public string BusinessDate { get; set; } = string.Empty;
    public int SessionId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public bool ShowAvailableStockOnItems { get; set; }
    public bool BlockSaleWhenOutOfStock { get; set; }
}
