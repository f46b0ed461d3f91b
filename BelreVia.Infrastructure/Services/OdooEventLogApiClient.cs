/*
 * Posts one event log entry to the back office, tagged with the device code and workstation name
 * and sent with the bearer token and database header.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

/// <summary>
/// Sends one event log entry to the back office; the answer body is not read.
/// </summary>
public class OdooEventLogApiClient : IEventLogApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooEventLogApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    /// <summary>
    /// The request is serialized with JsonContent's default web options.
    /// </summary>
    public async Task LogAsync(EventLogRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // The device parameters are appended inline here because the path carries no query of its
        // own.
        using var message = new HttpRequestMessage(HttpMethod.Post, "api/belrevia/event-log?deviceCode=" + Uri.EscapeDataString(_deviceOptions.Code) + "&workstationName=" + Uri.EscapeDataString(_deviceOptions.WorkstationName))
        {
            Content = JsonContent.Create(request)
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        // A failing status throws OdooHttpException carrying the response body, which is the only
        // way a failure reaches the caller.
        await response.EnsureOdooSuccessAsync("Odoo event log", cancellationToken);
    }
}
