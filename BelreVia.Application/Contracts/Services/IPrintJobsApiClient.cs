/*
 * Declares the print job client, which fetches pending jobs and acknowledges or fails a job by its
 * id.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IPrintJobsApiClient
{
    Task<IReadOnlyList<PrintJobDto>> GetPendingPrintJobsAsync(string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// The warning message comes after the cancellation token and defaults to an empty string.
    /// </summary>
    Task<PrintJobMutationResponse> AckPrintJobAsync(string jobId, string accessToken, CancellationToken cancellationToken = default, string warningMessage = "");
    Task<PrintJobMutationResponse> FailPrintJobAsync(string jobId, string errorMessage, string accessToken, CancellationToken cancellationToken = default);
}
