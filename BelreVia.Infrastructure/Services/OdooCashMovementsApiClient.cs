/*
 * Pushes one cash movement to the backend after checking that its amount is positive. The message
 * is built inline with the device query parameters, bearer token and database header. After the
 * success check, the body is read with default JSON options, without a custom converter.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class OdooCashMovementsApiClient : ICashMovementsApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooCashMovementsApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<PushCashMovementResponse> PushCashMovementAsync(PushCashMovementRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // Zero or negative amounts, such as 0.00 or -5.00, throw before any message is built or
        // sent.
        if (request.Movement.Amount <= 0m)
            throw new InvalidOperationException("Cash movement amount must be greater than zero before sync.");

        // Debug.WriteLine produces output only when DEBUG is defined. The amount is formatted to
        // two decimals, so 12.5 is logged as 12.50.
        Debug.WriteLine($"BelreVia: cash movement push UUID={request.Movement.Id} type={request.Movement.MovementType} amount={request.Movement.Amount:0.00} shift={request.Movement.CashierShiftId}");

        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            $"api/belrevia/cash-movements/push?deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}")
        {
            Content = JsonContent.Create(request)
        };

        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);

        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo cash movement push", cancellationToken);

        // A null body throws rather than returning a null result.
        return await response.Content.ReadFromJsonAsync<PushCashMovementResponse>(cancellationToken: cancellationToken) ?? throw new InvalidOperationException("Empty push-cash-movement response from POS Express backend.");
    }
}
