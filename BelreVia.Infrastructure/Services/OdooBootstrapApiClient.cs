/*
 * Fetches the bootstrap payload for the configured device with a single GET, sending the device
 * code and workstation name in the query along with a bearer token and the database header. A
 * non-success status becomes an OdooHttpException carrying the URL, status and body. A JSON parse
 * failure is rethrown as an InvalidOperationException that names the failing JSON path and
 * includes the body.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreVia.Infrastructure.Services;

public class OdooBootstrapApiClient : IBootstrapApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooBootstrapApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<BootstrapResponse> GetBootstrapAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"api/belrevia/bootstrap?deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}");
        // RequestUri is relative at this point, so url holds the path and query shown in the error
        // messages.
        var url = request.RequestUri?.ToString() ?? "api/belrevia/bootstrap";
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Odoo-Database", _apiOptions.Database);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = $"Odoo bootstrap failed url={url} status={(int)response.StatusCode} {response.ReasonPhrase}: {rawBody}";
            System.Diagnostics.Debug.WriteLine(message);
            throw new OdooHttpException(response.StatusCode, rawBody, message);
        }

        try
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            // The converter is added to a new options object on each call, before that object is
            // first used.
            options.Converters.Add(new PosTableJsonConverter());
            return JsonSerializer.Deserialize<BootstrapResponse>(rawBody, options)
                   ?? throw new InvalidOperationException("Empty bootstrap response from POS Express backend.");
        }
        catch (JsonException ex)
        {
            var message = $"Odoo bootstrap JSON parse failed url={url} status={(int)response.StatusCode} {response.ReasonPhrase} path={ex.Path}: {ex.Message}; body={rawBody}";
            System.Diagnostics.Debug.WriteLine($"{message}{Environment.NewLine}{ex}");
            throw new InvalidOperationException(message, ex);
        }
    }
}
