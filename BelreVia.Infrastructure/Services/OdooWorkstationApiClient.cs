/*
 * Fetches the workstation configuration from the backend. A blank device code or workstation name
 * argument falls back to the DeviceOptions value. A non-success status raises OdooHttpException
 * with the status and raw body. The body is deserialized with web-default System.Text.Json options
 * plus PosTableJsonConverter, which handles table entries. Only JsonException is wrapped into an
 * InvalidOperationException that names the failing JSON path. The null-result exception passes
 * through unchanged.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class OdooWorkstationApiClient : IWorkstationApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooWorkstationApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<WorkstationConfigResponse> GetConfigAsync(string deviceCode, string workstationName, string accessToken, CancellationToken cancellationToken = default)
    {
        // Arguments take priority over configuration: passing null or "  " uses
        // _deviceOptions.Code, while passing "D2" sends D2.
        var effectiveDeviceCode = string.IsNullOrWhiteSpace(deviceCode) ? _deviceOptions.Code : deviceCode;
        var effectiveWorkstationName = string.IsNullOrWhiteSpace(workstationName) ? _deviceOptions.WorkstationName : workstationName;
        var url =
            $"api/belrevia/config/workstation?deviceCode={Uri.EscapeDataString(effectiveDeviceCode)}&workstationName={Uri.EscapeDataString(effectiveWorkstationName)}";

        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        // The body is read as a string first so that it can appear in both the HTTP-error and the
        // parse-error messages.
        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = $"Odoo workstation config failed url={url} status={(int)response.StatusCode} {response.ReasonPhrase}: {rawBody}";
            System.Diagnostics.Debug.WriteLine(errorMessage);
            throw new OdooHttpException(response.StatusCode, rawBody, errorMessage);
        }

        try
        {
            // Web defaults make property matching case-insensitive and expect camelCase names. The
            // options object is built fresh on every call.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            options.Converters.Add(new PosTableJsonConverter());
            // A JSON null body throws here. The catch below only handles JsonException, so this
            // exception is not wrapped.
            return JsonSerializer.Deserialize<WorkstationConfigResponse>(rawBody, options) ?? throw new InvalidOperationException("Empty workstation-config response from POS Express backend.");
        }
        catch (JsonException ex)
        {
            // ex.Path locates the failing JSON element, which helps when a nested table entry is
            // malformed.
            var errorMessage = $"Odoo workstation config JSON parse failed url={url} status={(int)response.StatusCode} {response.ReasonPhrase} path={ex.Path}: {ex.Message}; body={rawBody}";
            System.Diagnostics.Debug.WriteLine($"{errorMessage}{Environment.NewLine}{ex}");
            throw new InvalidOperationException(errorMessage, ex);
        }
    }
}
