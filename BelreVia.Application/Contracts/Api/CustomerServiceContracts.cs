/*
 * Immutable records carry customer-service API payloads: a context view of one customer with their
 * call-center orders, POS orders and complaints, plus list, detail and create shapes for
 * complaints.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Open and recently closed complaints use the same summary type but are returned as separate
/// lists.
/// </summary>
public record CustomerServiceContextResponse(
    CustomerServiceCustomerDto Customer,
    IReadOnlyList<BranchCallCenterOrderSummaryDto> CallCenterOrders,
    IReadOnlyList<CustomerPosOrderSummaryDto> PosOrders,
    IReadOnlyList<ComplaintSummaryDto> OpenComplaints,
    IReadOnlyList<ComplaintSummaryDto> RecentClosedComplaints);

public record ComplaintsResponse(
    IReadOnlyList<ComplaintSummaryDto> Complaints);

public record ComplaintDetailResponse(
    ComplaintDetailDto Complaint);

/// <summary>
/// Order links, assignee and operator default to empty strings, and affected-line lists default to
/// null, so callers can omit them.
/// </summary>
public record ComplaintCreateRequest(
    string PartnerId,
    string SelectedPhoneId,
    string BranchId,
    string CategoryId,
    string Priority,
    string Description,
    string InternalNotes,
    string CallCenterOrderId = "",
    string PosOrderId = "",
    string AssignedUserId = "",
    IReadOnlyList<string>? AffectedCallCenterLineIds = null,
    IReadOnlyList<string>? AffectedPosOrderLineIds = null,
    bool ConfirmDuplicate = false,
    string OperatorUsername = "");
