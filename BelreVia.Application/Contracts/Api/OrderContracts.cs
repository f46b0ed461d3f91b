/*
 * Immutable records carry a local order pushed from a device, the push result, and a list of
 * refundable orders with their lines.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Api;

public record PushOrderRequest(string DeviceCode, string WorkstationName, LocalOrder Order);
public record PushOrderResponse(bool Accepted, string RemoteOrderId, string RemoteOrderName, string SyncState, string Message);

/// <summary>
/// SessionId, PosConfigId and WorkstationId default to zero when a caller omits them.
/// </summary>
public record RefundableOrdersResponse(
    IReadOnlyList<RefundableOrderDto> Orders,
    int SessionId = 0,
    int PosConfigId = 0,
    int WorkstationId = 0);

/// <summary>
/// RefundableAmount is kept apart from AmountTotal.
/// </summary>
public record RefundableOrderDto(
    string Id,
    string Name,
    string? PosReference,
    string LocalOrderNumber,
    string? DateOrder,
    string CustomerName,
    decimal AmountTotal,
    decimal RefundableAmount,
    string State,
    IReadOnlyList<RefundableOrderLineDto> Lines);
