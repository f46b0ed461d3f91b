/*
 * Defines two immutable positional records that carry a complaint summary and a complaint event,
 * with every field, including identifiers, names and timestamps, held as a string.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Only the last two parameters have defaults, so a caller that leaves them out gets "none" and
/// "not_required".
/// </summary>
public record ComplaintSummaryDto(
    string Id,
    string Name,
    string State,
    string Priority,
    string CustomerId,
    string CustomerName,
    string CustomerPhone,
    string BranchId,
    string BranchName,
    string CategoryId,
    string CategoryName,
    string AssignedUserId,
    string AssignedUserName,
    string CallCenterOrderId,
    string CallCenterOrderName,
    string PosOrderId,
    string PosOrderName,
    string CreatedAt,
    string ResolvedAt,
    string ClosedAt,
    string ResolutionActionRequirement = "none",
    string ResolutionActionStatus = "not_required");

public record ComplaintEventDto(
    string Id,
    string EventType,
    string EventAt,
    string UserId,
    string UserName,
    string FromState,
    string ToState,
    string Note);
