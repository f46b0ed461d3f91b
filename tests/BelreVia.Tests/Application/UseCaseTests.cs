/*
 * Drives the application use cases against a real SQLite file. Each test builds a fresh service
 * provider from the infrastructure registration and creates the schema. It then calls login,
 * bootstrap, order creation or order sync as the application would, and reads the results back
 * through ILocalDatabase. StartAsync takes an optional callback that runs after the infrastructure
 * registrations and before the provider is built, so a test can put in its own service, as the
 * failing-push test does with ThrowingOrdersApiClient. Each instance works on its own temporary
 * database file, which Dispose deletes after clearing the connection pools.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Application.UseCases.Bootstrap;
using BelreVia.Application.UseCases.Dashboard;
using BelreVia.Application.UseCases.Login;
using BelreVia.Application.UseCases.Orders;
using BelreVia.Core.Entities;
using BelreVia.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelreVia.Tests.Application;

public class UseCaseTests : IDisposable
{
    /// <summary>
    /// The GUID in the file name gives each test instance its own database, and xUnit creates one
    /// instance per test, so no test sees another's session, catalog or orders.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"belrevia-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared first to let
        // File.Delete remove it.
        SqliteConnection.ClearAllPools();
        File.Delete(_dbPath);
    }

    private async Task<IServiceProvider> StartAsync(Action<IServiceCollection>? replace = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Api:UseFakeBackend"] = "true",
            ["Api:Database"] = "belrevia",
            ["Device:Code"] = "DEV-1",
            ["Device:WorkstationName"] = "Till 1"
        }).Build();
        // The infrastructure registration is given this test's file path as its database location.
        var services = new ServiceCollection().AddBelreViaInfrastructure(configuration, _dbPath);
        // This runs after the default registrations, so anything added here is the last
        // registration for its service type, and that is the one GetRequiredService resolves.
        replace?.Invoke(services);
        var provider = services.BuildServiceProvider();
        // The schema must exist before any use case reads or writes, which is why every test
        // starts through this method.
        await provider.GetRequiredService<ILocalDatabase>().InitializeAsync();
        return provider;
    }

    /// <summary>
    /// Builds a cash order with one line and one payment, where line price, payment and total all
    /// equal the argument, so a total asserted later (50 in the blocked-date test) traces straight
    /// back to it.
    /// </summary>
    private static LocalOrder Order(decimal total) => new()
    {
        Id = Guid.NewGuid(),
        LocalOrderNumber = "CSH01-00001",
        TotalAmount = total,
        CreatedAtUtc = DateTime.UtcNow,
        SyncState = "SyncPending",
        Lines = { new LocalOrderLine { ProductExternalId = "1001", ProductName = "Beef Burger", Qty = 1, UnitPrice = total } },
        PaymentLines = { new LocalOrderPaymentLine { PaymentMethodCode = "1", Amount = total, IsCash = true } }
    };

    [Fact]
    public async Task Login_stores_the_session_and_reports_the_open_shift()
    {
        var services = await StartAsync();

        // Login both answers with a greeting and stores a session; the next lines read that
        // session back with session id 1 and an open cashier shift.
        var result = await services.GetRequiredService<LoginUseCase>().ExecuteAsync("cashier", "secret", "DEV-1", "Till 1");

        Assert.Equal(new LoginResult(true, "Welcome cashier"), result);
        var session = await services.GetRequiredService<ILocalDatabase>().GetSessionAsync();
        Assert.Equal(("demo-access-token", "cashier", 1, "open"), (session!.AccessToken, session.Username, session.SessionId, session.CashierShiftState));
    }

    [Fact]
    public async Task Bootstrap_stores_the_catalog_that_the_dashboard_reads_back()
    {
        var services = await StartAsync();

        var result = await services.GetRequiredService<BootstrapLocalStoreUseCase>().ExecuteAsync("token");
        var snapshot = await services.GetRequiredService<LoadDashboardUseCase>().ExecuteAsync();

        Assert.Equal((3, 4), (result.CategoryCount, result.ProductCount));
        // Bootstrap sets the business date to today's UTC date in yyyy-MM-dd form, and the
        // dashboard returns that stored value.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), snapshot.Branch!.BusinessDate);
        Assert.Equal(["Beef Burger", "Chicken Sandwich", "French Fries", "Cola 330ml"], snapshot.Products.Select(x => x.Name));
        Assert.All(snapshot.Products, product => Assert.True(product.IsAvailable));
        // Three categories and two payment methods come from bootstrap; the pending queue is 0
        // because no order has been created.
        Assert.Equal((3, 2, 0), (snapshot.Categories.Count, snapshot.PaymentMethods.Count, snapshot.PendingQueueCount));
    }

    [Fact]
    public async Task Bootstrap_blocks_a_new_business_date_while_an_order_is_unsynced()
    {
        var services = await StartAsync();
        var db = services.GetRequiredService<ILocalDatabase>();
        // An older business date is written straight into the store, so the next bootstrap, which
        // brings today's date, counts as a date change.
        await db.SaveBootstrapAsync(new BootstrapPayload { BranchCode = "BR01", BusinessDate = "2000-01-01" });
        // This single unsynced order of 50 is what must block the change.
        await services.GetRequiredService<CreateLocalOrderUseCase>().ExecuteAsync(Order(50m));

        var ex = await Assert.ThrowsAsync<BusinessDateChangeBlockedException>(
            () => services.GetRequiredService<BootstrapLocalStoreUseCase>().ExecuteAsync("token"));

        // The exception reports the date being replaced plus the count and sum of unsynced orders:
        // one order, total 50.
        Assert.Equal(("2000-01-01", 1, 50m), (ex.PreviousBusinessDate, ex.UnsyncedOrderCount, ex.UnsyncedOrderTotal));
        // The stored branch profile keeps the old business date after the blocked bootstrap.
        Assert.Equal("2000-01-01", (await db.GetBranchProfileAsync())!.BusinessDate);
    }

    [Fact]
    public async Task A_queued_order_stays_pending_until_sync_pushes_it()
    {
        var services = await StartAsync();
        var db = services.GetRequiredService<ILocalDatabase>();
        // Logging in first leaves a stored session in place before sync runs.
        await services.GetRequiredService<LoginUseCase>().ExecuteAsync("cashier", "secret", "DEV-1", "Till 1");
        var order = await services.GetRequiredService<CreateLocalOrderUseCase>().ExecuteAsync(Order(185m));

        var pending = Assert.Single(await db.GetPendingOrdersAsync());
        Assert.Equal((order.Id, "SyncPending", 1, 1), (pending.Id, pending.SyncState, pending.Lines.Count, pending.PaymentLines.Count));

        // With one queued order, sync reports total 1, succeeded 1, failed 0.
        var result = await services.GetRequiredService<SyncQueuedOrdersUseCase>().ExecuteAsync();

        Assert.Equal((1, 1, 0), (result.Total, result.Succeeded, result.Failed));
        Assert.Empty(await db.GetPendingOrdersAsync());
        // Once synced, the order no longer counts in the unsafe local order summary.
        Assert.Equal(0, (await db.GetUnsafeLocalOrderSummaryAsync()).Count);

        // The screen queues the same order again after a payment or an update.
        await db.CreateLocalOrderAsync(order);
        // Saving the already synced order again under the same id puts it back in the pending list
        // exactly once.
        Assert.Equal(order.Id, Assert.Single(await db.GetPendingOrdersAsync()).Id);
    }

    [Fact]
    public async Task A_failed_push_keeps_the_order_failed_and_not_due_until_its_next_attempt()
    {
        // Replaces the orders client, so every push throws HttpRequestException with the message
        // server down.
        var services = await StartAsync(s => s.AddSingleton<IOrdersApiClient, ThrowingOrdersApiClient>());
        var db = services.GetRequiredService<ILocalDatabase>();
        await services.GetRequiredService<LoginUseCase>().ExecuteAsync("cashier", "secret", "DEV-1", "Till 1");
        var order = await services.GetRequiredService<CreateLocalOrderUseCase>().ExecuteAsync(Order(20m));
        var sync = services.GetRequiredService<SyncQueuedOrdersUseCase>();

        var result = await sync.ExecuteAsync();

        // Outcomes is nullable; the assertion expects it set and holding exactly one entry.
        var outcome = Assert.Single(result.Outcomes!);
        Assert.Equal((false, "SyncFailed", "server down"), (outcome.Succeeded, outcome.SyncState, outcome.Message));
        // The failed order still shows among pending orders, now in state SyncFailed, so the
        // failure does not drop it from the queue.
        Assert.Equal("SyncFailed", Assert.Single(await db.GetPendingOrdersAsync()).SyncState);
        // ExecuteDueAsync picks up nothing straight after the failure, because the order's next
        // attempt is not yet due.
        Assert.Equal(0, (await sync.ExecuteDueAsync()).Total);
        // Asking for orders due one minute ahead does return it, so its next attempt falls within
        // the coming minute.
        Assert.Equal(order.Id, Assert.Single(await db.GetDueSyncOrdersAsync(DateTime.UtcNow.AddMinutes(1))).Id);
    }

    [Fact]
    public async Task Order_numbers_advance_and_a_new_bootstrap_does_not_reuse_them()
    {
        var services = await StartAsync();
        var db = services.GetRequiredService<ILocalDatabase>();
        var bootstrap = services.GetRequiredService<BootstrapLocalStoreUseCase>();
        await bootstrap.ExecuteAsync("token");

        // Each reservation returns the formatted number and the raw counter: counter 1 becomes
        // CSH01-00001, padded to five digits.
        Assert.Equal(("CSH01-00001", 1), await db.ReserveNextOrderNumberAsync());
        Assert.Equal(("CSH01-00002", 2), await db.ReserveNextOrderNumberAsync());
        // A second bootstrap must not reset the counter, so the next reservation gives 3 rather
        // than starting over at 1.
        await bootstrap.ExecuteAsync("token");
        Assert.Equal(("CSH01-00003", 3), await db.ReserveNextOrderNumberAsync());
    }

    [Fact]
    public async Task A_claimed_order_is_not_claimed_again()
    {
        var services = await StartAsync();
        var db = services.GetRequiredService<ILocalDatabase>();
        var order = await db.CreateLocalOrderAsync(Order(10m));

        // The first claim marks the order in progress and returns true; the second finds it
        // already claimed and returns false, which keeps two sync runs from taking the same order.
        Assert.True(await db.TryMarkOrderSyncInProgressAsync(order.Id, DateTime.UtcNow));
        Assert.False(await db.TryMarkOrderSyncInProgressAsync(order.Id, DateTime.UtcNow));
    }

    /// <summary>
    /// Orders client whose push always fails with a network exception; the kitchen print calls are
    /// not used here and throw NotSupportedException.
    /// </summary>
    private sealed class ThrowingOrdersApiClient : IOrdersApiClient
    {
        public Task<PushOrderResponse> PushOrderAsync(PushOrderRequest request, string accessToken, CancellationToken cancellationToken = default)
            => throw new HttpRequestException("server down");

        public Task<PosOrderKitchenPrintTruthResponse?> GetKitchenPrintTruthAsync(string orderRef, string accessToken, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<PosOrderKitchenPrintReportResponse> ReportKitchenPrintAsync(PosOrderKitchenPrintReportRequest request, string accessToken, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }
}
