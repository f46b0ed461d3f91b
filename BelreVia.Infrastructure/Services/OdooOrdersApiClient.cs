/*
 * Sends queued orders to the back office and reads or reports the kitchen printing of an order.
 * All three calls share CreateRequest for the device query parameters and auth headers. They also
 * share EnsureOdooSuccessAsync, which throws OdooHttpException on a failing status before any
 * content is read.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

/// <summary>
/// Pushes queued orders and reads or reports their kitchen printing.
/// </summary>
public class OdooOrdersApiClient : IOrdersApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooOrdersApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<PushOrderResponse> PushOrderAsync(PushOrderRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        using var message = CreateRequest(HttpMethod.Post, "api/belrevia/orders/push", accessToken);
        message.Content = JsonContent.Create(request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo order push", cancellationToken);
        // A JSON null answer throws, so a push that returns is always backed by a response object.
        return await response.Content.ReadFromJsonAsync<PushOrderResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Empty push-order response from POS Express backend.");
    }

    /// <summary>
    /// Unlike the other calls, a JSON null body comes back as null rather than throwing, so callers
    /// must handle a missing status.
    /// </summary>
    public async Task<PosOrderKitchenPrintTruthResponse?> GetKitchenPrintTruthAsync(string orderRef, string accessToken, CancellationToken cancellationToken = default)
    {
        // orderRef is escaped into the query, and CreateRequest then appends the device parameters
        // after it with &.
        using var message = CreateRequest(HttpMethod.Get, $"api/belrevia/orders/kitchen-print?orderRef={Uri.EscapeDataString(orderRef)}", accessToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo order kitchen-print status", cancellationToken);
        return await response.Content.ReadFromJsonAsync<PosOrderKitchenPrintTruthResponse>(cancellationToken);
    }

    public async Task<PosOrderKitchenPrintReportResponse> ReportKitchenPrintAsync(PosOrderKitchenPrintReportRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        using var message = CreateRequest(HttpMethod.Post, "api/belrevia/orders/kitchen-print/report", accessToken);
        message.Content = JsonContent.Create(request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo order kitchen-print report", cancellationToken);
        // As with the push, a JSON null answer throws InvalidOperationException.
        return await response.Content.ReadFromJsonAsync<PosOrderKitchenPrintReportResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Empty kitchen-print report response from POS Express backend.");
    }

    /// <summary>
    /// Builds the same request shape as the other back-office clients: a relative path plus
    /// deviceCode and workstationName, a bearer token, and the X-Odoo-Database header from
    /// ApiOptions.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string accessToken)
    {
        // Example: kitchen-print?orderRef=A1 gets &deviceCode=..., while orders/push gets
        // ?deviceCode=....
        var separator = path.Contains('?') ? "&" : "?";
        var request = new HttpRequestMessage(method, $"{path}{separator}deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        return request;
    }
}
