/*
 * Immutable response records: the branch and delivery-zone options a call center can choose from,
 * and the result of a call-center order change.
 */
namespace BelreVia.Application.Contracts.Api;

public record CallCenterOptionsResponse(
    IReadOnlyList<CallCenterBranchDto> Branches,
    IReadOnlyList<CallCenterDeliveryZoneDto> DeliveryZones);

/// <summary>
/// Every parameter has a default, so a caller can name only the fields it sets; the rest stay
/// false, empty strings or 0m.
/// </summary>
public record BranchCallCenterMutationResponse(
    bool Accepted = false,
    string PaymentStatus = "",
    string BranchStatus = "",
    string LinkedPosOrderId = "",
    string LinkedPosOrderName = "",
    string Message = "",
    bool Ok = false,
    string CallCenterOrderId = "",
    decimal AmountPaid = 0m,
    decimal AmountReceived = 0m,
    decimal ChangeAmount = 0m,
    string DeliveryAgentId = "",
    string DeliveryAgentName = "",
    string DeliveryAgentPhone = "");
