using System.Collections.Generic;

namespace BelreVia.Application.Contracts.Api;

/// <summary>Worker-facing order record served by the branch API.</summary>
/// <param name="Id">Stable API identifier for the call-center order workflow row.</param>
/// <param name="Name">Operational order number or display name for the order.</param>
/// <param name="FulfillmentMode">Requested fulfillment mode such as pickup or delivery.</param>
/// <param name="CustomerName">Customer name captured for the order.</param>
/// <param name="CustomerPhone">Customer phone number captured for the order contact workflow.</param>
/// <param name="CustomerAddress">Customer address or dispatch location captured for the order.</param>
/// <param name="TargetBranchCode">Target branch code computed by the delivery zone workflow.</param>
/// <param name="TargetBranchName">Target branch name computed by the delivery zone workflow.</param>
/// <param name="DeliveryZoneId">Delivery zone identifier copied from the trigger zone.</param>
/// <param name="DeliveryZoneCode">Delivery zone code copied from the trigger zone.</param>
/// <param name="DeliveryZoneName">Delivery zone display name copied from the trigger zone.</param>
/// <param name="DeliveryAgentId">Selected delivery employee identifier, when the branch has assigned one.</param>
/// <param name="DeliveryAgentCode">Selected delivery employee code, when available.</param>
/// <param name="DeliveryAgentName">Selected delivery employee display name, when available.</param>
/// <param name="DeliveryAgentPhone">Selected delivery employee phone number, when available.</param>
/// <param name="AssignedAt">Timestamp for the latest delivery employee assignment.</param>
/// <param name="AssignedBy">Principal identifier for the latest delivery employee assignment.</param>
/// <param name="AmountUntaxed">Order subtotal before tax.</param>
/// <param name="AmountTax">Order tax amount.</param>
/// <param name="DeliveryFee">Delivery fee copied from the delivery zone.</param>
/// <param name="AmountTotal">Order total including fees and taxes.</param>
/// <param name="AmountPaid">Amount already settled on the order.</param>
/// <param name="AmountReceived">Cash or payment amount received from the caller.</param>
/// <param name="ChangeAmount">Cash change returned to the caller.</param>
/// <param name="PaymentStatus">Payment or invoice status for the call-center order.</param>
/// <param name="BranchStatus">Assigned branch workflow status.</param>
/// <param name="State">Normalized lifecycle state for the branch-visible workflow.</param>
/// <param name="TransferredAt">Timestamp when the order was transferred to branch operations.</param>
/// <param name="CreatedAt">Timestamp when the order was created upstream.</param>
/// <param name="LinkedPosOrderId">POS fulfillment order identifier linked after branch transfer.</param>
/// <param name="LinkedPosOrderName">POS fulfillment order name linked after branch transfer.</param>
/// <param name="RevisionNumber">Workflow revision used for polling and dashboard refresh correlation.</param>
/// <param name="PartnerId">Legacy customer identifier when an existing partner is linked.</param>
/// <param name="SelectedPhoneId">Selected customer phone contact identifier.</param>
/// <param name="SelectedAddressId">Selected customer address identifier.</param>
/// <param name="Note">Call-center order note visible to branch operations.</param>
/// <param name="PaidAt">Timestamp when the order transitioned into paid state.</param>
/// <param name="PickedUpAt">Timestamp when the order transitioned into picked-up state.</param>
/// <param name="ShippedAt">Timestamp when the order transitioned into shipped state.</param>
/// <param name="DeliveredAt">Timestamp when the order transitioned into delivered state.</param>
/// <param name="ShippedBy">Principal identifier for the latest shipping transition.</param>
/// <param name="DeliveredBy">Principal identifier for the latest delivery handoff transition.</param>
/// <param name="Lines">Call-center order lines transferred for branch preparation.</param>
public record BranchCallCenterOrderDto(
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
    string PartnerId,
    string SelectedPhoneId,
    string SelectedAddressId,
    string Note,
    string PaidAt,
    string PickedUpAt,
    string ShippedAt,
    string DeliveredAt,
    string ShippedBy,
    string DeliveredBy,
    IReadOnlyList<BranchCallCenterOrderLineDto> Lines,
    string KitchenPrintStatus = "not_required",
    string KitchenPrintStatusLabel = "Not Required",
    int KitchenPrintJobCount = 0,
    int KitchenPrintRevision = 0,
    string KitchenPrintPrintedAt = "",
    string KitchenPrintError = "");
