namespace BelreVia.Desktop.Models;

/// <summary>
/// One row of the drafts list; only Active drafts can be cancelled.
/// </summary>
public class LocalOrderDraftListItem
{
    public string DraftId { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public string OrderTypeName { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string? VoidReason { get; set; }
    public decimal Total { get; set; }
    public int LineCount { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public bool CanCancel => State == "Active";
}
