/*
 * Carries a POS order in progress as flat properties: order identity and type, delivery and
 * customer details, table and captain assignment, money totals, payment and manager-approval
 * fields, lifecycle state, and two lists of cart lines. Every non-nullable string and every list
 * starts empty, so a fresh draft has no null text or collections, and optional details use
 * nullable strings instead.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.Models;

/// <summary>
/// An order being built on the POS screen, kept in the local drafts database (one row of
/// local_order_drafts). State and payment status are plain strings.
/// </summary>
public class LocalOrderDraft
{
    public string DraftId { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public int SequenceNumber { get; set; }
    public string OrderTypeCode { get; set; } = string.Empty;
    public string OrderTypeName { get; set; } = string.Empty;
    public string SourceModeCode { get; set; } = string.Empty;
    public string SourceModeName { get; set; } = string.Empty;
    public string DeliveryProviderCode { get; set; } = string.Empty;
    public string DeliveryProviderName { get; set; } = string.Empty;
    public string? ExternalDeliveryTaskId { get; set; }
    public string? ExternalDeliveryStatus { get; set; }
    public string? DeliveryInstructions { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerAddress { get; set; }
    public string? PartnerExternalId { get; set; }
    public string? TableId { get; set; }
    public string? LastNotifiedTableId { get; set; }
    public string? LastNotifiedTableNumber { get; set; }
    public string? PendingTableChangeFromId { get; set; }
    public string? PendingTableChangeFromNumber { get; set; }
    public string? TableNumber { get; set; }
    public string? FloorId { get; set; }
    public string? FloorName { get; set; }
    public string? CaptainId { get; set; }
    public string? CaptainName { get; set; }
    public string? CustomerNote { get; set; }
    public string OrderContextHint { get; set; } = string.Empty;
    public string? OrderNote { get; set; }
    public string SyncReason { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxRatePercent { get; set; }
    public decimal Taxes { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal DineInServiceFee { get; set; }
    public decimal Total { get; set; }
    public string PaymentState { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentMethodCode { get; set; } = string.Empty;
    public decimal AmountPaid { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeAmount { get; set; }
    /// <summary>
    /// The class does not tie these lines to PaymentMethodCode or to the AmountPaid, AmountReceived
    /// and ChangeAmount totals, so whoever fills the draft must keep them in step.
    /// </summary>
    public List<LocalOrderPaymentLine> PaymentLines { get; set; } = new();
    public bool RequiresManagerApproval { get; set; }
    public string ManagerApprovalStatus { get; set; } = string.Empty;
    public string? ManagerId { get; set; }
    public string? ManagerName { get; set; }
    public string? ApprovalToken { get; set; }
    public string? ApprovedBy { get; set; }
    /// <summary>
    /// This is nullable so that a draft with no approval carries no approval time rather than a
    /// placeholder value.
    /// </summary>
    public DateTime? ApprovedAtUtc { get; set; }
    public string? ApprovalReason { get; set; }
    public string State { get; set; } = string.Empty;
    public string? VoidReason { get; set; }
    public DateTime? PreparationVoidNotifiedAtUtc { get; set; }
    /// <summary>
    /// The default is the construction time, so a draft built without an explicit value reports
    /// when the object was created. UpdatedAtUtc has no default and stays DateTime.MinValue until
    /// it is assigned.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; }
    public List<LocalOrderDraftLine> Lines { get; set; } = new();
    /// <summary>
    /// This is a second list of the same line type, kept apart from Lines. Both start empty, and
    /// this class neither fills nor compares them.
    /// </summary>
    public List<LocalOrderDraftLine> PreparationPrintedLines { get; set; } = new();
}
