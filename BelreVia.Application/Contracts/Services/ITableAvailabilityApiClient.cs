/*
 * Declares the client that reads table availability. The currentExternalUuid argument is optional
 * and defaults to null.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface ITableAvailabilityApiClient
{
    Task<TableAvailabilityResponse> GetAvailabilityAsync(
        string accessToken,
        string currentExternalUuid = null,
        CancellationToken cancellationToken = default);
}
