/*
 * Defines immutable record shapes that carry complaint data through the API layer: Id/Name option
 * pairs for lookups, list rows, a full detail view, affected order lines, and an input that picks
 * an order line and quantity. Most outgoing values, including dates, quantities and subtotals, are
 * carried as strings. The line input and RemainingRefundableAmount use numeric types instead.
 * Positional records fix the argument order, so callers must pass values in the order each
 * declaration lists them.
 */
using System.Collections.Generic;

namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Id and Name pair used for every lookup list in ComplaintLookupsDto.
/// </summary>
public record ComplaintOptionDto(string Id, string Name);

/// <summary>
/// One row of a complaint list, with each field already a string, so CreatedAt is not parsed here.
/// </summary>
public record ComplaintListItemDto(
    string Id,
    string Name,
    string State,
    string Priority,
    string CustomerId,
    string CustomerName,
    string BranchName,
    string CategoryName,
    string AssignedUserName,
    string CreatedAt);

/// <summary>
/// Seven option lists, one per selectable reference, all sharing the same Id/Name shape.
/// </summary>
public record ComplaintLookupsDto(
    IReadOnlyList<ComplaintOptionDto> Customers,
    IReadOnlyList<ComplaintOptionDto> Branches,
    IReadOnlyList<ComplaintOptionDto> Categories,
    IReadOnlyList<ComplaintOptionDto> Users,
    IReadOnlyList<ComplaintOptionDto> CallCenterOrders,
    IReadOnlyList<ComplaintOptionDto> PosOrders,
    IReadOnlyList<ComplaintOptionDto> ResolutionTypes);

/// <summary>
/// Quantity and Subtotal are strings here, unlike ComplaintLineInput, which takes a decimal
/// quantity.
/// </summary>
public record ComplaintAffectedLineDto(
    string OrderLineId,
    string ProductId,
    string ProductName,
    string Quantity,
    string Subtotal);

/// <summary>
/// Every parameter after Events has a default, so a caller may omit it. ResolutionChoices defaults
/// to null rather than an empty list, so readers of that property must allow for null.
/// </summary>
public record ComplaintDetailDto(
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
    string ReceivingOperatorId,
    string ReceivingOperatorName,
    string Description,
    string InternalNotes,
    string ResolutionTypeId,
    string ResolutionTypeName,
    string ResolutionNote,
    string ResolutionReference,
    string LastReopenReason,
    string AssignedAt,
    string StartedAt,
    string ReopenedAt,
    IReadOnlyList<ComplaintAffectedLineDto> AffectedCallCenterLines,
    IReadOnlyList<ComplaintAffectedLineDto> AffectedPosOrderLines,
    IReadOnlyList<ComplaintEventDto> Events,
    string ResolutionActionRequirement = "none",
    string ResolutionActionStatus = "not_required",
    string ResolutionRefundOrderId = "",
    string ResolutionRefundOrderName = "",
    string ResolutionFollowupPosOrderId = "",
    string ResolutionFollowupPosOrderName = "",
    string ResolutionFollowupCallCenterOrderId = "",
    string ResolutionFollowupCallCenterOrderName = "",
    IReadOnlyList<ComplaintResolutionChoiceDto> ResolutionChoices = null,
    string OriginOrderState = "",
    decimal RemainingRefundableAmount = 0m);

/// <summary>
/// The order line is identified by an int here, whereas the outgoing DTOs expose OrderLineId as a
/// string.
/// </summary>
public record ComplaintLineInput(int OrderLineId, decimal Quantity);
