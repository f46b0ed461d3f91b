/*
 * Declares the client that fetches the bootstrap response using an access token.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IBootstrapApiClient
{
    Task<BootstrapResponse> GetBootstrapAsync(string accessToken, CancellationToken cancellationToken = default);
}
