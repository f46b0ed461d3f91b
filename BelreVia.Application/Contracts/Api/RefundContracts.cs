namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Quantities are per order line; RefundableAmount is what is left to refund on the line.
/// </summary>
public record RefundableOrderLineDto(
    string OrderLineId,
    string ProductName,
    decimal SoldQty,
    decimal RefundedQty,
    decimal RefundableQty,
    decimal RefundableAmount);

public record RefundLineRequest(string OrderLineId, decimal Qty);

public record ExecuteRefundRequest(
    string IdempotencyKey,
    string OrderId,
    string PaymentMethodId,
    string Reason,
    string ManagerApprovalToken,
    IReadOnlyList<RefundLineRequest> Lines);

/// <summary>
/// The original-order, refund-order, amount and method fields are optional and default to empty
/// or zero.
/// </summary>
public record ExecuteRefundResponse(
    bool Success,
    bool Offline,
    string OrderId,
    string OrderNumber,
    decimal RefundTotal,
    string Message,
    string Receipt,
    string Warnings,
    string Error,
    string Code,
    bool OrganizationWide,
    string OriginalOrderName = "",
    string RefundOrderName = "",
    decimal RefundAmount = 0m,
    string PaymentMethodName = "");
