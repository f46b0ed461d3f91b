/*
 * Declares the stock authorization client, which reads the policy and submits an authorization
 * request. Both calls take an access token.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IStockAuthorizationApiClient
{
    Task<StockAuthorizationPolicyResponse> GetPolicyAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<StockAuthorizationResponse> AuthorizeAsync(
        StockAuthorizationRequest request,
        string accessToken,
        CancellationToken cancellationToken = default);
}
