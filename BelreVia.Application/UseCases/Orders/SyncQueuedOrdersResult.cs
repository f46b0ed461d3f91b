namespace BelreVia.Application.UseCases.Orders;

/// <summary>
/// Total counts the selected orders; Outcomes holds one entry per order that was pushed or failed.
/// </summary>
public record SyncQueuedOrdersResult(
    int Total,
    int Succeeded,
    int Failed,
    IReadOnlyList<string> Messages,
    IReadOnlyList<SyncQueuedOrderOutcome>? Outcomes = null);

public record SyncQueuedOrderOutcome(
    Guid LocalOrderId,
    string LocalOrderNumber,
    bool Succeeded,
    string SyncState,
    string Message);
