/*
 * Registers the infrastructure layer in a service collection. It binds three configuration
 * sections to options, adds one SQLite-backed local database at a path the caller gives, and
 * configures one named HttpClient. It then adds thirteen API client singletons and five transient
 * use cases. Every API client factory reads ApiOptions on first resolution and returns an
 * in-process fake when UseFakeBackend is set. Otherwise it builds the HTTP implementation from the
 * named client, ApiOptions and DeviceOptions. Because each choice is cached as a singleton,
 * whether a client is fake or real is fixed for the provider's lifetime.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Application.UseCases.Bootstrap;
using BelreVia.Application.UseCases.Dashboard;
using BelreVia.Application.UseCases.Login;
using BelreVia.Application.UseCases.Orders;
using BelreVia.Infrastructure.Persistence;
using BelreVia.Infrastructure.Services;

namespace BelreVia.Infrastructure;

/// <summary>
/// Holds only this extension method, so the host calls it once while building its service provider,
/// before the provider is built.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// sqlitePath goes to the database constructor unchanged. Missing configuration sections are
    /// not an error here: the bound options keep their default property values. Returns the same
    /// collection, so calls can be chained.
    /// </summary>
    public static IServiceCollection AddBelreViaInfrastructure(this IServiceCollection services, IConfiguration configuration, string sqlitePath)
    {
        // Configure only records the binding. The section is read the first time
        // IOptions<ApiOptions>.Value is requested, which happens inside the factories below.
        services.Configure<ApiOptions>(configuration.GetSection("Api"));
        services.Configure<DeviceOptions>(configuration.GetSection("Device"));
        services.Configure<BusinessDateChangeOptions>(configuration.GetSection("BusinessDateChange"));

        // The factory delays opening the database until the first resolve. After that, every
        // consumer of ILocalDatabase shares that one instance and the captured path.
        services.AddSingleton<ILocalDatabase>(_ => new SqliteLocalDatabase(sqlitePath));

        // The name "BelreViaApi" must match the CreateClient calls below exactly; an unmatched
        // name still returns a client, but without this timeout and base address.
        services.AddHttpClient("BelreViaApi", (serviceProvider, client) =>
        {
            // This delegate runs for every CreateClient call. It reads the options singleton, so
            // all clients see the same cached values.
            var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            // A zero or negative setting falls back to 30 seconds, so a missing TimeoutSeconds
            // does not give a zero timeout. For example, 0 gives 30 s and 45 gives 45 s.
            client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds <= 0 ? 30 : options.TimeoutSeconds);
            // A blank BaseUrl leaves BaseAddress unset, so requests then need absolute URIs or
            // HttpClient rejects them.
            if (!string.IsNullOrWhiteSpace(options.BaseUrl))
            {
                client.BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/");
            }
        });

        // The first of thirteen registrations with the same shape. Only the interface and the two
        // concrete types change between them, so a new client should copy this pattern and the
        // client name below.
        services.AddSingleton<IAuthApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            // The fake is built with no HttpClient or device data, so it works with no BaseUrl
            // configured.
            if (apiOptions.UseFakeBackend)
                return new FakeAuthApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            // The singleton keeps this one HttpClient instance for as long as the provider lives.
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            // The HTTP client receives the already-read option values, not IOptions, so it sees
            // the configuration as it was at first resolution.
            return new OdooAuthApiClient(client, apiOptions, device);
        });

        services.AddSingleton<IBootstrapApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeBootstrapApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooBootstrapApiClient(client, apiOptions, device);
        });

        // Orders traffic uses the same named client, so it shares the timeout and base address
        // with every other API client.
        services.AddSingleton<IOrdersApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeOrdersApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooOrdersApiClient(client, apiOptions, device);
        });

        // Each registration resolves ApiOptions again. The options singleton caches the value, so
        // all thirteen read the same UseFakeBackend flag.
        services.AddSingleton<ICashMovementsApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeCashMovementsApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooCashMovementsApiClient(client, apiOptions, device);
        });

        services.AddSingleton<IRefundApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeRefundApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooRefundApiClient(client, apiOptions, device);
        });

        // As with the others, the fake/real choice is made separately for each interface at its
        // own first resolution, but from the same flag.
        services.AddSingleton<IStockAuthorizationApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeStockAuthorizationApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooStockAuthorizationApiClient(client, apiOptions, device);
        });

        services.AddSingleton<IWorkstationApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeWorkstationApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooWorkstationApiClient(client, apiOptions, device);
        });

        services.AddSingleton<IManagerApprovalApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeManagerApprovalApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooManagerApprovalApiClient(client, apiOptions, device);
        });


        // Same selection; DeviceOptions is only read when the HTTP implementation is chosen.
        services.AddSingleton<ICustomerApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeCustomerApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooCustomerApiClient(client, apiOptions, device);
        });

        services.AddSingleton<ITableAvailabilityApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeTableAvailabilityApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooTableAvailabilityApiClient(client, apiOptions, device);
        });

        services.AddSingleton<IPrintJobsApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakePrintJobsApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooPrintJobsApiClient(client, apiOptions, device);
        });

        // Same selection and named client as above.
        services.AddSingleton<IBranchCallCenterOrdersApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeBranchCallCenterOrdersApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooBranchCallCenterOrdersApiClient(client, apiOptions, device);
        });


        // The last API client registration; the use cases below can depend on any of these
        // singletons.
        services.AddSingleton<IEventLogApiClient>(serviceProvider =>
        {
            var apiOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
            if (apiOptions.UseFakeBackend)
                return new FakeEventLogApiClient();

            var factory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("BelreViaApi");
            var device = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceOptions>>().Value;
            return new OdooEventLogApiClient(client, apiOptions, device);
        });

        // Transient use cases get a new instance on each resolve, while their injected API clients
        // and database stay shared singletons. A constructor dependency that is not registered
        // fails when the use case is first resolved, not here.
        services.AddTransient<LoginUseCase>();
        services.AddTransient<BootstrapLocalStoreUseCase>();
        services.AddTransient<LoadDashboardUseCase>();
        services.AddTransient<CreateLocalOrderUseCase>();
        services.AddTransient<SyncQueuedOrdersUseCase>();
        // Returns the same collection so the host can chain further registrations.
        return services;
    }
}
