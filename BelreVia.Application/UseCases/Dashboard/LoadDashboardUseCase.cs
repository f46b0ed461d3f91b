/*
 * Builds a dashboard snapshot entirely from the local database, with no network calls.
 */
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Sync;

namespace BelreVia.Application.UseCases.Dashboard;

public class LoadDashboardUseCase
{
    private readonly ILocalDatabase _localDatabase;

    public LoadDashboardUseCase(ILocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Seven reads run one after another in a fixed order, each awaited before the next. Their
    /// results go into the snapshot without null checks, so an empty store yields whatever the
    /// database returns for each part.
    /// </summary>
    public async Task<DashboardSnapshot> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var branch = await _localDatabase.GetBranchProfileAsync(cancellationToken);
        var session = await _localDatabase.GetSessionAsync(cancellationToken);
        var categories = await _localDatabase.GetCategoriesAsync(cancellationToken);
        var products = await _localDatabase.GetProductsAsync(cancellationToken);
        var comboGroups = await _localDatabase.GetComboGroupsAsync(cancellationToken);
        var paymentMethods = await _localDatabase.GetPaymentMethodsAsync(cancellationToken);
        var pendingQueueCount = await _localDatabase.GetPendingQueueCountAsync(cancellationToken);

        return new DashboardSnapshot(
            branch,
            session,
            categories,
            products,
            comboGroups,
            paymentMethods,
            pendingQueueCount);
    }
}
