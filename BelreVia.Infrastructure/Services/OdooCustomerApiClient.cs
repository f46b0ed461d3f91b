/*
 * Searches and creates customers through the back office's HTTP endpoints. Each request goes
 * through CreateRequest for the device query parameters and auth headers, then
 * EnsureOdooSuccessAsync turns a failing status into an OdooHttpException before any JSON is read.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

/// <summary>
/// Searches and creates back-office customers.
/// </summary>
public class OdooCustomerApiClient : ICustomerApiClient
{
    /// <summary>
    /// Web defaults plus the call-center clients' converter, so a phone or address sent as false reads as empty.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new FalseOrEmptyStringJsonConverter() } };

    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooCustomerApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<IReadOnlyList<CustomerDto>> SearchCustomersAsync(string query, string accessToken, CancellationToken cancellationToken = default)
    {
        // The query is escaped, so spaces or & in a search term stay inside the query parameter.
        using var message = CreateRequest(HttpMethod.Get, $"api/belrevia/customers/search?query={Uri.EscapeDataString(query)}", accessToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo customer search", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<CustomerSearchResponse>(JsonOptions, cancellationToken);
        // A null body or a null list yields an empty result.
        return result?.Customers ?? Array.Empty<CustomerDto>();
    }

    public async Task<CreateCustomerResponse> CreateCustomerAsync(CreateCustomerRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        using var message = CreateRequest(HttpMethod.Post, "api/belrevia/customers/create", accessToken);
        message.Content = JsonContent.Create(request);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo customer create", cancellationToken);
        // A success with a JSON null body throws, so callers always get a response object.
        return await response.Content.ReadFromJsonAsync<CreateCustomerResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty create-customer response from POS Express backend.");
    }

    /// <summary>
    /// Shared by both calls: adds the bearer token, the X-Odoo-Database header from ApiOptions, and
    /// the device code and workstation name as query parameters.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string accessToken)
    {
        // Example: a search path already holding ?query=ab gets &deviceCode=... appended, while
        // the create path gets ?deviceCode=....
        var separator = path.Contains('?') ? "&" : "?";
        // The path is relative, so it resolves against the HttpClient's base address.
        var request = new HttpRequestMessage(method, $"{path}{separator}deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        return request;
    }
}
