/*
 * Declares the client that loads workstation configuration by device code and workstation name.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IWorkstationApiClient
{
    Task<WorkstationConfigResponse> GetConfigAsync(
        string deviceCode,
        string workstationName,
        string accessToken,
        CancellationToken cancellationToken = default);
}
