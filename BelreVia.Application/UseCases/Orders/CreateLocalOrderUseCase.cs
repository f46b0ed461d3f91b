/*
 * Hands a local order straight to the local database and returns the order it gives back, with no
 * validation or syncing here.
 */
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Core.Entities;

namespace BelreVia.Application.UseCases.Orders;

public class CreateLocalOrderUseCase
{
    private readonly ILocalDatabase _localDatabase;

    public CreateLocalOrderUseCase(ILocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public Task<LocalOrder> ExecuteAsync(LocalOrder order, CancellationToken cancellationToken = default)
    {
        return _localDatabase.CreateLocalOrderAsync(order, cancellationToken);
    }
}
