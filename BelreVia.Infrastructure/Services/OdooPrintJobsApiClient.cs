/*
 * Polls the back office for pending print jobs and reports the outcome of each job. Ack and fail
 * share PostAsync, which posts to print-jobs/{jobId}/{action}. Every request gets the device query
 * parameters and auth headers from CreateRequest, and a failing status throws OdooHttpException
 * before any content is read.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

/// <summary>
/// Takes the back office's pending print jobs and reports each one printed or failed.
/// </summary>
public class OdooPrintJobsApiClient : IPrintJobsApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _apiOptions;
    private readonly DeviceOptions _deviceOptions;

    public OdooPrintJobsApiClient(HttpClient httpClient, ApiOptions apiOptions, DeviceOptions deviceOptions)
    {
        _httpClient = httpClient;
        _apiOptions = apiOptions;
        _deviceOptions = deviceOptions;
    }

    public async Task<IReadOnlyList<PrintJobDto>> GetPendingPrintJobsAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var message = CreateRequest(HttpMethod.Get, "api/belrevia/print-jobs/pending", accessToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync("Odoo pending print jobs", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<PendingPrintJobsResponse>(cancellationToken);
        // A null body or a null job list yields an empty list, so a caller can loop over the
        // result directly.
        return result?.Jobs ?? Array.Empty<PrintJobDto>();
    }

    /// <summary>
    /// warningMessage defaults to empty text, so a plain ack sends an empty warning with the job
    /// id.
    /// </summary>
    public Task<PrintJobMutationResponse> AckPrintJobAsync(string jobId, string accessToken, CancellationToken cancellationToken = default, string warningMessage = "")
        => PostAsync(jobId, "ack", new PrintJobAckRequest(jobId, warningMessage), "Odoo print job ack", accessToken, cancellationToken);

    /// <summary>
    /// The job id travels both in the path and in the request body.
    /// </summary>
    public Task<PrintJobMutationResponse> FailPrintJobAsync(string jobId, string errorMessage, string accessToken, CancellationToken cancellationToken = default)
        => PostAsync(jobId, "fail", new PrintJobFailRequest(jobId, errorMessage), "Odoo print job fail", accessToken, cancellationToken);

    /// <summary>
    /// The operation label names the call in the OdooHttpException message and in the empty-answer
    /// error.
    /// </summary>
    private async Task<PrintJobMutationResponse> PostAsync<T>(string jobId, string action, T payload, string operation, string accessToken, CancellationToken cancellationToken)
    {
        // jobId is escaped as a path segment, so a / in an id cannot add another segment. Example:
        // job 42 with action ack posts to print-jobs/42/ack?deviceCode=....
        using var message = CreateRequest(HttpMethod.Post, $"api/belrevia/print-jobs/{Uri.EscapeDataString(jobId)}/{action}", accessToken);
        message.Content = JsonContent.Create(payload);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        await response.EnsureOdooSuccessAsync(operation, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PrintJobMutationResponse>(cancellationToken)
            ?? throw new InvalidOperationException($"Empty {operation} response from POS Express backend.");
    }

    /// <summary>
    /// Builds a request on the relative path with the bearer token and X-Odoo-Database header; ? or
    /// &amp; is chosen by whether the path already has a query.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string accessToken)
    {
        var separator = path.Contains('?') ? "&" : "?";
        var request = new HttpRequestMessage(method, $"{path}{separator}deviceCode={Uri.EscapeDataString(_deviceOptions.Code)}&workstationName={Uri.EscapeDataString(_deviceOptions.WorkstationName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("X-Odoo-Database", _apiOptions.Database);
        return request;
    }
}
