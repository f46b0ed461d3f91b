/*
 * Wraps the call-center backend endpoints used by the desktop client: branch and zone options,
 * orders and their transfer, customer addresses and context, and the complaint workflow with
 * replacements. Every public method builds its message through CreateRequest, sends it on the
 * shared HttpClient, awaits EnsureOdooSuccessAsync, and only then deserializes the body with the
 * shared JsonOptions. Four reads (options, recent orders, complaint options, complaint list) turn
 * a null body into empty collections. Every other method throws InvalidOperationException instead,
 * so a missing record or mutation result is never returned as null. TransferAsync alone keeps
 * outside state, enriching lines through CallCenterLineNoteContext before sending and clearing it
 * afterwards.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class OdooCallCenterDesktopApiClient : ICallCenterDesktopApiClient
{
    /// <summary>
    /// Built once and shared by every response read in this class. Request bodies are created by
    /// JsonContent.Create without these options, so the added converter affects deserialization
    /// only.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Web defaults give camelCase property names and case-insensitive matching, so a JSON
        // field "orderId" binds to an OrderId property.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new FalseOrEmptyStringJsonConverter());
        return options;
    }

    /// <summary>
    /// The client is expected to have a BaseAddress, because every request path built here is
    /// relative.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    /// <summary>
    /// Supplies Code and WorkstationName, which CreateRequest appends to every query string.
    /// </summary>
    private readonly DeviceOptions _deviceOptions;

    public OdooCallCenterDesktopApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<CallCenterOptionsResponse> GetOptionsAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/belrevia/callcenter/options", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo Call Center options", cancellationToken);
        // A null body becomes a response with empty branch and delivery-zone arrays, so callers
        // get empty collections rather than null.
        return await response.Content.ReadFromJsonAsync<CallCenterOptionsResponse>(JsonOptions, cancellationToken)
            ?? new CallCenterOptionsResponse(Array.Empty<CallCenterBranchDto>(), Array.Empty<CallCenterDeliveryZoneDto>());
    }

    public async Task<IReadOnlyList<BranchCallCenterOrderSummaryDto>> GetRecentOrdersAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // The limit is fixed at 30. After CreateRequest the URL reads
        // orders?limit=30&deviceCode=...&workstationName=..., joined with & because the path
        // already has a query.
        using var request = CreateRequest(HttpMethod.Get, "api/belrevia/callcenter/orders?limit=30", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo Call Center recent orders", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<BranchCallCenterOrdersResponse>(JsonOptions, cancellationToken);
        // Both a null body and a null Orders property yield an empty list.
        return result?.Orders ?? Array.Empty<BranchCallCenterOrderSummaryDto>();
    }

    public async Task<BranchCallCenterOrderDto> GetOrderAsync(string orderId, string accessToken, CancellationToken cancellationToken = default)
    {
        // The id is escaped, so an id like "A/1 2" is sent as A%2F1%202 and cannot break the path
        // or add parameters.
        using var request = CreateRequest(HttpMethod.Get, $"api/belrevia/callcenter/orders/detail?id={Uri.EscapeDataString(orderId)}", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo Call Center order detail", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<BranchCallCenterOrderResponse>(JsonOptions, cancellationToken);
        // Unlike the list reads, a missing order is an error: a null body or a null Order both
        // throw.
        return result?.Order ?? throw new InvalidOperationException("Empty Call Center order detail response from Pulse eXpress backend.");
    }

    public async Task<CallCenterTransferResponse> TransferAsync(CallCenterTransferRequest transfer, string accessToken, CancellationToken cancellationToken = default)
    {
        // The with expression copies the request and replaces only Lines with the output of
        // CallCenterLineNoteContext.Apply. The caller's transfer instance keeps its original Lines
        // reference.
        var enriched = transfer with
        {
            Lines = CallCenterLineNoteContext.Apply(transfer.Lines)
        };
        using var request = CreateRequest(HttpMethod.Post, "api/belrevia/callcenter/orders/transfer", accessToken);
        // The enriched copy, not the caller's original, is what gets serialized and sent.
        request.Content = JsonContent.Create(enriched);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo Call Center transfer", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<CallCenterTransferResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty Call Center transfer response from Pulse eXpress backend.");
        // Clear runs only after the send, the success check and a non-null deserialization have
        // all completed. If any of them throws or is cancelled, the note context for these product
        // ids stays in place.
        CallCenterLineNoteContext.Clear(enriched.Lines.Select(line => line.ProductId));
        return result;
    }

    public async Task<CallCenterAddCustomerAddressResponse> AddCustomerAddressAsync(CallCenterAddCustomerAddressRequest addressRequest, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/belrevia/callcenter/customers/address", accessToken);
        request.Content = JsonContent.Create(addressRequest);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo Call Center customer address", cancellationToken);
        // A null body throws, because callers need the created address result.
        return await response.Content.ReadFromJsonAsync<CallCenterAddCustomerAddressResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty customer-address response from Pulse eXpress backend.");
    }

    public async Task<ComplaintOptionsResponse> GetComplaintOptionsAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "api/belrevia/callcenter/complaints/options", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaint options", cancellationToken);
        // A null body becomes empty reason, category and assignable-user arrays with the trailing
        // flag set to false.
        return await response.Content.ReadFromJsonAsync<ComplaintOptionsResponse>(JsonOptions, cancellationToken)
            ?? new ComplaintOptionsResponse(Array.Empty<ComplaintOptionDto>(), Array.Empty<ComplaintOptionDto>(), Array.Empty<ComplaintAssignableUserDto>(), false);
    }

    public async Task<CustomerServiceContextResponse> GetCustomerServiceContextAsync(string partnerId, string accessToken, CancellationToken cancellationToken = default)
    {
        // The partner context is capped at 10 entries. CreateRequest then appends the device
        // parameters with & because this path already contains ?.
        var path = $"api/belrevia/callcenter/customers/context?partnerId={Uri.EscapeDataString(partnerId)}&limit=10";
        using var request = CreateRequest(HttpMethod.Get, path, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress customer service context", cancellationToken);
        return await response.Content.ReadFromJsonAsync<CustomerServiceContextResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty customer-service context response from Pulse eXpress backend.");
    }

    public async Task<IReadOnlyList<ComplaintSummaryDto>> GetComplaintsAsync(
        string accessToken,
        string? partnerId = null,
        string? state = null,
        CancellationToken cancellationToken = default)
    {
        // Query parts are collected and joined with &. For example, partnerId "42" with a null
        // state gives complaints?limit=30&partnerId=42, and the device parameters follow.
        var query = new List<string> { "limit=30" };
        // Null, empty or whitespace-only filters are left out rather than sent as empty
        // parameters.
        if (!string.IsNullOrWhiteSpace(partnerId)) query.Add($"partnerId={Uri.EscapeDataString(partnerId)}");
        if (!string.IsNullOrWhiteSpace(state)) query.Add($"state={Uri.EscapeDataString(state)}");
        using var request = CreateRequest(HttpMethod.Get, $"api/belrevia/callcenter/complaints?{string.Join("&", query)}", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaints", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<ComplaintsResponse>(JsonOptions, cancellationToken);
        return result?.Complaints ?? Array.Empty<ComplaintSummaryDto>();
    }

    public async Task<ComplaintDetailDto> GetComplaintAsync(string complaintId, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, $"api/belrevia/callcenter/complaints/detail?id={Uri.EscapeDataString(complaintId)}", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaint detail", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<ComplaintDetailResponse>(JsonOptions, cancellationToken);
        // A null body or a null Complaint throws, so the caller always receives a complaint
        // detail.
        return result?.Complaint ?? throw new InvalidOperationException("Empty complaint detail response from Pulse eXpress backend.");
    }

    public async Task<ComplaintCreateResponse> CreateComplaintAsync(ComplaintCreateRequest complaint, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/belrevia/callcenter/complaints", accessToken);
        request.Content = JsonContent.Create(complaint);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaint create", cancellationToken);
        return await response.Content.ReadFromJsonAsync<ComplaintCreateResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty complaint-create response from Pulse eXpress backend.");
    }

    public async Task<ComplaintDetailDto> UpdateComplaintAsync(ComplaintUpdateRequest complaint, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/belrevia/callcenter/complaints/update", accessToken);
        request.Content = JsonContent.Create(complaint);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaint update", cancellationToken);
        // The update endpoint returns the complaint wrapped in ComplaintMutationResponse, and this
        // method unwraps it to the updated detail.
        var result = await response.Content.ReadFromJsonAsync<ComplaintMutationResponse>(JsonOptions, cancellationToken);
        return result?.Complaint ?? throw new InvalidOperationException("Empty complaint-update response from Pulse eXpress backend.");
    }

    public async Task<ComplaintDetailDto> TransitionComplaintAsync(ComplaintTransitionRequest transition, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/belrevia/callcenter/complaints/transition", accessToken);
        request.Content = JsonContent.Create(transition);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaint transition", cancellationToken);
        // The transition is read through the same wrapper as an update, so both return the
        // complaint as it stands after the change.
        var result = await response.Content.ReadFromJsonAsync<ComplaintMutationResponse>(JsonOptions, cancellationToken);
        return result?.Complaint ?? throw new InvalidOperationException("Empty complaint-transition response from Pulse eXpress backend.");
    }

    public async Task<ComplaintReplacementOptionsResponse> GetComplaintReplacementOptionsAsync(string complaintId, string operatorUsername, string accessToken, CancellationToken cancellationToken = default)
    {
        // Both the complaint id and the operator username are escaped, because either can hold
        // characters such as & or spaces.
        var path = $"api/belrevia/callcenter/complaints/replacement/options?id={Uri.EscapeDataString(complaintId)}&operatorUsername={Uri.EscapeDataString(operatorUsername)}";
        using var request = CreateRequest(HttpMethod.Get, path, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaint replacement options", cancellationToken);
        return await response.Content.ReadFromJsonAsync<ComplaintReplacementOptionsResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty complaint-replacement options response from Pulse eXpress backend.");
    }

    public async Task<ComplaintReplacementResponse> CreateComplaintReplacementAsync(ComplaintReplacementRequest replacement, string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/belrevia/callcenter/complaints/replacement", accessToken);
        request.Content = JsonContent.Create(replacement);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await response.EnsureOdooSuccessAsync("Pulse eXpress complaint replacement", cancellationToken);
        return await response.Content.ReadFromJsonAsync<ComplaintReplacementResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty complaint-replacement response from Pulse eXpress backend.");
    }

    /// <summary>
    /// Every call in this class goes through here, so all requests carry the same device query
    /// parameters, bearer token and database header. The caller owns the returned message and
    /// disposes it with using.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string accessToken)
    {
        // This picks how the device parameters are joined. "callcenter/options" has no query and
        // gets ?, while "orders?limit=30" already has one and gets &, so the URL never holds two ?
        // characters.
        var separator = path.Contains('?') ? "&" : "?";
        var request = new HttpRequestMessage(method, $"{path}{separator}deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // The database name travels as a header on each request rather than in the query string.
        request.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        return request;
    }
}
