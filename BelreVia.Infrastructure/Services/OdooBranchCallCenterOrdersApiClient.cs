/*
 * Wraps the branch call-center order endpoints: listing orders, reading one order, listing its
 * delivery agents, and posting the receive, pay, assign-agent, ship, deliver and pickup actions.
 * Every request is built by CreateRequest, which appends the device code and workstation name to
 * the query and adds a bearer token and the database header. Each response goes through
 * EnsureOdooSuccessAsync before its body is read. All deserialization shares one static options
 * instance that carries FalseOrEmptyStringJsonConverter. The list calls return an empty list when
 * the payload or its collection is null, while the detail and mutation calls throw instead.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreVia.Infrastructure.Services;

public class OdooBranchCallCenterOrdersApiClient : IBranchCallCenterOrdersApiClient
{
    /// <summary>
    /// Shared by all instances. The converter is added inside CreateJsonOptions, before the options
    /// are first used for serialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new FalseOrEmptyStringJsonConverter());
        return options;
    }

    public OdooBranchCallCenterOrdersApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<IReadOnlyList<BranchCallCenterOrderSummaryDto>> GetOrdersAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // Debug-only trace of the endpoint and device identity, the same values that CreateRequest
        // appends.
        Debug.WriteLine($"BelreVia Call Center Orders API GET /api/belrevia/branch/callcenter/orders deviceCode={_deviceOptions.Code} workstationName={_deviceOptions.WorkstationName}");
        using var request = CreateRequest(HttpMethod.Get, "api/belrevia/branch/callcenter/orders", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo branch call-center orders", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<BranchCallCenterOrdersResponse>(JsonOptions, cancellationToken);
        // A null response or a null Orders collection yields an empty array, so callers never
        // receive null.
        var orders = result?.Orders ?? Array.Empty<BranchCallCenterOrderSummaryDto>();
        Debug.WriteLine($"BelreVia branch call-center orders fetch count={orders.Count}");
        return orders;
    }

    public async Task<BranchCallCenterOrderDto> GetOrderAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
    {
        Debug.WriteLine("BelreVia Call Center Orders API GET detail orderId=" + orderId);
        // Escaping keeps the id as one path segment. For example, "A/1" becomes "A%2F1".
        using var request = CreateRequest(HttpMethod.Get, $"api/belrevia/branch/callcenter/orders/{Uri.EscapeDataString(orderId)}", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo branch call-center order detail", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<BranchCallCenterOrderResponse>(JsonOptions, cancellationToken);
        return result?.Order ?? throw new InvalidOperationException("Empty call-center order response from POS Express backend.");
    }

    public Task<BranchCallCenterMutationResponse> ReceiveAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
        => PostAsync(orderId, "receive", new { }, "Odoo branch call-center receive", accessToken, cancellationToken);

    public Task<BranchCallCenterMutationResponse> PayAsync(string orderId, BranchCallCenterPaymentRequest payment, string accessToken, CancellationToken cancellationToken = default)
        => PostAsync(orderId, "pay", payment, "Odoo branch call-center payment", accessToken, cancellationToken);

    public async Task<IReadOnlyList<BranchCallCenterDeliveryAgentDto>> GetDeliveryAgentsAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
    {
        Debug.WriteLine("BelreVia Call Center Orders API GET delivery agents orderId=" + orderId);
        using var request = CreateRequest(HttpMethod.Get, $"api/belrevia/branch/callcenter/orders/{Uri.EscapeDataString(orderId)}/delivery-agents", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo branch call-center delivery agents", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<BranchCallCenterDeliveryAgentsResponse>(JsonOptions, cancellationToken);
        var agents = result?.Agents ?? Array.Empty<BranchCallCenterDeliveryAgentDto>();
        Debug.WriteLine($"BelreVia branch call-center allowed agents count={agents.Count}");
        return agents;
    }

    public Task<BranchCallCenterMutationResponse> AssignAgentAsync(string orderId, string deliveryAgentId, int clientRevisionNumber, string accessToken, CancellationToken cancellationToken = default)
        => PostAsync(orderId, "assign-agent", new BranchCallCenterAssignAgentRequest(deliveryAgentId, clientRevisionNumber), "Odoo branch call-center assign agent", accessToken, cancellationToken);

    /// <summary>
    /// Ship and deliver share BranchCallCenterStatusRequest. Both default to an empty agent name
    /// and a revision of 0 when the caller omits them.
    /// </summary>
    public Task<BranchCallCenterMutationResponse> ShipAsync(string orderId, string accessToken, string deliveryAgentName = "", int clientRevisionNumber = 0, CancellationToken cancellationToken = default)
        => PostAsync(orderId, "ship", new BranchCallCenterStatusRequest(deliveryAgentName, clientRevisionNumber), "Odoo branch call-center ship", accessToken, cancellationToken);

    public Task<BranchCallCenterMutationResponse> DeliverAsync(string orderId, string accessToken, string deliveryAgentName = "", int clientRevisionNumber = 0, CancellationToken cancellationToken = default)
        => PostAsync(orderId, "deliver", new BranchCallCenterStatusRequest(deliveryAgentName, clientRevisionNumber), "Odoo branch call-center deliver", accessToken, cancellationToken);

    public Task<BranchCallCenterMutationResponse> PickupAsync(string orderId, string accessToken, int clientRevisionNumber = 0, CancellationToken cancellationToken = default)
        => PostAsync(orderId, "pickup", new BranchCallCenterStatusRequest(string.Empty, clientRevisionNumber), "Odoo branch call-center pickup", accessToken, cancellationToken);

    /// <summary>
    /// Every mutation posts to orders/{escaped id}/{action} and reads a
    /// BranchCallCenterMutationResponse, throwing when that response deserializes to null.
    /// </summary>
    private async Task<BranchCallCenterMutationResponse> PostAsync<T>(string orderId, string action, T payload, string operation, string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, $"api/belrevia/branch/callcenter/orders/{Uri.EscapeDataString(orderId)}/{action}", accessToken);
        // JsonContent.Create uses the static type T, so an anonymous payload serializes with its
        // own members.
        request.Content = JsonContent.Create(payload);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync(operation, cancellationToken);
        return await response.Content.ReadFromJsonAsync<BranchCallCenterMutationResponse>(JsonOptions, cancellationToken) ?? throw new InvalidOperationException($"Empty {operation} response from POS Express backend.");
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string accessToken)
    {
        // None of the paths used here contains "?", so "?" is chosen. For example,
        // "…/orders/7/ship" becomes "…/orders/7/ship?deviceCode=D1&workstationName=W1".
        var separator = path.Contains('?') ? "&" : "?";
        // Uri.EscapeDataString throws on null, so DeviceOptions.Code and WorkstationName must be
        // set.
        var request = new HttpRequestMessage(method, $"{path}{separator}deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        // The caller owns the returned message and disposes it through its using declaration.
        return request;
    }
}
