/*
 * Holds a whole local sale in one object. It records who sold it and where, the session and
 * business date, the fulfilment, customer or table details, the payment and manager approval, the
 * amounts, the sync state and its lines.
 */
namespace BelreVia.Core.Entities;

/// <summary>
/// A sale queued on the device until it is pushed to the back office.
/// </summary>
public class LocalOrder
{
    public Guid Id { get; set; }
    public string LocalOrderNumber { get; set; } = string.Empty;
    public string BranchCode { get; set; } = string.Empty;
    public string CashierUsername { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    /// <summary>
    /// The cashier, shift and workstation fields identify who rang up the sale and on which
    /// station.
    /// </summary>
    public int CashierShiftId { get; set; }
    public string WorkstationId { get; set; } = string.Empty;
    public string BusinessDate { get; set; } = string.Empty;
    public int SessionId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public DateTime? SessionOpenedAt { get; set; }
    /// <summary>
    /// FulfillmentMode and SourceMode are free strings; all customer and partner fields default to
    /// empty strings.
    /// </summary>
    public string FulfillmentMode { get; set; } = string.Empty;
    public string SourceMode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string PartnerExternalId { get; set; } = string.Empty;
    /// <summary>
    /// The table, floor and captain are each kept as an id and name pair.
    /// </summary>
    public string TableId { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string FloorId { get; set; } = string.Empty;
    public string FloorName { get; set; } = string.Empty;
    public string CaptainId { get; set; } = string.Empty;
    public string CaptainName { get; set; } = string.Empty;
    public string CustomerNote { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string SyncReason { get; set; } = string.Empty;
    public string VoidReason { get; set; } = string.Empty;
    /// <summary>
    /// The payment fields sum up the payment; PaymentLines holds one entry per tender and starts as
    /// an empty list.
    /// </summary>
    public string PaymentState { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentMethodCode { get; set; } = string.Empty;
    public decimal AmountPaid { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeAmount { get; set; }
    public List<LocalOrderPaymentLine> PaymentLines { get; set; } = new();
    /// <summary>
    /// Manager approval fields; ApprovedAtUtc stays null until an approval time is set.
    /// </summary>
    public bool RequiresManagerApproval { get; set; }
    public string ManagerApprovalStatus { get; set; } = string.Empty;
    public string ManagerId { get; set; } = string.Empty;
    public string ManagerName { get; set; } = string.Empty;
    public string ApprovalToken { get; set; } = string.Empty;
    public string ApprovedBy { get; set; } = string.Empty;
    public DateTime? ApprovedAtUtc { get; set; }
    public string ApprovalReason { get; set; } = string.Empty;
    public int SequenceNumber { get; set; }
    /// <summary>
    /// The amount fields are separate stored values, and nothing here computes TotalAmount from the
    /// others.
    /// </summary>
    public decimal SubtotalAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal DineInServiceFee { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string SyncState { get; set; } = string.Empty;
    /// <summary>
    /// Lines starts as an empty list, so an order built without lines can still be iterated.
    /// </summary>
    public List<LocalOrderLine> Lines { get; set; } = new();
}
