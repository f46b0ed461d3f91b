/*
 * Calls the backend's live-stock endpoints: a GET that fetches the authorization policy and a POST
 * that submits a stock authorization request as JSON. Each request puts the device code and
 * workstation name from DeviceOptions in the query string, sends the caller's bearer token, and
 * adds the ApiOptions database name in the X-Odoo-Database header. EnsureOdooSuccessAsync checks
 * each response before its body is deserialized, and a JSON null body becomes an
 * InvalidOperationException. The class holds no state beyond its injected dependencies.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public sealed class OdooStockAuthorizationApiClient : IStockAuthorizationApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooStockAuthorizationApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<StockAuthorizationPolicyResponse> GetPolicyAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // The relative URL needs the HttpClient's BaseAddress. Both query values are escaped, so
        // spaces or '&' in a workstation name stay inside its parameter.
        using var message = new HttpRequestMessage(HttpMethod.Get, "api/belrevia/stock/policy?deviceCode=" + Uri.EscapeDataString(_deviceOptions.Code) + "&workstationName=" + Uri.EscapeDataString(_deviceOptions.WorkstationName));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo live stock authorization policy", cancellationToken);
        // A body of JSON null deserializes to null and is turned into an exception rather than
        // returned.
        return await response.Content.ReadFromJsonAsync<StockAuthorizationPolicyResponse>(cancellationToken) ?? throw new InvalidOperationException("Empty live-stock authorization policy response from POS Express backend.");
    }

    public async Task<StockAuthorizationResponse> AuthorizeAsync(StockAuthorizationRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // The request object is serialized by JsonContent as the POST body, and the device
        // identity goes in the query string.
        using var message = new HttpRequestMessage(HttpMethod.Post, "api/belrevia/stock/authorize?deviceCode=" + Uri.EscapeDataString(_deviceOptions.Code) + "&workstationName=" + Uri.EscapeDataString(_deviceOptions.WorkstationName))
        {
            Content = JsonContent.Create(request)
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo live stock authorization", cancellationToken);
        // As with the policy call, a JSON null body throws, so callers never receive a null
        // authorization response.
        return await response.Content.ReadFromJsonAsync<StockAuthorizationResponse>(cancellationToken) ?? throw new InvalidOperationException("Empty live-stock authorization response from POS Express backend.");
    }
}
