/*
 * Declares the client that pushes one cash movement request with an access token.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface ICashMovementsApiClient
{
    Task<PushCashMovementResponse> PushCashMovementAsync(
        PushCashMovementRequest request,
        string accessToken,
        CancellationToken cancellationToken = default);
}
