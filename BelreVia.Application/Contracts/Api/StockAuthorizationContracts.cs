/*
 * Defines the stock authorization exchange. The policy says whether checks apply and which
 * thresholds hold, a request asks for quantities per product for one external order, and the
 * response approves or rejects it with a reservation token and per-line results.
 */
namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// ProductThresholds maps product external ids to their own threshold; other products use
/// DefaultThreshold.
/// </summary>
public record StockAuthorizationPolicyResponse(
    bool Enabled,
    decimal DefaultThreshold,
    int ReservationTtlSeconds,
    IReadOnlyDictionary<string, decimal>? ProductThresholds);

public record StockAuthorizationRequest(
    string ExternalOrderId,
    IReadOnlyList<StockAuthorizationLineRequest> Lines);

public record StockAuthorizationLineRequest(
    string ProductExternalId,
    decimal Quantity);

/// <summary>
/// Approved covers the whole request, while each line result carries its own Approved flag.
/// </summary>
public record StockAuthorizationResponse(
    bool Approved,
    string ReservationToken,
    DateTime? ExpiresAtUtc,
    string Message,
    IReadOnlyList<StockAuthorizationLineResult> Lines);

public record StockAuthorizationLineResult(
    string ProductExternalId,
    string ProductName,
    decimal RequestedQuantity,
    decimal OnHandQuantity,
    decimal ReservedQuantity,
    decimal AvailableQuantity,
    decimal RemainingQuantity,
    bool Approved);
