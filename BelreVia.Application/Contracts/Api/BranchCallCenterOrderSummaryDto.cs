/*
 * Carries a flat, init-only summary of one call-center order as seen by a branch: customer and
 * destination, delivery zone and agent, money totals, status strings and any linked POS order.
 */
namespace BelreVia.Application.Contracts.Api
{
    /// <summary>
    /// Timestamps such as AssignedAt and CreatedAt are held as strings, not DateTime. The last
    /// seven parameters have defaults, so a caller can build the record without kitchen print data;
    /// it then reads as status not_required, zero jobs and revision, and empty strings.
    /// </summary>
    public record BranchCallCenterOrderSummaryDto(
        string Id,
        string Name,
        string FulfillmentMode,
        string CustomerName,
        string CustomerPhone,
        string CustomerAddress,
        string TargetBranchCode,
        string TargetBranchName,
        string DeliveryZoneId,
        string DeliveryZoneCode,
        string DeliveryZoneName,
        string DeliveryAgentId,
        string DeliveryAgentCode,
        string DeliveryAgentName,
        string DeliveryAgentPhone,
        string AssignedAt,
        string AssignedBy,
        decimal AmountUntaxed,
        decimal AmountTax,
        decimal DeliveryFee,
        decimal AmountTotal,
        decimal AmountPaid,
        decimal AmountReceived,
        decimal ChangeAmount,
        string PaymentStatus,
        string BranchStatus,
        string State,
        string TransferredAt,
        string CreatedAt,
        string LinkedPosOrderId,
        string LinkedPosOrderName,
        int RevisionNumber,
        string KitchenPrintStatus = "not_required",
        string KitchenPrintStatusLabel = "Not Required",
        int KitchenPrintJobCount = 0,
        int KitchenPrintRevision = 0,
        string KitchenPrintPrintedAt = "",
        string KitchenPrintError = "",
        string ItemSummary = "");
}
