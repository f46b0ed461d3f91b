/*
 * Declares the client that validates a manager approval request with an access token.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IManagerApprovalApiClient
{
    Task<ManagerApprovalValidationResponse> ValidateAsync(
        ManagerApprovalValidationRequest request,
        string accessToken,
        CancellationToken cancellationToken = default);
}
