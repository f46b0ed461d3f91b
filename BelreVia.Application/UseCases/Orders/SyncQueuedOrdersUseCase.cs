/*
 * Pushes locally queued orders to the server one at a time and records each outcome in the local
 * database. Three public entry points lead into one private method: all pending orders, only those
 * due at the current UTC time, or one pending order picked by id. Each order is first claimed with
 * an in-progress mark so that an overlapping run skips it, then pushed with the stored session's
 * access token. Acceptance marks it synced, and a rejection or any exception marks it failed.
 * Messages and per-order outcomes are collected and returned with counts.
 */
using Microsoft.Extensions.Options;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Application.UseCases.Orders;

public class SyncQueuedOrdersUseCase
{
    private readonly ILocalDatabase _localDatabase;
    private readonly IOrdersApiClient _ordersApiClient;
    private readonly DeviceOptions _deviceOptions;

    public SyncQueuedOrdersUseCase(
        ILocalDatabase localDatabase,
        IOrdersApiClient ordersApiClient,
        IOptions<DeviceOptions> deviceOptions)
    {
        _localDatabase = localDatabase;
        _ordersApiClient = ordersApiClient;
        _deviceOptions = deviceOptions.Value;
    }

    public async Task<SyncQueuedOrdersResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // Passing null means there is no id filter, so every pending order is attempted.
        return await ExecuteAsync(null, cancellationToken);
    }

    public async Task<SyncQueuedOrdersResult> ExecuteDueAsync(CancellationToken cancellationToken = default)
    {
        // Due-only mode selects orders due as of the current UTC time, with no id filter.
        return await ExecuteAsync(null, true, cancellationToken);
    }

    public async Task<SyncQueuedOrdersResult> ExecuteAsync(Guid? localOrderId, CancellationToken cancellationToken = default)
    {
        return await ExecuteAsync(localOrderId, false, cancellationToken);
    }

    private async Task<SyncQueuedOrdersResult> ExecuteAsync(Guid? localOrderId, bool dueOnly, CancellationToken cancellationToken = default)
    {
        var session = await _localDatabase.GetSessionAsync(cancellationToken);

        if (session is null)
        {
            // Without a stored session nothing is attempted. All counts are zero and only the
            // message is returned.
            return new SyncQueuedOrdersResult(0, 0, 0, new List<string> { "No active session found." });
        }

        var pendingOrders = dueOnly
            ? await _localDatabase.GetDueSyncOrdersAsync(DateTime.UtcNow, cancellationToken)
            : await _localDatabase.GetPendingOrdersAsync(cancellationToken);

        // The id filter is applied after the source list is chosen. For a public single-order call
        // that list is always the pending list, so an id that is not pending gives the empty-queue
        // message.
        if (localOrderId.HasValue)
        {
            pendingOrders = pendingOrders
                .Where(x => x.Id == localOrderId.Value)
                .ToList();
        }

        if (pendingOrders.Count == 0)
        {
            var emptyMessage = localOrderId.HasValue
                ? $"No pending order found for external UUID {localOrderId.Value}."
                : "No pending orders in queue.";

            return new SyncQueuedOrdersResult(0, 0, 0, new List<string> { emptyMessage });
        }

        var messages = new List<string>();
        var outcomes = new List<SyncQueuedOrderOutcome>();
        var succeeded = 0;
        var failed = 0;

        foreach (var order in pendingOrders)
        {
            // Each order gets its own timestamp, so its claim records the time of that attempt.
            var attemptAtUtc = DateTime.UtcNow;

            try
            {
                // If another run already holds the claim, the order is skipped. It adds to neither
                // succeeded nor failed but still counts in the total.
                var acquired = await _localDatabase.TryMarkOrderSyncInProgressAsync(order.Id, attemptAtUtc, cancellationToken);
                if (!acquired)
                {
                    messages.Add($"{order.LocalOrderNumber} skipped because it is already being synced.");
                    continue;
                }

                var response = await _ordersApiClient.PushOrderAsync(new PushOrderRequest(
                    _deviceOptions.Code,
                    _deviceOptions.WorkstationName,
                    order), session.AccessToken, cancellationToken);

                if (response.Accepted)
                {
                    // The order is marked synced with the server's order id only on acceptance.
                    await _localDatabase.MarkOrderAsSyncedAsync(order.Id, response.RemoteOrderId, "Synced", cancellationToken);

                    messages.Add(
                        $"{order.LocalOrderNumber} pushed as {response.RemoteOrderName}; " +
                        $"payment={order.PaymentStatus}; paymentLines={order.PaymentLines.Count}; " +
                        $"total={order.TotalAmount:0.00}; received={order.AmountReceived:0.00}; change={order.ChangeAmount:0.00}; " +
                        $"approval={order.ManagerApprovalStatus}; Odoo syncState={response.SyncState}; message={response.Message}");

                    outcomes.Add(new SyncQueuedOrderOutcome(
                        order.Id,
                        order.LocalOrderNumber,
                        true,
                        "Synced",
                        response.Message));

                    succeeded++;
                }
                else
                {
                    // A server rejection records the server's message as the failure reason. It is
                    // reported with the same order details as a success.
                    await _localDatabase.MarkOrderSyncFailedAsync(order.Id, response.Message, cancellationToken);

                    messages.Add(
                        $"{order.LocalOrderNumber} rejected; " +
                        $"payment={order.PaymentStatus}; paymentLines={order.PaymentLines.Count}; " +
                        $"total={order.TotalAmount:0.00}; received={order.AmountReceived:0.00}; change={order.ChangeAmount:0.00}; " +
                        $"approval={order.ManagerApprovalStatus}; Odoo syncState={response.SyncState}; message={response.Message}");

                    outcomes.Add(new SyncQueuedOrderOutcome(
                        order.Id,
                        order.LocalOrderNumber,
                        false,
                        "SyncFailed",
                        response.Message));

                    failed++;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the claim, the push or the synced mark all land here, and each
                // marks the order failed with the exception message. The loop then moves on to the
                // next order.
                await _localDatabase.MarkOrderSyncFailedAsync(order.Id, ex.Message, cancellationToken);

                messages.Add($"{order.LocalOrderNumber} failed: {ex.Message}");

                outcomes.Add(new SyncQueuedOrderOutcome(
                    order.Id,
                    order.LocalOrderNumber,
                    false,
                    "SyncFailed",
                    ex.Message));

                failed++;
            }
        }

        // Total is the number of orders selected, not succeeded plus failed. For example, 3
        // selected with 1 skipped, 1 synced and 1 failed returns 3, 1, 1.
        return new SyncQueuedOrdersResult(
            pendingOrders.Count,
            succeeded,
            failed,
            messages,
            outcomes);
    }
}
