/*
 * Calls the backend's two refund endpoints: a GET that lists refundable orders matching a search
 * text, and a POST that carries out a refund from a JSON request body. Both requests build their
 * query string from the device code and workstation name in DeviceOptions. Both attach the
 * caller's bearer token and send the database name from ApiOptions in the X-Odoo-Database header.
 * Each response goes through EnsureOdooSuccessAsync before its JSON body is deserialized, and a
 * null result becomes an InvalidOperationException. The URLs are relative, so the injected
 * HttpClient needs a BaseAddress.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class OdooRefundApiClient : IRefundApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooRefundApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<RefundableOrdersResponse> GetRefundableOrdersAsync(string accessToken, string query = "", CancellationToken cancellationToken = default)
    {
        // A null query is sent as an empty q= value. The limit is fixed at 50. Each value is
        // passed through Uri.EscapeDataString, so a search like "A&B" goes out as "A%26B" and
        // cannot split into an extra parameter.
        var url =
            $"api/belrevia/refunds/orders?deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}&q={Uri.EscapeDataString(query ?? string.Empty)}&limit=50";
        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        // The response is disposed when the method returns, which is after the body has been read.
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo refundable-order lookup", cancellationToken);
        // ReadFromJsonAsync returns null when the body is the JSON literal null, and that case
        // throws instead of handing null to the caller.
        return await response.Content.ReadFromJsonAsync<RefundableOrdersResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Empty refundable-orders response from POS Express backend.");
    }

    public async Task<ExecuteRefundResponse> ExecuteRefundAsync(ExecuteRefundRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // The device identity travels in the query string, while JsonContent serializes the refund
        // request into the body.
        using var message = new HttpRequestMessage(HttpMethod.Post, "api/belrevia/refunds/execute?deviceCode=" + Uri.EscapeDataString(_deviceOptions.Code) + "&workstationName=" + Uri.EscapeDataString(_deviceOptions.WorkstationName))
        {
            Content = JsonContent.Create(request)
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo POS refund", cancellationToken);
        // A JSON null body throws here, just as in the lookup, so callers always get a non-null
        // ExecuteRefundResponse.
        return await response.Content.ReadFromJsonAsync<ExecuteRefundResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Empty refund response from POS Express backend.");
    }
}
