/*
 * Posts a manager credential check to the back office and returns its parsed answer. The device
 * code and workstation name go in the query string, alongside the bearer token and database
 * header.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

/// <summary>
/// Asks the back office to validate a manager credential for an approval.
/// </summary>
public class OdooManagerApprovalApiClient : IManagerApprovalApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooManagerApprovalApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<ManagerApprovalValidationResponse> ValidateAsync(ManagerApprovalValidationRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // The body is the caller's validation request as JSON; the device parameters are escaped
        // so spaces or & in them stay within each parameter.
        using var message = new HttpRequestMessage(HttpMethod.Post, "api/belrevia/manager/validate?deviceCode=" + Uri.EscapeDataString(_deviceOptions.Code) + "&workstationName=" + Uri.EscapeDataString(_deviceOptions.WorkstationName))
        {
            Content = JsonContent.Create(request)
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo manager approval validation", cancellationToken);
        // Reached only on a success status, so the approval outcome is read from the response
        // object. A JSON null body throws InvalidOperationException instead of returning null.
        return await response.Content.ReadFromJsonAsync<ManagerApprovalValidationResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Empty manager-approval response from POS Express backend.");
    }
}
