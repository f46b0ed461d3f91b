/*
 * Defines the local store the application persists to and reads from: the user session, the
 * bootstrap payload with the branch profile and catalog lists it feeds, order-number reservation,
 * and local orders with their sync state. Every member is asynchronous and takes an optional
 * cancellation token. The sync members are keyed by the local order's Guid and record in-progress,
 * synced or failed outcomes.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Persistence;

public interface ILocalDatabase
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SaveSessionAsync(UserSession session, CancellationToken cancellationToken = default);
    /// <summary>
    /// The return type is nullable, so callers must handle a null session.
    /// </summary>
    Task<UserSession?> GetSessionAsync(CancellationToken cancellationToken = default);
    Task SaveBootstrapAsync(BootstrapPayload payload, CancellationToken cancellationToken = default);
    Task<BranchProfile?> GetBranchProfileAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// One call returns both the order number and its integer sequence as a named tuple.
    /// </summary>
    Task<(string OrderNumber, int Sequence)> ReserveNextOrderNumberAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Category>> GetCategoriesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Product>> GetProductsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ComboGroup>> GetComboGroupsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default);
    Task<int> GetPendingQueueCountAsync(CancellationToken cancellationToken = default);
    Task<int> GetUnsafeLocalOrderCountAsync(CancellationToken cancellationToken = default);
    Task<UnsafeLocalOrderSummary> GetUnsafeLocalOrderSummaryAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalOrder>> GetUnsafeLocalOrdersAsync(CancellationToken cancellationToken = default);
    Task ClearUnsafeLocalOrdersAsync(CancellationToken cancellationToken = default);
    Task<LocalOrder> CreateLocalOrderAsync(LocalOrder order, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalOrder>> GetPendingOrdersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The current time comes from the caller as a UTC DateTime argument.
    /// </summary>
    Task<IReadOnlyList<LocalOrder>> GetDueSyncOrdersAsync(DateTime utcNow, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool result reports whether the order was marked in progress.
    /// </summary>
    Task<bool> TryMarkOrderSyncInProgressAsync(Guid localOrderId, DateTime attemptedAtUtc, CancellationToken cancellationToken = default);
    Task MarkOrderAsSyncedAsync(Guid localOrderId, string remoteOrderId, string syncState, CancellationToken cancellationToken = default);
    Task MarkOrderSyncFailedAsync(Guid localOrderId, string errorMessage, CancellationToken cancellationToken = default);
}
